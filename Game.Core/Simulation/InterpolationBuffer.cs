/*
 * Holds a bounded, tick-ordered history of one replica's states and samples it at a fractional
 * render tick. The sample is clamped to the oldest snapshot, blended between the two snapshots
 * that bracket the tick, or carried a few ticks past the newest. Add accepts only strictly newer
 * ticks, so the list stays sorted, which the forward scan in TrySample relies on.
 */
using System.Collections.Generic;
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Simulation;

/// <summary>
/// The replicas a client renders round, on its own fixed-tick timeline rather than stamped off its
/// latest packet.
/// </summary>
/// <remarks>
/// Stamping by the simulation tick makes the interval each replica is drawn between a fact about
/// the server, not about when its packet happened to arrive.
/// </remarks>
public sealed class InterpolationBuffer
{
    /// <summary>Snapshots kept per replica — about a second of ticks.</summary>
    public const int Capacity = 32;

    /// <summary>
    /// How far past the newest snapshot a replica may be carried forward. A replica standing still
    /// moves its position by zero however long it is carried forward, so this exists only for one
    /// whose input has stopped arriving.
    /// </summary>
    public const double MaxExtrapolationTicks = 3;

    private readonly List<(uint Tick, CharacterState State)> _snapshots = new(Capacity);

    public void Add(uint tick, in CharacterState state)
    {
        // A snapshot no newer than the newest already held is the same packet delivered again or a
        // duplicate stream's; storing it would only let a re-sent one rewrite history.
        if (_snapshots.Count > 0 && tick <= _snapshots[^1].Tick) return;

        // At capacity the oldest snapshot is dropped, so the window slides forward and never holds
        // more than 32 ticks.
        if (_snapshots.Count == Capacity) _snapshots.RemoveAt(0);
        _snapshots.Add((tick, state));
    }

    /// <summary>
    /// Where to draw the replica at <paramref name="renderTick"/>: between the two snapshots that
    /// bound it, or — when it has outrun every snapshot — carried forward from the newest one.
    /// </summary>
    /// <remarks>
    /// At or before the oldest snapshot the oldest one is drawn.
    ///
    /// <paramref name="dry"/> reports a draw carried past the newest snapshot: nothing has arrived
    /// yet to say where the replica is.
    /// </remarks>
    public bool TrySample(double renderTick, out CharacterState state, out bool dry)
    {
        dry = false;

        if (_snapshots.Count == 0)
        {
            state = default;
            return false;
        }

        var oldest = _snapshots[0];
        if (renderTick <= oldest.Tick)
        {
            state = oldest.State;
            return true;
        }

        var newest = _snapshots[^1];
        if (renderTick > newest.Tick)
        {
            dry = true;

            // Capped because a replica still held this far past its newest snapshot is not waiting
            // for the next one — its input has stopped arriving, and nothing is known about whether
            // the motion should carry on at all.
            var ticks = System.Math.Min(renderTick - newest.Tick, MaxExtrapolationTicks);

            var extrapolated = newest.State;
            // Ticks are turned into seconds at 30 per second, so 3 ticks move the replica by
            // Velocity × 0.1 s. Every other field is kept from the newest snapshot.
            extrapolated = extrapolated with { Position = newest.State.Position + newest.State.Velocity * (float)(ticks / FixedTick.Rate) };
            state = extrapolated;
            return true;
        }

        // Reaching this point means oldest < renderTick <= newest with at least two snapshots, so
        // the scan stops at the first tick not below renderTick and never runs past the end.
        var i = 1;
        while (_snapshots[i].Tick < renderTick) i++;

        var (fromTick, from) = _snapshots[i - 1];
        var (toTick,   to)   = _snapshots[i];

        // t lies in (0, 1]: render tick 10.5 between ticks 10 and 12 gives 0.25.
        var t = (float)((renderTick - fromTick) / (toTick - fromTick));

        // Blended the shorter way round, so a turn across the wrap is not read as a half turn back
        // the other way.
        var delta = System.MathF.IEEERemainder(to.Yaw - from.Yaw, 2f * System.MathF.PI);

        // Grounded switches at the midpoint rather than blending, and the last three fields of a
        // blended state are always zero.
        state = new CharacterState(
            Vector3.Lerp(from.Position, to.Position, t),
            Vector3.Lerp(from.Velocity, to.Velocity, t),
            t < 0.5f ? from.Grounded : to.Grounded,
            from.Yaw + delta * t,
            0,
            0,
            0);

        return true;
    }
}
