using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client to server.
/// 
/// Sends result if player is ready to enter dungeon.
/// </summary>
[MemoryPackable]
public sealed partial record FinderAnswerCommand(
    uint CheckId,
    bool Ready
) : IClientMessage;
