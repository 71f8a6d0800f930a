/*
 * Lists a bag's non-empty slots as entries and sizes the grid that shows them. Gear is marked in
 * use when its id matches the selected weapon or a worn piece. SlotCount takes the number of
 * entries that Entries returns.
 */
using Game.Core.Content;
using Game.Core.Island;

namespace Game.Core.Presentation;

/// <summary>
/// One bag entry, its <see cref="SlotState"/> with the item resolved and
/// whether it is in use: equipped gear or the selected weapon.
/// </summary>
/// <param name="Item">The in-game item.</param>
/// <param name="Count">Stack size.</param>
/// <param name="Gear">Rolled gear, or <c>null</c>.</param>
/// <param name="Equipped">Worn, or the selected weapon.</param>
public readonly record struct InventoryEntry(
    ItemId Item, int Count, GearItem? Gear, bool Equipped);

/// <summary>
/// Which entries fill a character's bag and how many slots the grid shows.
/// </summary>
public static class InventoryGrid
{
    /// <summary>The columns a grid wraps at.</summary>
    public const int Columns = 6;

    /// <summary>The fewest slots the grid shows.</summary>
    private const int MinSlots = 18;

    /// <summary>
    /// A bag's filled slots, in order, each marked in use or not.
    /// </summary>
    public static IReadOnlyList<InventoryEntry> Entries(
        InventoryState inventory, Guid? weapon, WornGear<Guid> worn = default)
    {
        ArgumentNullException.ThrowIfNull(inventory);

        // The capacity is the slot count, the most entries the loop can add.
        List<InventoryEntry> entries = new(inventory.Slots.Length);
        foreach (SlotState slot in inventory.Slots)
        {
            // Empty slots are skipped, so an entry's index is its place among filled slots, not
            // its slot number.
            if (slot.Count > 0)
            {
                // Only slots holding gear can be in use; plain stacks are never marked.
                entries.Add(new InventoryEntry(
                    slot.Item, slot.Count, slot.Gear,
                    Equipped: slot.Gear is { } g && (g.Id == weapon || worn.Contains(g.Id))));
            }
        }

        return entries;
    }

    /// <summary>
    /// How many slots to show: a given slot count, never fewer than the
    /// entries; otherwise whole rows of six columns, at least three rows.
    /// </summary>
    public static int SlotCount(int entries, int slots = int.MaxValue)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(entries);

        if (slots != int.MaxValue)
        {
            // A given count is kept unless there are more entries; 20 slots with 23 entries show
            // 23.
            return System.Math.Max(slots, entries);
        }

        // Rounds up to whole rows of six, then raises the count to 18: 19 entries give 24 slots,
        // while 5 or 0 give 18.
        return System.Math.Max(MinSlots, (entries + Columns - 1) / Columns * Columns);
    }
}
