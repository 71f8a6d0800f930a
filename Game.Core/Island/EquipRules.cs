/*
 * Puts a piece of gear into use by moving it from the bag or the storage into the equipment
 * inventory. It then records the piece as the held weapon or as the worn piece for its slot.
 * EnsureEquipped repairs the held weapon when it is no longer in the equipment, and it does so by
 * calling Equip on the first weapon it finds.
 */
using System;
using System.Linq;
using Game.Core.Content;

namespace Game.Core.Island;

/// <summary>Equipping, which is a handful of moves between the bag and the storage and the
/// equipment.</summary>
public static class EquipRules
{
    /// <summary>Move <paramref name="gearId"/> from wherever it rests into the slot its kind
    /// occupies, in place of what was there.</summary>
    public static RuleError Equip(IslandState island, Guid gearId)
    {
        ArgumentNullException.ThrowIfNull(island);
        // Already equipped.
        if (island.Equipment.SlotOf(gearId) >= 0) return RuleError.None;
        // The bag is searched first, and anything not found there is looked up in the storage.
        var holder = island.Bag.SlotOf(gearId) >= 0 ? island.Bag : island.Storage;
        var fromSlot = holder.SlotOf(gearId);
        if (fromSlot < 0 || island.Storage.Content[holder[fromSlot].Item].Gear is null) return RuleError.UnknownGear;
        // A weapon goes into the hand, everything else is worn.
        var slot = SlotOf(island, holder[fromSlot].Gear!);
        var replaced = slot == GearSlot.Weapon ? island.EquippedGear : island.Worn[slot];
        // The piece goes into the slot that the replaced piece occupies in the equipment, or into
        // any slot when nothing was there.
        Inventory.Transfer(holder, fromSlot, island.Equipment, replaced is { } was ? island.Equipment.SlotOf(was) : -1, 1);
        if (slot == GearSlot.Weapon) island.EquippedGear = gearId; else island.Worn = island.Worn.With(slot, gearId);
        return RuleError.None;
    }

    /// <summary>Make sure a weapon is held when there is one to hold. Returns whether the held
    /// weapon changed.</summary>
    public static bool EnsureEquipped(IslandState island)
    {
        ArgumentNullException.ThrowIfNull(island);
        if (island.EquippedGear is { } held && island.Equipment.SlotOf(held) >= 0) return false;
        var was = island.EquippedGear;
        island.EquippedGear = null;
        // Bag gear comes before storage gear, so the first weapon in the bag wins.
        var first = island.Bag.Gear.Concat(island.Storage.Gear)
            .FirstOrDefault(g => SlotOf(island, g) == GearSlot.Weapon);
        if (first is not null) Equip(island, first.Id);
        // This is also true when the old weapon was lost and no other weapon could be held, which
        // leaves the held weapon null.
        return island.EquippedGear != was;
    }

    private static GearSlot SlotOf(IslandState island, GearItem gear) =>
        island.Storage.Content[gear.Item].Gear?.Slot ?? GearSlot.Weapon;
}
