/*
 * Holds one island's mutable state: three inventories (storage, bag, worn equipment) whose
 * capacities are recomputed from the content's progression tables whenever a container level
 * changes, skill experience raised by talent percentages with fractional remainders carried
 * between calls, collection counts, a ledger of items waiting for room, and placed objects keyed
 * by id. Ids come from AllocateObjectId before Add, and Replace needs an id that is already
 * placed. Gear lookups search equipment, then bag, then storage. PlacedObject is the per-object
 * record that MemoryPack serializes; its offset constants set the on-ground threshold.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Game.Core.Content;
using Game.Core.Progression;
using MemoryPack;

namespace Game.Core.Island;

/// <summary>The mutable island document edited through commands.</summary>
public sealed class IslandState
{
    /// <summary>
    /// Fraction of the gathering talent bonus not yet granted; Boosted adds it to the next bonus so
    /// small percentages on small gains still add up to whole points.
    /// </summary>
    private double _gatheringRest;
    private double _craftingRest;
    /// <summary>
    /// Sorted by id, so Objects enumerates in ascending id order.
    /// </summary>
    private readonly SortedDictionary<uint, PlacedObject> _objects = [];
    /// <summary>
    /// Only changed through BagLevel, whose setter recomputes capacities.
    /// </summary>
    private int _bagLevel = 1;
    private int _storageLevel = 1;

    public int Level { get; set; } = 1;

    /// <summary>The value of <see cref="Layout"/> before a layout is chosen.</summary>
    public const string Unchosen = "";

    /// <summary>
    /// Ranks are always positive, because SetTalentRank removes a node instead of storing zero or
    /// less.
    /// </summary>
    private readonly Dictionary<string, int> _talents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _collected = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts stay at least 1: every path that would bring an entry to zero removes it.
    /// </summary>
    private readonly Dictionary<ItemId, int> _overflow = [];

    /// <summary>
    /// Settable from outside; a value at or below an id already placed makes Add throw when that id
    /// is allocated again.
    /// </summary>
    public uint NextObjectId { get; set; } = 1;

    public IslandState(Inventory storage, Inventory? bag = null)
    {
        Storage = storage ?? throw new ArgumentNullException(nameof(storage));
        // Bag and equipment share the storage's content, so lookups through Storage.Content also
        // describe their items.
        Bag = bag ?? new Inventory(storage.Content);
        Equipment = new Inventory(storage.Content);
        // Runs after Bag is assigned, because SetCaps writes Bag.Capacity.
        SetCaps();
    }

    public IReadOnlyDictionary<uint, PlacedObject> Objects => _objects;

    /// <summary>The Storage - Stock and what is bought with Diamonds.</summary>
    public Inventory Storage { get; }

    /// <summary>The "Cintura". Its own inventory, just as small, but nothing buys more room nor a skin.</summary>
    public Inventory Bag { get; }

    /// <summary>The worn equipment - a collection of what has a slot.</summary>
    public Inventory Equipment { get; }

    /// <summary>
    /// Every container other than Bag maps to Storage; Equipment is never returned here.
    /// </summary>
    public Inventory InventoryOf(Container container) => container switch
    {
        Container.Bag => Bag,
        _ => Storage,
    };

    /// <summary>The sum of the versions - it changes when anything changes</summary>
    public int InventoryVersion => Storage.Version + Bag.Version + Equipment.Version;

    /// <summary>The inventory of the piece - or <c>null</c> if there is none.</summary>
    public Inventory? HolderOf(Guid id)
        => Equipment.SlotOf(id) >= 0 ? Equipment
         : Bag.SlotOf(id) >= 0 ? Bag
         : Storage.SlotOf(id) >= 0 ? Storage
         : null;

    /// <summary>
    /// Succeeds only when some inventory holds the piece and its item has a Gear definition in the
    /// content; a held piece without one gives false.
    /// </summary>
    public bool TryGetGear(Guid id, [MaybeNullWhen(false)] out GearItem gear)
    {
        var inventory = HolderOf(id);
        if (inventory != null && inventory.TryGetGear(id, out gear) && Storage.Content[gear.Item].Gear != null)
            return true;
        // Reset so a piece without a gear definition is not handed back on failure.
        gear = null;
        return false;
    }

    /// <summary>All the gear - what is worn, then the "Cintura", then the Storage.</summary>
    public IReadOnlyList<GearItem> AllGear
        => [.. Equipment.Gear, .. Bag.Gear, .. Storage.Gear];

    /// <summary>All the pieces - what is worn, then the "Cintura", then the Storage.</summary>
    public IReadOnlyList<GearItem> AllPieces
        => [.. Equipment.Pieces, .. Bag.Pieces, .. Storage.Pieces];

    /// <summary>The "Cintura" and the Storage each have their own level.</summary>
    public int BagLevel
    {
        get => _bagLevel;
        // Capacity is recomputed on every set, even when the level does not change.
        set { _bagLevel = value; SetCaps(); }
    }

    public int StorageLevel
    {
        get => _storageLevel;
        set { _storageLevel = value; SetCaps(); }
    }

    public int LevelOf(Container container) => container switch
    {
        Container.Bag => BagLevel,
        _ => StorageLevel,
    };

    /// <summary>Adjusts the capacities to the levels obtained - live.</summary>
    private void SetCaps()
    {
        // Both sizes come from the same table, keyed by container and level.
        var progression = Storage.Content.Progression;
        Bag.Capacity = progression.SizeOf(Container.Bag, _bagLevel);
        Storage.Capacity = progression.SizeOf(Container.Storage, _storageLevel);
    }

    /// <summary>The weapon worn - <c>null</c> if there is no fishing rod.</summary>
    public Guid? EquippedGear { get; set; }

    /// <summary>All at once for the paper doll - what has a worn slot. Does not replace <see cref="EquippedGear"/> (Rod, combat).</summary>
    public WornGear<Guid> Worn { get; set; }

    /// <summary>
    /// True when the piece is the equipped weapon or occupies any worn slot.
    /// </summary>
    public bool IsEquipped(Guid gear) => EquippedGear == gear || Worn.Contains(gear);

    /// <summary>The island layout - the answer to "which target does the season lead you to".</summary>
    public string Layout { get; set; } = Unchosen;

    /// <summary>The layout can be chosen only while it is still <see cref="Unchosen"/>.</summary>
    public bool CanChooseLayout => Layout == Unchosen;

    /// <summary>The progress through the letters - ordinary save.</summary>
    public LetterProgress Letters { get; set; }

    public string Name { get; set; }

    public long GatheringXp { get; set; }
    public long CraftingXp { get; set; }

    /// <summary>
    /// Gathering reads GatheringXp; every other skill reads CraftingXp.
    /// </summary>
    public int SkillLevel(Skill skill) => Storage.Content.Progression
        .LevelOf(skill, skill == Skill.Gathering ? GatheringXp : CraftingXp).Level;

    /// <summary>
    /// Boosted returns 0 for zero or negative input, so these calls never lower experience.
    /// </summary>
    public void AddGatheringXp(long xp) => GatheringXp += Boosted(xp, TalentPerk.GatheringXp, ref _gatheringRest);
    public void AddCraftingXp(long xp) => CraftingXp += Boosted(xp, TalentPerk.CraftingXp, ref _craftingRest);

    /// <summary>
    /// Adds the percentage bonus of the talents; the fractional part is carried in the accumulator of the line.
    /// A bonus that is not positive leaves the experience unchanged.
    /// </summary>
    private long Boosted(long xp, TalentPerk perk, ref double rest)
    {
        // Returning 0 also leaves the carried fraction untouched.
        if (xp <= 0)
            return 0;
        var percent = Storage.Content.Talents.Perk(_talents, perk);
        // With no bonus the remainder is neither used nor cleared, so it waits for a later boosted
        // gain.
        if (percent <= 0)
            return xp;

        // Example: xp 7 at 15% with no remainder gives 1.05, so 1 point is added and 0.05 carried;
        // the next identical call gives 1.1, adds 1 and carries 0.1.
        var exact = xp * percent / 100.0 + rest;
        // The small epsilon keeps a value such as 2.9999999999 from flooring to 2.
        var added = (long)Math.Floor(exact + 1e-9);
        // Max keeps the remainder from going negative when the epsilon rounded up.
        rest = Math.Max(0, exact - added);
        return xp + added;
    }

    /// <summary>
    /// The levels spent, by node id - ordinary save, starts empty.
    /// </summary>
    public IReadOnlyDictionary<string, int> Talents => _talents;

    /// <summary>Sets the level of a node - 0 withdraws it (withdrawing hands the levels back).</summary>
    public void SetTalentRank(string node, int rank)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A rank of zero or below removes the node, so Talents never lists an unspent node.
        if (rank > 0)
            _talents[node] = rank;
        else
            _talents.Remove(node);
    }

    /// <summary>Clears the tree - every level returns to the defaults, the levels to be spent were already kept in the Storage.</summary>
    public void ClearTalents() => _talents.Clear();

    /// <summary>Cumulative counts of the collections, progress - ordinary save.</summary>
    public IReadOnlyDictionary<string, long> Collected => _collected;

    /// <summary>Registers the item if it belongs to a collection.</summary>
    public void Collect(ItemId item, long count)
    {
        // Only when Counted yields a collection and amount is the count added; items outside every
        // collection change nothing.
        if (Storage.Content.Collections.Counted(Storage.Content, item, count) is (var collection, var amount))
            AddCollected(collection, amount);
    }

    public long AddCollected(string collection, long count)
    {
        ArgumentNullException.ThrowIfNull(collection);
        // Count must be at least 1; checked throws OverflowException instead of wrapping past
        // long.MaxValue. Returns the new total.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        return _collected[collection] = checked(_collected.GetValueOrDefault(collection) + count);
    }

    /// <summary>What could not be kept when gathering/crafting - over time; it is settled when there is room again.</summary>
    public IReadOnlyDictionary<ItemId, int> Overflow => _overflow;

    public void AddOverflow(ItemId item, int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        // Same rules as AddCollected, here in int range.
        _overflow[item] = checked(_overflow.GetValueOrDefault(item) + count);
    }

    /// <summary>Takes up to <paramref name="count"/> of the item out of the overflow - returns how many were taken.</summary>
    public int TakeOverflow(ItemId item, int count)
    {
        // A missing item or a count of zero or less takes nothing and changes nothing.
        var taken = Math.Min(count, _overflow.GetValueOrDefault(item));
        if (taken <= 0)
            return 0;
        // Removing at exactly the held amount keeps every stored count above zero.
        if (taken == _overflow[item])
            _overflow.Remove(item);
        else
            _overflow[item] -= taken;
        return taken;
    }

    /// <summary>Tries to keep the overflow again - <c>true</c> if something left it.</summary>
    public bool SettleOverflow()
    {
        var changed = false;
        // Iterates a snapshot, since the loop removes and rewrites entries.
        foreach (var (item, count) in _overflow.ToArray())
        {
            // Only the storage receives overflow, never the bag; AddUpTo returns how many were
            // kept.
            var kept = Storage.AddUpTo(item, count);
            if (kept == 0)
                continue;
            changed = true;
            // Example: count 10 with 4 kept leaves 6 in the ledger; 10 kept removes the entry.
            if (kept == count)
                _overflow.Remove(item);
            else
                _overflow[item] = count - kept;
        }
        return changed;
    }

    public Vector3 PlayerPosition { get; set; }
    public float PlayerYaw { get; set; }

    /// <summary>Reserves the next object identifier. Identifiers are never reused.</summary>
    public uint AllocateObjectId() => NextObjectId++;

    public void Add(PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // A duplicate id throws and leaves the placed object unchanged.
        if (!_objects.TryAdd(obj.Id, obj))
            throw new ArgumentException($"An object with id {obj.Id} is already placed.", nameof(obj));
    }

    public void Replace(PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Replace never adds; an unknown id throws instead.
        if (!_objects.ContainsKey(obj.Id))
            throw new KeyNotFoundException($"No object has id {obj.Id}.");
        _objects[obj.Id] = obj;
    }

    /// <summary>
    /// NextObjectId is not touched here, so a removed object's id is not handed out again.
    /// </summary>
    public bool Remove(uint objectId) => _objects.Remove(objectId);
}

/// <summary>
/// The restored state of one placed object. State quantities are deliberately omitted;
/// they are derived from the object kind, its level, and <see cref="Since"/>.
/// </summary>
/// <param name="OffsetY">The cell's elevation, 1/16 m per step (<see cref="MaxOffsetY"/>). 0 = <b>fitted into the terrain</b>: the piece takes the shape of the cell and the slopes around it - the castaway yard. Different from 0 is <b>off the ground</b> (an ornament afloat): it is drawn as height and stays out of the ground's mesh.</param>
/// <param name="Boost">
/// The qualifiers of a productive piece. The decoratives and the facilities do not carry it.
/// </param>
/// <param name="Hopper">
/// The piece's own hopper - the universal network. Only a piece with its <b>own</b> hopper has it; the others take
/// the product out and load from the hopper of the first one found on the island, nearest first.
/// </param>
/// <param name="Rotation">The world rotation the shell was placed with, in right angles (0-3), counter-clockwise seen from above. The shell is oriented with it, and the direction of the elevator (up/down) turns with it - the behaviour is defined in the forward direction of the piece. Only the productions carry it.</param>
[MemoryPackable(GenerateType.Object)]
public sealed partial record PlacedObject(
    uint Id,
    ObjectKindId Kind,
    int CellX,
    int CellZ,
    int Level,
    DateTimeOffset Since,
    DateTimeOffset? HarvestedAt,
    int OffsetY = 0,
    ProducerBoost? Boost = null,
    WorkshopHopper? Hopper = null,
    int Rotation = 0)
{
    /// <summary>The half-extent of the offset: ±64 m.</summary>
    public const int MaxOffsetY = 1024;
    /// <summary>The step of the offset - 1/16 m.</summary>
    public const int OffsetStepsPerMetre = 16;

    /// <summary>Under this the ornament has not left the ground: it stays in the terrain's mesh.</summary>
    public const int OffGroundOffsetY = 64;

    /// <summary>Is it <b>on the ground</b>? (Otherwise an ornament afloat, drawn as height.)</summary>
    public static bool OnGround(int offsetY) => Math.Abs(offsetY) < OffGroundOffsetY;
}
