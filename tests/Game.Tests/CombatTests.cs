/*
 * Checks the combat code through its public results. It covers how far a hit may rewind and where
 * a body stood then, how gear effects and buffs change a combatant's stats, where telegraphed
 * attacks land and whom they catch, where melee aim and lunges point, and when a swept shot meets
 * a body. The shared Body cylinder, flat map and Near tolerance serve most tests. The last test
 * drives CombatClient with a session that only records what it sends. Island messages equip gear,
 * advance ticks and kill or respawn the player, and the order of numbered uses, aim updates and
 * resends is then read back.
 */
using System.Numerics;
using Game.Core.Combat;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Progression;
using Game.Core.Protocol;
using Game.Core.Simulation;
using Game.Core.Terrain;

namespace Game.Tests;

public class CombatTests
{
    /// <summary>
    /// Body has radius 0.5. CB4's ray enters it at z 4.5 for a foe at z 5, and the sweep theory's
    /// first hit at x -0.6 is this radius plus the shot's 0.1.
    /// </summary>
    static readonly HitVolume Body = new(0.5f, 1.8f);
    // 40 m square of flat ground at height 0, centred on the origin.
    static HeightMap Flat() => new(320, 320, -1);
    /// <summary>
    /// Compares by distance rather than exact equality because the tested positions come out of
    /// float interpolation and normalisation; callers widen the default 1e-3 where a ground hit is
    /// coarser.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float within = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < within, $"{expected} != {actual}");

    [Fact]
    public void CB1_a_hit_is_rewound_within_the_window_and_read_from_the_history()
    {
        var history = new PositionHistory();
        // Entity 7 stands at x equal to the tick, so any rewound position reads straight back as a
        // fractional tick.
        for (uint tick = 90; tick <= 100; tick++)
            history.Record(tick, [(7, new Vector3(tick, 0, 0))]);
        // A claim of 95.5 at server tick 100 with a round trip of 50 is accepted whole, a rewind
        // of 4.5 ticks. 100 - 4.5 lands halfway between ticks 95 and 96, hence x 95.5.
        Assert.Equal(RewindVerdict.Accepted, LagCompensation.Resolve(100, 95.5, 50, out var rewind));
        Assert.True(history.TryGet(7, 100 - rewind, out var feet));
        Near(new Vector3(95.5f, 0, 0), feet);
    }

    /// <summary>
    /// A claim 20 ticks back with no round trip is cut to a flat cap of 12.5, and a claim 12 back
    /// with a round trip of 100 is cut to 11. An infinite round trip lifts that limit, so the 12
    /// ticks pass. A claim after the server tick, or NaN, is refused as forged with no rewind.
    /// </summary>
    [Theory]
    [InlineData(100u, 80d, null, RewindVerdict.Clamped, 12.5)]
    [InlineData(100u, 88d, 100d, RewindVerdict.Clamped, 11)]
    [InlineData(100u, 88d, double.PositiveInfinity, RewindVerdict.Accepted, 12)]
    [InlineData(100u, 100.5d, null, RewindVerdict.Forged, 0)]
    [InlineData(100u, double.NaN, null, RewindVerdict.Forged, 0)]
    public void Lag_compensation_clamps_to_the_round_trip_or_flat_cap_and_refuses_future_claims(uint server, double claimed, double? rtt, RewindVerdict verdict, double rewind)
    {
        Assert.Equal(verdict, LagCompensation.Resolve(server, claimed, rtt, out var ticks));
        Assert.Equal(rewind, ticks, 9);
    }

