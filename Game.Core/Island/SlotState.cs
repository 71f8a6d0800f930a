namespace Game.Core.Island;

using Game.Core.Content;
using MemoryPack;

/// <summary>
/// One inventory slot in serialized form: an item with its count, and optionally a gear item.
/// </summary>
[MemoryPackable]
public readonly partial record struct SlotState(ItemId Item, int Count, GearItem? Gear);
