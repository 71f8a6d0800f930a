using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record NpcLeft(int EntityId) : IServerMessage;