    [Fact]
    public void Position_history_blends_neighbours_keeps_one_sided_feet_and_forgets_the_oldest()
    {
        // Entity 2 is recorded only at tick 10, entity 1 at ticks 10 and 12.
        var h = new PositionHistory();
        h.Record(10, [(1, Vector3.Zero), (2, Vector3.One)]);
        h.Record(12, [(1, new Vector3(4, 0, 0))]);
        // Tick 11.5 is three quarters of the way from x 0 at tick 10 to x 4 at tick 12, so x is 3.
        Assert.True(h.TryGet(1, 11.5, out var feet));
        Near(new Vector3(3, 0, 0), feet);
        // With no later sample for entity 2, a time after its last one keeps those feet rather
        // than failing.
        Assert.True(h.TryGet(2, 11, out feet));
        Assert.Equal(Vector3.One, feet);
        // A time past the newest tick reads the newest sample.
        Assert.True(h.TryGet(1, 50, out feet));
        Assert.Equal(new Vector3(4, 0, 0), feet);
        // Entity 2 is missing from tick 12 itself, and 9.5 lies before the oldest tick, so both
        // reads fail.
        Assert.False(h.TryGet(2, 12, out _));
        Assert.False(h.TryGet(1, 9.5, out _));
        // Recording tick 12 a second time throws, because recorded ticks must rise.
        Assert.Throws<ArgumentException>(() => h.Record(12, []));
        // Thirty-one more ticks make 32 in all (12 to 43), which pushes tick 10 out. With no
        // sample before 12 left, tick 11 can no longer be read.
        for (uint tick = 13; tick <= 43; tick++) h.Record(tick, []);
        Assert.Equal((12u, 43u), (h.OldestTick, h.NewestTick));
        Assert.False(h.TryGet(1, 11, out _));
    }

    /// <summary>
    /// A fighter has 200 health and attack 10, so any health below 100 is under half.
    /// </summary>
    static Combatant Fighter(double mastery = 0) =>
        new(1, CombatTeam.Players, 200, StatSheet.Base with { BaseAttack = 10, Mastery = mastery }, Body);

    [Fact]
    public void CB2_gear_effects_buff_heal_stack_cool_down_and_expire()
    {
        // The times given to Fire and Expire below fit 30 ticks per second. Fury's 0.1 s cooldown
        // blocks tick 2 but not tick 3, and fury and focus, last fired at tick 6 for 1 s, are
        // still up at 35 and gone at 36.
        var me = Fighter(mastery: 1000);
        var foe = new Combatant(2, CombatTeam.Enemies, 100, StatSheet.Base, Body);
        me.Effects =
        [
            new("rage", new EffectDef(EffectTrigger.Always, EffectOutcome.Buff) { Stat = StatKind.Attack, HealthBelow = 0.5 }, 5),
            new("fury", new EffectDef(EffectTrigger.OnHit, EffectOutcome.Buff) { Stat = StatKind.Attack, Seconds = 1, MaxStacks = 2, Cooldown = 0.1f }, 3),
            new("leech", new EffectDef(EffectTrigger.OnHit, EffectOutcome.Heal) { Cooldown = 1 }, 10) { Mastery = true },
            new("focus", new EffectDef(EffectTrigger.OnAbility, EffectOutcome.Buff) { Stat = StatKind.CritRate, Ability = AbilitySlot.First, Seconds = 1 }, 1),
        ];
        Assert.Equal(10, me.Attack);
        // 99 of 200 is below half, so rage's 5 joins the attack.
        me.Health = 99;
        Assert.Equal(15, me.Attack);
        var fired = new List<int>();
        // Fury and leech fire here, indices 1 and 2 in fired. The 15 returned follows leech, whose
        // value is 10 with the mastery flag and mastery 1000. At tick 2 the return is 0 while
        // leech's 1 s cooldown runs.
        Assert.Equal(15, CombatEffects.Fire(me, EffectTrigger.OnHit, foe, 0, [], fired: fired));
        Assert.Equal([1, 2], fired);
        Assert.Equal(0, CombatEffects.Fire(me, EffectTrigger.OnHit, foe, 2, []));
        CombatEffects.Fire(me, EffectTrigger.OnHit, foe, 3, []);
        // Fury hits at ticks 0, 3 and 6 would give 9, but MaxStacks 2 keeps fury at 2 × 3 = 6.
        CombatEffects.Fire(me, EffectTrigger.OnHit, foe, 6, []);
        Assert.Equal(15 + 6, me.Attack);
        // A cast in slot Second leaves crit rate at 5; the Basic cast below adds focus's 1.
        CombatEffects.Fire(me, EffectTrigger.OnAbility, foe, 6, [], AbilitySlot.Second);
        Assert.Equal(5, me.CritRate);
        CombatEffects.Fire(me, EffectTrigger.OnAbility, foe, 6, [], AbilitySlot.Basic);
        Assert.Equal(6, me.CritRate);
        CombatEffects.Expire(me, 35);
        Assert.Equal(21, me.Attack);
        CombatEffects.Expire(me, 36);
        Assert.Equal((15d, 5d), (me.Attack, me.CritRate));
    }

