using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record GroupKickCommand(string PlayerId) : IClientMessage;
