namespace Game.Core.Protocol;

using System.Numerics;
using MemoryPack;

[MemoryPackable]
public sealed partial record SweepCommand(Vector3 Facing) : IClientMessage;
