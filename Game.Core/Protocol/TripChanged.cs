/*
 * A positional MemoryPack record whose fields describe one trip row, with a single shared empty
 * instance.
 */
using Game.Core.Dungeons;
using Game.Core.Groups;
using Game.Core.Zones;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>Server → client: patch that one row of a client's visible trips list in place.</summary>
[MemoryPackable]
public sealed partial record TripChanged(
    uint Id,
    TripPhase Phase,
    TripKind Kind,
    ZoneTier Tier,
    DungeonTheme Theme,
    int Difficulty,
    string Instance,
    string From,
    string LeaderName,
    float SecondsLeft,
    int Coming,
    int Asked,
    uint Departure) : IServerMessage
{
    /// <summary>
    /// Uses empty strings instead of null and default enum values; its init-only properties mean
    /// callers derive changed copies with `with` rather than altering this shared instance.
    /// </summary>
    public static readonly TripChanged None = new(0, TripPhase.None, default, default, default, 0, "", "", "", 0f, 0, 0, 0u);
}
