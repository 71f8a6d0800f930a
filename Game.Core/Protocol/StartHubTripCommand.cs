using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client to Server.
/// 
/// Request to start car going to hub
/// </summary>
[MemoryPackable]
public sealed partial record StartHubTripCommand() : IClientMessage;