    [Fact]
    public void Effect_conditions_read_target_health_and_status_and_the_sheet_keeps_its_caps()
    {
        // Element indices matter: fire is index 1, which scorch's TargetStatus 1 names.
        ElementDef[] elements = [new("steel", "Steel", 0), new("fire", "Fire", 0) { Effect = ElementEffect.Burn }];
        var me = Fighter();
        var foe = new Combatant(2, CombatTeam.Enemies, 100, StatSheet.Base, Body);
        me.Effects =
        [
            new("execute", new EffectDef(EffectTrigger.Always, EffectOutcome.DamageBonus) { TargetHealthBelow = 0.3 }, 20),
            new("scorch", new EffectDef(EffectTrigger.Always, EffectOutcome.DamageBonus) { TargetStatus = 1 }, 7),
            new("pierce", new EffectDef(EffectTrigger.Always, EffectOutcome.Penetration) { TargetStatus = EffectDef.AnyStatus }, 4),
        ];
        // With no target the damage bonus is 0, and a target with no status gives no penetration.
        Assert.Equal((0d, 0d), (CombatEffects.DamageBonus(me, null, elements), CombatEffects.Penetration(me, foe, elements)));
        // Chill is a status, so it meets pierce's AnyStatus. It is not scorch's burn, and at full
        // health execute stays off.
        foe.Chill = 0.2;
        Assert.Equal((0d, 4d), (CombatEffects.DamageBonus(me, foe, elements), CombatEffects.Penetration(me, foe, elements)));
        foe.Burning = new BurnStatus(1, 1, 3, 3, 0);
        // 29 of 100 is below 0.3, so execute's 20 and scorch's 7 add up to 27.
        foe.Health = 29;
        Assert.Equal(27, CombatEffects.DamageBonus(me, foe, elements));
        // No element has index 5, so that status never reads as present.
        Assert.False(CombatEffects.HasStatus(foe, 5, elements));
        foe.EndStatuses();
        Assert.False(CombatEffects.HasStatus(foe, EffectDef.AnyStatus, elements));
        // Resistances are read by element index, in the order the enemy definition lists them.
        var ghoul = new EnemyDef("core:ghoul", "Ghoul", "m", 100, 2, 10, 20, 5, 1, 2, [], Resistances: [0.25, 0, 0.5]);
        var warded = new Combatant(3, CombatTeam.Enemies, ghoul.MaxHealth, ghoul.Stats, new(ghoul.HitRadius, ghoul.HitHeight));
        Assert.Equal((0.25, 0d, 0.5), (warded.Resistance(0), warded.Resistance(1), warded.Resistance(2)));

        me.Buffs.Add(new Buff(Buff.Potion, StatKind.AttackSpeed, 60, 1, 100));
        me.Buffs.Add(new Buff(0, StatKind.Attack, 5, 2, 100));
        Assert.Equal((20d, 50d), (me.Attack, me.AttackSpeed));
        // Clearing Effects drops the buff with effect index 0 but keeps the potion buff.
        me.Effects = [];
        Assert.Equal([Buff.Potion], me.Buffs.Select(b => b.Effect));

        // Raising MaxHealth from 200 to 300 scales health with it: 50 of 200 is a quarter, so
        // health becomes 75 of 300.
        me.Health = 50;
        me.MaxHealth = 300;
        Assert.Equal(75, me.Health);
        // A health of 0 stays 0 when MaxHealth changes, so the combatant stays dead.
        me.Health = 0;
        me.MaxHealth = 100;
        Assert.True(me.Dead);
    }

    /// <summary>
    /// Every shape reads the same sizes: radius 2, length 4, a 90 degree arc and width 2.
    /// </summary>
    static EnemyAttackDef Attack(TelegraphShape shape, TelegraphPlacement placement = TelegraphPlacement.Self) =>
        new("Hit", shape, placement, 10, 5, 0.5f, 0.5f, 2, Radius: 2, Length: 4, ArcDegrees: 90, Width: 2);

