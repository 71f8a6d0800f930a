/*
 * Inventory contents are held as a flat, serializable slot array, from which stackable items and
 * gear are read back as separate views. Stacks merges and orders the counted slots, and Gear keeps
 * slot order. Gained compares two snapshots through those views. Of builds a state by filling a
 * live Inventory and taking its snapshot.
 */
namespace Game.Core.Island;

using System.Linq;
using Game.Core.Content;
using MemoryPack;

/// <summary>
/// Serialized shape of an inventory: a flat slot array, so it moves in one call.
/// </summary>
[MemoryPackable]
public sealed partial record InventoryState(SlotState[] Slots, int Capacity)
{
    /// <summary>An inventory with no slots at all.</summary>
    public static InventoryState Empty { get; } = new([], 0);

    /// <summary>Stackable contents as item/count pairs, in item-id order, with the counts of
    /// slots holding the same item merged. Gear is excluded.</summary>
    [MemoryPackIgnore]
    public ItemStack[] Stacks
    {
        get
        {
            // A sorted dictionary keyed by the raw id gives item-id order without a separate sort,
            // and merges slots that hold the same item.
            SortedDictionary<ushort, int> counts = [];
            foreach (SlotState slot in Slots)
            {
                // Empty slots and gear slots are skipped, so gear never adds to a stack count.
                if (slot.Count > 0 && slot.Gear is null)
                {
                    counts[slot.Item.Value] = counts.GetValueOrDefault(slot.Item.Value) + slot.Count;
                }
            }

            return [.. counts.Select(t => new ItemStack(new ItemId(t.Key), t.Value))];
        }
    }

    /// <summary>The crafted gear, in slot order.</summary>
    [MemoryPackIgnore]
    public GearItem[] Gear =>
        [.. Slots.Where(s => s.Count > 0 && s.Gear is not null).Select(s => s.Gear!)];

    /// <summary>
    /// What came into existence between two snapshots of the same inventory: every gained unit as
    /// a stack, and every gear item that appears. Only stacks that grew are reported; gear is
    /// compared by id because two items with equal stats are still two items.
    /// </summary>
    public static (ItemStack[] Stacks, GearItem[] Gear) Gained(InventoryState before, InventoryState after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Differences are taken per item. With 5 wood before and 8 after, 3 wood is reported. With
        // 8 before and 2 after, the result is -6 and the later filter drops it, so losses never
        // appear.
        Dictionary<ItemId, int> had = before.Stacks.ToDictionary(s => s.Item, s => s.Count);
        // These are the ids of gear present before. Gear found later with one of these ids is not
        // new, even if it moved to another slot.
        HashSet<Guid> ids = before.Slots.Where(s => s.Count > 0).Select(s => s.Gear?.Id).OfType<Guid>().ToHashSet();

        return (
            [.. after.Stacks.Select(s => new ItemStack(s.Item, s.Count - had.GetValueOrDefault(s.Item))).Where(s => s.Count > 0)],
            [.. after.Slots.Where(s => s.Count > 0).Select(s => s.Gear).OfType<GearItem>().Where(g => !ids.Contains(g.Id))]);
    }

    /// <summary>Builds a state from loose stacks and gear by adding them to a fresh inventory of
    /// the given capacity.</summary>
    public static InventoryState Of(ContentRegistry content, IEnumerable<ItemStack> stacks, IEnumerable<GearItem> gear,
        int capacity = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(stacks);
        ArgumentNullException.ThrowIfNull(gear);

        // Capacity is set before anything is added, so every add runs against the requested limit.
        // The default is int.MaxValue.
        Inventory inventory = new(content) { Capacity = capacity };
        foreach (ItemStack stack in stacks)
        {
            inventory.ForceAdd(stack.Item, stack.Count);
        }

        foreach (GearItem item in gear)
        {
            inventory.AddGear(item);
        }

        return inventory.ToState();
    }
}
