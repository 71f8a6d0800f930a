/*
 * Checks content definitions and the rules built on them. World builds a small ContentRegistry
 * that most tests share: an ore with one compressed tier, a blade kit, an ember weapon set and two
 * rarities of one sword. Registry tests add to it, then read lookups or the messages Validate
 * collects. Definition tests call each definition's own Problems or VariantProblems and compare
 * whole message lists. The remaining tests trace costs, levels, talents, collections, the bestiary
 * and letters through worked numbers.
 */
using System.Numerics;
using Game.Core.Combat;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Progression;

namespace Game.Tests;

public class ContentTests
{
    /// <summary>
    /// Makes a bound resource whose name is its id.
    /// </summary>
    static ItemDef Res(string id) => new(id, id, ItemKind.Resource, Bound: true);
    /// <summary>
    /// Makes a melee ability with range 2 and a 90 degree arc; cast and cooldown default to 0.2 s
    /// and 1 s.
    /// </summary>
    static AbilityDef Melee(string id, float cast = 0.2f, float cooldown = 1f) =>
        new(id, id, AbilityKind.Melee, AbilityAnimation.Swing, 100, 2, cast, cooldown, ArcDegrees: 90);
    /// <summary>
    /// Wood costs 10 ore at level 1 and doubles each level: 40 at level 3, 80 at level 4 and 320 at
    /// level 6.
    /// </summary>
    static readonly CostCurve Wood = new([new("core:ore", 10)], 2m, 1);

    /// <summary>A small world: an ore line, a kit, a weapon set and two rarities of one sword.</summary>
    static ContentRegistry World(out ItemId sword, out ItemId rare)
    {
        // Rarity index 0 is common and 1 is rare, so a rarity of 2 is unknown to Validate. The set
        // swaps the kit's lunge for flame_lunge, and the set's storm ability fills the Set slot.
        var c = new ContentRegistry
        {
            Progression = ProgressionRules.None with { Rarities = [new("common", "Common", 1, 0), new("rare", "Rare", 2, 0)] },
            WeaponEffects = [new WeaponEffectDef("core:ember_passive", "Ember", 1, WeaponEffectSlot.Passive, "{0}", new(1, 2), false)
                { Set = true, Mod = new WeaponModDef(WeaponMod.Heat) }],
            WeaponSets = [new WeaponSetDef("core:ember", "Ember", "core:ember_passive", "core:storm")
                { Abilities = new Dictionary<string, string> { ["core:lunge"] = "core:flame_lunge" } }],
            // A coin tier has no Items.
            Collections = new CollectionRules([new CollectionDef("core:ore", [10], [new(Coins: 5)])], BestiaryRules.None),
        };
        var ore = c.AddItem(Res("core:ore"));
        // ore_t2 makes ore's tier line two items long.
        c.AddItem(Res("core:ore_t2") with { CompressedFrom = "core:ore", TierOf = "core:ore", Tier = 2 });
        foreach (var id in new[] { "core:slash", "core:lunge", "core:spin", "core:storm", "core:flame_lunge" })
            c.AddAbility(Melee(id));
        c.AddKit(new WeaponKitDef("core:blade", "Blade", "core:slash", "core:lunge", "core:spin"));
        // Both swords share the blade kit and the ember set and differ only in rarity, so Variant
        // can find one from the other by rarity.
        GearDef Sword(int rarity) => new(10, "core:blade")
            { Piece = "sword", Rarity = rarity, Weapon = new WeaponDef(new(1, 2)), WeaponSet = "core:ember" };
        sword = c.AddItem(new ItemDef("core:sword", "Sword", ItemKind.Gear, 1, Sword(0)));
        rare = c.AddItem(new ItemDef("core:sword_rare", "Sword", ItemKind.Gear, 1, Sword(1)));
        return c;
    }