    [Fact]
    public void CB3_a_cone_is_laid_toward_the_target_catches_bodies_in_its_arc_and_tiles_the_ground()
    {
        // The target sits up and ahead. The direction keeps only its flat part, UnitZ, and the end
        // lies 4 m along it.
        var cone = Telegraphs.Lay(Attack(TelegraphShape.Cone), Vector3.Zero, new Vector3(0, 3, 3), 0);
        Assert.Equal(Vector3.UnitZ, cone.Direction);
        Assert.Equal(new Vector3(0, 0, 4), cone.End);
        Assert.True(Telegraphs.Contains(cone, new Vector3(0, 0, 3), Body));
        // The point (3, 2.5) is about 50 degrees off the axis, outside the 45 degree half-arc, and
        // is caught only through the body's 0.5 radius.
        Assert.True(Telegraphs.Contains(cone, new Vector3(3, 0, 2.5f), Body));
        Assert.False(Telegraphs.Contains(cone, new Vector3(0, 0, -2), Body));
        // A body far enough above or below the cone misses it even when its ground position is
        // inside.
        Assert.False(Telegraphs.Contains(cone, new Vector3(0, 2.6f, 3), Body));
        Assert.False(Telegraphs.Contains(cone, new Vector3(0, -2.9f, 3), Body));

        var tiles = Telegraphs.Tiles(cone, Flat());
        Assert.InRange(tiles.Count, 180, 230); // a quarter disc of 4 m is 12.6 m², 201 tiles of 0.25 m
        // Each tile's centre lies in the cone, checked with a near-point volume.
        Assert.All(tiles, t => Assert.True(Telegraphs.Contains(cone, new Vector3(t.MinX + t.Size / 2, 0, t.MinZ + t.Size / 2), new HitVolume(0, 0.01f))));
        Assert.Contains(tiles, t => t.Rim);
        Assert.Contains(tiles, t => !t.Rim);
        // Moved to (50, 0, 50), the cone lies off the 40 m map, so no tile is made.
        Assert.Empty(Telegraphs.Tiles(cone with { Origin = new Vector3(50, 0, 50) }, Flat()));
    }

    [Fact]
    public void Circles_sit_on_the_target_lines_have_square_ends_and_patterns_spread_copies()
    {
        var slam = Attack(TelegraphShape.Circle, TelegraphPlacement.Target) with { Pattern = TelegraphPattern.Ring, Count = 4, Spread = 3 };
        // With Target placement the circle is centred on the target, and its End equals its
        // Origin.
        var circle = Telegraphs.Lay(slam, Vector3.Zero, new Vector3(5, 0, 0), 0);
        Assert.Equal((new Vector3(5, 0, 0), circle.Origin), (circle.Origin, circle.End));
        var ring = Telegraphs.Pattern(slam, circle);
        // Four copies sit on a ring of radius 3 around the circle, in the order +X, +Z, -X, -Z.
        foreach (var (area, at) in ring.Zip(new Vector3[] { new(8, 0, 0), new(5, 0, 3), new(2, 0, 0), new(5, 0, -3) }))
            Near(at, area.Origin);
        Assert.Single(Telegraphs.Pattern(slam with { Count = 1 }, circle));
        var burst = Telegraphs.Pattern(slam with { Pattern = TelegraphPattern.Scatter }, circle);
        // Scatter gives the same spread on each call with the same input. It keeps the first copy
        // on the centre and places the rest within the spread of 3.
        Assert.Equal(burst, Telegraphs.Pattern(slam with { Pattern = TelegraphPattern.Scatter }, circle));
        Assert.Equal(circle.Origin, burst[0].Origin);
        Assert.All(burst, b => Assert.InRange(Vector3.Distance(b.Origin, circle.Origin), 0, 3));

        // A facing of π/2, with origin and target equal, gives direction -X.
        var line = Telegraphs.Lay(Attack(TelegraphShape.Line), Vector3.Zero, Vector3.Zero, MathF.PI / 2);
        Near(-Vector3.UnitX, line.Direction);
        // The point sits 4.4 m along and 1.4 m aside, inside a box grown by the body's 0.5. It is
        // 0.57 m from the line's corner at (4, 1), so a rounded end would miss it.
        Assert.True(Telegraphs.Contains(line, new Vector3(-4.4f, 0, 1.4f), Body));
        // A point 0.6 m behind the start is further back than the 0.5 radius reaches.
        Assert.False(Telegraphs.Contains(line, new Vector3(0.6f, 0, 0), Body));
    }

