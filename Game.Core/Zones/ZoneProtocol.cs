/*
 * Pairs a zone address with its hosting server, and reports an instance's players, spots and
 * state.
 */
namespace Game.Core.Zones;

public readonly record struct ZoneSeat(ZoneAddress Address, string ServerId);

public sealed record ZoneInstanceReport(
    string InstanceId,
    IReadOnlyList<string> Players,
    bool Finished = false,
    IReadOnlyList<ZonePlayerSpot>? Spots = null,
    string? WorldEvent = null);
