using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record GroupInviteCommand(string Name, int EntityId) : IClientMessage;