    [Fact]
    public void CB4_melee_aim_fires_at_the_body_under_the_crosshair_and_lunges_toward_the_nearest_foe()
    {
        // The ray's direction is not normalised: z runs as -3 + 8t and y as 2 - t.
        var camera = new Ray(new Vector3(0, 2, -3), new Vector3(0, -1, 8));
        var eye = new Vector3(0, 1.6f, 0);
        (Vector3, HitVolume)[] foe = [(new Vector3(0, 0, 5), Body)];
        // The ray enters the body's cylinder at z 4.5, and without it reaches the ground at z 13.
        Near(Vector3.Normalize(new Vector3(0, 2 - 7.5f / 8, 4.5f) - eye), CombatAim.Direction(camera, eye, Flat(), foe));
        // With no bodies, the aim runs from the eye to the ground point, checked only to 0.01.
        Near(Vector3.Normalize(new Vector3(0, 0, 13) - eye), CombatAim.Direction(camera, eye, Flat(), []), 0.01f);
        // An eye inside the foe's cylinder gets the camera direction unchanged.
        Near(camera.Direction, CombatAim.Direction(camera, new Vector3(0, 1.6f, 5), Flat(), foe));
        // An eye 3 m to the side would need a wider turn, so the yaw is clamped to MaxSkewRadians;
        // the negative sign turns it back toward x 0.
        var skewed = CombatAim.Direction(camera, new Vector3(3, 1.6f, 0), Flat(), foe);
        Assert.Equal(-CombatAim.MaxSkewRadians, MathF.Atan2(skewed.X, skewed.Z), 4);

        // The foe 1.5 m behind is outside the 90 degree arc. The foe at (1.5, 2), 2.5 m away,
        // beats the one at (0, 2.9), 2.9 m away.
        var lunge = CombatAim.Lunge(Vector3.Zero, new Vector3(0, 0.5f, 2), 90,
            [(new Vector3(0, 0, 2.9f), Body), (new Vector3(1.5f, 0, 2), Body), (new Vector3(0, 0, -1.5f), Body)]);
        Assert.NotNull(lunge);
        // The aim keeps the given 0.5 height and its flat length of 2 but turns toward (0.6, 0.8),
        // the direction to that foe.
        Near(new Vector3(1.2f, 0.5f, 1.6f), lunge.Value.Aim);
        // The step points the same way with length 0.8.
        Assert.True(Vector2.Distance(new Vector2(0.48f, 0.64f), lunge.Value.Step) < 1e-3f);
        // A foe 10 m away gives no lunge.
        Assert.Null(CombatAim.Lunge(Vector3.Zero, Vector3.UnitZ, 90, [(new Vector3(0, 0, 10), Body)]));
    }

    /// <summary>
    /// In the first row, the shot's 0.1 plus the body's 0.5 meets the cylinder at x -0.6. That is
    /// 1.4 of the 4 m path, a fraction of 0.35. The other rows pass above at y 3, pass aside at z
    /// 1, stop short at x -1, or, having no length, start inside at fraction 0.
    /// </summary>
    [Theory]
    [InlineData(-2f, 1f, 0f, 2f, 1f, 0f, true, 0.35f)]
    [InlineData(-2f, 3f, 0f, 2f, 3f, 0f, false, 0f)]
    [InlineData(-2f, 1f, 1f, 2f, 1f, 1f, false, 0f)]
    [InlineData(-2f, 1f, 0f, -1f, 1f, 0f, false, 0f)]
    [InlineData(0f, 1f, 0f, 0f, 1f, 0f, true, 0f)]
    public void A_sweep_meets_a_body_only_inside_its_cylinder_and_within_the_segment(float ax, float ay, float az, float bx, float by, float bz, bool hit, float fraction)
    {
        Assert.Equal(hit, HitShapes.Sweep(new(ax, ay, az), new(bx, by, bz), 0.1f, Vector3.Zero, Body, out var at));
        Assert.Equal(fraction, at, 4);
    }

    /// <summary>
    /// Keeps every sent message in Sent, in order. The clock is fixed at the Unix epoch and the
    /// state is always Connected.
    /// </summary>
    internal sealed class FakeSession(ClientIsland island) : IClientSession
    {
        public List<IClientMessage> Sent { get; } = [];
        public ClientIsland Island => island;
        public DateTimeOffset Now => DateTimeOffset.UnixEpoch;
        public ConnectionState State => ConnectionState.Connected;
        public CloseReason CloseReason => CloseReason.None;
        public void Send(IClientMessage message) => Sent.Add(message);
        public void Tick() { }
        public void Poll() { }
        public void Dispose() { }
    }

