/*
 * Immutable ticket claims that MemoryPack serializes in the fixed member order 0 to 10, so
 * renumbering or reordering members changes the wire layout. The computed properties below are
 * excluded from the payload.
 */
namespace Game.Core.Security;

using Game.Core.Island;
using MemoryPack;

[MemoryPackable(GenerateType.Object)]
public sealed partial record TokenClaims(
    [property: MemoryPackOrder(0), MemoryPackInclude] Guid TokenId,
    [property: MemoryPackOrder(1), MemoryPackInclude] long ExpiresAtUnixSeconds,
    [property: MemoryPackOrder(2), MemoryPackInclude] string ServerAddress,
    [property: MemoryPackOrder(3), MemoryPackInclude] string PlayerId,
    [property: MemoryPackOrder(4), MemoryPackInclude] string DisplayName,
    [property: MemoryPackOrder(5), MemoryPackInclude] string IslandOwnerId,
    [property: MemoryPackOrder(6), MemoryPackInclude] IslandRole Role,
    [property: MemoryPackOrder(7), MemoryPackInclude] AeadAlgorithm Algorithm,
    [property: MemoryPackOrder(8), MemoryPackInclude] byte[] ClientToServerKey,
    [property: MemoryPackOrder(9), MemoryPackInclude] byte[] ServerToClientKey,
    [property: MemoryPackOrder(10), MemoryPackInclude] bool AtDungeonGate = false)
{
    /// <summary>
    /// Built afresh from three stored fields on each read, so it always matches them.
    /// </summary>
    [MemoryPackIgnore]
    public PlayerIdentity Player => new(PlayerId, DisplayName, Role);

    /// <summary>
    /// Reads the stored value as whole seconds since the Unix epoch and returns it with a zero UTC
    /// offset.
    /// </summary>
    [MemoryPackIgnore]
    public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnixSeconds);
}