    [Fact]
    public void C1_registry_links_tiers_resolves_gear_abilities_and_validates()
    {
        var c = World(out var sword, out var rare);
        // t3, compressed from t2, makes the line three long. InTier counts from 1 at the base, so
        // tier 4 has no item.
        var ore = c.Item("core:ore");
        var t3 = c.AddItem(Res("core:ore_t3") with { CompressedFrom = "core:ore_t2" });
        Assert.Equal([ore, c.Item("core:ore_t2"), t3], c.TierLine(t3));
        Assert.Equal(c.Item("core:ore_t2"), c.InTier(ore, 2));
        Assert.Null(c.InTier(ore, 4));
        // Resolve turns ids into registry item ids and keeps their counts.
        Assert.Equal([new ItemStack(t3, 7)], c.Resolve([new("core:ore_t3", 7)]));

        // A rarity with no sword variant falls back to the sword itself.
        Assert.Equal(rare, c.Variant(sword, 1));
        Assert.Equal(sword, c.Variant(sword, 5));
        // The ember set replaces the kit's lunge in the First slot. Basic keeps slash, and the Set
        // slot gives storm from the set.
        Assert.Equal(c.Ability("core:flame_lunge"), c.AbilityIn(sword, AbilitySlot.First));
        Assert.Equal(c.Ability("core:slash"), c.AbilityIn(sword, AbilitySlot.Basic));
        Assert.Equal(c.Ability("core:storm"), c.AbilityIn(sword, AbilitySlot.Set));
        // Ore has no gear, so no slot yields an ability.
        Assert.Null(c.AbilityIn(ore, AbilitySlot.Basic));
        Assert.True(c.IsVariant("core:flame_lunge"));
        c.AddRecipe(new RecipeDef("core:smelt", new("core:ore_t2", 1), [new("core:ore", 100)]));
        c.Validate();
    }

    [Fact]
    public void Adding_refuses_branching_unknown_malformed_and_duplicate_ids_without_a_trace()
    {
        var c = World(out _, out _);
        var count = c.Items.Count;
        // Refused in turn: a tier of the unknown gem, a second tier of ore beside ore_t2, an id
        // with capitals, and ore again. The count afterwards shows none of them left an entry.
        Assert.Throws<ArgumentException>(() => c.AddItem(Res("core:gem_t2") with { CompressedFrom = "core:gem" }));
        Assert.Throws<ArgumentException>(() => c.AddItem(Res("core:ore_b") with { CompressedFrom = "core:ore" }));
        Assert.Throws<ArgumentException>(() => c.AddItem(Res("Core:Ore")));
        Assert.Throws<ArgumentException>(() => c.AddItem(Res("core:ore")));
        Assert.Equal(count, c.Items.Count);
        // t3 is never added to this World, so ore_t2 has no next tier.
        Assert.Null(c.NextTier(c.Item("core:ore_t2")));
        // One unknown id fails the whole Resolve.
        Assert.Throws<KeyNotFoundException>(() => c.Resolve([new("core:ore", 1), new("core:gem", 1)]));
        Assert.False(c.TryGetEnemy("core:boar", out _));
    }

    [Fact]
    public void Retired_items_resolve_to_their_replacement_but_references_to_them_fail_validation()
    {
        var c = World(out _, out _);
        // old points to ore and older points to old; gone points to an id that is never added.
        c.AddItem(Res("core:old") with { ReplacedBy = "core:ore", LegacyTier = 3 });
        c.AddItem(Res("core:older") with { ReplacedBy = "core:old" });
        c.AddItem(Res("core:gone") with { ReplacedBy = "core:void" });
        // Item follows old to ore.
        Assert.Equal(c.Item("core:ore"), c.Item("core:old"));
        // A replacement that leads nowhere reports not found, with ItemId 0.
        Assert.False(c.TryGetItem("core:gone", out var none));
        Assert.Equal(0, none.Value);
        Assert.Equal(3, c.LegacyTierOf("core:old"));
        // An id with no legacy tier, here an unknown one, reads as 1.
        Assert.Equal(1, c.LegacyTierOf("core:gem"));
        // Looking up a retired item is allowed, but a recipe naming one fails Validate, and the
        // message names the replacement.
        c.AddRecipe(new RecipeDef("core:melt", new("core:ore", 1), [new("core:old", 2)]));
        var e = Assert.Throws<InvalidOperationException>(c.Validate);
        Assert.Contains("refers to the retired item 'core:old'; use 'core:ore'", e.Message);
        // A retired item counts as no item when another item is replaced by it.
        Assert.Contains("Item 'core:older' is replaced by 'core:old', which is no item.", e.Message);
        Assert.Contains("Item 'core:gone' is replaced by 'core:void', which is no item.", e.Message);
    }

