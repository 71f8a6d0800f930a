/*
 * Holds each kind of game definition in its own table, where a definition's compact number is
 * simply its position in registration order, and looks definitions up by string id or by that
 * number. Items that are compressed from other items are linked into shared tier lines as they are
 * added, so the base item must be registered before anything compressed from it. The other adders
 * accept definitions without checking what they name. Validate runs once everything is in, walks
 * every table and the configured rules, and throws a single exception listing every broken
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Game.Core.Progression;

namespace Game.Core.Content;

/// <summary>
/// Every item, object, recipe and ability of a world, looked up either by
/// id or by a compact integer. A world is assembled in a mod pass: each mod
/// adds what it brings, in an order fixed by the world.
/// </summary>
public sealed class ContentRegistry
{
    /// <summary>
    /// Each table is given a kind word, which its error messages use, and the property that
    /// supplies a definition's string id. The index a table hands back from Add becomes the Value
    /// of the matching typed id.
    /// </summary>
    private readonly Table<ItemDef> _items = new("item", static d => d.Id);
    private readonly Table<ObjectDef> _objects = new("object", static d => d.Id);
    private readonly Table<RecipeDef> _recipes = new("recipe", static d => d.Id);
    private readonly Table<AbilityDef> _abilities = new("ability", static d => d.Id);
    private readonly Table<WeaponKitDef> _kits = new("kit", static d => d.Id);
    private readonly Table<EnemyDef> _enemies = new("enemy", static d => d.Id);
    /// <summary>
    /// Maps an item to the one item compressed from it. AddItem refuses a second entry for the same
    /// lower item, so a tier line never branches.
    /// </summary>
    private readonly Dictionary<ItemId, ItemId> _nextTier = new();
    /// <summary>
    /// Every member of a tier line maps to the same List instance, so growing the line from its top
    /// item also grows the line seen from every lower member. For example, with A, then B
    /// compressed from A, then C compressed from B: B creates {A, B} under both A and B, and C
    /// appends to that list, giving {A, B, C} under all three.
    /// </summary>
    private readonly Dictionary<ItemId, List<ItemId>> _lines = new();

    /// The scaling curves: levels, ability durations, object levels.
    public ProgressionRules Progression { get; init; } = ProgressionRules.None;

    /// The named effects of one set of weapons, the extra effect of a weapon
    /// and the effects loot rolls with. Empty until the scaling is configured.
    public IReadOnlyList<WeaponEffectDef> WeaponEffects { get; init; } =
        Array.Empty<WeaponEffectDef>();

    /// The weapon sets: one ability per set of weapons, one passive per
    /// weapon role, shared by every piece of a set, and four piece sets.
    public IReadOnlyList<WeaponSetDef> WeaponSets { get; init; } = Array.Empty<WeaponSetDef>();

    /// The branches of the tech tree, and how knowing one bumps the rest.
    public TalentRules Talents { get; init; } = TalentRules.None;

    /// The item collections: what donating each tier of each resource fills
    /// up, and the one-time rewards.
    public CollectionRules Collections { get; init; } = CollectionRules.None;

    /// The letters: where each one takes a villager to, what carrying it earns
    /// and what delivering it sells for. The world sets them, like weapon sets.
    public LetterRules Letters { get; set; } = LetterRules.None;

    /// The hand-crafted maps of the island ring, one ring position each. Empty
    /// until the world sets them: a world with no map places its settlement
    /// among the trees itself.
    public IReadOnlyList<IslandMapDef> Islands { get; set; } = Array.Empty<IslandMapDef>();

    /// Which ring position a hand-crafted map sits on, counted from one and 0
    /// for none. Counted in the <c>Islands</c> list, so that a map dropped from
    /// the island mods and its ring position are decided in one place.
    public byte IslandIndex(string id)
    {
        // Searches linearly, so the first map with a matching id wins, and reports its position
        // plus one.
        for (var i = 0; i < Islands.Count; i++)
            if (Islands[i].Id == id) return (byte)(i + 1);
        return 0;
    }

    /// <summary>
    /// These are read-only views over the tables' live lists, so they show later additions too, and
    /// a definition's position in them equals its compact number.
    /// </summary>
    public IReadOnlyList<ItemDef> Items => _items.All;
    public IReadOnlyList<ObjectDef> Objects => _objects.All;
    public IReadOnlyList<RecipeDef> Recipes => _recipes.All;
    public IReadOnlyList<AbilityDef> Abilities => _abilities.All;
    public IReadOnlyList<WeaponKitDef> Kits => _kits.All;
    public IReadOnlyList<EnemyDef> Enemies => _enemies.All;

    /// <summary>
    /// The shared IndexerName gives all six overloads one member name. Each indexes the table
    /// directly with the id's Value, so a number that was never handed out throws instead of
    /// returning null.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("Definition")]
    public ItemDef this[ItemId id] => _items.All[id.Value];
    [System.Runtime.CompilerServices.IndexerName("Definition")]
    public ObjectDef this[ObjectKindId id] => _objects.All[id.Value];
    [System.Runtime.CompilerServices.IndexerName("Definition")]
    public RecipeDef this[RecipeId id] => _recipes.All[id.Value];
    [System.Runtime.CompilerServices.IndexerName("Definition")]
    public AbilityDef this[AbilityId id] => _abilities.All[id.Value];
    [System.Runtime.CompilerServices.IndexerName("Definition")]
    public WeaponKitDef this[KitId id] => _kits.All[id.Value];
    [System.Runtime.CompilerServices.IndexerName("Definition")]
    public EnemyDef this[EnemyId id] => _enemies.All[id.Value];

    /// Registers an item and, if it is compressed from another item, adds it
    /// to that item's line of tiers.
    public ItemId AddItem(ItemDef item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The lookup goes through TryGetItem, so naming a retired item links the new item to that
        // item's replacement. Naming an unknown id throws.
        var from = item.CompressedFrom is { } below
            ? TryGetItem(below, out var found)
                ? found
                : throw new System.ArgumentException(
                    $"Item '{item.Id}' is compressed from the unknown item '{below}'.", nameof(item))
            : (ItemId?)null;
        // Rejects a second item compressed from the same lower item, which keeps each line a
        // single chain.
        if (from is { } across && NextTier(across) is not null)
            throw new System.ArgumentException(
                $"Item '{item.CompressedFrom}' compresses into another item already.", nameof(item));

        // The item is registered only after both checks pass, so an item rejected there leaves no
        // trace. A duplicate or malformed id throws inside Add before any tier data changes.
        var id = new ItemId(_items.Add(item));
        if (from is { } lower)
        {
            // This cannot collide, because the check above rejects a lower item that already has a
            // next tier.
            _nextTier.Add(lower, id);
            // The first compression from a base starts its line with the base at the bottom. Later
            // tiers find the existing list under their lower item.
            if (!_lines.TryGetValue(lower, out var line))
                _lines[lower] = line = new() { lower };
            line.Add(id);
            // Registers the new top item under the same shared list, so the next tier compressed
            // from it extends this line.
            _lines[id] = line;
        }
        return id;
    }

    /// The item one level above this one, if it is crushed at all.
    public ItemId? NextTier(ItemId item) =>
        _nextTier.TryGetValue(item, out var next) ? next : null;

    /// Every level of this item, from the bottom, itself included.
    public IReadOnlyList<ItemId> TierLine(ItemId item) =>
        _lines.TryGetValue(item, out var line) ? line : new[] { item };

    /// The level of an item's line a tier number names, counted from one.
    public ItemId? InTier(ItemId item, int tier)
    {
        // TierLine returns a one-element array for an item in no line, so tier 1 of such an item
        // is the item itself.
        var line = TierLine(item);
        // The pattern binds tier to level only when it is at least 1, and the length check bounds
        // it above. With line {A, B, C}, tier 2 gives B, while tier 0 or tier 4 gives null.
        return tier is >= 1 and var level && level <= line.Count ? line[level - 1] : null;
    }

    /// <summary>
    /// None of these adders checks what the definition refers to. Those references are only checked
    /// by Validate.
    /// </summary>
    public ObjectKindId AddObject(ObjectDef obj) => new(_objects.Add(obj));

    public RecipeId AddRecipe(RecipeDef recipe) => new(_recipes.Add(recipe));

    public AbilityId AddAbility(AbilityDef ability) => new(_abilities.Add(ability));

    public KitId AddKit(WeaponKitDef kit) => new(_kits.Add(kit));

    public EnemyId AddEnemy(EnemyDef enemy) => new(_enemies.Add(enemy));

    public bool TryGetEnemy(string id, out EnemyId enemy)
    {
        // On a miss the dictionary leaves index at 0, so the out id points at the first registered
        // enemy. Callers must check the return value before using it.
        var found = _enemies.TryGet(id, out var index);
        enemy = new EnemyId(index);
        return found;
    }

    /// <summary>
    /// Unknown ids throw KeyNotFoundException from the table.
    /// </summary>
    public EnemyId Enemy(string id) => new(_enemies.Get(id));

    public bool TryGetAbility(string id, out AbilityId ability)
    {
        var found = _abilities.TryGet(id, out var index);
        ability = new AbilityId(index);
        return found;
    }

    public bool TryGetKit(string id, out KitId kit)
    {
        var found = _kits.TryGet(id, out var index);
        kit = new KitId(index);
        return found;
    }

    public AbilityId Ability(string id) => new(_abilities.Get(id));

    public KitId Kit(string id) => new(_kits.Get(id));

    /// The weapon kit a piece of gear belongs to, if it belongs to one.
    public KitId? KitOf(ItemId item) =>
        (item.Value < Items.Count ? this[item].Gear?.Kit : null) is { } kit
        && TryGetKit(kit, out var found)
            ? found : null;

    /// The model a piece of gear is shown with: the model it names, or else
    /// its own id.
    public string ModelOf(ItemId item) => this[item].Gear?.Model ?? this[item].Id;

    /// The same piece of gear in the given rarity, in the same element and
    /// set unless others are given; the item itself if there is no such piece.
    public ItemId Variant(ItemId item, int rarity, int? element = null, int? set = null)
    {
        // Items that are not gear, and gear with no Piece, are returned unchanged.
        var ownGear = this[item].Gear;
        if (ownGear?.Piece is not { } piece) return item;
        element ??= ownGear.Element;
        set ??= ownGear.Set;
        // Scans every item in registration order and returns the first match. If the requested
        // rarity equals the item's own, the item itself may be that match. For example, for a
        // piece with rarity 1, element 2 and set 0, asking for rarity 3 finds the first item of
        // the same piece with rarity 3, element 2 and set 0.
        for (var i = 0; i < Items.Count; i++)
        {
            var gear = Items[i].Gear;
            if (gear is not null
                && gear.Piece == piece && gear.Rarity == rarity
                && gear.Element == element && gear.Set == set)
                return new ItemId((ushort)i);
        }
        return item;
    }

    /// The ability a kit performs for a slot, until a named weapon replaces
    /// one of the two books with its own. The set ability lives on the
    /// weapon, not on the kit, and a named weapon may change its element's
    /// ability: both are asked for separately.
    public AbilityId AbilityOf(KitId kit, AbilitySlot slot) =>
        Ability(this[kit].AbilityOf(slot));

    /// The weapon set a named weapon belongs to, if any.
    public WeaponSetDef? WeaponSetOf(ItemId item) =>
        (item.Value < Items.Count ? this[item].Gear?.WeaponSet : null) is { } set
        ? System.Linq.Enumerable.FirstOrDefault(WeaponSets, s => s.Id == set)
        : null;

    /// The shared ability of a named weapon's set.
    public AbilityId? SetAbilityOf(ItemId item) =>
        WeaponSetOf(item) is { } set ? Ability(set.Ability) : null;

    /// The ability a piece of gear performs from a slot: its kit's, changed by
    /// a named weapon.
    public AbilityId? AbilityIn(ItemId item, AbilitySlot slot)
    {
        // An item without a registered kit yields null for every slot, including the set slot.
        if (KitOf(item) is not { } kit) return null;
        var set = WeaponSetOf(item);
        // The set slot never comes from the kit. It comes only from the named weapon's set, and is
        // null for an item with no set.
        if (slot == AbilitySlot.Set) return set is null ? null : Ability(set.Ability);
        var ability = this[kit].AbilityOf(slot);
        // The kit's ability name is replaced by the set's variant only when Variant gives a
        // non-null name. Ability throws if the resulting name is not registered.
        return Ability(set?.Variant(ability) ?? ability);
    }

    /// Whether some ability of the world wears this name: an element's
    /// rendering of a slot's role rather than a role of its own.
    public bool IsVariant(string id) => WeaponSets.Any(s => s.Abilities.Values.Contains(id));

    public bool TryGetItem(string id, out ItemId item)
    {
        // The replacement is followed only one step. If it is missing, found becomes false.
        // Validate separately rejects a replacement that is itself retired.
        var found = _items.TryGet(id, out var index);

        // A savegame made before an item was split into levels still names it:
        // it comes up the line it was left on.
        if (found && Items[index].ReplacedBy is { } next)
            found = _items.TryGet(next, out index);

        // A miss yields item 0 rather than the stale index, so the out value never points at a
        // retired item.
        item = new ItemId(found ? index : (ushort)0);
        return found;
    }

    /// The tier an item of an older savegame is taken to have: its legacy
    /// tier, at least 1, and 1 for an unknown id.
    public int LegacyTierOf(string id) =>
        _items.TryGet(id, out var index) ? System.Math.Max(1, Items[index].LegacyTier) : 1;

    public bool TryGetObject(string id, out ObjectKindId obj)
    {
        var found = _objects.TryGet(id, out var index);
        obj = new ObjectKindId(index);
        return found;
    }

    public bool TryGetRecipe(string id, out RecipeId recipe)
    {
        var found = _recipes.TryGet(id, out var index);
        recipe = new RecipeId(index);
        return found;
    }

    public ItemId Item(string id)
    {
        // Unlike the other string lookups, this one goes through TryGetItem, so retired ids
        // resolve to their replacement instead of throwing.
        if (!TryGetItem(id, out var found))
            throw new KeyNotFoundException($"Unknown item id '{id}'.");
        return found;
    }

    public ObjectKindId Object(string id) => new(_objects.Get(id));

    public RecipeId Recipe(string id) => new(_recipes.Get(id));

    /// Resolves id-named amounts into compact item stacks, once, at world
    /// assembly.
    public ItemStack[] Resolve(IReadOnlyList<ItemAmount> amounts)
    {
        // Entries are resolved in order, and the first unknown item throws. Counts are copied as
        // they are, without any check.
        ArgumentNullException.ThrowIfNull(amounts);
        // The result has the same length and order as the input.
        var stacks = new ItemStack[amounts.Count];
        for (var i = 0; i < stacks.Length; i++)
            stacks[i] = new ItemStack(Item(amounts[i].Item), amounts[i].Count);
        return stacks;
    }

    /// Checks the cross-references that no single definition can: amounts
    /// naming real items, abilities, kits and enemies that exist. Throws with
    /// every problem found.
    public void Validate()
    {
        // A range passes only with a positive minimum, a maximum no smaller than it, and a finite
        // maximum. For example, 2 to 5 passes, while 0 to 5 fails, and so does a NaN maximum.
        static bool IsRange(ValueRange range) =>
            range.Min > 0 && range.Max >= range.Min && double.IsFinite(range.Max);

        // Every check appends here instead of throwing, so one run reports everything that is
        // wrong.
        var problems = new List<string>();

        void CheckAmounts(string owner, IEnumerable<ItemAmount> amounts)
        {
            foreach (var amount in amounts)
            {
                CheckItem(owner, amount.Item);
                if (amount.Count <= 0)
                    problems.Add($"{owner} has a count of {amount.Count} for '{amount.Item}'.");
            }
        }

        void CheckItem(string owner, string id)
        {
            // This reads the table directly rather than calling TryGetItem, so a reference to a
            // retired id is reported with its replacement instead of being silently followed.
            if (!_items.TryGet(id, out var index))
                problems.Add($"{owner} refers to the unknown item '{id}'.");
            else if (Items[index].ReplacedBy is { } next)
                problems.Add($"{owner} refers to the retired item '{id}'; use '{next}'.");
        }

        void CheckItemAmount(string owner, ItemAmount amount)
        {
            CheckItem(owner, amount.Item);
            if (amount.Count <= 0)
                problems.Add($"{owner} has a count of {amount.Count} for '{amount.Item}'.");
        }

        foreach (var item in Items)
        {
            var owner = $"Item '{item.Id}'";
            if (item.ReplacedBy is { } next)
            {
                // The replacement must exist and must not itself be retired, because TryGetItem
                // follows only one step.
                if (!_items.TryGet(next, out var at) || Items[at].ReplacedBy is not null)
                    problems.Add($"{owner} is replaced by '{next}', which is no item.");
                // A retired item must be a bound resource with no gear definition.
                if (item.Gear is not null || item.Kind != ItemKind.Resource
                    || !item.Bound)
                    problems.Add($"{owner} is retired but still a gear, placeable or tradable item.");
            }
            if (item.Kind == ItemKind.Gear && item.Gear is null)
                problems.Add($"{owner} is gear but has no gear definition.");
            // Because && binds tighter than ||, this flags negative EXP on any item, and positive
            // EXP on anything that is not a resource.
            if (item.Exp < 0 || item.Exp > 0 && item.Kind != ItemKind.Resource)
                problems.Add($"{owner} gives {item.Exp} EXP, but only a resource gives EXP.");
            if (item.Gear is { } gear)
            {
                if (gear.MaxLevel < 1) problems.Add($"{owner} has no levels.");
                // Rarity and element are indexes into the progression's lists, so each must lie
                // between 0 and the list's count minus 1.
                if (gear.Rarity < 0 || gear.Rarity >= Progression.Rarities.Count)
                    problems.Add($"{owner} has the unknown rarity {gear.Rarity}.");
                if (gear.Element < 0 || gear.Element >= Progression.Elements.Count)
                    problems.Add($"{owner} has the unknown element {gear.Element}.");
                if (gear.Kit is { } kit && !_kits.TryGet(kit, out _))
                    problems.Add($"{owner} refers to the unknown kit '{kit}'.");
                // A weapon set is allowed only on a named weapon, and it must name a set that
                // exists.
                if (gear.WeaponSet is { } set
                    && (gear.Weapon is null || !WeaponSets.Any(s => s.Id == set)))
                    problems.Add($"{owner} belongs to the weapon set '{set}', which is no set, or is no named weapon.");
                if (gear.Weapon is { } weapon)
                {
                    // A named weapon needs a kit and a valid attack range. The secondary's range
                    // is checked only when a secondary exists.
                    if (gear.Kit is null || !IsRange(weapon.Attack)
                        || weapon.Secondary is { } second && !IsRange(second.Range))
                        problems.Add($"{owner} is a named weapon without a kit or with a range that is not above 0 and rising.");
                }
            }
            // A boost must speed things up by at least a factor of 2 and last longer than zero.
            if (item.Boost is { } boost && (boost.Speed < 2 || boost.Duration <= TimeSpan.Zero))
                problems.Add($"{owner} is a boost that speeds nothing up.");
            // A placeable item and its object share one id. The object loop below checks the
            // reverse, for objects that can be picked up.
            if (item.Kind == ItemKind.Placeable && !_objects.TryGet(item.Id, out _))
                problems.Add($"{owner} is placeable but no object has its id.");
        }

        foreach (var obj in Objects)
        {
            var owner = $"Object '{obj.Id}'";
            if (obj.Shape.FootprintX <= 0 || obj.Shape.FootprintZ <= 0)
                problems.Add($"{owner} has a footprint of {obj.Shape.FootprintX} × {obj.Shape.FootprintZ} cells.");
            if (obj.CanPickUp && (!TryGetItem(obj.Id, out var item)
                                  || this[item].Kind != ItemKind.Placeable))
                problems.Add($"{owner} can be picked up but no placeable item has its id.");
            if (obj.Node is { } node)
                CheckItemAmount(owner, node.Yield);
            if (obj.Producer is { } producer)
            {
                CheckItem(owner, producer.Output);
                CheckAmounts(owner, producer.UpgradeCost.Base);
                if (producer.RareCost is { } rare)
                    CheckAmounts(owner, rare.Base);
                // The tier the producer reaches at its top level must exist in its output's line.
                // InTier returns null for any tier outside 1 to the line's length. For example,
                // with output line {A, B, C}, a top tier of 4 is reported.
                if (TryGetItem(producer.Output, out var made)
                    && InTier(made, producer.TierOf(producer.MaxLevel)) is not { } _)
                    problems.Add(
                        $"{owner} makes tier {producer.TierOf(producer.MaxLevel)} of '{producer.Output}', which has no such tier.");
                // The cost at the top level is checked only when the producer has more than one
                // level.
                if (producer.MaxLevel >= 2)
                    CheckAmounts(owner, producer.CostOf(producer.MaxLevel));
            }
            if (obj.Workshop is { } workshop)
            {
                if (workshop.Recipes.Count == 0 || workshop.Ratio < 1)
                    problems.Add(
                        $"{owner} is a workshop without a recipe or with a ratio below 1.");
                CheckAmounts(owner, workshop.UpgradeCost.Base);
                if (workshop.RareCost is { } rare)
                    CheckAmounts(owner, rare.Base);
                foreach (var barter in workshop.Recipes)
                {
                    foreach (var id in new[] { barter.Input, barter.Output })
                    {
                        CheckItem(owner, id);
                        // The tier is worked out per barter at the workshop's top level. Tiers
                        // below 1 skip the tier check.
                        var tier = workshop.TierOf(barter, workshop.MaxLevel);
                        if (TryGetItem(id, out var barterItem) && tier >= 1
                            && InTier(barterItem, tier) is not { } _)
                            problems.Add(
                                $"{owner} refines tier {tier} of '{id}', which has no such tier.");
                    }
                }
                if (workshop.MaxLevel >= 2)
                    CheckAmounts(owner, workshop.CostOf(workshop.MaxLevel));
            }
        }

        foreach (var recipe in Recipes)
        {
            var owner = $"Recipe '{recipe.Id}'";
            CheckItemAmount(owner, recipe.Output);
            CheckAmounts(owner, recipe.Inputs);
            if (recipe.Blueprint is { } blueprint)
                CheckItem(owner, blueprint);
            // No recipe may require a combat skill level.
            if (recipe.Requires is { Skill: Skill.Combat })
                problems.Add($"{owner} takes a combat level, which the island does not know.");
            // A collection requirement needs a known collection and a tier between 1 and that
            // collection's tier count.
            if (recipe.Collection is { } collected
                && (Collections.Of(collected.Collection) is not { } cc
                    || collected.Tier < 1 || collected.Tier > cc.Tiers.Count))
                problems.Add(
                    $"{owner} takes tier {collected.Tier} of the collection '{collected.Collection}', which has no such tier.");
        }

        // The talent and collection rules check themselves, and their messages join the same list.
        problems.AddRange(Talents.Problems());
        problems.AddRange(Collections.Problems());

        foreach (var collection in Collections.Collections)
        {
            var owner = $"The collection '{collection.Item}'";
            CheckItem(owner, collection.Item);
            // The counted item must be a resource whose Tier is 0.
            if (_items.TryGet(collection.Item, out var item)
                && (Items[item] is not { Kind: ItemKind.Resource, Tier: 0 }))
                problems.Add($"{owner} counts no first-tier resource.");
            foreach (var reward in collection.Rewards)
            {
                CheckAmounts(owner, reward.Items ?? []);
                // Reward items that are gear are reported, even when their amounts are otherwise
                // valid.
                if ((reward.Items ?? []).Any(i => _items.TryGet(i.Item, out var at)
                                          && Items[at].Kind == ItemKind.Gear))
                    problems.Add($"{owner} rewards a gear item.");
            }
        }
        // Both the elite list and the keys of the overrides must be registered enemies.
        foreach (var boss in Collections.Bestiary.Elites.Concat(Collections.Bestiary.Overrides.Keys))
            if (!_enemies.TryGet(boss, out _))
                problems.Add($"The bestiary names the unknown enemy '{boss}'.");

        foreach (var level in Progression.IslandLevels)
            CheckAmounts($"Island level {level.Level}", level.Cost);
        foreach (var bag in Progression.BagLevels)
            CheckAmounts($"Bag level {bag.Level}", bag.Cost);
        foreach (var storage in Progression.StorageLevels)
            CheckAmounts($"Storage level {storage.Level}", storage.Cost);
        if (Progression.Reforge is { } reforging)
            CheckItem("Reforging", reforging.Item);
        if (Progression.Refine is { } refining)
            CheckItem("Refining", refining.Item);
        // Stages run from 1 to the number of ascensions, and each is labelled as the stage it
        // leads into. The weapon and worn costs are checked together as one list.
        for (var stage = 1; stage <= Progression.Ascensions.Count; stage++)
        {
            var jump = Progression.AscensionInto(stage);
            CheckAmounts($"Ascension into stage {stage + 1}", [.. jump.Weapon, .. jump.Worn]);
        }

        foreach (var ability in Abilities)
            problems.AddRange(ability.Problems());

        // All three abilities of every kit must be registered.
        foreach (var kit in Kits)
            foreach (var ability in new[] { kit.Basic, kit.First, kit.Second })
                if (!_abilities.TryGet(ability, out _))
                    problems.Add($"Kit '{kit.Id}' refers to the unknown ability '{ability}'.");

        foreach (var set in WeaponSets)
        {
            var owner = $"Weapon set '{set.Id}'";
            if (!_abilities.TryGet(set.Ability, out _))
                problems.Add($"{owner} refers to the unknown ability '{set.Ability}'.");
            // The passive must be a weapon effect marked as a set entry that carries a Mod.
            if (!WeaponEffects.Any(e => e.Id == set.Passive && e is { Set: true, Mod: not null }))
                problems.Add($"{owner} names the passive '{set.Passive}', which is no set entry of the weapon effects.");
            // Each set counts its own id across all sets, so an id given twice is reported once
            // for every copy.
            if (WeaponSets.Count(s => s.Id == set.Id) > 1)
                problems.Add($"{owner} is given twice.");
            // The lookup returns null for an unregistered ability, which leaves the set's own
            // check to report it.
            problems.AddRange(set.VariantProblems(Kits, id => _abilities.TryGet(id, out var a) ? Abilities[a] : null));
        }

        // The four-piece bonus of every gear set follows the same rule as the passive above.
        foreach (var bonus in Progression.Sets)
            if (!WeaponEffects.Any(e => e.Id == bonus.FourPieces && e is { Set: true, Mod: not null }))
                problems.Add($"The set '{bonus.Id}' names '{bonus.FourPieces}' for four pieces, which is no set entry of the weapon effects.");

        foreach (var enemy in Enemies)
        {
            problems.AddRange(enemy.Problems());
            if (enemy.Drop is { } drop)
                CheckItem($"Enemy '{enemy.Id}'", drop.Item);
        }

        // Throws a single exception whose message lists every problem on its own line, in the
        // order the checks ran.
        if (problems.Count > 0)
            throw new InvalidOperationException(
                "Invalid content:" + Environment.NewLine + string.Join(Environment.NewLine, problems));
    }

    /// <summary>
    /// Pairs an append-only list with an id-to-index dictionary. The list position is the compact
    /// number, and it never changes once handed out.
    /// </summary>
    private sealed class Table<T>
    {
        private readonly string _kind;
        private readonly Func<T, string> _idOf;
        private readonly List<T> _definitions = new();
        /// <summary>
        /// Holds the same indexes as _definitions, keyed by string id. Ids are unique across one
        /// table only.
        /// </summary>
        private readonly Dictionary<string, ushort> _byId = new();

        public Table(string kind, Func<T, string> idOf)
        {
            _kind = kind;
            _idOf = idOf;
            // All wraps the live list, so it reflects additions without being rebuilt.
            All = _definitions.AsReadOnly();
        }

        public ReadOnlyCollection<T> All { get; }

        public ushort Add(T definition)
        {
            ArgumentNullException.ThrowIfNull(definition);
            var id = _idOf(definition);
            // Ids that fail ContentId.IsValid are rejected before any state changes.
            if (!ContentId.IsValid(id))
                throw new ArgumentException($"Malformed {_kind} id '{id}'.", nameof(definition));
            if (_byId.ContainsKey(id))
                throw new ArgumentException($"The {_kind} id '{id}' is already registered.", nameof(definition));
            // A count of 65536 means every ushort index from 0 to 65535 is already used. For
            // example, at a count of 65535 the next call still gets index 65535, and the call
            // after that throws.
            if (_definitions.Count > ushort.MaxValue)
                throw new InvalidOperationException($"Cannot register more than {ushort.MaxValue + 1} {_kind}s.");

            // The index is taken before the add, so it equals the definition's position in the
            // list.
            var index = (ushort)_definitions.Count;
            _definitions.Add(definition);
            _byId.Add(id, index);
            return index;
        }

        /// <summary>
        /// On a miss, index comes back as 0, which the typed TryGet wrappers pass on as they
        /// receive it.
        /// </summary>
        public bool TryGet(string id, out ushort index) => _byId.TryGetValue(id, out index);

        public ushort Get(string id) => _byId.TryGetValue(id, out var index)
            ? index
            : throw new KeyNotFoundException($"Unknown {_kind} id '{id}'.");
    }
}
