/*
 * Buffers the positions the island reports for every body but this client's player, and samples
 * them a fixed delay behind the newest snapshot. Each positions event first feeds the
 * SnapshotClock and then appends each row to a per-entity InterpolationBuffer, which is created on
 * first sight. Sampling turns local time into a render tick through that clock and asks each
 * buffer for its state there. A leave drops a body's buffer and blocks its later rows, and a
 * welcome clears everything and starts a new clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Physics;
using Game.Core.Protocol;

namespace Game.Core.Simulation;

/// <summary>
/// Every body but this client's own, an interpolation delay behind the newest
/// snapshot. Rows for this client's player, which <see cref="PredictedCharacter"/>
/// draws, are dropped, as are rows that still arrive after a body has left.
/// Players come through <see cref="Sample"/>, NPCs through <see cref="SampleNpcs"/>.
/// </summary>
public sealed class RemotePlayers
{
    private readonly ClientIsland _island;
    private readonly Func<double> _clock;
    private readonly Dictionary<int, InterpolationBuffer> _buffers = [];
    /// <summary>
    /// Ids that have left; their rows are ignored until a welcome clears the set, so a late row
    /// cannot recreate a buffer.
    /// </summary>
    private readonly HashSet<int> _left = [];
    private SnapshotClock _snapshotClock = new();

    public RemotePlayers(ClientIsland island, Func<double> clock)
    {
        _island = island ?? throw new ArgumentNullException(nameof(island));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        island.PositionsReceived += OnPositions;
        island.PlayerLeft += OnPlayerLeft;
        // NPC departures share the handler because players and NPCs share one buffer map keyed by
        // entity id.
        island.NpcLeft += OnPlayerLeft;
        island.Welcomed += OnWelcomed;
    }

    /// <summary>Every other player, in entity id order, at the delayed tick. Empty
    /// before the first snapshot.</summary>
    public IReadOnlyList<RemoteSample> Sample(double localSeconds) =>
        SampleBodies(_island.Players.Keys, localSeconds);

    /// <summary>The NPCs, through the same buffers and delay.</summary>
    public IReadOnlyList<RemoteSample> SampleNpcs(double localSeconds) =>
        SampleBodies(_island.Npcs.Keys, localSeconds);

    /// <summary>The delayed tick <see cref="Sample"/> and <see cref="SampleNpcs"/>
    /// interpolate at, never below zero, or null before the first snapshot since
    /// the last welcome.</summary>
    public double? RenderTick(double localSeconds) =>
        _snapshotClock.Started ? Math.Max(0, _snapshotClock.RenderTick(localSeconds)) : null;

    private IReadOnlyList<RemoteSample> SampleBodies(IEnumerable<int> entityIds, double localSeconds)
    {
        List<RemoteSample> samples = [];
        if (!_snapshotClock.Started)
        {
            return samples;
        }

        double renderTick = _snapshotClock.RenderTick(localSeconds);
        // Ids are visited in ascending order. An id with no buffer yet, or whose buffer gives no
        // state at the render tick, is left out.
        foreach (int entityId in entityIds.Order())
        {
            if (_buffers.TryGetValue(entityId, out InterpolationBuffer? buffer) &&
                buffer.TrySample(renderTick, out CharacterState state, out bool dry))
            {
                samples.Add(new RemoteSample(entityId, state, dry));
            }
        }

        return samples;
    }

    private void OnPositions(EntityPositions positions)
    {
        // The clock is fed once per snapshot, before the rows are buffered, with the local time
        // read on arrival.
        _snapshotClock.Observe(positions.Tick, _clock());
        foreach (EntityState entity in positions.Entities)
        {
            if (entity.EntityId != _island.PlayerEntityId && !_left.Contains(entity.EntityId))
            {
                if (!_buffers.TryGetValue(entity.EntityId, out InterpolationBuffer? buffer))
                {
                    _buffers.Add(entity.EntityId, buffer = new InterpolationBuffer());
                }

                buffer.Add(positions.Tick, entity.State);
            }
        }
    }

    // A body is the island's to drop; its late rows are too.
    private void OnPlayerLeft(int entityId)
    {
        _buffers.Remove(entityId);
        _left.Add(entityId);
    }

    // A dropped link abandons the stream behind it; the next one starts a new one.
    private void OnWelcomed()
    {
        _buffers.Clear();
        _left.Clear();
        _snapshotClock = new SnapshotClock();
    }
}

/// <summary>
/// Maps the local clock onto the simulation's ticks. One sample per snapshot, so
/// the measured offset carries network delay and jitter; the estimate is smoothed
/// slowly and re-seeded only when it drifts by whole ticks.
/// </summary>
public sealed class SnapshotClock
{
    /// <summary>The render tick trails the newest snapshot by 3 ticks — 100 ms.</summary>
    public const double DelayTicks = 3;

    /// <summary>How fast the offset follows a new sample.</summary>
    public const double Smoothing = 0.05;

    /// <summary>A deviation (in ticks) this large is a reseed, not drift.</summary>
    public const double ResyncTicks = 5;

    /// <summary>
    /// Server ticks minus local ticks. At 10 s with an offset of 14.62, the render tick is 300 +
    /// 14.62 - 3 = 311.62.
    /// </summary>
    private double _offset;

    public bool Started { get; private set; }

    /// <summary>Records a snapshot observed at <paramref name="localSeconds"/>; call before <see cref="RenderTick"/>.</summary>
    public void Observe(uint tick, double localSeconds)
    {
        // Local seconds become ticks at 30 per second, so tick 300 seen at 9.5 s gives a sample of
        // 300 - 285 = 15.
        double sample = tick - localSeconds * FixedTick.Rate;
        // With an offset of 14.6, a sample of 15 is within 5 ticks and moves the offset by 0.05 x
        // 0.4, to 14.62. A sample of 21 differs by 6.4 and replaces the offset outright.
        if (!Started || Math.Abs(sample - _offset) > ResyncTicks)
        {
            _offset = sample;
            Started = true;
        }
        else
        {
            _offset += Smoothing * (sample - _offset);
        }
    }

    /// <summary>The fractional simulation tick portraying <paramref name="localSeconds"/>, <see cref="DelayTicks"/> behind.</summary>
    public double RenderTick(double localSeconds) => localSeconds * FixedTick.Rate + _offset - DelayTicks;
}