    [Fact]
    public void Validate_lists_every_broken_reference_at_once()
    {
        // Each entry below breaks one rule. Validate throws once with every message, so each
        // message is looked for with Contains.
        var c = World(out _, out _);
        c.AddItem(new ItemDef("core:lamp", "Lamp", ItemKind.Placeable));
        c.AddItem(new ItemDef("core:cap", "Cap", ItemKind.Gear));
        c.AddItem(new ItemDef("core:axe", "Axe", ItemKind.Gear, 1, new GearDef(0, "core:nope") { Rarity = 2, Weapon = new(new(0, 1)) }) { Exp = 5 });
        var shape = new ObjectShape(1, 1, new(0, 0, 1, 1), 0, []);
        c.AddObject(new ObjectDef("core:chest", "Chest", ObjectCategory.Decor, "m", shape, true));
        // The mine's footprint is 0 cells wide. With TierEvery 5 over its 12 levels it reaches
        // tier 3, past ore_t2.
        c.AddObject(new ObjectDef("core:mine", "Mine", ObjectCategory.Producer, "m", shape with { FootprintX = 0 }, false,
            Producer: new ProducerDef("core:ore", TimeSpan.FromSeconds(1), 1, 12, Wood) { TierEvery = 5 }));
        // Requiring a combat level in a recipe is reported, besides the unknown gem and its count
        // of 0.
        c.AddRecipe(new RecipeDef("core:fight", new("core:gem", 0), [], Requires: new(Skill.Combat, 2)));
        c.AddKit(new WeaponKitDef("core:bow", "Bow", "core:shoot", "core:slash", "core:spin"));
        var e = Assert.Throws<InvalidOperationException>(c.Validate);
        foreach (var expected in new[]
        {
            "Item 'core:lamp' is placeable but no object has its id.",
            "Item 'core:cap' is gear but has no gear definition.",
            "Item 'core:axe' gives 5 EXP, but only a resource gives EXP.",
            "Item 'core:axe' has no levels.",
            "Item 'core:axe' has the unknown rarity 2.",
            "Item 'core:axe' refers to the unknown kit 'core:nope'.",
            "Item 'core:axe' is a named weapon without a kit or with a range",
            "Object 'core:chest' can be picked up but no placeable item has its id.",
            "Object 'core:mine' has a footprint of 0 × 1 cells.",
            "Object 'core:mine' makes tier 3 of 'core:ore', which has no such tier.",
            "Recipe 'core:fight' refers to the unknown item 'core:gem'.",
            "Recipe 'core:fight' has a count of 0 for 'core:gem'.",
            "Recipe 'core:fight' takes a combat level",
            "Kit 'core:bow' refers to the unknown ability 'core:shoot'.",
        })
            Assert.Contains(expected, e.Message);
    }

    [Fact]
    public void C2_definitions_report_their_own_faults()
    {
        // A well-formed melee ability reports nothing.
        Assert.Empty(Melee("core:a").Problems());
        // Each fault below is set on purpose: lore one character longer than MaxLoreLength, a
        // leash of 8 m that is out of range, a cone placed on the target, and a second phase
        // naming attack 1 of a one-attack list.
        var boss = new EnemyDef("core:boar", "Boar", "m", 100, 2, 10, 8, 5, 1, 2,
            [new EnemyAttackDef("Gore", TelegraphShape.Cone, TelegraphPlacement.Target, 10, 2, 0.5f, 0.5f, 2, Length: 3, ArcDegrees: 90)],
            Phases: [new EnemyPhaseDef(1, [0]), new EnemyPhaseDef(0.5f, [1])]) { Lore = new string('x', EnemyDef.MaxLoreLength + 1) };
        Assert.Equal(
        [
            "Enemy 'core:boar' has lore of 161 characters (at most 160).",
            "Enemy 'core:boar' has a leash of 8 m (its aggro radius to 200 m).",
            "Enemy 'core:boar' attack 'Gore' is a cone that does not start at the enemy.",
            "Enemy 'core:boar' phase 2 names no attack, or one it does not have.",
        ], boss.Problems());
        // Phase 1 starts at a health fraction of 0.5 inclusive; at 0.6 phase 0 still holds.
        Assert.Equal(1, boss.PhaseAt(0.5f));
        Assert.Equal(0, boss.PhaseAt(0.6f));

        // Slash is the kit's basic ability; lunge and spin fill its first and second slots.
        var kits = new[] { new WeaponKitDef("core:blade", "Blade", "core:slash", "core:lunge", "core:spin") };
        var abilities = new[] { Melee("core:lunge"), Melee("core:spin"), Melee("core:slash"),
            new AbilityDef("core:bolt", "Bolt", AbilityKind.Projectile, AbilityAnimation.Cast, 100, 10, 0, 1, Radius: 0.1f, ProjectileSpeed: 10, ProjectileModel: "m") };
        // Three faulty swaps: slash is neither a first nor a second ability, bolt is a projectile
        // with a different animation from lunge, and lunge already belongs to a kit.
        // VariantProblems looks abilities up through the function it is passed.
        var set = new WeaponSetDef("core:s", "S", "p", "a")
        {
            Abilities = new Dictionary<string, string>
                { ["core:slash"] = "core:x", ["core:lunge"] = "core:bolt", ["core:spin"] = "core:lunge" },
        };
        Assert.Equal(
        [
            "Weapon set 'core:s' has a variant of 'core:slash', which is no kit's first or second ability.",
            "Weapon set 'core:s' replaces 'core:lunge' with 'core:bolt', which is no Melee of the Swing animation like it.",
            "Weapon set 'core:s' replaces 'core:spin' with 'core:lunge', a kit's own ability.",
        ], set.VariantProblems(kits, id => abilities.FirstOrDefault(a => a.Id == id)));
    }

