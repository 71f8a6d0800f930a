using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Sent to connected clients when a player (character) has left the world.
/// Clients drop the entity.
/// </summary>
[MemoryPackable]
public sealed partial record PlayerLeft(int EntityId) : IServerMessage;
