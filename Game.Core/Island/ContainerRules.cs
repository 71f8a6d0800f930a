/*
 * Applies the island's rules for its bag and storage: paying for container upgrades, trading a
 * hundred of one tier for one of the next, discarding gear, and moving, sorting and emptying
 * slots. Every public method returns a RuleError, where RuleError.None means the change was made.
 * Upgrade keeps the placed warehouse building's level in step with the storage level through
 * SyncWarehouse. Move and StoreAll route every slot change through Inventory.Transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Content;

namespace Game.Core.Island;

/// <summary>Upgrading the two containers, compressing items, and moving items through one.</summary>
public static class ContainerRules
{
    /// <summary>This many of a tier make one of the next one up.</summary>
    public const int TierRatio = 100;

    /// <summary>The ceiling on one stack, whatever the item says.</summary>
    public const int StackSize = 1000;

    /// <summary>How many of <paramref name="item"/> one holds.</summary>
    public static int StackSizeOf(ItemDef item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // An item whose own limit is above 1000 is held to 1000, and a smaller limit is kept as it
        // is.
        return Math.Min(item.MaxStack, StackSize);
    }

    /// <summary>Spend the level's cost and coins and make the container a level up.</summary>
    public static RuleError Upgrade(IslandState island, Container container, Func<int, RuleError>? pay = null)
    {
        ArgumentNullException.ThrowIfNull(island);
        var content = island.Storage.Content;
        var levels = content.Progression.LevelsOf(container);
        var level = island.LevelOf(container);
        // The current level indexes the next step's entry, so a container at level 0 pays
        // levels[0]. Once every entry is used, the container is at its top level.
        if (level >= levels.Count) return RuleError.MaxLevel;
        var next = levels[level];
        var taken = Payment.Take(island, content.Resolve(next.Cost), next.Coins, pay);
        // A failed payment returns before the level, the crafting experience or the warehouse
        // changes.
        if (taken != RuleError.None) return taken;
        if (container == Container.Bag) island.BagLevel++;
        else island.StorageLevel++;
        island.AddCraftingXp(content.Progression.UpgradeXp);
        // This runs after either container's upgrade, and it only changes the warehouse when its
        // level differs from the storage level.
        SyncWarehouse(island, content);
        return RuleError.None;
    }

    /// <summary>The placed warehouse, when there is one.</summary>
    public static PlacedObject? Warehouse(IslandState island, ContentRegistry content)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);
        return island.Objects.Values.FirstOrDefault(
            o => content[o.Kind].Category == ObjectCategory.Warehouse);
    }

    /// <summary>Keep the placed building at the level the container is. The upgrade is where
    /// the prefab changes, so the object has to follow it there.</summary>
    public static void SyncWarehouse(IslandState island, ContentRegistry content)
    {
        var warehouse = Warehouse(island, content);
        if (warehouse is not null && warehouse.Level != island.StorageLevel)
            island.Replace(warehouse with { Level = island.StorageLevel });
    }

    /// <summary>Trade a tier's ratio of an item for the next one up, in the storage.</summary>
    public static RuleError Compress(IslandState island, ItemId item)
    {
        ArgumentNullException.ThrowIfNull(island);
        var storage = island.Storage;
        // Ids outside the item table and items with no higher tier are both rejected as unknown.
        if (item.Value >= storage.Content.Items.Count ||
            storage.Content.NextTier(item) is not { } next)
            return RuleError.UnknownItem;
        var made = storage.Count(item) / TierRatio;
        if (made == 0) return RuleError.MissingResources;
        // Example: with 350 stored, made is 3. If the storage has room for only 2 of the next
        // tier, 200 are removed and 2 added, which leaves 150.
        var room = Math.Min(made, storage.Room(next));
        if (room == 0) return RuleError.InventoryFull;
        storage.TryRemove([new ItemStack(item, room * TierRatio)]);
        storage.TryAdd(next, room);
        return RuleError.None;
    }

    /// <summary>Take one piece of gear out of the bag or the storage, whichever holds it.</summary>
    public static RuleError Discard(IslandState island, Guid gearId)
    {
        ArgumentNullException.ThrowIfNull(island);
        var holder = island.HolderOf(gearId);
        if (holder is null) return RuleError.UnknownGear;
        // Gear that sits in the equipment container, or that is currently equipped, cannot be
        // thrown away.
        if (holder == island.Equipment || island.IsEquipped(gearId)) return RuleError.GearEquipped;
        holder.RemoveGear(gearId);
        return RuleError.None;
    }

    /// <summary>Move part or all of one slot into a slot of the same or another container.</summary>
    /// <param name="toSlot">-1 for any slot with room.</param>
    public static RuleError Move(IslandState island, Container from, int fromSlot, Container to,
        int toSlot, int count)
    {
        ArgumentNullException.ThrowIfNull(island);
        var source = island.InventoryOf(from);
        var target = island.InventoryOf(to);
        // The source slot must exist, hold something, and have at least count items.
        if (fromSlot < 0 || source[fromSlot] is not { IsEmpty: false } taken || count < 1 || count > taken.Count)
            return RuleError.NotInStorage;
        // Between two different containers, neither the moved piece nor the occupant of an
        // explicitly chosen target slot may be gear without a gear definition. Moves within one
        // container are allowed.
        if (from != to && (StaysHome(island, taken) || toSlot >= 0 && StaysHome(island, target[toSlot])))
            return RuleError.CannotMoveThere;
        if (Inventory.Transfer(source, fromSlot, target, toSlot, count)) return RuleError.None;
        // When no slot at all could be found, the target is full, and this is reported as either
        // the bag or the storage. When a named slot refuses, the move itself is refused.
        return toSlot == -1 ? Full(to) : RuleError.CannotMoveThere;
    }

    /// <summary>A gear piece whose item has no gear definition stays in its container.</summary>
    private static bool StaysHome(IslandState island, Inventory.Slot slot)
    {
        var gear = slot.Gear;
        return gear is not null && island.Storage.Content[gear.Item].Gear is null;
    }

    /// <summary>Reorder one inventory in place.</summary>
    public static RuleError Sort(IslandState island, Container container)
    {
        ArgumentNullException.ThrowIfNull(island);
        island.InventoryOf(container).Sort();
        return RuleError.None;
    }

    /// <summary>Move everything in the bag into the storage.</summary>
    public static RuleError StoreAll(IslandState island)
    {
        ArgumentNullException.ThrowIfNull(island);
        var moved = false;
        var stored = false;
        for (var i = 0; i < island.Bag.SlotCount; i++)
        {
            var slot = island.Bag[i];
            if (slot.IsEmpty) continue;
            moved = true;
            stored |= Inventory.Transfer(island.Bag, i, island.Storage, -1, slot.Count);
        }
        // An empty bag succeeds. Otherwise the call succeeds if at least one slot transferred, and
        // it fails as full only when none did.
        return !moved || stored ? RuleError.None : RuleError.InventoryFull;
    }

    private static RuleError Full(Container container) =>
        container == Container.Bag ? RuleError.BagFull : RuleError.InventoryFull;
}
