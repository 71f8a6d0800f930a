using MemoryPack;
using Game.Core.Content;
using Game.Core.Social;

namespace Game.Core.Protocol;

/// <summary>
/// Toggle social action for another entity.
/// </summary>
[MemoryPackable]
public sealed partial record SocialCommand(SocialAction Action, string Target, byte Value) : IClientMessage;

/// <summary>
/// Request server to send an entity away.
/// </summary>
[MemoryPackable]
public sealed partial record SendAwayCommand(int EntityId) : IClientMessage;

/// <summary>
/// Request to upgrade an island object.
/// </summary>
[MemoryPackable]
public sealed partial record UpgradeIslandCommand(uint ObjectId) : IClientMessage;

/// <summary>
/// Request to boost an island producer with an item.
/// </summary>
[MemoryPackable]
public sealed partial record BoostProducerCommand(uint ObjectId, ItemId Item) : IClientMessage;
