using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Requests a revive for an entity.
/// </summary>
/// <param name="EntityId">The target entity.</param>
[MemoryPackable]
public sealed partial record ReviveCommand(int EntityId) : IClientMessage;