    /// <summary>
    /// Each row breaks one rule: a zero cooldown, a 1 s cooldown under a 2 s cast, a melee range of
    /// 0.2, a line with a count of 2, and a projectile with no ProjectileModel.
    /// </summary>
    [Theory]
    [InlineData(AbilityKind.Melee, 2f, 0f, 0f, 1, "has a cooldown of 0 s")]
    [InlineData(AbilityKind.Melee, 2f, 2f, 1f, 1, "cools down in 1 s, faster than its 2 s cast")]
    [InlineData(AbilityKind.Melee, 0.2f, 0f, 1f, 1, "is a melee arc of 0.2 m")]
    [InlineData(AbilityKind.Line, 5f, 0f, 1f, 2, "pierces or fans out, which only a projectile does")]
    [InlineData(AbilityKind.Projectile, 5f, 0f, 1f, 1, "is a projectile without a model")]
    public void Ability_problems_name_the_broken_rule(AbilityKind kind, float range, float cast, float cooldown, int count, string expected)
    {
        var ability = new AbilityDef("core:a", "A", kind, AbilityAnimation.Swing, 100, range, cast, cooldown,
            ArcDegrees: 90, Radius: 1, ProjectileSpeed: 10, Count: count);
        Assert.Contains(ability.Problems(), p => p.Contains(expected));
    }

    [Fact]
    public void Producers_workshops_and_cost_curves_grow_by_level_and_tier()
    {
        // Wood gives 40 ore at level 3 and 320 at level 6; the rare curve adds one gem from level
        // 6 onward.
        var producer = new ProducerDef("core:ore", TimeSpan.FromSeconds(2), 10, 10, Wood)
            { TierEvery = 5, RareCost = new CostCurve([new("core:gem", 1)], 1m, 6) };
        Assert.Equal([new ItemAmount("core:ore", 40)], producer.CostOf(3));
        Assert.Equal([new ItemAmount("core:ore", 320), new ItemAmount("core:gem", 1)], producer.CostOf(6));
        // The interval shrinks by 15 percent a level, so level 3 waits 2000 ms × 0.85². At level
        // 6, TierEvery 5 moves output to tier 2. There 2000 × 0.85⁵ is multiplied by 100 and
        // floored, in line with one ore_t2 counting as 100 ore in the collection test.
        Assert.Equal(TimeSpan.FromMilliseconds(2000 * 0.85 * 0.85), producer.Interval(3));
        Assert.Equal(TimeSpan.FromMilliseconds(Math.Floor(2000 * Math.Pow(0.85, 5) * 100)), producer.Interval(6));
        Assert.Equal(1, producer.Capacity(6));
        // Capacity covers levels 1 to 10, so level 11 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => producer.Capacity(11));

        var shop = new WorkshopDef([new("core:ore", "core:gem", 3)], 4, TimeSpan.FromSeconds(1), 10, 10, Wood) { TierEvery = 5 };
        // The one recipe's tiers at levels 2, 3, 7 and 8 come out as 0, 1, 1 and 2.
        Assert.Equal([0, 1, 1, 2], new[] { 2, 3, 7, 8 }.Select(l => shop.TierOf(shop.Recipes[0], l)));
        Assert.Equal(60, shop.HopperSize(2, 1));
        // Tier 0 has no interval.
        Assert.Throws<ArgumentOutOfRangeException>(() => shop.Interval(2, 0));

        // The chain hands over to Later from level 5. Level 4 still uses Wood, 10 × 2³ = 80, while
        // level 9 gets Later's flat 5, since its factor is 1.
        var chained = Wood with { Later = new CostCurve([new("core:ore", 5)], 1m, 5) { Tiered = true } };
        Assert.Equal([new ItemAmount("core:ore", 80)], chained.CostOf(4));
        Assert.Equal([new ItemAmount("core:ore", 5)], chained.CostOf(9));
        // Levels start at 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => chained.CostOf(0));
        // Amounts are expressed in the highest tier they reach, at 100 per step, and rounded.
        // 123456 ore is 12.35 of ore_t3, so 12. 999.5 stays below 1000, so it is ore_t2, and 9.995
        // rounds to 10.
        Assert.Equal(new ItemAmount("core:ore_t3", 12), ResourceTiers.Express("core:ore", 123456));
        Assert.Equal(new ItemAmount("core:ore_t2", 10), ResourceTiers.Express("core:ore", 999.5m));
    }

