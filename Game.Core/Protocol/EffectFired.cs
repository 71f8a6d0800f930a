using System.Numerics;
using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record EffectFired(
    int EntityId,
    ushort Effect,
    Vector3 At,
    Vector3 To,
    float Radius,
    float Seconds,
    byte Stacks = 0) : IServerMessage;
