using Game.Core.Content;
using Game.Core.Island;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>A player (re)joined; the recipient spawns a marker. <see cref="HeldItem"/> is what they hold in their hand; <see cref="Worn"/> the gear they wear (all empty = unreserved). design note: replicated metadata (the agreed exception to authority).</summary>
[MemoryPackable]
public sealed partial record PlayerJoined(int EntityId, string DisplayName, IslandRole Role, ItemId? HeldItem, WornGear<ItemId> Worn = default) : IServerMessage;
