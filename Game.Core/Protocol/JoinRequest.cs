namespace Game.Core.Protocol;

using MemoryPack;

[MemoryPackable]
public sealed partial record JoinRequest(string PlayerName) : IClientMessage;
