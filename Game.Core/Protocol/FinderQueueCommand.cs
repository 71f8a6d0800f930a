using Game.Core.Dungeons;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Clients to server.
/// 
/// Queues player for a dungeon run
/// </summary>
[MemoryPackable]
public sealed partial record FinderQueueCommand(
    DungeonTheme Theme,
    int Difficulty
) : IClientMessage;
