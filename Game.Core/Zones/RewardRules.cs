/*
 * Fill puts stacks and gear into a live inventory and hands back whatever would not fit. Pending
 * rebuilds an inventory from saved state and replays queued rewards on it in order, to preview the
 * result.
 */
using Game.Core.Content;
using Game.Core.Island;

namespace Game.Core.Zones;

/// <summary>What a reward means for an inventory.</summary>
public static class RewardRules
{
    /// <summary>Puts the stacks and gear into <paramref name="bag"/> and returns what it could not take.</summary>
    public static (ItemStack[] Stacks, GearItem[] Gear) Fill(Inventory bag, IReadOnlyList<ItemStack> stacks, IReadOnlyList<GearItem> gear)
    {
        ArgumentNullException.ThrowIfNull(bag);
        ArgumentNullException.ThrowIfNull(stacks);
        ArgumentNullException.ThrowIfNull(gear);
        var left = new List<ItemStack>();
        foreach (var s in stacks)
        {
            int took = bag.AddUpTo(s.Item, s.Count);
            // A partial take keeps the remainder: for a stack of 10 with 7 taken, a stack of 3 is
            // left.
            if (took < s.Count) left.Add(s with { Count = s.Count - took });
        }

        // Gear already held is skipped; the rest goes in while there are free slots.
        var keptBack = new List<GearItem>();
        foreach (var g in gear.Where(g => bag.SlotOf(g.Id) < 0))
            if (bag.FreeSlots > 0) bag.AddGear(g);
            else keptBack.Add(g);
        return ([.. left], [.. keptBack]);
    }

    /// <summary>What the bag holds once the pending rewards are applied.</summary>
    public static InventoryState Pending(ContentRegistry content, InventoryState bag, IEnumerable<LootReward> pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        var inventory = Inventory.FromState(content, bag);
        foreach (var box in pending)
        {
            foreach (var id in box.LostGear) inventory.RemoveGear(id);
            // The count is clamped to what is held, so a loss never asks to remove more than the
            // bag has. Losses run before the fill, which frees room for new gear.
            foreach (var stack in box.LostItems) inventory.TryRemove([stack with { Count = Math.Min(stack.Count, inventory.Count(stack.Item)) }]);
            // Only storage rewards are added, and the preview drops whatever Fill hands back.
            if (box.Into == Container.Storage) Fill(inventory, box.Stacks, box.Gear);
        }
        return inventory.ToState();
    }
}