    [Fact]
    public void CB5_combat_client_casts_within_cooldowns_repeats_sends_and_steers_a_held_shot()
    {
        var c = new ContentRegistry();
        c.AddAbility(new AbilityDef("core:slash", "Slash", AbilityKind.Melee, AbilityAnimation.Swing, 100, 2, 0.2f, 1, ArcDegrees: 90));
        c.AddAbility(new AbilityDef("core:bolt", "Bolt", AbilityKind.Projectile, AbilityAnimation.Cast, 100, 10, 0.5f, 2, Radius: 0.1f, ProjectileSpeed: 10, ProjectileModel: "m"));
        c.AddKit(new WeaponKitDef("core:blade", "Blade", "core:slash", "core:bolt", "core:slash"));
        var gear = new GearItem(Guid.NewGuid(), c.AddItem(new ItemDef("core:sword", "Sword", ItemKind.Gear, 1, new GearDef(10, "core:blade"))), 1);
        var island = new ClientIsland(c, new HeightMap(16, 16, -1));
        var session = new FakeSession(island);
        var client = new CombatClient(session, c, new RemotePlayers(island, () => 0));
        var now = DateTimeOffset.UnixEpoch;
        // Nothing is equipped yet, so no ability resolves.
        Assert.Null(client.TryUse(AbilitySlot.Basic, Vector3.UnitZ, 0));
        // The player is entity 7; these two messages put the sword, with its blade kit, into use.
        island.Apply(new Welcome(7, now, [], InventoryChanged.Empty with { Equipped = [gear] }, default, "Me", IslandRole.Owner), now);
        island.Apply(new EquipmentChanged(gear.Id), now);

        // Slash has a 0.2 s cast and a 1 s cooldown; bolt has a 0.5 s cast and a 2 s cooldown.
        Assert.Equal("core:slash", client.TryUse(AbilitySlot.Basic, new Vector3(0, 0, 2), 0)?.Id);
        // At 0.1 slash's 0.2 s cast is not over, and at 0.5 its 1 s cooldown still runs.
        Assert.Null(client.TryUse(AbilitySlot.First, Vector3.UnitZ, 0.1));
        Assert.Null(client.TryUse(AbilitySlot.Basic, Vector3.UnitZ, 0.5));
        // A zero aim is refused.
        Assert.Null(client.TryUse(AbilitySlot.First, Vector3.Zero, 0.5));
        Assert.Equal("core:bolt", client.TryUse(AbilitySlot.First, Vector3.UnitZ, 0.5)?.Id);
        // Bolt, cast at 0.5, is ready at 2.5, which is 1.5 s after time 1.
        Assert.Equal(1.5, client.CooldownLeft(AbilitySlot.First, 1), 9);
        // Only two of these four aim calls make an AimCommand, both for use 2.
        foreach (var t in new[] { 0.51, 0.6, 1.0, 1.1 }) client.Aim(Vector3.UnitX, t);
        // Three EntityPositions messages lead the client to send uses 1 and 2 again, twice.
        for (var i = 0; i < 3; i++) island.Apply(new EntityPositions((uint)i, 0, []), now);
        Assert.Equal(["use 1", "use 2", "aim 2", "aim 2", "use 1", "use 2", "use 1", "use 2"], session.Sent.Select(m => m switch
        {
            NumberedUseCommand use => $"use {use.Sequence}",
            AimCommand aim => $"aim {aim.Use}",
            _ => "?",
        }));
        // The aim passed as (0, 0, 2) was sent normalised.
        Assert.Equal(Vector3.UnitZ, ((NumberedUseCommand)session.Sent[0]).Aim);

        // Bolt is still cooling down until 2.5.
        Assert.Null(client.TryUse(AbilitySlot.First, Vector3.UnitZ, 1.2));
        // A respawn of entity 7 lets bolt be cast again at once.
        island.Apply(new EntityRespawned(7, Vector3.Zero), now);
        Assert.NotNull(client.TryUse(AbilitySlot.First, Vector3.UnitZ, 1.2));
        // After the player's own death no ability is used, even at 10 when every cooldown is over.
        island.Apply(new EntityDied(7, 5), now);
        Assert.Null(client.TryUse(AbilitySlot.Basic, Vector3.UnitZ, 10));
    }
}
