using System.Numerics;
using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record EntityRespawned(int EntityId, Vector3 Position) : IServerMessage;