    [Fact]
    public void A_turned_shape_swaps_its_footprint_and_keeps_contact_and_boxes_inside_it()
    {
        // A 2 × 1 footprint whose contact spans x 0 to 1, with one box 0.25 wide and 0.125 deep.
        var shape = new ObjectShape(2, 1, new(0, 0, 1, 0), 0, [new Aabb(Vector3.Zero, new(0.25f, 1, 0.125f))]);
        // One quarter turn swaps x and z in the footprint, the contact and the box.
        var turned = shape.Turned(1);
        Assert.Equal((1, 2), (turned.FootprintX, turned.FootprintZ));
        Assert.Equal(new CellRect(0, 0, 0, 1), turned.Contact);
        Assert.Equal(new Vector3(0.125f, 1, 0.25f), turned.Boxes[0].Max);
        Assert.Equal(Vector3.Zero, turned.Boxes[0].Min);
        // Turns wrap modulo 4: a turn of 3 equals a turn of -1, and a turn of 4 returns the same
        // instance.
        Assert.Equal(shape.Turned(3).Contact, shape.Turned(-1).Contact);
        Assert.Same(shape, shape.Turned(4));
    }

    [Fact]
    public void PR1_progression_rules_level_scale_price_and_size()
    {
        // Rarity 1 costs 1.5 times as much to ascend. The defence curve runs from 10 at point 1 to
        // 55 at point 10.
        var rules = ProgressionRules.None with
        {
            Gathering = new ExperienceRules(10, 1, 2, 10, 3),
            Rarities = [new("common", "Common", 1, 0), new("rare", "Rare", 2, 0) { AscensionCost = 1.5 }],
            IslandLevels = [new(1, 10, 1, [], 0), new(2, 20, 2, [], 0)],
            Ascensions = [new AscensionDef([new("core:ore", 3)], [new("core:ore", 1)], 5)],
            BaseDefenseCurve = [new(1, 10), new(10, 55)],
            Sets = [new SetDef("core:ember", "Ember", null, null)],
            BagLevels = [new(1, 20, [], 0), new(2, 30, [], 0)],
        };
        // Gathering levels: 9 experience is level 1, 10 is level 2, 50 is level 3, and anything
        // more stays at 3.
        Assert.Equal([1, 2, 3, 3], new long[] { 9, 10, 50, 99_999 }.Select(xp => rules.LevelOf(Skill.Gathering, xp).Level));
        Assert.Equal(3, rules.LevelOf(Skill.Crafting, 3).Level);
        var ascension = rules.AscensionInto(1)!;
        // 3 ore × 1.5 = 4.5, which becomes 5 for rare gear. A ring takes the Worn cost list as it
        // is.
        Assert.Equal([new ItemAmount("core:ore", 5)], rules.AscensionCostOf(ascension, new GearDef(1) { Rarity = 1 }));
        Assert.Same(ascension.Worn, rules.AscensionCostOf(ascension, new GearDef(1) { Slot = GearSlot.Ring }));
        Assert.Null(rules.AscensionInto(2));
        // The defence is linear between points. 4 is a third of the way from 1 to 10, so 10 + 45 /
        // 3 = 25. Below the first point it holds at 10, and past the last at 55.
        Assert.Equal([10d, 25d, 55d], new[] { 0, 4, 99 }.Select(rules.BaseDefense));
        // Set indices count from 1. An unknown id gives 0, and index 2 has no set.
        Assert.Equal((1, "core:ember", 0), (rules.SetIndex("core:ember"), rules.SetOf(1)!.Id, rules.SetIndex("core:x")));
        Assert.Null(rules.SetOf(2));
        // Island(0) reads level 1, and Next past the last level is null.
        Assert.Equal((1, 2), (rules.Island(0).Level, rules.Next(1)!.Level));
        Assert.Null(rules.Next(2));
        // A bag level past the table keeps the last size, 30; storage has no limit.
        Assert.Equal((30, int.MaxValue), (rules.SizeOf(Container.Bag, 5), rules.SizeOf(Container.Storage, 1)));
        // Defence 100 halves the damage taken, and negative defence gives a factor of 1.
        Assert.Equal((0.5, 1d), (rules.DamageTaken(100), rules.DamageTaken(-5)));
    }

