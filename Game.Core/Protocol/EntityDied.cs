using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record EntityDied(int EntityId, float RespawnSeconds) : IServerMessage;
