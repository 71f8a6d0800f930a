using MemoryPack;
using Game.Core.Hub;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record CollectionsChanged(CollectionCount[] Counts) : IServerMessage;

[MemoryPackable]
public sealed partial record CollectionCount(string Item, long Count);

[MemoryPackable]
public sealed partial record HubWelcome(int Channel, int MaxPlayers, HubInteractable[] Interactables) : IServerMessage;

[MemoryPackable]
public sealed partial record HubInteractable(uint ObjectId, HubService Service, string Name, float Radius, byte Tier, string[] Goods);
