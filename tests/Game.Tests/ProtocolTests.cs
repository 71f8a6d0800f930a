/*
 * Checks the game's wire protocol end to end. Every message type registered on the client and
 * server union interfaces is built by reflection with plain arguments, then encoded, decoded and
 * re-encoded. The other tests cover lane choice, message validation, the client-side island that
 * folds server messages into state and events, the in-memory loopback transport, crowd state
 * unpacking, bug report checks and close reason text. The tests share only the two static helpers.
 */
using System.Numerics;
using System.Reflection;
using Game.Core.Content;
using Game.Core.Groups;
using Game.Core.Physics;
using Game.Core.Progression;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Social;
using Game.Core.Terrain;
using MemoryPack;

namespace Game.Tests;

public class ProtocolTests
{
    /// <summary>A message of the type with every constructor argument at its plainest value.</summary>
    static object Sample(Type type)
    {
        // The constructor with the most parameters is taken so a positional record gets every
        // field set. OrderByDescending is stable, so on a tie the first constructor in
        // reflection's order wins.
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        // Strings become empty, arrays become empty arrays of their element type, value types take
        // their default, and any other reference type is null, so the round trip also carries
        // nulls in nested fields.
        return constructor.Invoke(constructor.GetParameters().Select(p =>
            p.ParameterType == typeof(string) ? "" :
            p.ParameterType.IsArray ? Array.CreateInstance(p.ParameterType.GetElementType()!, 0) :
            p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
    }

    /// <summary>
    /// Only types named in a MemoryPackUnion attribute on the interface are yielded, so a message
    /// type left off the union is never exercised here.
    /// </summary>
    static IEnumerable<Type> Members<T>() =>
        typeof(T).GetCustomAttributes<MemoryPackUnionAttribute>().Select(a => a.Type);

    [Fact]
    public void P1_every_message_of_both_unions_round_trips_through_the_codec()
    {
        // The floors keep the loops from passing vacuously if the attribute lookup yields nothing.
        Assert.True(Members<IClientMessage>().Count() > 50 && Members<IServerMessage>().Count() > 70);
        foreach (var type in Members<IClientMessage>())
        {
            var bytes = MessageCodec.Encode((IClientMessage)Sample(type));
            var back = MessageCodec.DecodeClient(bytes);
            Assert.IsType(type, back);
            // Re-encoding and comparing bytes takes the place of comparing the records, whose
            // generated equality compares any array field by reference and would fail for a
            // decoded copy.
            Assert.Equal(bytes, MessageCodec.Encode(back));
        }
        foreach (var type in Members<IServerMessage>())
        {
            var bytes = MessageCodec.Encode((IServerMessage)Sample(type));
            var back = MessageCodec.DecodeServer(bytes);
            Assert.IsType(type, back);
            Assert.Equal(bytes, MessageCodec.Encode(back));
        }
        // A client message never decodes as a server one.
        Assert.ThrowsAny<Exception>(() => MessageCodec.DecodeServer(MessageCodec.Encode(new JoinRequest("a"))));
        // Aiming rides the unreliable lane and joining the reliable one.
        Assert.Equal(Lane.Unreliable, MessageLanes.Of(new AimCommand(1, Vector3.UnitX)));
        Assert.Equal(Lane.Reliable, MessageLanes.Of(new JoinRequest("a")));
    }

    [Fact]
    public void P2_validation_checks_chat_targets_and_trip_doors()
    {
        // A whisper needs a non-empty target and the Whisper channel itself; WhisperSent and the
        // default channel value are refused even with a target.
        Assert.True(MessageValidation.IsValid(new ChatCommand(ChatChannel.Whisper, "bob", "hi")));
        Assert.False(MessageValidation.IsValid(new ChatCommand(ChatChannel.Whisper, "", "hi")));
        Assert.False(MessageValidation.IsValid(new ChatCommand(ChatChannel.WhisperSent, "bob", "hi")));
        Assert.False(MessageValidation.IsValid(new ChatCommand(default, "bob", "hi")));
        Assert.False(MessageValidation.IsValid(new ChatCommand(default, "", "")));

        // The clearing message and an island trip both pass; a trip to nowhere does not.
        Assert.True(MessageValidation.IsValid(TripChanged.None));
        var island = TripChanged.None with { Phase = TripPhase.Waiting, Kind = TripKind.Island, Instance = "alice" };
        Assert.True(MessageValidation.IsValid(island));
        // A waiting trip needs a non-empty instance and the Island kind; the Zone kind fails even
        // with an instance set.
        Assert.False(MessageValidation.IsValid(island with { Instance = "" }));
        Assert.False(MessageValidation.IsValid(island with { Kind = TripKind.Zone }));
        // A NaN component in the aim direction makes the command invalid.
        Assert.False(MessageValidation.IsValid(new AimCommand(1, new Vector3(float.NaN, 0, 0))));
    }

    [Fact]
    public void P3_client_island_folds_server_messages_and_raises_events()
    {
        var island = new ClientIsland(new ContentRegistry(), new HeightMap(16, 16, 0));
        // Events are logged as strings in firing order, so the single assertion below checks both
        // which handlers ran and their sequence.
        var events = new List<string>();
        island.Welcomed += () => events.Add("welcome");
        island.PlayerJoined += joined => events.Add("joined " + joined.DisplayName);
        island.PlayerLeft += id => events.Add("left " + id);
        island.BuffsChanged += () => events.Add("buffs");
        var now = DateTimeOffset.UtcNow;
        var welcome = new Welcome(1, now, [], InventoryChanged.Empty, new CharacterState(Vector3.Zero, Vector3.Zero, true, 0), "Alice",
            Game.Core.Island.IslandRole.Owner);
        island.Apply(welcome, now);
        island.Apply(new PlayerJoined(2, "Bob", Game.Core.Island.IslandRole.Visitor, null), now);
        Assert.Contains(2, island.Players.Keys);
        island.Apply(new PlayerLeft(2), now);
        island.Apply(new BuffsChanged([new BuffState("Rage", StatKind.Attack, 5, 1, 10f)]), now);
        Assert.Equal(["welcome", "joined Bob", "left 2", "buffs"], events);
        // The welcome carried an empty player list, so nothing remains after the join and the
        // leave.
        Assert.Empty(island.Players);

        // A full welcome after a dungeon takes the dungeon's walls out of the collision world.
        island.EnterDungeon(GroupsTests.Floor(Game.Core.Dungeons.DungeonTheme.SunkenCrypt, 3, Game.Core.Dungeons.DungeonSize.Medium), 100);
        var everywhere = new Aabb(new(-500, 0.5f, -500), new(500, 50, 500));
        List<Aabb> solids = [];
        island.Collision.Collect(everywhere, solids);
        Assert.NotEmpty(solids);
        island.Apply(welcome, now);
        // The same list is reused, so the empty result also shows that Collect clears its output
        // before adding to it.
        island.Collision.Collect(everywhere, solids);
        Assert.Empty(solids);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void P4_loopback_pair_carries_messages_both_ways_in_order(bool serialize)
    {
        // Run once passing messages as objects and once through serialization; both ends must
        // behave the same either way.
        var (client, server) = Loopback.CreatePair(serialize);
        // An empty queue reports false rather than blocking.
        Assert.False(server.TryReceive(out _));
        client.Send(new JoinRequest("a"));
        client.Send(new JoinRequest("b"));
        server.Send(new PlayerLeft(3));
        Assert.True(server.TryReceive(out var first));
        Assert.True(server.TryReceive(out var second));
        // Record equality works here because the fields are strings, and the list order shows
        // first-in first-out delivery.
        Assert.Equal([new JoinRequest("a"), new JoinRequest("b")], [first, second]);
        Assert.True(client.TryReceive(out var back));
        Assert.Equal(new PlayerLeft(3), back);
    }

    [Fact]
    public void P5_crowd_unpacking_bug_reports_and_close_reasons()
    {
        // Id 0x020001 at (1, -2, 0.5) moving (1, 0, -0.5), grounded, heading step 96 (-π/2).
        byte[] figure = [0x01, 0x00, 0x02, 128, 0, 0x00, 0xFF, 64, 0, 8, 0, 0xFC, (96 << 1) | 1];
        var state = Assert.Single(CrowdPacking.Unpack(figure));
        Assert.Equal(0x020001, state.EntityId);
        Assert.Equal(new Vector3(1, -2, 0.5f), state.State.Position);
        Assert.Equal(new Vector3(1, 0, -0.5f), state.State.Velocity);
        Assert.True(state.State.Grounded);
        // Yaw is compared only to four decimal places, since it is rebuilt from a heading step.
        Assert.Equal(-MathF.PI / 2, state.State.Yaw, 4);
        // A zeroed 14-byte buffer throws ArgumentException instead of unpacking.
        Assert.Throws<ArgumentException>(() => CrowdPacking.Unpack(new byte[14]));

        var report = new BugReport(Guid.NewGuid(), "crash", "It fell over", "1.0", "island", 0, 0, 0, DateTimeOffset.UtcNow, "");
        // Validate returns null for an acceptable report and a non-null value otherwise; a
        // capitalised category or a NaN coordinate is enough to fail.
        Assert.Null(BugReports.Validate(report));
        Assert.NotNull(BugReports.Validate(report with { Category = "Crash" }));
        Assert.NotNull(BugReports.Validate(report with { X = float.NaN }));
        // Scrub replaces the given home path with %USERPROFILE% and an email address with <email>.
        Assert.Equal("%USERPROFILE%\\log <email>", BugReports.Scrub(@"C:\Users\Ann\log ann@example.com", @"C:\Users\Ann"));

        // Every close reason except the lowest value must have non-empty text.
        foreach (var reason in Enum.GetValues<CloseReason>().Skip(1))
            Assert.NotEqual("", CloseReasons.Describe(reason));
    }
}
