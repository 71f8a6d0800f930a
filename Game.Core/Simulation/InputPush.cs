/*
 * Describes a per-input displacement over an inclusive range of input sequence numbers, and builds
 * one by cutting a distance into equal steps of at most 0.323 m each.
 */
using System.Numerics;

namespace Game.Core.Simulation;

/// <summary>
/// A movement input the client committed to. A push is an input the player could also have sent
/// for themselves, so honouring it adds no speed: it just spreads the input over several
/// simulation steps instead of standing still for one of them.
/// </summary>
public readonly record struct InputPush(uint First, uint Last, Vector2 Step)
{
    /// <summary>The push step for <paramref name="sequence"/>, or zero when the push does not apply to that input.</summary>
    public Vector2 At(uint sequence) => sequence >= First && sequence <= Last ? Step : Vector2.Zero;

    /// <summary>
    /// The spreading for a distance of <paramref name="metres"/>, beginning at the first input
    /// <paramref name="first"/>, or <c>default</c> when there is nothing to spread.
    ///
    /// The whole distance is kept: it is divided evenly over as many steps as it needs.
    /// </summary>
    public static InputPush Spread(uint first, Vector2 metres)
    {
        var distance = metres.Length();
        // The negated comparison also rejects a NaN length; the default push covers only sequence
        // 0, with a zero step.
        if (!(distance > 0)) return default;

        // For example, 1 m needs ceil(3.096) = 4 steps, so inputs first to first + 3 each move
        // 0.25 m.
        var steps = System.Math.Max(1, (int)System.MathF.Ceiling(distance / 0.323f));
        return new InputPush(first, first + (uint)steps - 1, metres / steps);
    }
}
