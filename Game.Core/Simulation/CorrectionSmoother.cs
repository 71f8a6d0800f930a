/*
 * Keeps an offset between where the character was drawn and where a correction moved it, adding to
 * it on each correction and shrinking it every frame so the drawn position slides onto the
 * corrected one.
 */
using System;
using System.Numerics;

namespace Game.Core.Simulation;

/// <summary>
/// Hides a correction instead of showing one — the character steps towards where the server put
/// it rather than jumping there. A correction above <see cref="SnapMetres"/> is a teleport and is
/// applied at once.
/// </summary>
public sealed class CorrectionSmoother
{
    public const float SnapMetres = 6f;
    public const float DecaySeconds = 0.1f;

    public Vector3 Offset { get; private set; }

    public void Correct(Vector3 before, Vector3 after)
    {
        // A second correction before the first has faded adds to the remaining offset, while a
        // jump of more than 6 m clears the offset so the new spot is drawn at once.
        Offset = Vector3.Distance(before, after) > SnapMetres ? Vector3.Zero : Offset + (before - after);
    }

    public Vector3 Apply(Vector3 position, float deltaSeconds)
    {
        // A 0.1 s time constant: after 0.1 s about 37% of the offset is left, whatever the frame
        // rate.
        Offset *= MathF.Exp(-deltaSeconds / DecaySeconds);
        return position + Offset;
    }
}
