/*
 * Builds a small content registry and one island state in IslandWorld, then drives the island rule
 * classes through xUnit facts and theories. These cover containers, upgrades, placement,
 * producers, workshops, harvesting, crafting, gear levelling, equipping and targeting. Each test
 * creates a fresh IslandWorld, so no state passes from one test to the next. Refusal tests take
 * Snapshot before the call and compare it afterwards, so a refused rule must leave level, XP,
 * container versions, placed objects and overflow exactly as they were. Every timer is an offset
 * from the fixed T0, so production, regrowth and boosts come out at exact minutes.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Progression;
using Game.Core.Terrain;

namespace Game.Tests;

/// <summary>A small world built from ContentRegistry's own Add calls, and one island on a 64 x 64 column map.</summary>
sealed class IslandWorld
{
    /// <summary>
    /// Fixed instant that every placed object and timer starts from; tests step time by adding
    /// minutes to it.
    /// </summary>
    public static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Eight cells make one world unit in these tests: the turned-hall test divides cell positions
    /// by 8. So this 8 x 8 footprint matches the unit cube, and Long's 16 x 8 footprint matches its
    /// box two units long in x.
    /// </summary>
    static readonly ObjectShape Block = new(8, 8, new CellRect(0, 0, 8, 8), 0, [new Aabb(Vector3.Zero, Vector3.One)]);
    static readonly ObjectShape Long = new(16, 8, new CellRect(0, 0, 16, 8), 0, [new Aabb(Vector3.Zero, new Vector3(2, 1, 1))]);

    public readonly ContentRegistry C;
    /// <summary>
    /// Map indices are cell + 32, which is why the SetHeight calls add 32. A footprint reaching
    /// cell 32, or starting below -32, is refused as OutsideMap. Heights also count eight to a
    /// unit: 16 puts a shape at y 2 and 24 at y 3.
    /// </summary>
    public readonly HeightMap Map = new(64, 64, 0);    // cells -32..31, one layer high
    public readonly IslandState S;

    public IslandWorld()
    {
        // Upgrade cost shared by the mill and the press; the upgrade tests expect a level 1 to 2
        // upgrade to take exactly 10 wood.
        var cost = new CostCurve([new ItemAmount("t:wood", 10)], 1, 2);
        // The progression values are chosen so the tests can check exact XP. One harvest gives 3
        // gathering XP. Two crafts give 2 + 2 = 4 crafting XP. An island or building upgrade gives
        // 5 crafting XP, and the t:xp talent's +100% crafting XP doubles that to 10. Island level
        // 2 costs 150 wood and 10 coins. Storage level 2 raises capacity from 10 to 20 for 20
        // wood.
        C = new ContentRegistry
        {
            Progression = ProgressionRules.None with
            {
                HarvestXp = 3, CraftXp = 2, UpgradeXp = 5,
                IslandLevels = [new(1, 8, 1, [], 0), new(2, 8, 2, [new("t:wood", 150)], 10)],
                BagLevels = [new(1, 4, [], 0)],
                StorageLevels = [new(1, 10, [], 0), new(2, 20, [new("t:wood", 20)], 0)],
                Stats = [.. Enum.GetValues<StatKind>().Select(k => new StatDef(k == StatKind.Health ? 50 : 0, 0))],
                Sets = [new SetDef("t:set", "Set", [new StatAmount(StatKind.Attack, 5)], null)],
                Exp = GearExpRules.None with { Weapon = new ExpCurve(100, 1.0, [150]) },
            },
            Talents = new TalentRules(0, 0, 0, 100, 0, [new TalentBranchDef(TalentBranch.Character, "C",
                [new TalentNodeDef("t:xp", "Xp", TalentBranch.Character, 1, [], [new PerkAmount(TalentPerk.CraftingXp, 100)], [])])]),
        };
        C.AddItem(new ItemDef("t:wood", "Wood", ItemKind.Resource));
        // Tier chain: each tier is compressed from the one below, and all tiers share TierOf wood.
        // The tests treat one tier-2 as 100 wood and one tier-3 as 100 tier-2. Paying wood can
        // therefore break a higher tier and return change.
        C.AddItem(new ItemDef("t:wood_t2", "Wood II", ItemKind.Resource) { CompressedFrom = "t:wood", TierOf = "t:wood" });
        C.AddItem(new ItemDef("t:wood_t3", "Wood III", ItemKind.Resource) { CompressedFrom = "t:wood_t2", TierOf = "t:wood" });
        C.AddItem(new ItemDef("t:stone", "Stone", ItemKind.Resource));
        C.AddItem(new ItemDef("t:plank", "Plank", ItemKind.Resource));
        // The whetstone's Exp is what it feeds into gear levelling. The tonic's boost doubles a
        // producer's output for ten minutes.
        C.AddItem(new ItemDef("t:whet", "Whetstone", ItemKind.Resource) { Exp = 100 });
        C.AddItem(new ItemDef("t:tonic", "Tonic", ItemKind.Resource, Boost: new BoostDef(2, TimeSpan.FromMinutes(10))));
        // The sword's damage range of 10 to 10 makes its attack exactly 10. The helm's set
        // membership gives +5 attack once two pieces are counted.
        C.AddItem(new ItemDef("t:sword", "Sword", ItemKind.Gear, 1, new GearDef(20) { Slot = GearSlot.Weapon, Weapon = new WeaponDef(new ValueRange(10, 10)) }));
        C.AddItem(new ItemDef("t:helm", "Helm", ItemKind.Gear, 1, new GearDef(20) { Slot = GearSlot.Helmet, MainStats = [StatKind.Health], Set = 1 }));
        // Each placeable item uses the same id as an object, so Place can turn a stored item into
        // a placed object and PickUp can turn it back.
        foreach (var id in new[] { "t:hut", "t:mill", "t:press", "t:hall" })
            C.AddItem(new ItemDef(id, id, ItemKind.Placeable));
        C.AddObject(new ObjectDef("t:hut", "Hut", ObjectCategory.Decor, "m", Block, true));
        C.AddObject(new ObjectDef("t:mill", "Mill", ObjectCategory.Producer, "m", Block, true,
            Producer: new ProducerDef("t:wood", TimeSpan.FromMinutes(1), 3, 5, cost)));
        C.AddObject(new ObjectDef("t:press", "Press", ObjectCategory.Workshop, "m", Block, true)
        { Workshop = new WorkshopDef([new WorkshopRecipe("t:wood", "t:plank")], 2, TimeSpan.FromMinutes(1), 5, 5, cost) });
        C.AddObject(new ObjectDef("t:hall", "Hall", ObjectCategory.TownHall, "m", Long, false));
        // The tree is a Node that Break refuses, and it yields 5 wood per harvest with 30 minutes
        // of regrowth. The bush is Wild: Break removes it and yields its 4 wood.
        C.AddObject(new ObjectDef("t:tree", "Tree", ObjectCategory.Node, "m", Block, false,
            new NodeDef(new ItemAmount("t:wood", 5), TimeSpan.FromMinutes(30), "m", [])));
        C.AddObject(new ObjectDef("t:bush", "Bush", ObjectCategory.Wild, "m", Block, false,
            new NodeDef(new ItemAmount("t:wood", 4), TimeSpan.FromMinutes(30), "m", [])));
        // Recipe cases: t:planks needs 30 wood, which can be paid from a tier-2 unit. t:forge
        // turns 5 stone into a sword. t:fine has no inputs but needs Crafting 5, so it fails with
        // SkillTooLow. t:taught needs the tonic as a blueprint, so it fails with MissingBlueprint.
        C.AddRecipe(new RecipeDef("t:planks", new ItemAmount("t:plank", 1), [new ItemAmount("t:wood", 30)]));
        C.AddRecipe(new RecipeDef("t:forge", new ItemAmount("t:sword", 1), [new ItemAmount("t:stone", 5)]));
        C.AddRecipe(new RecipeDef("t:fine", new ItemAmount("t:plank", 1), [], Requires: new SkillRequirement(Skill.Crafting, 5)));
        C.AddRecipe(new RecipeDef("t:taught", new ItemAmount("t:plank", 1), [], Blueprint: "t:tonic"));
        // The island's Storage and Bag both resolve items through this registry.
        S = new IslandState(new Inventory(C));
    }

    /// <summary>
    /// Short item names get the "t:" prefix. Count reads storage only, not the bag.
    /// </summary>
    public ItemId I(string id) => C.Item("t:" + id);
    public int Count(string id) => S.Storage.Count(I(id));

    /// <summary>
    /// Adds an object directly at level 1 at T0. This skips PlacementRules, so it charges nothing
    /// and checks neither grid nor overlap; tests use it to set up a scene.
    /// </summary>
    public uint Put(string kind, int x, int z, int rotation = 0)
    {
        var placed = new PlacedObject(S.AllocateObjectId(), C.Object("t:" + kind), x, z, 1, T0, null, Rotation: rotation);
        S.Add(placed);
        return placed.Id;
    }

    /// <summary>
    /// Each call makes a new Guid, so two pieces of the same item stay distinct. The piece goes to
    /// storage unless another inventory is given.
    /// </summary>
    public GearItem Gear(string item, Inventory? into = null, int level = 1)
    {
        var gear = new GearItem(Guid.NewGuid(), I(item), level);
        (into ?? S.Storage).AddGear(gear);
        return gear;
    }

    /// <summary>Everything a refusal must leave as it was.</summary>
    public string Snapshot() => string.Join(";", S.Level, S.CraftingXp, S.GatheringXp, S.Storage.Version, S.Bag.Version,
        string.Join(",", S.Objects.Values), string.Join(",", S.Overflow));
}

public class IslandTests
{
    static readonly DateTimeOffset T0 = IslandWorld.T0;

    [Fact]
    public void I1_paying_across_a_tier_line_takes_the_higher_tier_and_gives_change()
    {
        var w = new IslandWorld();
        var storage = w.S.Storage;
        storage.TryAdd(w.I("wood_t2"), 1);
        storage.TryAdd(w.I("wood"), 20);

        // One tier-2 plus 20 wood is worth 120, so paying 121 fails and neither count moves.
        // Paying 50 then breaks the tier-2: 120 - 50 leaves 70 wood as change.
        Assert.False(storage.TryPay([new ItemStack(w.I("wood"), 121)]));
        Assert.Equal((1, 20), (w.Count("wood_t2"), w.Count("wood")));
        Assert.True(storage.TryPay([new ItemStack(w.I("wood"), 50)]));
        Assert.Equal((0, 70), (w.Count("wood_t2"), w.Count("wood")));
        // A whole tier-3 unit paid for 70 breaks into 30 of tier 1 and 99 of tier 2.
        storage.TryAdd(w.I("wood_t3"), 1);
        // 70 of the 140 comes from loose wood. The other 70 comes from a tier-3 worth 10000,
        // leaving 9930 = 99 tier-2 + 30 wood.
        Assert.True(storage.TryPay([new ItemStack(w.I("wood"), 140)]));
        Assert.Equal((0, 99, 30), (w.Count("wood_t3"), w.Count("wood_t2"), w.Count("wood")));
    }

    [Fact]
    public void I1_a_new_island_can_choose_its_layout_once()
    {
        var s = new IslandWorld().S;
        // Only an island with no layout chosen yet may choose one.
        Assert.True(s.CanChooseLayout);
        s.Layout = "coast";
        Assert.False(s.CanChooseLayout);
    }

    [Fact]
    public void I1_transfer_tops_up_swaps_whole_stacks_and_sort_merges()
    {
        var w = new IslandWorld();
        var bag = w.S.Bag;
        // The stone takes slot 0. The wood splits into stacks of 1000 and 500, in slots 1 and 2.
        bag.ForceAdd(w.I("stone"), 5);
        bag.ForceAdd(w.I("wood"), 1500);               // 1000 + 500
        Assert.False(bag.Move(1, 0, 100));              // part of a stack cannot swap into another item
        Assert.True(bag.Move(1, 0, 1000));              // the whole stack swaps
        Assert.Equal((w.I("wood"), w.I("stone")), (bag[0].Item, bag[1].Item));
        // Moves 3 of the 5 stone from bag slot 1 into storage; -1 leaves the target slot to the
        // storage.
        Assert.True(Inventory.Transfer(bag, 1, w.S.Storage, -1, 3));
        Assert.Equal((2, 3), (bag.Count(w.I("stone")), w.Count("stone")));
        bag.Sort();
        Assert.Equal(new[] { 1000, 500, 2 }, Enumerable.Range(0, bag.SlotCount).Select(i => bag[i].Count));
    }

    [Fact]
    public void I2_island_upgrade_pays_levels_up_and_raises_the_town_hall()
    {
        var w = new IslandWorld();
        // The hall is placed first because the upgrade is expected to raise its level along with
        // the island's.
        var hall = w.Put("hall", 0, 0);
        w.S.Storage.TryAdd(w.I("wood_t2"), 2);
        var charged = 0;

        // The callback charges the coins. Two tier-2 units are worth 200 wood; paying 150 leaves
        // 50 wood as change. The island and the hall reach level 2, 10 coins are charged, and
        // UpgradeXp adds 5 crafting XP.
        Assert.Equal(RuleError.None, IslandRules.Upgrade(w.S, w.C, coins => { charged = coins; return RuleError.None; }));
        Assert.Equal((2, 2, 10, 50, 5L), (w.S.Level, w.S.Objects[hall].Level, charged, w.Count("wood"), w.S.CraftingXp));
    }

    [Theory]
    [InlineData(1, RuleError.None, RuleError.MissingResources)]
    [InlineData(2, RuleError.NotEnoughCoins, RuleError.NotEnoughCoins)]
    public void I2_a_refused_island_upgrade_leaves_the_island_unchanged(int wood2, RuleError pay, RuleError expected)
    {
        var w = new IslandWorld();
        w.Put("hall", 0, 0);
        w.S.Storage.TryAdd(w.I("wood_t2"), wood2);
        var before = w.Snapshot();

        Assert.Equal(expected, IslandRules.Upgrade(w.S, w.C, _ => pay));
        Assert.Equal(before, w.Snapshot());
    }

    [Theory]
    [InlineData(250, 2, RuleError.None, 50, 2)]
    [InlineData(250, 1, RuleError.InventoryFull, 250, 0)]
    [InlineData(99, 2, RuleError.MissingResources, 99, 0)]
    public void I2_compress_trades_a_hundred_for_one_where_there_is_room(int wood, int slots, RuleError expected, int woodLeft, int made)
    {
        var w = new IslandWorld();
        w.S.Storage.TryAdd(w.I("wood"), wood);
        w.S.Storage.Capacity = slots;

        Assert.Equal(expected, ContainerRules.Compress(w.S, w.I("wood")));
        Assert.Equal((woodLeft, made), (w.Count("wood"), w.Count("wood_t2")));
    }

    [Fact]
    public void I2_container_upgrade_store_all_and_moves_into_a_full_container()
    {
        var w = new IslandWorld();
        w.S.Storage.TryAdd(w.I("wood"), 20);
        // Level 2 raises capacity from 10 to 20 and spends all 20 wood. A second upgrade hits
        // MaxLevel because only two storage levels exist.
        Assert.Equal(RuleError.None, ContainerRules.Upgrade(w.S, Container.Storage));
        Assert.Equal((20, 0), (w.S.Storage.Capacity, w.Count("wood")));
        Assert.Equal(RuleError.MaxLevel, ContainerRules.Upgrade(w.S, Container.Storage));

        w.S.Storage.ForceAdd(w.I("stone"), 20_000);     // every slot full
        w.S.Bag.TryAdd(w.I("plank"), 3);
        // Storage is full, so a single bag stack can neither move in nor be stored by StoreAll.
        Assert.Equal(RuleError.InventoryFull, ContainerRules.Move(w.S, Container.Bag, 0, Container.Storage, -1, 3));
        Assert.Equal(RuleError.InventoryFull, ContainerRules.StoreAll(w.S));
        // Three stacks of 1000 stone plus the planks fill all four bag slots. A move from storage
        // into the bag then fails with BagFull rather than InventoryFull.
        w.S.Bag.ForceAdd(w.I("stone"), 1000 * 3);
        Assert.Equal(RuleError.BagFull, ContainerRules.Move(w.S, Container.Storage, 0, Container.Bag, -1, 1));
        w.S.Storage.Capacity = 40;
        // At capacity 40 there is room for everything, so StoreAll empties the bag.
        Assert.Equal(RuleError.None, ContainerRules.StoreAll(w.S));
        Assert.Equal((0, 3), (w.S.Bag.UsedSlots, w.Count("plank")));
    }

    [Fact]
    public void I3_place_move_and_pick_up_go_through_storage()
    {
        var w = new IslandWorld();
        w.S.Storage.TryAdd(w.I("hut"), 1);

        // Placing spends the stored hut; PickUp later puts it back.
        Assert.Equal(RuleError.None, PlacementRules.Place(w.S, w.C, w.Map, w.I("hut"), 0, 0, null, T0));
        var id = Assert.Single(w.S.Objects).Key;
        Assert.Equal(0, w.Count("hut"));
        // Rotation 5 is stored as 1, so rotations are kept as quarter turns modulo 4.
        Assert.Equal(RuleError.None, PlacementRules.Move(w.S, w.C, w.Map, id, 8, 16, 5, null));
        Assert.Equal((8, 16, 1), (w.S.Objects[id].CellX, w.S.Objects[id].CellZ, w.S.Objects[id].Rotation));
        Assert.Equal(RuleError.None, PlacementRules.PickUp(w.S, w.C, id, T0));
        Assert.Empty(w.S.Objects);
        Assert.Equal(1, w.Count("hut"));
    }

    [Theory]
    [InlineData("hut", 4, 8, RuleError.OffGrid)]
    [InlineData("hut", 32, 0, RuleError.OutsideMap)]
    [InlineData("hut", -40, 0, RuleError.OutsideMap)]
    [InlineData("hut", 0, 0, RuleError.Overlaps)]
    [InlineData("hut", 8, 8, RuleError.BlocksPlayer)]
    [InlineData("wood", 16, 16, RuleError.NotPlaceable)]
    [InlineData("mill", 16, 16, RuleError.NoProducerSlot)]
    [InlineData("press", 16, 16, RuleError.MissingResources)]
    public void I3_a_refused_placement_leaves_the_island_unchanged(string item, int x, int z, RuleError expected)
    {
        var w = new IslandWorld();
        w.Put("hut", 0, 0);
        w.Put("mill", -16, -16);
        foreach (var held in new[] { "hut", "wood", "mill" })
            w.S.Storage.TryAdd(w.I(held), 1);
        var before = w.Snapshot();
        // World position (1.5, 0.125, 1.5) is cell 12 in x and z, inside the 8..15 footprint of
        // the (8, 8) case.
        var player = CharacterMotor.Bounds(new Vector3(1.5f, 0.125f, 1.5f));

        Assert.Equal(expected, PlacementRules.Place(w.S, w.C, w.Map, w.I(item), x, z, player, T0));
        Assert.Equal(before, w.Snapshot());
    }

    [Fact]
    public void I3_a_turned_shape_stands_on_the_highest_column_under_its_contact()
    {
        var w = new IslandWorld();
        // Column for cell (9, 20): under the hall turned a quarter (8 wide, 16 deep from (8, 8)).
        w.Map.SetHeight(9 + 32, 20 + 32, 16);
        // A quarter turn makes the hall 8 cells wide in x and 16 deep in z. It covers cells 8..15
        // by 8..23, which is world x 1..2 and z 1..3. The raised column at cell (9, 20) is inside,
        // so height 16 lifts the box to y 2..3.
        var hall = w.S.Objects[w.Put("hall", 8, 8, rotation: 1)];

        var box = Assert.Single(IslandGeometry.Boxes(w.Map, w.C, hall));
        Assert.Equal(new Aabb(new Vector3(1, 2, 1), new Vector3(2, 3, 3)), box);
        // Surface queries take world units: the middle of cell (9, 20) is (9.5 / 8, 20.5 / 8), and
        // its top is y 2.
        Assert.True(IslandGeometry.TrySurfaceHeight(w.Map, 9.5f / 8, 20.5f / 8, out var top));
        Assert.Equal(box.Min.Y, top);
        // The model's corner (0, 0, 0) turns to the far z edge of the footprint, at the same height.
        Assert.Equal(new Vector3(1, 2, 3), Vector3.Transform(Vector3.Zero, IslandGeometry.Transform(w.Map, w.C, hall)));
    }

    [Fact]
    public void I4_producer_fills_boosts_collects_and_upgrades()
    {
        var w = new IslandWorld();
        var mill = w.Put("mill", 0, 0);
        w.S.Storage.TryAdd(w.I("tonic"), 1);

        // The tonic doubles the rate for ten minutes, so one minute yields 2 stored. By 1.5
        // minutes the count reaches the capacity of 3.
        Assert.Equal(RuleError.None, ProducerRules.Boost(w.S, w.C, mill, w.I("tonic"), T0));
        Assert.Equal(2, ProducerRules.Stored(w.S.Objects[mill], w.C[w.S.Objects[mill].Kind].Producer!, T0.AddMinutes(1)));
        Assert.Equal(RuleError.None, ProducerRules.Collect(w.S, w.C, mill, T0.AddMinutes(1.5)));
        Assert.Equal(3, w.Count("wood"));                // capped at the capacity of 3
        w.S.Storage.TryAdd(w.I("wood"), 7);
        // Wood is 3 collected + 7 added = 10, exactly the upgrade cost. The upgrade leaves none
        // and adds 5 crafting XP.
        Assert.Equal(RuleError.None, ProducerRules.Upgrade(w.S, w.C, mill, T0.AddMinutes(1.5)));
        Assert.Equal((2, 0, 5L), (w.S.Objects[mill].Level, w.Count("wood"), w.S.CraftingXp));
    }

    [Fact]
    public void I4_a_producer_with_no_room_is_refused_and_keeps_its_output()
    {
        var w = new IslandWorld();
        var mill = w.Put("mill", 0, 0);
        w.S.Storage.Capacity = 1;
        w.S.Storage.TryAdd(w.I("stone"), 1);
        var before = w.Snapshot();

        // With one slot holding stone there is nowhere to put the wood. The collect is refused,
        // and the snapshot shows the mill's output and timer are kept.
        Assert.Equal(RuleError.InventoryFull, ProducerRules.Collect(w.S, w.C, mill, T0.AddMinutes(5)));
        Assert.Equal(before, w.Snapshot());
    }

    [Fact]
    public void I4_workshop_turns_loaded_inputs_into_outputs_at_its_ratio()
    {
        var w = new IslandWorld();
        var press = w.Put("press", 0, 0);
        w.S.Storage.TryAdd(w.I("wood"), 5);
        w.S.Storage.TryAdd(w.I("stone"), 5);

        // The press accepts only wood, so stone is refused and stays in storage.
        Assert.Equal(RuleError.WrongInput, WorkshopRules.Load(w.S, w.C, press, w.I("stone"), 5, T0));
        Assert.Equal(RuleError.None, WorkshopRules.Load(w.S, w.C, press, w.I("wood"), 5, T0));
        // 5 wood at 2 per plank gives 2 planks. The fifth wood stays in the hopper, and storage
        // wood is 0 because all of it was loaded.
        Assert.Equal(RuleError.None, WorkshopRules.Collect(w.S, w.C, press, T0.AddMinutes(3.5)));
        Assert.Equal((2, 0), (w.Count("plank"), w.Count("wood")));
        Assert.Equal(1, w.S.Objects[press].Hopper!.Count);
    }

    [Theory]
    [InlineData("mill")]
    [InlineData("press")]
    public void I4_building_upgrades_grant_crafting_xp_with_the_talent_bonus(string kind)
    {
        var w = new IslandWorld();
        var id = w.Put(kind, 0, 0);
        w.S.Storage.TryAdd(w.I("wood"), 10);
        // Rank 1 of t:xp doubles the upgrade's 5 crafting XP to 10 for both building kinds.
        w.S.SetTalentRank("t:xp", 1);                   // +100% crafting XP

        var upgraded = kind == "mill"
            ? ProducerRules.Upgrade(w.S, w.C, id, T0)
            : WorkshopRules.Upgrade(w.S, w.C, id, T0);
        Assert.Equal(RuleError.None, upgraded);
        Assert.Equal(10L, w.S.CraftingXp);
    }

    [Fact]
    public void I5_harvest_yields_waits_for_regrowth_and_regrows()
    {
        var w = new IslandWorld();
        var tree = w.Put("tree", 0, 0);

        // One harvest gives the node's 5 wood and HarvestXp of 3.
        Assert.Equal(RuleError.None, HarvestRules.Harvest(w.S, w.C, tree, T0));
        Assert.Equal((5, 3L), (w.Count("wood"), w.S.GatheringXp));
        Assert.Equal(RuleError.NotRegrown, HarvestRules.Harvest(w.S, w.C, tree, T0.AddMinutes(1)));
        var regrown = new List<uint>();
        // At 29 minutes nothing has regrown. Regrow returns the next due time, T0 + 30 minutes. At
        // 30 minutes the tree regrows, its id is listed, and null means nothing is left pending.
        Assert.Equal(T0.AddMinutes(30), HarvestRules.Regrow(w.S, w.C, T0.AddMinutes(29), regrown));
        Assert.Null(HarvestRules.Regrow(w.S, w.C, T0.AddMinutes(30), regrown));
        Assert.Equal(new[] { tree }, regrown);
        Assert.Null(w.S.Objects[tree].HarvestedAt);
    }

    [Fact]
    public void I5_a_full_storage_refuses_a_harvest_but_a_break_overflows()
    {
        var w = new IslandWorld();
        var tree = w.Put("tree", 0, 0);
        var bush = w.Put("bush", 8, 0);
        w.S.Storage.Capacity = 1;
        // 998 wood in one allowed slot. The harvest's 5 would need a second stack, so it is
        // refused.
        w.S.Storage.TryAdd(w.I("wood"), 998);
        var before = w.Snapshot();

        Assert.Equal(RuleError.InventoryFull, HarvestRules.Harvest(w.S, w.C, tree, T0));
        Assert.Equal(before, w.Snapshot());
        Assert.Equal(RuleError.NotHarvestable, HarvestRules.Break(w.S, w.C, tree));
        // Breaking the bush yields 4 wood: 2 top the stack up to 1000, and 2 go to overflow
        // instead of being refused.
        Assert.Equal(RuleError.None, HarvestRules.Break(w.S, w.C, bush));
        Assert.False(w.S.Objects.ContainsKey(bush));
        Assert.Equal((1000, 2), (w.Count("wood"), w.S.Overflow[w.I("wood")]));
        w.S.Storage.Capacity = 2;
        // With a second slot the 2 overflow wood settle into storage, giving 1002 and an empty
        // overflow.
        Assert.True(w.S.SettleOverflow());
        Assert.Equal((1002, 0), (w.Count("wood"), w.S.Overflow.Count));
    }

    [Fact]
    public void I6_craft_pays_across_tiers_and_makes_gear_pieces()
    {
        var w = new IslandWorld();
        w.S.Storage.TryAdd(w.I("wood_t2"), 1);
        w.S.Storage.TryAdd(w.I("stone"), 5);

        // The planks break the tier-2 (100 - 30 = 70 wood) and the forge spends the 5 stone.
        // CraftXp 2 twice gives 4, and the sword arrives as one gear piece at level 1.
        Assert.Equal(RuleError.None, WorkbenchRules.Craft(w.S, w.C, w.C.Recipe("t:planks")));
        Assert.Equal(RuleError.None, WorkbenchRules.Craft(w.S, w.C, w.C.Recipe("t:forge")));
        Assert.Equal((1, 70, 0, 4L), (w.Count("plank"), w.Count("wood"), w.Count("stone"), w.S.CraftingXp));
        Assert.Equal(1, Assert.Single(w.S.Storage.Gear).Level);
    }

    [Theory]
    [InlineData("t:planks", RuleError.MissingResources)]
    [InlineData("t:fine", RuleError.SkillTooLow)]
    [InlineData("t:taught", RuleError.MissingBlueprint)]
    public void I6_a_refused_craft_spends_nothing(string recipe, RuleError expected)
    {
        var w = new IslandWorld();
        // 29 wood is one short of t:planks. The other two recipes fail on their requirement before
        // anything is paid.
        w.S.Storage.TryAdd(w.I("wood"), 29);
        var before = w.Snapshot();

        Assert.Equal(expected, WorkbenchRules.Craft(w.S, w.C, w.C.Recipe(recipe)));
        Assert.Equal(before, w.Snapshot());
    }

    [Fact]
    public void I6_levelling_gear_eats_fodder_and_whetstones_and_survives_packing()
    {
        var w = new IslandWorld();
        var sword = w.Gear("sword");
        var food = w.Gear("sword");
        w.S.Storage.TryAdd(w.I("whet"), 1);

        // The fodder sword and the whetstone together give 250 exp at 100 a level, so the sword
        // goes from level 1 to 3 with 50 exp left. Both inputs are consumed.
        Assert.Equal(RuleError.None, WorkbenchRules.LevelGear(w.S, w.C, sword.Id, [food.Id], [new ItemStack(w.I("whet"), 1)]));
        Assert.True(w.S.TryGetGear(sword.Id, out var levelled));
        Assert.Equal((3, 50, 10L), (levelled.Level, levelled.Exp, w.S.CraftingXp));   // 150 + 100 exp, 100 a level
        Assert.False(w.S.TryGetGear(food.Id, out _));
        Assert.Equal(0, w.Count("whet"));
        // Packing the levelled piece and loading it again must give back an equal GearItem.
        Assert.Equal(levelled, GearProgress.Load(w.C, levelled.Id, "t:sword", levelled.Item, GearProgress.Pack(levelled)));
    }

    [Theory]
    [InlineData("self", RuleError.NotFodder)]
    [InlineData("helm", RuleError.NotFodder)]
    [InlineData("worn", RuleError.GearEquipped)]
    [InlineData("none", RuleError.NothingToFeed)]
    [InlineData("capped", RuleError.NeedsAscension)]
    public void I6_refused_levelling_leaves_every_piece(string fodder, RuleError expected)
    {
        var w = new IslandWorld();
        // The "capped" case starts the sword at level 10, where levelling is refused with
        // NeedsAscension.
        var sword = w.Gear("sword", level: fodder == "capped" ? 10 : 1);
        var helm = w.Gear("helm");
        var other = w.Gear("sword");
        // The "worn" case equips the fodder before the snapshot, so the refusal comes from
        // GearEquipped.
        if (fodder == "worn") w.S.EquippedGear = other.Id;
        Guid[] food = fodder switch { "self" => [sword.Id], "helm" => [helm.Id], "none" => [], _ => [other.Id] };
        var before = w.Snapshot();

        Assert.Equal(expected, WorkbenchRules.LevelGear(w.S, w.C, sword.Id, food, []));
        Assert.Equal(before, w.Snapshot());
    }

    [Fact]
    public void I7_equipping_sums_weapon_and_worn_stats()
    {
        var w = new IslandWorld();
        var sword = w.Gear("sword", w.S.Bag);
        var helm = w.Gear("helm");
        var spare = w.Gear("helm");

        // The sword comes from the bag and the helm from storage; equip accepts pieces from
        // either.
        Assert.Equal(RuleError.None, EquipRules.Equip(w.S, sword.Id));
        Assert.Equal(RuleError.None, EquipRules.Equip(w.S, helm.Id));
        Assert.Equal(sword.Id, w.S.EquippedGear);
        Assert.Equal(helm.Id, w.S.Worn[GearSlot.Helmet]);
        Assert.Equal(2, w.S.Equipment.Pieces.Count);
        // A worn helm cannot be discarded.
        Assert.Equal(RuleError.GearEquipped, ContainerRules.Discard(w.S, helm.Id));

        // Stats take the weapon and the worn pieces. The helm lifts health from 50 to 150, and a
        // second helm of the same set adds the +5 attack and another 50 health.
        var one = GearRules.Stats(w.C, sword, [helm]);
        Assert.Equal((10d, 150), (one.TotalAttack, one.MaxHealth));
        var set = GearRules.Stats(w.C, sword, [helm, spare]);   // two pieces of set 1: +5 attack
        Assert.Equal((15d, 200), (set.TotalAttack, set.MaxHealth));
        Assert.Equal(132, StatSheet.Base.Add(new(StatKind.Health, 20)).Add(new(StatKind.HealthPercent, 10)).MaxHealth);
    }

    [Fact]
    public void I8_placement_search_skips_the_players_body_and_taken_cells()
    {
        var w = new IslandWorld();
        var hut = w.C.Object("t:hut");
        var objects = new[] { new PlacedObject(1, hut, 0, 0, 1, T0, null) };

        // The hut at (0, 0) covers cells 0..7, so a search from cell (3, 2) moves to (-8, -8).
        // With the last argument 0 it finds nothing.
        Assert.Equal((-8, -8), PlacementSearch.NearestFreeCell(objects, w.C, w.Map, hut, 3, 2, null, 1));
        Assert.Null(PlacementSearch.NearestFreeCell(objects, w.C, w.Map, hut, 0, 0, null, 0));
        // Nothing is placed, but the player at world (0.5, 0.125, 0.5) stands in cell 4, inside
        // the (0, 0) footprint. The search skips that cell and lands on (-8, -8).
        Assert.Equal((-8, -8), PlacementSearch.FreeCellWithinReach([], w.C, w.Map, hut, new Vector3(0.5f, 0.125f, 0.5f), 0, 0));
    }

    [Theory]
    [InlineData("hut", true)]
    [InlineData("bush", false)]
    public void I8_pick_object_strikes_a_shell_standing_on_raised_ground(string kind, bool picked)
    {
        var w = new IslandWorld();
        for (var x = 8; x < 16; x++)
            for (var z = 8; z < 16; z++)
                w.Map.SetHeight(x + 32, z + 32, 24);    // 3 m under the object
        // The object stands on ground 3 units up, so its box spans y 3..4 over world x and z 1..2.
        var id = w.Put(kind, 8, 8);
        // The ray at height 3.5 runs along +z through x 1.5, so it crosses the raised box. The hut
        // is struck; for the bush the test expects no hit and an id of 0.
        var ray = new Ray(new Vector3(1.5f, 3.5f, -0.5f), Vector3.UnitZ);

        Assert.Equal(picked, Targeting.PickObject(ray, new Vector3(1.5f, 1.725f, -0.5f), w.S.Objects.Values, w.C, w.Map, out var hit));
        Assert.Equal(picked ? id : 0u, hit);
    }

    [Theory]
    [InlineData(2f, true)]
    [InlineData(20f, false)]
    public void I8_pick_placement_snaps_the_footprint_around_the_struck_cell(float feet, bool inReach)
    {
        var w = new IslandWorld();
        // The ray falls straight down at world (2.3, 2.3), which is cell 18 in x and z. The 8-cell
        // footprint snaps to (16, 16) when the feet at (2, 0, 2) are in reach. Feet at (20, 0, 20)
        // are out of reach and the outputs stay 0.
        var ray = new Ray(new Vector3(2.3f, 10f, 2.3f), -Vector3.UnitY);

        Assert.Equal(inReach, Targeting.PickPlacement(ray, w.Map, w.C[w.C.Object("t:hut")].Shape, new Vector3(feet, 0, feet), out var x, out var z));
        Assert.Equal(inReach ? (16, 16) : (0, 0), (x, z));
    }
}
