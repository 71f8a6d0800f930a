using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Passes the current group leadership to another player.
/// </summary>
[MemoryPackable]
public sealed partial record GroupPromoteCommand(string PlayerId) : IClientMessage;
