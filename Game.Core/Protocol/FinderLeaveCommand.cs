using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Clients to server.
/// 
/// Player leaves any queue
/// </summary>
[MemoryPackable]
public sealed partial record FinderLeaveCommand : IClientMessage;
