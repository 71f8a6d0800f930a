namespace Game.Core.Protocol;

using MemoryPack;

[MemoryPackable]
public sealed partial record HarvestCommand(uint ObjectId) : IClientMessage;
