/*
 * Exercises dungeon floors, group play and the hub against fixed rules. DungeonGenerator must
 * produce the same reachable layout for the same address, with one portal and working door solids
 * and navigation. DungeonBook seats players into runs, and DungeonChest rolls rewards.
 * GroupServices ties together the group book, trips and the finder; players are made online by
 * Sync reports from a server, and later calls depend on those reports and on the time passed in.
 * HubMatchmaker places players and parties on hub channels and frees seats on reports and
 * releases. Rules, the Online and Invite helpers and AssertReachable are shared by several tests.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Dungeons;
using Game.Core.Groups;
using Game.Core.Hub;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Social;
using Game.Core.Zones;

namespace Game.Tests;

/// <summary>Dungeons (D1-D3), groups, trips and the finder (G1-G3), and the hub (H1).</summary>
public class GroupsTests
{
    static readonly DateTimeOffset T0 = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    static readonly ZoneStage Meadow3 = new(ZoneTier.Meadow, 3);

    /// <summary>
    /// Every theme gets the same definition: one mob, a boss, "core:shard" as its core with amounts
    /// 1 to 2, and "core:print" as its blueprint. The chest test relies on those amounts.
    /// </summary>
    static DungeonThemeDef Theme(DungeonTheme theme) => new(theme, theme.ToString(), theme.ToString(), ["mob"], "boss", "core:shard", 1, 2, "core:print");

    /// <summary>
    /// Three themes, a single difficulty 1, and three sizes. Any other theme or difficulty makes
    /// generation throw, as D1_UnknownThemeOrDifficulty_Throws shows.
    /// </summary>
    static readonly DungeonRules Rules = new(
        [Theme(DungeonTheme.SunkenCrypt), Theme(DungeonTheme.EmberForge), Theme(DungeonTheme.ObsidianVault)],
        [new DungeonDifficulty(1, "Normal", 2, 1, 1, 1, 1, 0.5f, 0.25f, 0.1)],
        new DungeonPlayRules(6, 1, 10, 3, 2, 0.5f, 5, 60, 30), "core:scrap", new FinderRules(),
        [new DungeonSizeDef(DungeonSize.Small, 3, 4, 3, 1, 3, 5, 1, 1, 2),
         new DungeonSizeDef(DungeonSize.Medium, 5, 6, 4, 2, 4, 6, 1.25f, 1.5f, 3),
         new DungeonSizeDef(DungeonSize.Large, 6, 8, 5, 3, 5, 7, 1.5f, 2, 4)]);

    /// <summary>
    /// Floors built through this helper always use difficulty 1.
    /// </summary>
    internal static Dungeon Floor(DungeonTheme theme, int seed, DungeonSize size) => DungeonGenerator.Generate(Rules, theme, 1, seed, size);

    // ----- D1 -----------------------------------------------------------

    [Fact]
    public void D1_SameAddressGivesSameFloor_EveryRoomReachable()
    {
        var zones = new ZoneRules(40, 30, 2, 1, 4, "kill", [], []);
        // A seeded Random makes the address, and so the floor, repeat between runs.
        var address = DungeonAddress.Create(new ZoneStage(ZoneTier.Meadow, 1), 1, new Random(7));
        Assert.True(DungeonAddress.TryParse(address.Id, out var parsed));
        Assert.Equal(address, parsed);
        Assert.Equal(DungeonTheme.SunkenCrypt, parsed.Theme);

        var a = DungeonGenerator.Generate(Rules, zones, parsed);
        var b = DungeonGenerator.Generate(Rules, zones, address);
        // Meadow stage 1 maps to a large dungeon under these zone rules, as D3 also asserts
        // through DungeonSizeOf.
        Assert.Equal(DungeonSize.Large, a.Size);
        Assert.Equal(a.Pieces, b.Pieces);
        Assert.Equal(a.Entrance, b.Entrance);
        AssertReachable(a);
    }

    /// <summary>
    /// Floods from the entrance cell: inside one area freely, across two areas only through a
    /// doorway standing at the shared edge. Every room must be reached.
    /// </summary>
    static void AssertReachable(Dungeon d)
    {
        // Doorway positions are gathered once so each step of the flood can compare against them.
        var doorways = d.Pieces.Where(p => p.Kind == DungeonPieceKind.Doorway).Select(p => p.Position).ToList();
        var start = d.CellAt(d.Entrance);
        var seen = new HashSet<DungeonCell> { start };
        var queue = new Queue<DungeonCell>([start]);
        while (queue.TryDequeue(out var cell))
            foreach (var next in new DungeonCell[] { new(cell.X + 1, cell.Z), new(cell.X - 1, cell.Z), new(cell.X, cell.Z + 1), new(cell.X, cell.Z - 1) })
            {
                // A negative area marks void outside the floor.
                if (d.AreaAt(next) < 0 || seen.Contains(next)) continue;
                // The midpoint of two neighbouring cell centres lies on the edge they share.
                var edge = (d.Centre(cell) + d.Centre(next)) / 2;
                // Moving to a cell of another area needs a doorway within 0.01 of that edge,
                // measured on X and Z only so height does not matter.
                if (d.AreaAt(next) != d.AreaAt(cell) && !doorways.Any(p => Vector2.Distance(new(p.X, p.Z), new(edge.X, edge.Z)) < 0.01f)) continue;
                seen.Add(next);
                queue.Enqueue(next);
            }
        var reached = seen.Select(d.AreaAt).ToHashSet();
        // Room indices from 0 to Rooms.Count − 1 are treated as area numbers, and each must appear
        // among the reached cells.
        Assert.All(Enumerable.Range(0, d.Rooms.Count), room => Assert.Contains(room, reached));
    }

    [Theory]
    [InlineData(DungeonTheme.SunkenCrypt, DungeonSize.Small)]
    [InlineData(DungeonTheme.SunkenCrypt, DungeonSize.Large)]
    [InlineData(DungeonTheme.EmberForge, DungeonSize.Large)]
    [InlineData(DungeonTheme.ObsidianVault, DungeonSize.Medium)]
    public void D1_EveryLayoutIsReachable_AndHasOnePortalOnTheEntrancesBackWall(DungeonTheme theme, DungeonSize size)
    {
        // Four seeds per theme and size, so one lucky layout cannot pass alone.
        for (int seed = 1; seed <= 4; seed++)
        {
            var d = Floor(theme, seed, size);
            AssertReachable(d);
            var portal = Assert.Single(d.Pieces, p => p.Kind == DungeonPieceKind.Portal);
            // It stands in the entrance's wall behind the arrival point, with void beyond.
            var back = Vector3.Normalize(portal.Position - d.Entrance);
            // One step back from the portal toward the arrival point lands in area 0, where the
            // entrance is.
            Assert.Equal(0, d.AreaAt(d.CellAt(portal.Position - back)));
            // One step further out lands on void, area −1.
            Assert.Equal(-1, d.AreaAt(d.CellAt(portal.Position + back)));
        }
    }

    [Theory]
    [InlineData("dungeon-1-3-4-017-abc")]   // seed with a zero lead
    [InlineData("dungeon-1-3-4-121-abc")]   // seed past Seeds
    [InlineData("dungeon-1-3-0-17-abc")]    // difficulty 0
    [InlineData("dungeon-1-3-4-17-ABC")]    // upper-case nonce
    [InlineData("dungeon-99-3-4-17-abc")]   // biome without a theme
    [InlineData("dungeon-1-3-4-17")]        // four segments
    [InlineData("hub-1-abc")]
    public void D1_MalformedIdsDoNotParse(string id)
    {
        Assert.False(DungeonAddress.TryParse(id, out var address));
        // A failed parse must leave the out value at its default.
        Assert.Equal(default, address);
    }

    [Fact]
    public void D1_UnknownThemeOrDifficulty_Throws()
    {
        // Stormspire has no definition in Rules, and difficulty 9 is not among the defined
        // difficulties.
        Assert.Throws<ArgumentOutOfRangeException>(() => DungeonGenerator.Generate(Rules, DungeonTheme.Stormspire, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => DungeonGenerator.Generate(Rules, DungeonTheme.SunkenCrypt, 9, 1));
    }

    // ----- D2 -----------------------------------------------------------

    [Fact]
    public void D2_SolidsDoorsAndNav()
    {
        var d = Floor(DungeonTheme.SunkenCrypt, 3, DungeonSize.Medium);
        var world = new CollisionWorld(d.Map);
        // AddSolids must put no solid in the doorway while its doors are open.
        d.AddSolids(world, 1);
        var door = d.Doors[0];
        // The box spans half a unit around the door horizontally and runs from 0.5 to 2 above its
        // position.
        var around = new Aabb(door.Position - new Vector3(0.5f, -0.5f, 0.5f), door.Position + new Vector3(0.5f, 2, 0.5f));
        List<Aabb> solids = [];
        world.Collect(around, solids);
        // The same list is reused across calls, so the later Empty holds only if Collect replaces
        // its contents rather than adding to them.
        Assert.Empty(solids);

        d.SetDoors(world, door.Room, closed: true);
        world.Collect(around, solids);
        Assert.NotEmpty(solids);

        d.SetDoors(world, door.Room, closed: false);
        world.Collect(around, solids);
        Assert.Empty(solids);

        // A mob steers inside its room; outside it nothing is open to it.
        var nav = new DungeonNav(d);
        var room = d.Rooms[door.Room];
        var from = d.Centre(room.Cells[0]);
        var to = d.Centre(room.Cells[^1]);
        // Steering from the room's first cell toward its last must give a point still inside that
        // room's area.
        Assert.Equal(door.Room, d.AreaAt(d.CellAt(nav.Toward(door.Room, 0.5f, from, to))));
        // Three units outward from the door, away from the room, is not open to that room's
        // navigation.
        Assert.False(nav.IsOpen(door.Room, 0.5f, door.Position + d.Inward(door) * -3));
    }

    [Fact]
    public void D2_BridgesAreFences()
    {
        var d = Floor(DungeonTheme.EmberForge, 2, DungeonSize.Large);
        var world = new CollisionWorld(d.Map);
        d.AddSolids(world, 1);
        var bridge = d.Pieces.First(p => p.Kind == DungeonPieceKind.Bridge);
        var box = new Aabb(bridge.Position - new Vector3(2, 1, 2), bridge.Position + new Vector3(2, 3, 2));
        List<Aabb> all = [], solid = [];
        world.Collect(box, all);
        // With fences left out fewer boxes come back, so the bridge must add boxes that count as
        // fences.
        world.Collect(box, solid, fences: false);
        Assert.True(all.Count > solid.Count);
    }

    // ----- D3 -----------------------------------------------------------

    [Fact]
    public void D3_DungeonBookSeatsRuns()
    {
        // Reservations last 30 seconds and a run seats at most 2 players.
        var book = new DungeonBook(TimeSpan.FromSeconds(30), maxPlayers: 2);
        var address = DungeonAddress.Create(Meadow3, 2, new Random(1));
        // picks counts how often the book asks for a server, so the test can show that only the
        // first opening asks.
        var picks = 0;
        string? Pick() { picks++; return "w1"; }

        // With no run yet and opening not allowed, the address reads as over.
        Assert.Equal(new DungeonSeat(DungeonSeatStatus.Over), book.Place(address, "a", mayOpen: false, T0, Pick));
        // Opening is allowed but no server is offered, so nothing is placed.
        Assert.Equal(new DungeonSeat(DungeonSeatStatus.NoServer), book.Place(address, "a", true, T0, () => null));
        Assert.Equal(new DungeonSeat(DungeonSeatStatus.Placed, "w1"), book.Place(address, "a", true, T0, Pick));
        // Placing a player already seated succeeds again without asking for another server.
        Assert.Equal(DungeonSeatStatus.Placed, book.Place(address, "a", true, T0, Pick).Status);
        Assert.Equal(DungeonSeatStatus.Placed, book.Place(address, "b", false, T0, Pick).Status);
        // a and b fill both seats, so c is turned away.
        Assert.Equal(DungeonSeatStatus.Full, book.Place(address, "c", false, T0, Pick).Status);
        Assert.Equal(1, picks);
        Assert.True(book.IsOpen(address.Id, T0));

        // The instance names only a; b's reservation lapses and frees the seat.
        book.Report("w1", [new ZoneInstanceReport(address.Id, ["a"])], T0 + TimeSpan.FromSeconds(1));
        Assert.Equal(new[] { "a" }, book.PlayersIn(address.Id));
        // At 31 s, b's reservation from T0 has passed its 30 seconds without b appearing in a
        // report, so c gets the seat.
        Assert.Equal(DungeonSeatStatus.Placed, book.Place(address, "c", false, T0 + TimeSpan.FromSeconds(31), Pick).Status);

        book.Report("w1", [new ZoneInstanceReport(address.Id, ["a", "c"], Finished: true)], T0 + TimeSpan.FromSeconds(32));
        // Once the server reports the run finished, even a seated player with opening allowed gets
        // Over.
        Assert.Equal(DungeonSeatStatus.Over, book.Place(address, "a", true, T0 + TimeSpan.FromSeconds(33), Pick).Status);
        Assert.False(book.IsOpen(address.Id, T0 + TimeSpan.FromSeconds(33)));

        book.RemoveServer("w1");
        // Removing the server drops its runs.
        Assert.Equal(0, book.RunsOn("w1"));
    }

    [Fact]
    public void D3_ChestHoldsTheThemesCoreAndABlueprintOrScrap()
    {
        var content = new ContentRegistry();
        // The three items the theme definitions and Rules name are registered so the chest can
        // resolve them.
        var (shard, print, scrap) = (content.AddItem(new ItemDef("core:shard", "Shard", default)),
            content.AddItem(new ItemDef("core:print", "Print", default)), content.AddItem(new ItemDef("core:scrap", "Scrap", default)));
        var zones = new ZoneRules(40, 30, 2, 1, 4, "kill", [], []);
        var stage = new ZoneStage(ZoneTier.Meadow, 1);
        Assert.Equal(DungeonSize.Large, zones.DungeonSizeOf(stage));

        // Loot 3 and a sure blueprint make the rolled stacks predictable.
        var sure = Rules.Difficulty(1) with { Loot = 3, BlueprintChance = 1 };
        var reward = DungeonChest.Roll(Rules, zones, stage, sure, content, "run-1");
        Assert.Equal(shard, reward.Stacks[0].Item);
        Assert.Contains(reward.Stacks[0].Count, new[] { 3, 6 });   // CoreMin 1 to CoreMax 2, times loot 3
        Assert.Equal(new ItemStack(print, 1), reward.Stacks[1]);
        // Rolling with the same run id gives the same stacks, so the id seeds the roll.
        Assert.Equal(reward.Stacks, DungeonChest.Roll(Rules, zones, stage, sure, content, "run-1").Stacks);
        // With no blueprint chance, the second stack is the scrap item from Rules.
        Assert.Equal(scrap, DungeonChest.Roll(Rules, zones, stage, sure with { BlueprintChance = 0 }, content, "run-2").Stacks[1].Item);
        // An empty run id is refused.
        Assert.Throws<ArgumentException>(() => DungeonChest.Roll(Rules, zones, stage, sure, content, ""));
    }

    [Fact]
    public void D3_AtDifficultyScalesOnlyTheEpicWeight()
    {
        var chest = new LootTableDef("chest", [], new LootGearDef(1, ["sword"], [60, 30, 10]));
        // At difficulty 1 the table comes back as the same instance, not a copy.
        Assert.Same(chest, DungeonChest.AtDifficulty(chest, Rules.Difficulty(1), 2));
        var harder = Rules.Difficulty(1) with { Loot = 1.25f };
        // With Loot 1.25, all weights are scaled by 10 and the entry at index 2 by a further 1.25.
        // So 60, 30 and 10 become 600, 300 and 10 × 10 × 1.25 = 125.
        Assert.Equal(new[] { 600, 300, 125 }, DungeonChest.AtDifficulty(chest, harder, 2).Gear!.RarityWeights);
        // No epic entry: left as it is.
        Assert.Equal(new[] { 60, 30, 10 }, DungeonChest.AtDifficulty(chest, harder, 3).Gear!.RarityWeights);
    }

    // ----- G1 -----------------------------------------------------------

    static GroupPlayer P(string id) => new(id, id.ToUpperInvariant(), SocialPlace.Island);

    /// <summary>A services object with the given players online on server s1.</summary>
    static GroupServices Online(out GroupSync sync, params string[] ids)
    {
        var services = new GroupServices(random: new Random(3));
        // Version 0 asks for a full state, and the returned sync lets callers read the first
        // version.
        sync = services.Sync("s1", [.. ids.Select(P)], 0, T0);
        return services;
    }

    static uint Invite(GroupServices s, string from, string to)
    {
        Assert.Equal(RuleError.None, s.Book.Invite(P(from), to, T0));
        // The invite id is read back through a Sync of all four players, taking the newest invite
        // aimed at the target.
        return s.Sync("s1", [.. new[] { "a", "b", "c", "d" }.Select(P)], 0, T0).Invites.Last(i => i.TargetId == to).Id;
    }

    [Fact]
    public void G1_InviteAcceptPromoteKickLeave()
    {
        var s = Online(out _, "a", "b", "c", "d");
        Assert.Equal(RuleError.None, s.Accept(P("b"), Invite(s, "a", "b"), T0));
        Assert.Equal(RuleError.None, s.Accept(P("c"), Invite(s, "a", "c"), T0));
        var group = s.Book.GroupOf("c")!;
        Assert.Equal("a", group.LeaderId);
        // Members are listed in joining order, leader first.
        Assert.Equal(new[] { "a", "b", "c" }, group.Members.Select(m => m.PlayerId));
        Assert.All(group.Members, m => Assert.True(m.Online));

        Assert.Equal(RuleError.None, s.Promote("a", "b", T0));
        // After promotion b leads and may kick a, who then has no group.
        Assert.Equal(RuleError.None, s.Kick("b", "a", T0));
        Assert.Null(s.Book.GroupOf("a"));
        Assert.Equal("b", s.Book.GroupOf("c")!.LeaderId);

        var dissolved = new List<(Guid, string)>();
        s.Book.Dissolved += (id, last) => dissolved.Add((id, last.PlayerId));
        Assert.Equal(RuleError.None, s.Leave("b", T0));
        // When b leaves, c is the last member, so the group dissolves and the event reports c.
        Assert.Equal(new[] { (group.Id, "c") }, dissolved);
        Assert.Null(s.Book.GroupOf("c"));
        Assert.False(s.Book.Exists(group.Id.ToString()));
    }

    [Fact]
    public void G1_RosterRefusals()
    {
        var s = Online(out _, "a", "b", "c", "d");
        Assert.Equal(RuleError.CannotInviteSelf, s.Book.Invite(P("a"), "a", T0));
        var id = Invite(s, "a", "b");
        Assert.Equal(RuleError.AlreadyInvited, s.Book.Invite(P("a"), "b", T0));
        // Accepting someone else's invite gives the same answer as accepting a used one.
        Assert.Equal(RuleError.InviteGone, s.Accept(P("c"), id, T0));         // not hers
        Assert.Equal(RuleError.None, s.Accept(P("b"), id, T0));
        Assert.Equal(RuleError.InviteGone, s.Accept(P("b"), id, T0));         // used
        Assert.Equal(RuleError.NotGroupLeader, s.Book.Invite(P("b"), "c", T0));
        // b already belongs to a's group, so c cannot invite her.
        Assert.Equal(RuleError.TargetInGroup, s.Book.Invite(P("c"), "b", T0));

        Assert.Equal(RuleError.NotInGroup, s.Leave("c", T0));
        Assert.Equal(RuleError.NotInGroup, s.Kick("c", "a", T0));
        Assert.Equal(RuleError.NotGroupLeader, s.Kick("b", "a", T0));
        Assert.Equal(RuleError.CannotTargetSelf, s.Promote("a", "a", T0));
        Assert.Equal(RuleError.NotAMember, s.Promote("a", "c", T0));

        // Hidden: the invite reads as gone and is dropped.
        var hidden = Invite(s, "a", "c");
        // A hidden accept also removes the invite, so a later plain accept finds it gone.
        Assert.Equal(RuleError.InviteGone, s.Accept(P("c"), hidden, T0, hidden: true));
        Assert.Equal(RuleError.InviteGone, s.Accept(P("c"), hidden, T0));
    }

    [Fact]
    public void G1_InviteLimits()
    {
        // One pending invite per target and two invites per sender within the window.
        var book = new GroupBook(new GroupLimits { MaxPendingPerTarget = 1, MaxInvitesPerWindow = 2 });
        Assert.Equal(RuleError.None, book.Invite(P("a"), "t", T0));
        // t already has one pending invite, from a.
        Assert.Equal(RuleError.TooManyInvites, book.Invite(P("b"), "t", T0));
        Assert.Equal(RuleError.None, book.Invite(P("a"), "u", T0));
        // a's third invite in the window is refused.
        Assert.Equal(RuleError.TooManyRequests, book.Invite(P("a"), "v", T0));

        // After the lifetime the invites lapse; the repeat delay and window have run out with them.
        book.Update(T0 + book.Limits.InviteLifetime);
        // Invite 1, a's first to t, has lapsed at exactly InviteLifetime.
        Assert.Equal(RuleError.InviteGone, book.Accept(P("t"), 1, T0 + book.Limits.InviteLifetime, false));
        Assert.Equal(RuleError.None, book.Invite(P("a"), "t", T0 + book.Limits.InviteLifetime));
    }

    [Fact]
    public void G1_GroupFullAndFormTakesPlayersOutOfOldGroups()
    {
        var book = new GroupBook();
        book.Form([.. "abcdef".Select(c => P(c.ToString()))]);
        // A full group of six refuses a seventh invite.
        Assert.Equal(RuleError.GroupFull, book.Invite(P("a"), "g", T0));
        book.Form([P("g"), P("a")]);
        Assert.Equal("g", book.GroupOf("a")!.LeaderId);
        // Forming a new group pulls a out of the old one. Five remain there, and the lead passes
        // to b, next in order.
        Assert.Equal(5, book.GroupOf("b")!.Members.Count);
        Assert.Equal("b", book.GroupOf("b")!.LeaderId);
    }

    [Fact]
    public void G1_PresenceSeatGraceAndVersions()
    {
        var s = Online(out var first, "a", "b");
        Assert.NotNull(first.Groups);
        // Passing the current version back returns no groups while nothing has changed.
        Assert.Null(s.Sync("s1", [P("a"), P("b")], first.Version, T0).Groups);   // nothing new

        s.Book.Form([P("a"), P("b")]);
        var sync = s.Sync("s1", [P("a"), P("b")], first.Version, T0);
        Assert.Equal("a", Assert.Single(sync.Groups).LeaderId);
        Assert.NotNull(sync.Trips);

        // b's server goes silent: b is offline after PresenceTimeout and loses the seat after SeatGrace.
        s.Sync("s2", [P("a")], 0, T0);
        var later = T0 + s.Book.Limits.PresenceTimeout + TimeSpan.FromSeconds(1);
        s.Sync("s2", [P("a")], 0, later);
        Assert.False(s.Book.IsOnline("b"));
        Assert.False(s.Book.GroupOf("a")!.Members.Single(m => m.PlayerId == "b").Online);
        // One second short of SeatGrace, counted from `later`, b still holds the seat.
        s.Update(later + s.Book.Limits.SeatGrace - TimeSpan.FromSeconds(1));
        Assert.NotNull(s.Book.GroupOf("b"));
        s.Sync("s2", [P("a")], 0, later + s.Book.Limits.SeatGrace);
        Assert.Null(s.Book.GroupOf("b"));
        // With b removed, a's group is gone as well.
        Assert.Null(s.Book.GroupOf("a"));
    }

    // ----- G2 -----------------------------------------------------------

    [Fact]
    public void G2_ZoneTripAskedAnsweredDeparts()
    {
        var s = Online(out _, "a", "b", "c");
        s.Book.Form([P("a"), P("b"), P("c")]);
        var zone = new ZoneAddress(ZoneTier.Meadow, 2, "abc123");
        // Only the leader may start a zone trip.
        Assert.Equal(RuleError.NotGroupLeader, s.StartZone(P("b"), zone, T0));
        Assert.Equal(RuleError.None, s.StartZone(P("a"), zone, T0));
        // Members can look up the zone they were asked to join for a stage.
        Assert.Equal(zone, s.ZoneAskedFor("b", zone.Stage));

        var views = s.Sync("s1", [P("a"), P("b"), P("c")], 0, T0).Trips;
        // The leader waits while the other two are asked.
        Assert.Equal(new[] { TripPhase.Waiting, TripPhase.Asked, TripPhase.Asked }, views.Select(v => v.Phase));
        // An id that matches no trip is refused.
        Assert.Equal(RuleError.TripGone, s.AnswerTrip("b", views[0].Id + 1, true, T0));
        Assert.Equal(RuleError.None, s.AnswerTrip("b", views[0].Id, true, T0));
        Assert.Equal(RuleError.None, s.AnswerTrip("c", views[0].Id, false, T0));

        views = s.Sync("s1", [P("a"), P("b"), P("c")], 0, T0).Trips;
        // Those who accepted go, and c, who declined, is left open.
        Assert.Equal(new[] { TripPhase.Go, TripPhase.Go, TripPhase.Open }, views.Select(v => v.Phase));
        Assert.Equal(zone.Id, s.Trips.ZoneFor("b"));
        // c declined: its seat is given back to the zone.
        Assert.Equal(new[] { "c" }, Assert.Single(s.Trips.TakeReleased()).Players);
        // The departed trip is replaced by one elsewhere: b, who went, gives back her seat.
        Assert.Equal(RuleError.None, s.StartZone(P("a"), new ZoneAddress(ZoneTier.Meadow, 3, "def456"), T0));
        Assert.Equal(new[] { "b" }, Assert.Single(s.Trips.TakeReleased()).Players);
    }

    [Fact]
    public void G2_DungeonTripFollowsAndOutlivesTheGroup()
    {
        var s = Online(out _, "a", "b");
        s.Book.Form([P("a"), P("b")]);
        // The leader starts a dungeon run at difficulty 2, leaving from zone-x. Every member gets
        // the same goal.
        Assert.Equal(RuleError.None, s.EnterDungeon(P("a"), Meadow3, 2, "zone-x", false, T0));
        var goal = s.Trips.GoalOf("b")!;
        Assert.Equal((TripKind.Dungeon, Meadow3, 2, "zone-x"), (goal.Kind, goal.Stage, goal.Difficulty, goal.From));
        Assert.Equal(goal.Instance, s.RunFor("b", Meadow3, 2));
        // RunFor matches only the stage and difficulty of the goal.
        Assert.Null(s.RunFor("b", Meadow3, 3));

        // b may not start: she follows the departed trip instead.
        Assert.Equal(RuleError.None, s.AnswerTrip("b", s.Trips.Views(["b"], T0).Single().Id, true, T0));
        // Entering the same stage and difficulty as the departed trip is allowed to a non-leader,
        // and follows that trip.
        Assert.Equal(RuleError.None, s.EnterDungeon(P("b"), Meadow3, 2, "zone-x", false, T0));
        // The pass points at the run instance already chosen for the group.
        Assert.Equal(goal.Instance, s.Trips.PassFor("b", Meadow3, 2, T0)!.Instance);
        // A different dungeon still needs the leader.
        Assert.Equal(RuleError.NotGroupLeader, s.EnterDungeon(P("b"), new ZoneStage(ZoneTier.Canyon, 1), 2, "z", false, T0));

        // a leaves: the group ends and b keeps the run as her own solo trip.
        Assert.Equal(RuleError.None, s.Leave("a", T0));
        Assert.Equal(goal, s.Trips.GoalOf("b"));
        // b is marked as having left the group but keeps the run as her goal.
        Assert.True(s.Trips.HasLeft("b"));
    }

    // ----- G3 -----------------------------------------------------------

    static readonly string[] Six = ["a", "b", "c", "d", "e", "f"];

    [Fact]
    public void G3_SixQueueAreCalledAndSentTogether()
    {
        var s = Online(out _, Six);
        s.Book.Form([P("a"), P("b")]);
        // a queues for her group of two and four solo players join, six players from five calls.
        foreach (var id in new[] { "a", "c", "d", "e", "f" })
            Assert.Equal(RuleError.None, s.Queue(P(id), DungeonTheme.EmberForge, 3, T0));

        var views = s.Finder.Views(Six, T0).ToList();
        // Every queued player sees the same ready check with six found.
        Assert.All(views, v => Assert.Equal((FinderPhase.Ready, 6), (v.Phase, v.Found)));
        var check = views[0].CheckId;
        foreach (var id in Six) Assert.Equal(RuleError.None, s.AnswerCheck(id, check, true, T0));

        // One group of six led by a, and a on a trip to the forge's biome at level 1.
        var group = s.Book.GroupOf("f")!;
        Assert.Equal("a", group.LeaderId);
        Assert.Equal(6, group.Members.Count);
        var goal = s.Trips.GoalOf("a")!;
        // EmberForge takes the trip to Canyon stage 1 at difficulty 3. A finder trip starts from
        // no zone.
        Assert.Equal((TripKind.Dungeon, new ZoneStage(ZoneTier.Canyon, 1), 3, null), (goal.Kind, goal.Stage, goal.Difficulty, goal.From));
        Assert.All(s.Finder.Views(Six, T0), v => Assert.Equal(FinderEnd.Started, v.End));
        s.Update(T0 + TimeSpan.FromSeconds(11));
        // Eleven seconds later, the finder no longer shows any of the six.
        Assert.Empty(s.Finder.Views(Six, T0 + TimeSpan.FromSeconds(11)));
    }

    [Fact]
    public void G3_QueueRefusalsDeclineTimeoutAndWait()
    {
        var s = Online(out _, "a", "b", "c");
        s.Book.Form([P("a"), P("x")]);
        // x has never been reported online, so a's group cannot queue.
        Assert.Equal(RuleError.MemberOffline, s.Queue(P("a"), DungeonTheme.SunkenCrypt, 1, T0));
        Assert.Equal(RuleError.NotGroupLeader, s.Queue(P("x"), DungeonTheme.SunkenCrypt, 1, T0));
        // Leaving a queue one never joined is refused.
        Assert.Equal(RuleError.NotQueued, s.LeaveQueue("b", T0));
        Assert.Equal(RuleError.None, s.Queue(P("b"), DungeonTheme.SunkenCrypt, 1, T0));
        Assert.Equal(RuleError.AlreadyQueued, s.Queue(P("b"), DungeonTheme.SunkenCrypt, 1, T0));
        Assert.Equal(RuleError.None, s.Queue(P("c"), DungeonTheme.SunkenCrypt, 1, T0));
        Assert.Equal(FinderPhase.Queued, s.Finder.Views(["b"], T0).Single().Phase);

        // Past Wait, the two are called short of six; c declines, b goes back to waiting.
        var wait = T0 + s.Finder.Rules.Wait;
        // A Sync at the wait time lets the finder call b and c even though six were not found.
        s.Sync("s1", [P("a"), P("b"), P("c")], 0, wait);
        var check = s.Finder.Views(["b"], wait).Single().CheckId;
        // a is not in this check.
        Assert.Equal(RuleError.CheckGone, s.AnswerCheck("a", check, true, wait));
        Assert.Equal(RuleError.None, s.AnswerCheck("c", check, false, wait));
        Assert.Equal(FinderEnd.Declined, s.Finder.Views(["c"], wait).Single().End);

        // Called again alone, b does not answer in time.
        check = s.Finder.Views(["b"], wait).Single().CheckId;
        // b gets a new, non-zero check after c declines.
        Assert.NotEqual(0u, check);
        // Letting the Ready time pass without an answer ends b's check as timed out.
        s.Sync("s1", [P("a"), P("b"), P("c")], 0, wait + s.Finder.Rules.Ready);
        Assert.Equal(FinderEnd.TimedOut, s.Finder.Views(["b"], wait + s.Finder.Rules.Ready).Single().End);
    }

    // ----- H1 -----------------------------------------------------------

    [Theory]
    [InlineData("hub-012-abc")]
    [InlineData("hub-1000-abc")]
    [InlineData("hub-1-a-b")]
    [InlineData("hub-1-")]
    [InlineData("hub-1-Abc")]
    public void H1_MalformedHubIdsDoNotParse(string id) => Assert.False(HubAddress.TryParse(id, out _));

    [Fact]
    public void H1_MatchmakerPlacesPlayersAndParties()
    {
        // Reservations last 30 seconds and a hub world holds at most 3 players.
        var hub = new HubMatchmaker(new Random(4), TimeSpan.FromSeconds(30), maxPlayers: 3);
        var first = hub.Place("a", [], null, T0, () => "h1")!.Value;
        Assert.True(HubAddress.TryParse(first.Address.Id, out var parsed));
        Assert.Equal((1, "h1"), (parsed.Channel, first.ServerId));

        // b joins a's world for a is in her group; with no server nothing new opens.
        Assert.Equal(first, hub.Place("b", ["a"], null, T0, () => null));
        // A party cannot fit a's world with b's reservation, and without a server no new channel
        // opens.
        Assert.Null(hub.PlaceParty(["c", "d"], T0, () => null));
        var party = hub.PlaceParty(["c", "d"], T0, () => "h2")!.Value;
        Assert.Equal(2, party.Address.Channel);
        // Four players exceed the limit of three, so no world can take them.
        Assert.Null(hub.PlaceParty(["e", "f", "g", "h"], T0, () => "h3"));
        // The named address is not a known world, so e is not placed.
        Assert.Null(hub.Place("e", [], "hub-9-zzz", T0, () => "h3"));

        // The server settles a; b's reservation lapses, c and d are released.
        hub.Report("h1", [new ZoneInstanceReport(first.Address.Id, ["a"])], T0 + TimeSpan.FromSeconds(1));
        hub.Release(party.Address.Id, ["c", "d"], T0 + TimeSpan.FromSeconds(1));
        // After one second the channel counts a plus b's reservation, and the released party's
        // channel is gone.
        Assert.Equal(new[] { new HubChannel(first.Address, "h1", 2) }, hub.Channels(T0 + TimeSpan.FromSeconds(1)));
        // At 30 s b's reservation has lapsed, leaving a alone.
        Assert.Equal(new[] { new HubChannel(first.Address, "h1", 1) }, hub.Channels(T0 + TimeSpan.FromSeconds(30)));
        Assert.Equal(new[] { "a" }, hub.PlayersIn(first.Address.Id));
    }
}