    [Fact]
    public void Gear_stages_exp_curves_refine_reforge_and_coins_follow_their_tables()
    {
        var stages = new GearStages(20, [new(1, 2), new(2, 4), new(4, 8)], new(0, 1), new(0, 10));
        // Three stages of 20 levels give 60 levels.
        Assert.Equal(60, stages.MaxLevel);
        Assert.Equal([3d, 2d, 8d], new[] { (30, 1), (10, 1), (60, 7) }.Select(p => stages.Factor(p.Item1, p.Item2)));
        Assert.Equal((0d, 10d), (stages.WornPercentFactor(1), stages.WornPercentFactor(99)));
        var curve = new ExpCurve(104, 2, [5, 50], Cap: 300);
        Assert.Equal([100, 210, 300], new[] { 0, 1, 2 }.Select(curve.Need));
        // FodderOf clamps its index to the list, so -1 gives 5 and 9 gives 50.
        Assert.Equal((5, 50), (curve.FodderOf(-1), curve.FodderOf(9)));
        Assert.Equal(210, curve.Scaled(2).Need(0));
        var refine = new RefineRules("core:ore", [[2, 4, 8]]) { Step = 0.1 };
        // Row 1 lies past the one table, so its count is 0.
        Assert.Equal((6, 12, 0), (refine.CountOf(0, 1, 3), refine.CountOf(0, 2, 10), refine.CountOf(1, 1, 3)));
        Assert.Equal(1d, refine.FactorAt(0));
        Assert.Equal(1.4, refine.FactorAt(9), 9);
        // CostOf indexes the list from 0, so 1 reads 6 and 2, past the end, reads 0.
        Assert.Equal((6, 0), (new ReforgeRules("core:ore", [3, 6]).CostOf(1), new ReforgeRules("core:ore", [3, 6]).CostOf(2)));
        // 25 at 10 per coin gives 3; with CoinsPer unset no coins are paid.
        Assert.Equal((3, 0), ((GearExpRules.None with { CoinsPer = 10 }).CoinsOf(25), GearExpRules.None.CoinsOf(25)));
    }

    /// <summary>
    /// Vigor has 2 ranks, each giving 10 health and a 0.05 gear experience perk. Edge has 5 ranks
    /// of 3 attack each and needs vigor.
    /// </summary>
    static readonly TalentRules Talents = new(10, 20, 0, 100, 50,
    [
        new(TalentBranch.Character, "Character", [new TalentNodeDef("core:vigor", "Vigor", TalentBranch.Character, 2,
            [new(StatKind.Health, 10)], [new(TalentPerk.GearExp, 0.05)], [])]),
        new(TalentBranch.Combat, "Combat", [new TalentNodeDef("core:edge", "Edge", TalentBranch.Combat, 5,
            [new(StatKind.Attack, 3)], [], ["core:vigor"])]),
    ]);

    [Fact]
    public void PR2_talents_buy_within_their_pools_and_total_stats_perks_and_reset()
    {
        // 10 × (3 - 1) + 20 × 4 = 100 experience: level 2, one general point; the combat pool holds 2.
        var points = Talents.Points(new CharacterStanding(3, 1, 1, 4, 0, 0));
        Assert.Equal(new TalentPoints(1, 2, 0, 0), points);
        var ranks = new Dictionary<string, int>();
        // Edge stays locked until vigor has a rank.
        Assert.Equal(RuleError.UnknownTalent, Talents.CanBuy(ranks, "core:nope", points));
        Assert.Equal(RuleError.TalentLocked, Talents.CanBuy(ranks, "core:edge", points));
        Assert.Equal(RuleError.None, Talents.CanBuy(ranks, "core:vigor", points));
        ranks["core:vigor"] = 1;
        ranks["core:edge"] = 2;
        // With vigor at 1 and edge at 2, the general point and the combat pool of 2 are spent. A
        // second general point lets edge be bought again.
        Assert.Equal(RuleError.NoTalentPoints, Talents.CanBuy(ranks, "core:vigor", points));
        Assert.Equal(RuleError.NoTalentPoints, Talents.CanBuy(ranks, "core:edge", points));
        Assert.Equal(RuleError.None, Talents.CanBuy(ranks, "core:edge", points with { General = 2 }));
        // Vigor at 2 ranks is at its maximum.
        Assert.Equal(RuleError.MaxLevel, Talents.CanBuy(new Dictionary<string, int> { ["core:vigor"] = 2 }, "core:vigor", points));
        // Vigor rank 1 gives 10 health, and edge rank 2 gives 2 × 3 attack.
        Assert.Equal([new StatAmount(StatKind.Health, 10), new StatAmount(StatKind.Attack, 6)], Talents.Stats(ranks));
        // Base health is lifted by 10, to 110.
        Assert.Equal(110, Talents.AddStats(StatSheet.Base, ranks).TotalHealth);
        Assert.Equal(0.05, Talents.Perk(ranks, TalentPerk.GearExp));
        Assert.Equal(150, Talents.ResetCost(ranks));
    }

