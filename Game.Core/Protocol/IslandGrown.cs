using Game.Core.Island;
using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record IslandGrown(int Level) : IServerMessage;
