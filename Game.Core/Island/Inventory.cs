/*
 * Keeps a bag as a list of slots plus a per-item total of counted items, and routes slot writes
 * through Set so the two agree. Additions go through Room and Fill, which top up partial stacks
 * under the capacity before opening empty slots, while Force and ForceAdd also append slots past
 * it. Costs are checked by Has or CanPay before TryRemove or TryPay take anything, so a failed
 * check leaves the bag untouched. Transfer moves stacks within or between bags, Sort rebuilds the
 * slot list, and ToState and FromState keep slot positions, contents and capacity.
 */
using System.Diagnostics.CodeAnalysis;
using Game.Core.Content;

namespace Game.Core.Island;

/// <summary>A stack container: <see cref="Capacity"/> slots (stacks and gear pieces alike), with
/// counted items also held in a per-item total so bulk queries are linear in item count rather
/// than in bag size. Every mutation bumps <see cref="Version" />.</summary>
public sealed class Inventory
{
    /// <summary>
    /// Supplies item definitions for stack sizes, tier lines, kinds and gear data, and its item
    /// count sizes _counts.
    /// </summary>
    private readonly ContentRegistry _content;
    /// <summary>
    /// Totals of counted items, indexed by the item id's value; gear pieces are never included.
    /// Only Set changes it, so any direct write to _slots must keep every item's total unchanged.
    /// </summary>
    private readonly int[] _counts;

