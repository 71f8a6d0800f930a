using MemoryPack;
using System.Numerics;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record AimCommand(uint Use, Vector3 Aim) : IClientMessage;