    [Fact]
    public void Talent_problems_catch_duplicate_and_unknown_ids_and_cycles()
    {
        // Each node has one rank and requires the ids given.
        TalentNodeDef Node(string id, params string[] requires) => new(id, id, TalentBranch.Character, 1, [], [], requires);
        // a and b require each other, a appears twice, c needs the unknown z, and d needs b.
        var rules = Talents with { Branches = [new(TalentBranch.Character, "C", [Node("core:a", "core:b"), Node("core:b", "core:a"), Node("core:a"), Node("core:c", "core:z"), Node("core:d", "core:b")])] };
        // The cycle is reported once, for a, and d's requirement on b is not reported.
        Assert.Equal(
        [
            "The talent 'core:a' has no id or one that appears twice.",
            "The talent 'core:c' requires the unknown talent 'core:z'.",
            "The talent 'core:a' requires itself through a cycle of requirements.",
        ], rules.Problems());
    }

    static EnemyDef Enemy(string id) => new(id, id, "m", 100, 2, 10, 20, 5, 1, 2,
        [new EnemyAttackDef("Bite", TelegraphShape.Circle, TelegraphPlacement.Self, 10, 2, 0.5f, 0.5f, 2, Radius: 1)]);

    [Fact]
    public void PR3_collections_and_bestiary_count_tiers_rewards_and_points()
    {
        // The tiers sit at 10, 50 and 100. Tier 1 pays coins, tier 2 a talent point, and tier 3
        // both.
        var hall = new CollectionDef("core:ore", [10, 50, 100],
            [new(Coins: 5, DoubleHarvest: 0.05), new(TalentPoint: true, DoubleHarvest: 0.05), new(Coins: 9, TalentPoint: true, DoubleHarvest: 0.1)]);
        // Going from 10 to 100 crosses tiers 2 and 3, because tier 1 is already reached at 10. A
        // falling count crosses none.
        Assert.Equal([2, 3], hall.Crossed(10, 100));
        Assert.Empty(hall.Crossed(60, 5));
        // At 60, tiers 1 and 2 each add their 0.05.
        Assert.Equal(0.1, hall.DoubleHarvestAt(60), 9);
        // Tiers 2 and 3 each grant a talent point.
        Assert.Equal(2, hall.TalentPointsAt(100));
        // Tiers are numbered 1 to 3.
        Assert.Throws<ArgumentOutOfRangeException>(() => hall.RewardOf(4));

        // Ordinary enemies use [1, 10], elites [5] and bosses [1, 2, 3]. Elk is named as an elite,
        // and king has its own ladder. Each tier adds 0.02 damage, and tiers 1 and 3 grant talent
        // points.
        var bestiary = new BestiaryRules([1, 10], [5], [1, 2, 3], ["core:elk"],
            new Dictionary<string, IReadOnlyList<long>> { ["core:king"] = [100] }, 0.02, [1, 3]);
        var rules = new CollectionRules([hall], bestiary);
        var c = World(out var sword, out _);
        var boss = Enemy("core:king") with { Phases = [new(1, [0])] };
        foreach (var e in new[] { Enemy("core:boar"), boss, boss with { Id = "core:elk" }, boss with { Id = "core:wyrm" } })
            c.AddEnemy(e);
        // Two ore_t2 count as 200 ore in the ore collection.
        Assert.Equal(("core:ore", 200L), rules.Counted(c, c.Item("core:ore_t2"), 2));
        // The sword belongs to no collection.
        Assert.Null(rules.Counted(c, sword, 1));
        // 60 ore reaches tier 2 and one talent point. Gem has no collection and adds nothing.
        Assert.Equal((2, 1), rules.Reached(new Dictionary<string, long> { ["core:ore"] = 60, ["core:gem"] = 999 }));
        Assert.Equal(9, rules.CoinsOf(CollectionRules.RewardId("core:ore", 3)));
        // Reward ids are read strictly: a zero-padded tier, or a tier past the ladder, gives null.
        Assert.Null(rules.CoinsOf("collection/core:ore/03"));
        Assert.Null(rules.CoinsOf("collection/core:ore/4"));
        // BookingId gives the same result for the same reward id.
        Assert.Equal(CollectionRules.BookingId("collection/core:ore/1"), CollectionRules.BookingId("collection/core:ore/1"));

        // King uses its own ladder, elk the elite one, wyrm (built with phases) the boss one, and
        // boar the ordinary one.
        Assert.Equal(new long[][] { [100], [5], [1, 2, 3], [1, 10] },
            new[] { "core:king", "core:elk", "core:wyrm", "core:boar" }.Select(id => bestiary.TiersOf(c[c.Enemy(id)]).ToArray()));
        // 10 boar kills reach both ordinary tiers, so the bonus is 2 × 0.02.
        Assert.Equal(0.04, bestiary.DamageBonus(c[c.Enemy("core:boar")], 10), 9);
        // The boar reaches tier 2 (one point), the king tier 1 (one point); the unknown id adds nothing.
        Assert.Equal((3, 2), bestiary.Reached(c, new Dictionary<string, long> { ["core:boar"] = 10, ["core:king"] = 100, ["core:ghost"] = 5 }));
    }

