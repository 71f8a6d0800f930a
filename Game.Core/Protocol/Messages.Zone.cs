/*
 * Every record here implements IServerMessage and relies on MemoryPack's generated serialization;
 * only TelegraphWarned adds logic, projecting itself into a TelegraphStarted that omits its
 * telegraph id.
 */
using System.Numerics;
using MemoryPack;
using Game.Core.Zones;

namespace Game.Core.Protocol;

/// <summary>
/// Warns clients of a telegraphed attack; <c>Started</c> restates it as a <see cref="TelegraphStarted"/>.
/// </summary>
[MemoryPackable]
public sealed partial record TelegraphWarned(
    uint TelegraphId, int EntityId, byte Attack, Vector3 Origin, Vector3 Direction)
    : IServerMessage
{
    /// <summary>
    /// Builds a new TelegraphStarted on each read, copying entity, attack, origin and direction but
    /// dropping TelegraphId.
    /// </summary>
    public TelegraphStarted Started => new(EntityId, Attack, Origin, Direction);
}

/// <summary>Describes a zone to a client: its tier, seed, display name and player cap.</summary>
[MemoryPackable]
public sealed partial record ZoneWelcome(ZoneTier Tier, int Seed, string Name, int MaxPlayers) : IServerMessage;

/// <summary>The number of players currently in the zone.</summary>
[MemoryPackable]
public sealed partial record ZonePlayerCount(int Players) : IServerMessage;
