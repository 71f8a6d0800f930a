/*
 * Checks the character motor, collision queries, client prediction and remote-player smoothing
 * against a flat height map. Most physics tests build a world with Flat, move a CharacterState
 * tick by tick with CharacterMotor.Step through Run, and assert positions derived from 30 ticks
 * per second and a 4.5 m/s walk. The client tests apply server messages to a ClientIsland and
 * watch how PlayerMovement, PredictedCharacter, RemotePlayers and CorrectionSmoother react. The
 * rest drive InterpolationBuffer, SnapshotClock and FixedStepAccumulator with hand-picked tick
 * numbers and times.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Protocol;
using Game.Core.Simulation;
using Game.Core.Terrain;

namespace Game.Tests;

public class PhysicsTests
{
    // A flat 20 x 20 m island whose ground lies at y = 0, centred on the origin.
    static CollisionWorld Flat() => new(new HeightMap(160, 160, -1));

    static readonly CharacterState Standing = new(Vector3.Zero, Vector3.Zero, true, 0f);
    /// <summary>
    /// Input (1, 0) moves the body towards negative Z, as the walk below shows.
    /// </summary>
    static readonly MoveInput Forward = new(1, 0, false, 0f);

    /// <summary>
    /// Each tick's output state feeds the next call. A null tuning falls back to
    /// MotorTuning.Instant, and the walk speed is always CharacterMotor.WalkSpeed.
    /// </summary>
    static CharacterState Run(CharacterState state, MoveInput input, CollisionWorld world, int ticks, MotorTuning? tuning = null)
    {
        for (int i = 0; i < ticks; i++)
            state = CharacterMotor.Step(state, input, world, tuning ?? MotorTuning.Instant, CharacterMotor.WalkSpeed);
        return state;
    }

    [Fact]
    public void PH1_motor_walks_forward_and_a_jump_lands_where_it_rose()
    {
        var world = Flat();
        var walked = Run(Standing, Forward, world, 30);
        // Thirty ticks reach 4.5 m, or 0.15 m per tick. That is 4.5 m/s at 1/30 s a tick, so
        // Instant tuning walks at full speed from the first tick.
        Assert.Equal(-4.5f, walked.Position.Z, 2);
        Assert.True(walked.Grounded);

        var meter = new JumpMeter();
        // Velocity is cleared so the jump rises straight up from the spot where the walk ended.
        var state = walked with { Velocity = Vector3.Zero };
        meter.Add(state, 1 / 30f);
        for (int i = 0; i < 60; i++)
        {
            // Jump is held for the first 40 of 60 ticks. That leaves time to rise and land again
            // before the loop ends.
            state = CharacterMotor.Step(state, new MoveInput(0, 0, i < 40, 0f), world, MotorTuning.Instant, CharacterMotor.WalkSpeed);
            meter.Add(state, 1 / 30f);
        }
        Assert.True(state.Grounded);
        Assert.Equal(0f, state.Position.Y, 3);
        // The meter's last jump must rise to within 0.15 m of the tuned height and end with no
        // drop, because it lands at the height it left.
        Assert.Equal(MotorTuning.Instant.JumpHeight, meter.Last!.Value.Rise, 0.15f);
        Assert.Equal(0f, meter.Last!.Value.Drop, 3);
    }

    [Fact]
    public void Motor_stops_at_walls_steps_onto_low_ledges_and_stays_in_the_world()
    {
        var world = Flat();
        world.SetObject(1, [new Aabb(new(-2, 0, -3), new(2, 2, -2.5f))]);
        // The wall's near face is at z = -2.5, so the body stops with its centre one radius short
        // of it.
        Assert.Equal(-2.5f + CharacterMotor.Radius, Run(Standing, Forward, world, 30).Position.Z, 2);

        // A 0.25 m slab counts as a low ledge, so the motor steps up onto it instead of stopping.
        world.SetObject(1, [new Aabb(new(-2, 0, -3), new(2, 0.25f, -1))]);
        var up = Run(Standing, Forward, world, 12);
        Assert.Equal(0.25f, up.Position.Y, 3);
        Assert.True(up.Grounded);

        // Standing with its centre past a ledge's edge, a body slides off and lands below.
        world.SetObject(1, [new Aabb(new(-2, 0, -3), new(2, 1, -0.1f))]);
        // Default input means no movement. The ledge edge at z = -0.1 lies just past the centre at
        // z = 0, so the body must slide off on its own.
        var slid = Run(Standing with { Position = new(0, 1, 0) }, default, world, 30);
        Assert.Equal(0f, slid.Position.Y, 3);
        Assert.True(slid.Grounded);

        world.RemoveObject(1);
        // The island spans -10 to 10 m, so 120 ticks of walking must leave the centre at least one
        // radius inside the edge.
        Assert.True(Run(Standing, Forward, world, 120).Position.Z >= -10f + CharacterMotor.Radius - 1e-3f);
    }

    [Fact]
    public void Held_jump_fires_once_and_a_dodge_waits_out_its_cooldown()
    {
        var world = Flat();
        var held = new MoveInput(0, 0, true, 0f);
        // Jump is held for 90 ticks under Player tuning. The body must be back on the ground, with
        // the jump counter at 255.
        var state = Run(Standing, held, world, 90, MotorTuning.Player);
        Assert.True(state.Grounded);
        Assert.Equal(255, state.JumpTicks);
        // One more held step stays grounded, so a held button does not start a second jump.
        Assert.True(CharacterMotor.Step(state, held, world, MotorTuning.Player, 4.5f).Grounded);

        var tuning = MotorTuning.Player;
        var dodge = new MoveInput(1, 0, false, 0f, Dodge: true);
        var dashed = Run(Standing, dodge, world, tuning.DodgeTicks, tuning);
        // After DodgeTicks ticks of dodging the body must have covered more than 90% of
        // DodgeDistance.
        Assert.True(dashed.Position.Z < -tuning.DodgeDistance * 0.9f);
        // The first dodge tick counts as invulnerable.
        Assert.True(tuning.Invulnerable(CharacterMotor.Step(Standing, dodge, world, tuning, 4.5f)));
        // Still cooling down, a second press only walks.
        var after = CharacterMotor.Step(dashed with { Velocity = Vector3.Zero }, dodge, world, tuning, 4.5f);
        Assert.False(tuning.Dodging(after));
    }

    [Fact]
    public void PH2_queries_find_boxes_terrain_and_reach()
    {
        var world = Flat();
        world.SetObject(5, [new Aabb(new(2, 0, -0.5f), new(3, 2, 0.5f))]);
        world.SetObject(6, [new Aabb(new(-3, 0, -0.5f), new(-2, 2, 0.5f))], fence: true);
        var solids = new List<Aabb>();
        // The query box overlaps both objects, but fences: false leaves out object 6, which was
        // added as a fence. Only box 5 comes back.
        world.Collect(new Aabb(new(-4, 0.5f, -1), new(4, 1.5f, 1)), solids, fences: false);
        Assert.Equal([new Aabb(new(2, 0, -0.5f), new(3, 2, 0.5f))], solids);

        var ray = new Ray(new Vector3(0, 1, 0), new Vector3(10, 0, 0));
        // The ray's direction is 10 m long, yet the hit is at 2, the box's near face at x = 2. So
        // the result is a distance in metres, not a fraction of the direction.
        Assert.Equal(2f, Raycast.Box(ray, solids[0], 10f));
        // A limit of 1.5 m ends before the face at 2 m, so there is no hit.
        Assert.Null(Raycast.Box(ray, solids[0], 1.5f));
        Assert.Null(Raycast.Box(new Ray(new Vector3(0, 1, 0), -Vector3.UnitX), solids[0], 10f));

        // The ray drops from 2 m onto ground at 0, giving a distance of 2.
        Assert.True(Raycast.Terrain(new Ray(new Vector3(0.05f, 2, 0.05f), -Vector3.UnitY), world.Map, 5f, out var down));
        Assert.Equal(2f, down.Distance, 3);
        world.Map.SetHeight(80 + 8, 80, 16);   // the column at x 1 m rises to 2 m
        Assert.True(Raycast.Terrain(new Ray(new Vector3(-1, 1, 0.05f), Vector3.UnitX), world.Map, 5f, out var side));
        // The column set at index 88, 80 is reported as cell (8, 0).
        Assert.Equal((8, 0), (side.CellX, side.CellZ));
        Assert.Equal(2f, side.Distance, 3);
        // At 3 m the ray passes over the 2 m column and finds nothing within 5 m.
        Assert.False(Raycast.Terrain(new Ray(new Vector3(-1, 3, 0.05f), Vector3.UnitX), world.Map, 5f, out _));

        // The point is 2 m from box 5 and counts as within reach. The point at x = -2 is 4 m from
        // it and does not, and an empty list never does.
        Assert.True(Reach.Within(new Vector3(0, 1, 0), solids));
        Assert.False(Reach.Within(new Vector3(-2, 1, 0), solids));
        Assert.False(Reach.Within(Vector3.Zero, []));
    }

    [Fact]
    public void Camera_boom_stops_short_of_a_wall_behind_the_player()
    {
        var world = Flat();
        world.SetObject(1, [new Aabb(new(-2, 0, 3), new(2, 4, 4))]);
        // The wall spans z 3 to 4 between the pivot and the wanted camera point at z = 6. The boom
        // stops at the wall face, less the camera radius.
        var camera = CameraBoom.Clear(world, new Vector3(0, 2, 0), new Vector3(0, 2, 6));
        Assert.Equal(3f - CameraBoom.Radius, camera.Z, 3);
        // With nothing in the way, the wanted point comes back unchanged.
        Assert.Equal(new Vector3(0, 2, 2), CameraBoom.Clear(world, new Vector3(0, 2, 0), new Vector3(0, 2, 2)));
    }

    /// <summary>
    /// Applies a Welcome at the Unix epoch with an empty inventory, so the island knows which
    /// entity id is the local player.
    /// </summary>
    static ClientIsland Welcomed(int self = 1)
    {
        var island = new ClientIsland(new ContentRegistry(), new HeightMap(160, 160, -1));
        var empty = new InventoryChanged(InventoryState.Empty, InventoryState.Empty, []);
        island.Apply(new Welcome(self, DateTimeOffset.UnixEpoch, [], empty, Standing, "Me", IslandRole.Owner), DateTimeOffset.UnixEpoch);
        return island;
    }

    [Fact]
    public void SI1_movement_predicts_sends_redundant_inputs_and_smooths_a_correction()
    {
        var island = Welcomed();
        var session = new CombatTests.FakeSession(island);
        var movement = new PlayerMovement(session);
        var smoother = new CorrectionSmoother();
        movement.Predicted.Corrected += smoother.Correct;
        for (int i = 0; i < 6; i++) movement.Step(Forward);

        // The newest message sent must be a batch holding exactly InputRedundancy inputs. Earlier
        // inputs are sent again with each batch.
        var batch = Assert.IsType<MoveBatch>(session.Sent[^1]);
        Assert.Equal(PlayerMovement.InputRedundancy, batch.Inputs.Length);
        var predicted = movement.Predicted.Current.Position;
        Assert.True(predicted.Z < 0);

        // The server saw the first three inputs but put the player half a metre to the side.
        var server = movement.Predicted.Current with { Position = new Vector3(0.5f, 0, -0.3f) };
        // Entity 2 is not the local player and is ignored. The entry for entity 1, acking input 3,
        // triggers the single correction.
        island.Apply(new EntityPositions(1, 3, [new EntityState(2, server), new EntityState(1, server)]), DateTimeOffset.UnixEpoch);
        Assert.Equal(1, movement.Predicted.Corrections);
        Assert.Equal(0.5f, movement.Predicted.Current.Position.X, 2);
        // The smoother's offset is the old predicted point minus the corrected one: 0 - 0.5 = -0.5
        // on X.
        Assert.Equal(-0.5f, smoother.Offset.X, 2);
        // After 0.1 s the offset has shrunk to less than 0.2 m.
        Assert.True(smoother.Apply(Vector3.Zero, 0.1f).X > -0.2f);

        // A teleport is not smoothed, and a welcome plants the player anew.
        smoother.Correct(Vector3.Zero, new Vector3(20, 0, 0));
        Assert.Equal(Vector3.Zero, smoother.Offset);
        island.Apply(new Welcome(1, DateTimeOffset.UnixEpoch, [], new InventoryChanged(InventoryState.Empty, InventoryState.Empty, []),
            Standing with { Position = new Vector3(3, 0, 3) }, "Me", IslandRole.Owner), DateTimeOffset.UnixEpoch);
        Assert.Equal(new Vector3(3, 0, 3), movement.Predicted.Current.Position);
        // The new Welcome resets the player to its position and discards every unacked input.
        Assert.Equal(0, movement.Predicted.CopyUnackedInputs(new MoveInput[4]));
    }

    [Fact]
    public void Reconcile_ignores_agreeing_stale_and_future_acks()
    {
        var world = Flat();
        var predicted = new PredictedCharacter(Standing);
        for (int i = 0; i < 5; i++) predicted.Step(Forward, world);
        var current = predicted.Current;

        // Ack 9 is ahead of the five inputs sent and is ignored.
        Assert.False(predicted.Reconcile(9, Standing, world));
        // The server state matches two locally run steps, so no correction is made.
        Assert.False(predicted.Reconcile(2, Run(Standing, Forward, world, 2, MotorTuning.Current), world));
        // Ack 1 is older than the ack 2 already taken and is ignored.
        Assert.False(predicted.Reconcile(1, Standing, world));
        Assert.Equal(current, predicted.Current);
        // Five inputs minus the two acked leave three unacked.
        Assert.Equal(3, predicted.CopyUnackedInputs(new MoveInput[8]));
    }

    [Fact]
    public void SI2_remote_players_are_drawn_between_snapshots_behind_the_newest()
    {
        var island = Welcomed();
        double now = 0;
        var remotes = new RemotePlayers(island, () => now);
        island.Apply(new PlayerJoined(7, "Other", IslandRole.Visitor, null), DateTimeOffset.UnixEpoch);
        // A remote player with no snapshot yet yields no sample.
        Assert.Empty(remotes.Sample(0));

        // Each snapshot carries the local player (id 1) and player 7 at the given x. Samples only
        // ever show player 7.
        void Snapshot(uint tick, float x) => island.Apply(new EntityPositions(tick, 0,
            [new EntityState(1, Standing), new EntityState(7, Standing with { Position = new Vector3(x, 0, 0) })]), DateTimeOffset.UnixEpoch);
        Snapshot(100, 0);
        now = 0.1;
        Snapshot(103, 3);

        // Render tick = 103 - 3 at 0.1 s: the oldest snapshot; half a tick of local time later, halfway in.
        var sample = Assert.Single(remotes.Sample(0.1));
        Assert.Equal((7, 0f, false), (sample.EntityId, sample.State.Position.X, sample.Dry));
        // Player 7 moves 1 m per tick, so x = 1.5 means the render point is at tick 101.5.
        Assert.Equal(1.5f, remotes.Sample(0.15).Single().State.Position.X, 3);

        island.Apply(new PlayerLeft(7), DateTimeOffset.UnixEpoch);
        Snapshot(104, 4);
        // After PlayerLeft, snapshots still listing player 7 no longer produce samples.
        Assert.Empty(remotes.Sample(0.2));
    }

    [Fact]
    public void Interpolation_buffer_drops_resends_caps_extrapolation_and_turns_the_short_way()
    {
        var buffer = new InterpolationBuffer();
        Assert.False(buffer.TrySample(1, out _, out _));
        var moving = new CharacterState(Vector3.Zero, new Vector3(3, 0, 0), true, 3.0f);
        buffer.Add(10, moving);
        buffer.Add(12, moving with { Position = new Vector3(2, 0, 0), Yaw = -3.0f });
        // Tick 11 arrives after tick 12, and its bogus x of 99 must not be used.
        buffer.Add(11, moving with { Position = new Vector3(99, 0, 0) });

        Assert.True(buffer.TrySample(11, out var mid, out var dry));
        Assert.False(dry);
        // Tick 11 falls halfway between x 0 at tick 10 and x 2 at tick 12, giving 1.
        Assert.Equal(1f, mid.Position.X, 3);
        Assert.True(MathF.Abs(mid.Yaw) > 3f);   // across the wrap, not back through zero

        // Tick 100 is far past the newest snapshot, so the sample is marked dry.
        Assert.True(buffer.TrySample(100, out var far, out dry));
        Assert.True(dry);
        // Extrapolation is capped: the velocity of 3 m/s is applied for only 0.1 s past x 2.
        Assert.Equal(2f + 3 * 0.1f, far.Position.X, 3);
    }

    [Fact]
    public void Snapshot_clock_smooths_jitter_and_reseeds_on_a_jump()
    {
        var clock = new SnapshotClock();
        clock.Observe(300, 10);
        // The render tick sits 3 ticks behind the first observed tick.
        Assert.Equal(297, clock.RenderTick(10), 6);
        clock.Observe(331, 11);
        // One second later the clock expects tick 330, but 331 arrives. The clock adds 30 ticks
        // for the elapsed second and only 0.05 for the one-tick error.
        Assert.Equal(297 + 30 + 0.05, clock.RenderTick(11), 6);
        clock.Observe(400, 12);
        // Tick 400 is far from the expected 361, so the clock reseeds at 400 - 3.
        Assert.Equal(397, clock.RenderTick(12), 6);
    }

    [Fact]
    public void Fixed_step_accumulator_carries_the_remainder_and_drops_steps_past_the_cap()
    {
        var steps = new FixedStepAccumulator(1 / 60d);
        // 0.04 s holds two 1/60 s steps, leaving 0.00667 s, which is 0.4 of a step.
        Assert.Equal(2, steps.Advance(0.04));
        Assert.Equal(0.4f, steps.Alpha, 3);
        // The carried 0.00667 s plus 0.01 s makes one full step.
        Assert.Equal(1, steps.Advance(0.01));
        // A whole second would be 60 steps, but only 5 are returned. The excess is dropped, not
        // carried.
        Assert.Equal(5, steps.Advance(1));
        Assert.Equal(0, steps.Advance(double.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FixedStepAccumulator(0));
        // A zero step length and a zero cap are both rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new FixedStepAccumulator(1, 0));
    }
}
