/*
 * Carries a client request to start a temporary zone trip; omitted Level defaults to 1.
 */
using MemoryPack;
using Game.Core.Zones;

namespace Game.Core.Protocol;

/// <summary>
/// Starts a temporary zone trip.
/// </summary>
/// <param name="Tier">Requested destination zone tier.</param>
/// <param name="Level">Requested destination zone level.</param>
/// <param name="Instance">Optional instance id of the destination.</param>
[MemoryPackable]
public sealed partial record StartZoneTripCommand(
    ZoneTier Tier,
    int Level = 1,
    string Instance = ""
) : IClientMessage
{
    /// <summary>
    /// Built fresh from Tier and Level on each read, so it always matches those two fields.
    /// </summary>
    public ZoneStage Stage => new(Tier, Level);
}