    public Inventory(ContentRegistry content)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        // One total per defined item, so every item id's value must stay below the registry's item
        // count; Index enforces that.
        _counts = new int[content.Items.Count];
    }

    /// <summary>Bumped by every mutation.</summary>
    public int Version { get; private set; }

    /// <summary>The held items' definitions.</summary>
    public ContentRegistry Content => _content;
    /// <summary>Slots available before additions stop fitting: never negative, starts at int.MaxValue.</summary>
    public int Capacity { get => _capacity; set => SetCapacity(value); }
    /// <summary>Slots currently open, stacks and gear pieces alike.</summary>
    public int SlotCount => _slots.Count;
    /// <summary>Slot <paramref name="slot"/>'s stack, empty past the last one.</summary>
    public Slot this[int slot] { get { ArgumentOutOfRangeException.ThrowIfNegative(slot); return slot < _slots.Count ? _slots[slot] : default; } }
    /// <summary>Slots holding something.</summary>
    public int UsedSlots => _slots.Count(s => !s.IsEmpty);
    /// <summary>Unused slots under the capacity.</summary>
    public int FreeSlots
    {
        get
        {
            var used = 0L;
            // Only slots under both the list length and the capacity are counted. Slots left past
            // the capacity neither use nor free room here, although UsedSlots counts them.
            for (var i = 0; i < Math.Min(_slots.Count, _capacity); i++)
                if (!_slots[i].IsEmpty) used++;
            // Holes and not-yet-opened positions both count as free: capacity 10 with three slots,
            // the middle one empty, gives 10 - 2 = 8.
            return (int)Math.Min(int.MaxValue, _capacity - used);
        }
    }
    /// <summary>Held pieces whose item is defined as gear, in slot order.</summary>
    public IReadOnlyList<GearItem> Gear => [.. Pieces.Where(p => _content[p.Item].Gear is not null)];
    /// <summary>Held gear pieces, in slot order.</summary>
    public IReadOnlyList<GearItem> Pieces => [.. _slots.Where(s => s.Gear is not null).Select(s => s.Gear!)];

    /// <summary>Held <paramref name="item" />s.</summary>
    public int Count(ItemId item) => _counts[Index(item)];
    /// <summary>How many <paramref name="item" />s would fit: topping up the partial stacks already in use, then opening fresh ones up to the capacity, and nothing more. Capped so the held total stays within int.MaxValue.</summary>
    public int Room(ItemId item)
    {
        // Example: stack size 20, one stack of 15 under the capacity and 2 free slots gives 5 + 2
        // × 20 = 45.
        var room = TopUpRoom(item) + (long)FreeSlots * StackSize(item);
        // The cap keeps Count plus any add within int.MaxValue, so an item already held
        // 2,147,483,600 times has room for at most 47.
        return (int)Math.Min(int.MaxValue - (long)Count(item), room);
    }
    /// <summary>Whether <paramref name="stacks" /> (merged per item) and <paramref name="gear" /> pieces would all fit: topping up the partial stacks first, each extra piece needing a slot.</summary>
    public bool Fits(IReadOnlyList<ItemStack> stacks, int gear = 0)
    {
        ArgumentNullException.ThrowIfNull(stacks);
        var slots = 0L;
        // Rows of the same item are merged before they are measured, so two rows of 15 count as 30
        // against the top-up room.
        foreach (var item in stacks.Select(s => s.Item).Distinct())
        {
            var total = 0L;
            foreach (var stack in stacks)
                if (stack.Item == item) total += stack.Count >= 0 ? stack.Count : throw new ArgumentOutOfRangeException(nameof(stacks), stack.Count, "A count is negative.");
            var overflow = total - TopUpRoom(item);
            // Ceiling division: stack size 20, top-up room 5 and a merged total of 30 leave 25,
            // which need (25 + 19) / 20 = 2 new slots; zero or less needs none.
            if (overflow > 0) slots += (overflow + StackSize(item) - 1) / StackSize(item);
        }

        // Each gear piece takes a whole slot of its own and never tops anything up.
        return slots + gear <= FreeSlots;
    }

    /// <summary>Adds <paramref name="count" /> iff it fits: existing stacks first, then empty slots up to the capacity. True if added.</summary>
    public bool TryAdd(ItemId item, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // Checking Room first makes the add all-or-nothing; a zero count succeeds without bumping
        // Version.
        if (count > Room(item)) return false;
        if (Fill(item, count) > 0) Version++;
        return true;
    }

    /// <summary>Fills what fits: topping stacks up, then empty slots up to the capacity, returning how many fit (less than <paramref name="count" /> when it doesn't all fit).</summary>
    public int AddUpTo(ItemId item, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        var added = Fill(item, Math.Min(count, Room(item)));
        if (added > 0) Version++;
        return added;
    }

    /// <summary>Adds <paramref name="count" /> regardless of the capacity, opening new slots past it.</summary>
    public void ForceAdd(ItemId item, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (count == 0) return;
        // Force uses the room under the capacity first and appends new slots only for what is
        // left.
        Force(item, count);
        Version++;
    }
    /// <summary>Whether the inventory holds <paramref name="cost" /> in full.</summary>
    public bool Has(IReadOnlyList<ItemStack> cost)
    {
        ArgumentNullException.ThrowIfNull(cost);
        // Every count is validated before any total is compared, so a negative row throws even
        // when an earlier row already falls short.
        for (var i = 0; i < cost.Count; i++)
            ArgumentOutOfRangeException.ThrowIfNegative(cost[i].Count, nameof(cost));
        for (var i = 0; i < cost.Count; i++)
        {
            // Rows naming the same item are summed, so two rows of 3 need 6 held; the long sum
            // keeps large counts from overflowing.
            var need = 0L;
            for (var j = 0; j < cost.Count; j++)
                if (cost[j].Item == cost[i].Item) need += cost[j].Count;
            if (Count(cost[i].Item) < need) return false;
        }

        return true;
    }

    /// <summary>The held value of <paramref name="item" />'s tier line, counted in units of that item.</summary>
    public long Worth(ItemId item)
    {
        var line = _content.TierLine(item);
        // Value is in tier-0 units and is divided down, rounding toward zero. Holding 150, 2 and 1
        // of tiers 0, 1 and 2 gives 150 + 200 + 10000 = 10350, so the tier-1 item's worth is 103.
        return Value(line) / Unit(Tier(line, item));
    }

    /// <summary>Whether the inventory holds the value of <paramref name="cost" />, billing each item against the whole of its tier line.</summary>
    public bool CanPay(IReadOnlyList<ItemStack> cost)
    {
        ArgumentNullException.ThrowIfNull(cost);
        for (var i = 0; i < cost.Count; i++)
            ArgumentOutOfRangeException.ThrowIfNegative(cost[i].Count, nameof(cost));
        for (var i = 0; i < cost.Count; i++)
        {
            // Every row whose item sits on this line is billed against the line's pooled value. A
            // cost of 50 tier-0 plus 1 tier-1 needs 150; holding only 2 tier-1 (value 200) can pay
            // it.
            var line = _content.TierLine(cost[i].Item);
            var need = 0L;
            for (var j = 0; j < cost.Count; j++)
            {
                var tier = Tier(line, cost[j].Item);
                // Rows from other lines get tier -1 and add nothing here.
                if (tier >= 0) need += cost[j].Count * Unit(tier);
            }

            if (Value(line) < need) return false;
        }

        return true;
    }

    /// <summary>Takes <paramref name="cost" /> in full, paying from each item's own tier down, then from the lowest tier up and handing back change; false and untouched if it can't.</summary>
    public bool TryPay(IReadOnlyList<ItemStack> cost)
    {
        // The whole cost is checked before anything is taken, so a false return leaves the bag as
        // it was.
        if (!CanPay(cost)) return false;
        var paid = false;
        foreach (var row in cost)
        {
            if (row.Count == 0) continue;
            paid = true;
            var line = _content.TierLine(row.Item);
            var tier = Tier(line, row.Item);
            // Debt is kept in tier-0 units throughout.
            var debt = row.Count * Unit(tier);
            // First pass: from the row's own tier downward, take only whole units that do not
            // overshoot. A debt of 250 takes up to 2 of tier 1, then 50 of tier 0.
            for (var i = tier; i >= 0 && debt > 0; i--) debt -= Take(line[i], Math.Min(Count(line[i]), debt / Unit(i))) * Unit(i);
            // Second pass: whatever is still owed is taken from the lowest tier upward, rounding
            // up at each tier, so at most one take overshoots.
            for (var i = 0; i < line.Count && debt > 0; i++)
            {
                // Rounding up: a debt of 70 against tier 2 asks for (70 + 9999) / 10000 = 1 unit.
                var taken = Take(line[i], Math.Min(Count(line[i]), (debt + Unit(i) - 1) / Unit(i))) * Unit(i);
                if (taken <= debt)
                {
                    debt -= taken;
                }
                else
                {
                    // Change: hand the overshoot back as the lowest tiers it splits into.
                    var change = taken - debt;
                    // The overshoot is less than one unit of the tier taken, so its base-100
                    // digits fit into the tiers below it. Taking 10000 for a debt of 70 leaves
                    // 9930 and hands back 30 of tier 0 and 99 of tier 1.
                    for (var j = 0; change > 0; j++)
                    {
                        // Force places change even past the capacity; a zero digit adds nothing.
                        Force(line[j], (int)(change % 100));
                        change /= 100;
                    }
                    debt = 0;
                }
            }
        }
        if (paid) Version++;
        return true;
    }

    /// <summary>Takes <paramref name="cost" />'s exact items in full, or nothing if any falls short; capacity never comes into it because this only removes items.</summary>
    public bool TryRemove(IReadOnlyList<ItemStack> cost)
    {
        // Has has already confirmed every merged total, so each Take below can be met from held
        // stacks.
        if (!Has(cost)) return false;
        var removed = 0;
        for (var i = 0; i < cost.Count; i++)
        {
            Take(cost[i].Item, cost[i].Count);
            removed += cost[i].Count;
        }

        if (removed > 0) Version++;
        return true;
    }

    /// <summary>Adds a gear piece in the first free slot; throws if its id is already held.</summary>
    public void AddGear(GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(gear);
        if (SlotOf(gear.Id) >= 0) throw new ArgumentException($"The gear {gear.Id} is already in the inventory.", nameof(gear));
        // FirstFree gives the lowest empty slot under the capacity, or else the position after the
        // last slot.
        Set(FirstFree(), new Slot(gear.Item, 1, gear));
        Version++;
    }

    /// <summary>Held gear with <paramref name="id" />.</summary>
    public bool TryGetGear(Guid id, [MaybeNullWhen(false)] out GearItem gear)
    {
        var slot = SlotOf(id);
        // A missing id gives slot -1 and a null piece.
        gear = slot >= 0 ? _slots[slot].Gear : null;
        return gear is not null;
    }

    /// <summary>The slot holding gear with <paramref name="id" />.</summary>
    public int SlotOf(Guid id) => _slots.FindIndex(s => s.Gear?.Id == id);

    /// <summary>Replaces the held gear with <paramref name="gear"/>'s id, in its slot.</summary>
    public void ReplaceGear(GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(gear);
        var slot = SlotOf(gear.Id);
        if (slot < 0) throw new KeyNotFoundException($"The gear {gear.Id} is not in the inventory.");
        // The piece keeps its position; _counts is unaffected because gear slots are never
        // totalled.
        Set(slot, new Slot(gear.Item, 1, gear));
        Version++;
    }

    /// <summary>Empties the slot of the gear with <paramref name="id" />.</summary>
    public bool RemoveGear(Guid id)
    {
        var slot = SlotOf(id);
        if (slot < 0) return false;
        Set(slot, default);
        // Trim drops trailing empty slots, so SlotCount shrinks when the last slot is emptied.
        Trim();
        Version++;
        return true;
    }

    /// <inheritdoc cref="Transfer" />
    public bool Move(int from, int to, int count) => Transfer(this, from, this, to, count);

    /// <summary>Moves <paramref name="count" /> of slot <paramref name="fromSlot" />'s stack or gear piece in
    /// <paramref name="from" /> to slot <paramref name="toSlot" /> in <paramref name="to" />: an
    /// empty target takes the count outright, a target with the same item and no gear on either
    /// side tops its stack up to the stack size, anything else swaps the two slots when the whole
    /// stack moves. <paramref name="toSlot" /> may be -1 to mean "any slot with room" in another
    /// inventory: a gear piece into its first free slot, a counted stack topping up and filling
    /// whatever fits.</summary>
    public static bool Transfer(Inventory from, int fromSlot, Inventory to, int toSlot, int count)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        if (fromSlot < 0 || fromSlot >= from._slots.Count) return false;
        var take = from._slots[fromSlot];
        // A gear slot's count is 1, so a gear piece can only move whole.
        if (take.IsEmpty || count < 1 || count > take.Count) return false;
        var same = ReferenceEquals(from, to);
        if (toSlot == -1)
        {
            // Within one bag, "any slot" means nothing.
            if (same) return false;
            if (take.Gear is not null)
            {
                if (to.FreeSlots == 0) return false;
                // FreeSlots above zero means an empty slot under the capacity or a list shorter
                // than the capacity, so the piece always lands under the capacity.
                toSlot = to.FirstFree();
            }
            else
            {
                // A partial move counts as success; the source keeps the rest, and Set empties it
                // at zero.
                var placed = to.Fill(take.Item, Math.Min(count, to.Room(take.Item)));
                if (placed == 0) return false;
                from.Set(fromSlot, take with { Count = take.Count - placed });
                from.Changed();
                to.Changed();
                return true;
            }
        }
        // An explicit target must be under the target's capacity but may lie past its last slot,
        // in which case Set extends the list.
        if (toSlot < 0 || toSlot >= to._capacity) return false;
        if (same && toSlot == fromSlot) return true;    // nothing to move, but not a failure either
        var give = to[toSlot];
        if (give.IsEmpty)
        {
            to.Set(toSlot, take with { Count = count });
            from.Set(fromSlot, take with { Count = take.Count - count });
        }
        else if (take.Gear is null && give.Gear is null && take.Item == give.Item)
        {
            // Example: stack size 20, target holding 15, moving 10 adds 5 and the source keeps 5.
            var added = Math.Min(count, to.StackSize(take.Item) - give.Count);
            if (added <= 0) return false;    // target's stack already full
            to.Set(toSlot, give with { Count = give.Count + added });
            from.Set(fromSlot, take with { Count = take.Count - added });
        }
        else if (count == take.Count)
        {
            // A swap needs both slots whole, so no stack is split into a slot holding something
            // else.
            to.Set(toSlot, take);
            from.Set(fromSlot, give);
        }
        else
        {
            return false;    // can't split across a mismatch; the whole stack moves or nothing does
        }

        // Changed trims and bumps Version; within one bag it runs once.
        from.Changed();
        if (!same) to.Changed();
        return true;
    }

    /// <summary>Compacts everything down to the front: counted stacks merged per item and split
    /// at the stack size, tiered lines first in line and tier order, other items by kind then id;
    /// gear pieces after, those defined as gear first, by slot, descending rarity, descending
    /// level, item id and finally the instance's Id.</summary>
    public void Sort()
    {
        var sorted = new List<Slot>(_slots.Count);
        // Ids come from the totals, so scattered stacks of one item merge into one run.
        foreach (var item in Enumerable.Range(0, _counts.Length).Where(i => _counts[i] > 0).Select(i => new ItemId((ushort)i)).OrderBy(StackOrder))
        {
            var count = _counts[item.Value];
            var stack = StackSize(item);
            while (count > 0)
            {
                // Splitting at the stack size: 45 with stack size 20 gives 20, 20 and 5.
                sorted.Add(new(item, Math.Min(count, stack), null));
                count -= stack;
            }
        }
        // False sorts before true, so pieces defined as gear come first; for the rest the fallback
        // slot and rarity tie, and level, item id and Id settle the order.
        foreach (var gear in Pieces.OrderBy(g => _content[g.Item].Gear is null).ThenBy(g => _content[g.Item].Gear?.Slot ?? GearSlot.Weapon).ThenByDescending(g => _content[g.Item].Gear?.Rarity ?? 0).ThenByDescending(g => g.Level).ThenBy(g => g.Item.Value).ThenBy(g => g.Id))
            sorted.Add(new(gear.Item, 1, gear));

        // Record equality slot by slot; an unchanged order leaves Version alone.
        if (sorted.SequenceEqual(_slots)) return;
        // Written directly, not through Set: totals stay right because merging and splitting keep
        // every count, and the result ignores the capacity, so a crowded bag may still reach past
        // it.
        _slots.Clear();
        _slots.AddRange(sorted);
        Version++;
    }

    private (int Band, int First, int Second) StackOrder(ItemId item)
    {
        var line = _content.TierLine(item);
        // Tuples compare in order: band 0 puts tiered lines first, grouped by the line's first
        // item id and then by tier; items on single-item lines follow, by kind and then id.
        return line.Count <= 1 ? (Band: 1, (int)_content[item].Kind, (int)item.Value) : (Band: 0, (int)line[0].Value, Tier(line, item));
    }

    /// <summary>A snapshot usable for save and restore: every slot in order with its gear, count 0 for an empty one, plus the capacity. Bumps nothing.</summary>
    public InventoryState ToState() => new([.. _slots.Select(s => new SlotState(s.Item, s.Count, s.Gear))], _capacity);
    /// <summary>Rebuilds an inventory out of its state; throws on an item the install doesn't know, a stack over its size, or a repeated gear id.</summary>
    public static Inventory FromState(ContentRegistry content, InventoryState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Capacity goes through its setter, so a negative value throws; the slots placed below are
        // not checked against it.
        var restored = new Inventory(content) { Capacity = state.Capacity };
        var ids = new HashSet<Guid>();
        for (var i = 0; i < state.Slots.Length; i++)
        {
            var row = state.Slots[i];
            if (row.Count <= 0) continue;    // empty slots stay empty
            if (row.Gear is { } gear)
            {
                if (!ids.Add(gear.Id)) throw new ArgumentException($"Two gear pieces share the id {gear.Id}.", nameof(state));
                // A gear row is restored with count 1 whatever count the row carries.
                restored.Set(i, new Slot(gear.Item, 1, gear));
                continue;
            }

            // StackSize validates the id first, so an unknown item throws
            // ArgumentOutOfRangeException before the size check.
            if (row.Count > restored.StackSize(row.Item)) throw new ArgumentException($"{row.Count} of item {row.Item.Value} exceed its stack size.", nameof(state));
            restored.Set(i, new Slot(row.Item, row.Count, null));
        }

        restored.Trim();
        return restored;
    }

    /// <summary>
    /// The id is validated before the registry lookup.
    /// </summary>
    private int StackSize(ItemId item) => ContainerRules.StackSizeOf(_content[new ItemId((ushort)Index(item))]);
    private long TopUpRoom(ItemId item)
    {
        var size = StackSize(item);
        var room = 0L;
        for (var i = 0; i < Math.Min(_slots.Count, _capacity); i++)
        {
            var slot = _slots[i];
            // Only partial stacks under the capacity add room; a full stack adds 0.
            if (slot.Gear is null && slot.Count > 0 && slot.Item == item) room += size - slot.Count;
        }

        return room;
    }
    private int Fill(ItemId item, int count)
    {
        var stack = StackSize(item);
        var left = count;
        // First pass: top up partial stacks under the capacity.
        for (var i = 0; i < Math.Min(_slots.Count, _capacity) && left > 0; i++)
        {
            var slot = _slots[i];
            if (slot.Gear is not null || slot.Count == 0 || slot.Item != item || slot.Count >= stack) continue;
            var put = Math.Min(left, stack - slot.Count);
            Set(i, slot with { Count = slot.Count + put });
            left -= put;
        }
        // Second pass: reuse holes, then open new positions up to the capacity; Set extends the
        // list when i equals its length.
        for (var i = 0; i < _capacity && left > 0; i++)
        {
            if (i < _slots.Count && !_slots[i].IsEmpty) continue;
            var put = Math.Min(left, stack);
            Set(i, new Slot(item, put, null));
            left -= put;
        }

        // Returns how many were placed; Fill never checks Room itself, so callers limit the count
        // or place the rest with Force.
        return count - left;
    }

    private void Force(ItemId item, int count)
    {
        var stack = StackSize(item);
        var left = count - Fill(item, count);
        while (left > 0)
        {
            // Whatever Fill could not place is appended after the last slot, past the capacity if
            // need be: 45 with stack size 20 and no room gives 20, 20 and 5.
            Set(_slots.Count, new Slot(item, Math.Min(left, stack), null));
            left -= stack;
        }
    }

    private long Take(ItemId item, long count)
    {
        // Taking from the back leaves the front stacks full, and Trim then drops an emptied tail.
        var rest = count;    // from the back down to the front
        for (var i = _slots.Count - 1; i >= 0 && rest > 0; i--)
        {
            var slot = _slots[i];
            if (slot.Gear is not null || slot.Count == 0 || slot.Item != item) continue;
            var taken = (int)Math.Min(rest, slot.Count);
            Set(i, slot with { Count = slot.Count - taken });
            rest -= taken;
        }

        Trim();
        // Returns the requested count, not the amount found; callers never ask for more than
        // Count.
        return count;
    }
    private long Value(IReadOnlyList<ItemId> line)
    {
        var value = 0L;
        for (var i = 0; i < line.Count; i++) value += (long)Count(line[i]) * Unit(i);

        return value;
    }
    private static int Tier(IReadOnlyList<ItemId> line, ItemId item)
    {
        // -1 when the item is not on the line.
        for (var i = 0; i < line.Count; i++) if (line[i] == item) return i;

        return -1;
    }
    private static long Unit(int index)
    {
        var unit = 1L;
        // 100 to the power of the tier: tier 2 is 10000, and any tier below 0 is 1.
        for (var i = 0; i < index; i++) unit *= 100;

        return unit;
    }
    private int FirstFree()
    {
        for (var i = 0; i < Math.Min(_slots.Count, _capacity); i++) if (_slots[i].IsEmpty) return i;

        // No hole under the capacity: the position after the last slot.
        return _slots.Count;
    }
    private void Set(int slot, Slot value)
    {
        // The id is validated before the list changes, so an unknown item leaves the bag
        // untouched.
        if (!value.IsEmpty && value.Gear is null) Index(value.Item);
        while (_slots.Count <= slot) _slots.Add(default);
        var old = _slots[slot];
        // Only counted slots enter the totals; the old slot's count leaves before the new one's
        // arrives.
        if (old.Gear is null && old.Count > 0) _counts[(int)old.Item.Value] -= old.Count;
        if (value.Gear is null && value.Count > 0) _counts[(int)value.Item.Value] += value.Count;
        // A count of zero is stored as default, so empty slots compare equal in Sort's check.
        _slots[slot] = value.IsEmpty ? default : value;
    }
    private void Trim()
    {
        while (_slots.Count > 0 && _slots[^1].IsEmpty) _slots.RemoveAt(_slots.Count - 1);
    }
    private void Changed()
    {
        Trim();
        Version++;
    }

    private int Index(ItemId item)
    {
        if (item.Value >= _counts.Length) throw new ArgumentOutOfRangeException(nameof(item), item.Value, $"Item ids run from 0 to {_counts.Length - 1}.");
        return (int)item.Value;
    }

    private void SetCapacity(int value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        // Setting the same capacity bumps nothing; a lower capacity moves no items, and slots past
        // it stay held.
        if (value == _capacity) return;
        _capacity = value;
        Version++;
    }

    /// <summary>
    /// May be shorter than the capacity, with positions past its end reading as empty, or longer,
    /// after Force or a lowered capacity.
    /// </summary>
    private readonly List<Slot> _slots = new();
    private int _capacity = int.MaxValue;

    /// <summary>One slot: what it holds in counted items (zero when empty) and, for gear, the piece itself.</summary>
    public readonly record struct Slot(ItemId Item, int Count, GearItem? Gear)
    {
        /// <summary>True when the slot holds nothing.</summary>
        public bool IsEmpty => Count == 0;
    }
}
