using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client to Server.
/// 
/// Sends request to interact with an object in the world.
/// </summary>
/// <param name="ObjectId">The ID of the world object to interact with</param>
[MemoryPackable]
public sealed partial record InteractCommand(uint ObjectId) : IClientMessage;
