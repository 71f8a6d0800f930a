using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record GroupAnswerCommand(uint InviteId, bool Accept) : IClientMessage;
