namespace Game.Core.Protocol;

using MemoryPack;
using Game.Core.Physics;

[MemoryPackable]
public sealed partial record MoveCommand(uint Sequence, MoveInput Input) : IClientMessage;

[MemoryPackable]
public sealed partial record MoveBatch(uint Sequence, MoveInput[] Inputs) : IClientMessage;