    [Fact]
    public void Collection_problems_catch_duplicates_bad_ladders_and_talent_tiers()
    {
        // Tiers of 10 and 10 do not ascend, and one reward covers two tiers.
        var hall = new CollectionDef("core:ore", [10, 10], [new()]);
        var bestiary = new BestiaryRules([1, 10], [], [1, 2], [], new Dictionary<string, IReadOnlyList<long>>(), 0, [2, 2]);
        // Listing the collection twice reports the duplicate, then its own faults again. An empty
        // elite ladder has no tier for each talent point tier, and tier 2 is named twice.
        Assert.Equal(
        [
            "The collection 'core:ore' needs tiers of at least 1, strictly ascending.",
            "The collection 'core:ore' needs a reward for each of its 2 tiers.",
            "The collection 'core:ore' appears twice.",
            "The collection 'core:ore' needs tiers of at least 1, strictly ascending.",
            "The collection 'core:ore' needs a reward for each of its 2 tiers.",
            "The bestiary's elite tiers have no tier for each talent point.",
            "The bestiary names a talent point tier twice.",
        ], new CollectionRules([hall, hall], bestiary).Problems());
    }

    [Fact]
    public void PR4_letters_open_line_by_line_count_their_objectives_and_skip_the_guide()
    {
        var sender = new LetterSender("core:ann", "Ann", "smith");
        // Builds a letter with the given objective, target and count; the harvest letter passes a
        // null target.
        Letter L(string id, LetterObjective o, string? target, int count) => new(id, sender, id, "", "", o, target!, count, []);
        // The guide chain holds g1 and g2. The main chain opens after g2 and holds m1.
        var rules = new LetterRules(
        [
            new("core:guide", null!, [L("core:g1", LetterObjective.Harvest, null, 2), L("core:g2", LetterObjective.Kill, "core:boar", 3)]),
            new("core:main", "core:g2", [L("core:m1", LetterObjective.Place, "core:lamp", 1)]),
        ], "core:deed");
        var c = World(out _, out _);
        // The facts hold 7 boar kills.
        var facts = new LetterFacts(new IslandState(new Inventory(c)), 1, new Dictionary<string, long> { ["core:boar"] = 7 }, 1);
        var progress = new LetterProgress();
        // Only the first guide letter is open.
        Assert.Equal(["core:g1"], rules.Open(progress).Select(l => l.Id));
        rules.Record(progress, LetterObjective.Harvest);
        // One harvest of the two needed is not enough. g1 has no target, so a harvest of any id
        // counts as the second.
        Assert.Null(rules.Reached(progress, c, facts));
        rules.Record(progress, LetterObjective.Harvest, "core:anything");
        Assert.Equal("core:g1", rules.Reached(progress, c, facts)?.Id);
        progress.Done.Add("core:g1");
        // With g1 done, g2 is reached at once from the 7 boar kills in the facts. Its count stops
        // at the 3 it needs.
        Assert.Equal("core:g2", rules.Reached(progress, c, facts)?.Id);
        Assert.Equal(3, LetterRules.CountOf(rules.Of("core:g2")!, progress, c, facts));

        // Skipping the guide ends it and clears the recorded counts, which opens main.
        rules.SkipGuide(progress);
        Assert.False(rules.Guided(progress.Done));
        Assert.Empty(progress.Counts);
        Assert.Equal(["core:m1"], rules.Open(progress).Select(l => l.Id));
        // Only placing the named lamp counts.
        rules.Record(progress, LetterObjective.Place, "core:chest");
        Assert.Null(rules.Reached(progress, c, facts));
        rules.Record(progress, LetterObjective.Place, "core:lamp");
        Assert.Equal("core:m1", rules.Reached(progress, c, facts)?.Id);
    }
}
