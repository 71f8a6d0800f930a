/*
 * Exercises NetServer and NetClient over real local sockets. The tests cover token admission and
 * close reasons, bad-packet and command limits, the reliable queue limit, in-order delivery under
 * simulated loss and duplication, simulator determinism and flag parsing, and NetClientSession
 * joining on a Welcome. Nothing moves unless Poll is called, so most tests drive both ends through
 * Pump until a condition holds. The N3 tests instead poll the server from a background task while
 * the session blocks. Every server and client made through the helpers registers its Dispose in
 * _owned. One random _key is handed to each server and signs each token, unless a test passes
 * another key.
 */
using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Terrain;
using Game.Net;

namespace Game.Tests;

public sealed class NetTests : IDisposable
{
    /// <summary>
    /// Every server gets this key and Token signs with it by default, so tokens validate unless a
    /// test passes a different key.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly List<Action> _owned = [];

    public void Dispose()
    {
        // Disposing in reverse creation order closes each test's clients before the server they
        // were connected to.
        foreach (var dispose in Enumerable.Reverse(_owned)) dispose();
    }

    /// <summary>A clock that stands still, so the command bucket never refills during a test.</summary>
    private sealed class Frozen(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
        /// <summary>
        /// The timestamp is always 0, so any elapsed time measured from timestamps stays at zero.
        /// </summary>
        public override long GetTimestamp() => 0;
    }

    private NetServer Server(Func<TokenClaims, CloseReason>? admit = null, NetServerOptions? options = null, TimeProvider? time = null)
    {
        // The default admit callback returns CloseReason.None for every claim. In the test for
        // refused tokens, None is the result that lets a token holder connect.
        var server = new NetServer(options ?? new NetServerOptions(0), _key, admit ?? (_ => CloseReason.None),
            time ?? TimeProvider.System, _ => { });
        _owned.Add(server.Dispose);
        server.Start();
        return server;
    }

    /// <summary>
    /// Tokens target the server's PublicAddress and last ten minutes from now, or from the given
    /// time. The default player id gets the Owner role; any other id gets Visitor.
    /// </summary>
    private ConnectToken Token(NetServer server, string player = "alice", DateTimeOffset? now = null, byte[]? key = null) =>
        ConnectTokens.Issue(new PlayerIdentity(player, "Alice", player == "alice" ? IslandRole.Owner : IslandRole.Visitor),
            "alice", server.PublicAddress, key ?? _key, now ?? DateTimeOffset.UtcNow, TimeSpan.FromMinutes(10));

    private NetClient Client(ConnectToken token, NetClientOptions? options = null)
    {
        var client = new NetClient(token, options ?? new NetClientOptions(), _ => { });
        _owned.Add(client.Dispose);
        return client;
    }

    /// <summary>Polls the server and clients until the condition holds; false after the timeout.</summary>
    private static bool Pump(NetServer server, Func<bool> until, int timeoutMs = 5000, params NetClient[] clients)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            server.Poll();
            foreach (var c in clients) c.Poll();
            if (until()) return true;
            Thread.Sleep(1);
        }
        return false;
    }

    private static List<int> Drain(NetClient client)
    {
        var levels = new List<int>();
        while (client.TryReceive(out var message)) levels.Add(((IslandGrown)message).Level);
        return levels;
    }

    [Fact]
    public void N1_TokenHolderConnectsAndExchangesMessages()
    {
        var server = Server();
        var client = Client(Token(server));
        // Both sides must finish: the client reports Connected and the server holds exactly one
        // session.
        Assert.True(Pump(server, () => client.State == ConnectionState.Connected && server.Sessions.Count == 1, clients: client));

        var session = server.Sessions.Single();
        Assert.Equal("alice", session.Claims.PlayerId);
        client.Send(new JoinRequest("Alice"));
        IClientMessage? got = null;
        // TryReceive writes into the captured variable, so got holds the message once the
        // condition succeeds.
        Assert.True(Pump(server, () => session.TryReceive(out got), clients: client));
        Assert.Equal(new JoinRequest("Alice"), got);

        session.Send(new IslandGrown(3));
        IServerMessage? back = null;
        Assert.True(Pump(server, () => client.TryReceive(out back), clients: client));
        Assert.Equal(new IslandGrown(3), back);
    }

    [Fact]
    public void N1_BadExpiredReusedAndRefusedTokensCloseWithTheirReason()
    {
        // The admit callback refuses exactly one player id, with VisitNotAllowed.
        var server = Server(admit: c => c.PlayerId == "mallory" ? CloseReason.VisitNotAllowed : CloseReason.None);
        var first = Token(server);
        var ok = Client(first);
        Assert.True(Pump(server, () => ok.State == ConnectionState.Connected, clients: ok));
        // A second client with the first token is the reuse case. A random signing key makes the
        // forged case. A token issued an hour ago with a ten-minute lifetime expired fifty minutes
        // before this test.
        var reused = Client(first);
        var forged = Client(Token(server, key: RandomNumberGenerator.GetBytes(32)));
        var expired = Client(Token(server, now: DateTimeOffset.UtcNow.AddHours(-1)));
        var refused = Client(Token(server, "mallory"));
        NetClient[] refusedOnes = [reused, forged, expired, refused];

        // The accepted client is pumped as well, so it is still Connected when the refused clients
        // finish.
        Assert.True(Pump(server, () => refusedOnes.All(c => c.State == ConnectionState.Closed), clients: [ok, .. refusedOnes]));
        Assert.Equal(ConnectionState.Connected, ok.State);
        Assert.Equal(CloseReason.TokenReused, reused.CloseReason);
        Assert.Equal(CloseReason.InvalidToken, forged.CloseReason);
        Assert.Equal(CloseReason.TokenExpired, expired.CloseReason);
        Assert.Equal(CloseReason.VisitNotAllowed, refused.CloseReason);
        Assert.Single(server.Sessions);

        // An address without a port resolves to nothing, and the client closes before sending.
        var nowhere = Client(ConnectTokens.Issue(new PlayerIdentity("alice", "Alice", IslandRole.Owner), "alice",
            "127.0.0.1", _key, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(10)));
        // Read straight after construction, with no Poll, so the client is already closed when its
        // constructor returns.
        Assert.Equal((ConnectionState.Closed, CloseReason.ConnectionFailed), (nowhere.State, nowhere.CloseReason));
    }

    [Fact]
    public void N1_TooManyBadPacketsOrCommandsCloseTheSession()
    {
        var closed = new Dictionary<string, CloseReason>();
        var server = Server(time: new Frozen(DateTimeOffset.UtcNow));
        // Records the server-side close reason for each player id, for comparison with the reasons
        // the clients report.
        server.SessionClosed += (s, reason) => closed[s.Claims.PlayerId] = reason;
        var noisy = Client(Token(server, "bob"));
        var chatty = Client(Token(server, "carol"));
        Assert.True(Pump(server, () => server.Sessions.Count == 2, clients: [noisy, chatty]));
        Assert.True(Pump(server, () => noisy.State == ConnectionState.Connected && chatty.State == ConnectionState.Connected, clients: [noisy, chatty]));
        var chattySession = server.Sessions.Single(s => s.Claims.PlayerId == "carol");

        // Each 40-byte all-zero envelope counts as one bad packet, and MaxBadPackets of them are
        // sent.
        for (int i = 0; i < NetDefaults.MaxBadPackets; i++) noisy.SendRawEnvelope(new byte[40], Lane.Reliable);
        // The bucket holds the burst and the frozen clock never refills it.
        for (int i = 0; i < NetDefaults.CommandBurst + NetDefaults.MaxBadPackets; i++) chatty.Send(new JoinRequest($"c{i}"));

        // Exactly CommandBurst joins get through. The extra MaxBadPackets joins are dropped, and
        // their count closes the session with the same reason the malformed envelopes cause.
        var admitted = 0;
        Assert.True(Pump(server, () =>
        {
            while (chattySession.TryReceive(out _)) admitted++;
            // Messages are drained inside the condition, so each admitted join is counted before
            // the session goes away.
            return closed.Count == 2 && noisy.State == ConnectionState.Closed && chatty.State == ConnectionState.Closed;
        }, clients: [noisy, chatty]));
        Assert.Equal(NetDefaults.CommandBurst, admitted);
        Assert.Equal(CloseReason.TooManyBadPackets, closed["bob"]);
        Assert.Equal(CloseReason.TooManyBadPackets, closed["carol"]);
        Assert.Equal(CloseReason.TooManyBadPackets, noisy.CloseReason);
        Assert.Equal(CloseReason.TooManyBadPackets, chatty.CloseReason);
    }

    [Fact]
    public void N1_ABackloggedReliableQueueClosesAsSendQueueFull()
    {
        var server = Server(options: new NetServerOptions(0, MaxReliableQueue: 4));
        var client = Client(Token(server));
        Assert.True(Pump(server, () => client.State == ConnectionState.Connected && server.Sessions.Count == 1, clients: client));

        var session = server.Sessions.Single();
        // No Poll runs between sends. Forty messages exceed the four-message limit, and the
        // session is already closed when Send returns.
        for (int level = 1; level <= 40; level++) session.Send(new IslandGrown(level));
        Assert.False(session.IsOpen);
        Assert.True(Pump(server, () => client.State == ConnectionState.Closed, clients: client));
        Assert.Equal(CloseReason.SendQueueFull, client.CloseReason);
    }

    [Fact]
    public void N2_ReliableMessagesArriveOnceInOrderThroughLossAndDuplication()
    {
        // Both ends use the same conditions with fixed seeds. The final assert checks that packets
        // were really dropped and duplicated.
        var lossy = NetworkConditions.FromFlags(20, null, 20, 20);
        var server = Server(options: new NetServerOptions(0, Simulation: lossy, SimulationSeed: 5));
        var client = Client(Token(server), new NetClientOptions(lossy, SimulationSeed: 9));
        // The timeout is doubled because handshake packets can also be lost.
        Assert.True(Pump(server, () => client.State == ConnectionState.Connected && server.Sessions.Count == 1, 10000, client));

        var session = server.Sessions.Single();
        var got = new List<int>();
        int sent = 0;
        // Spread out, so the messages travel in many datagrams rather than a few merged ones.
        Assert.True(Pump(server, () =>
        {
            if (sent < 60) { session.Send(new IslandGrown(++sent)); Thread.Sleep(8); }
            got.AddRange(Drain(client));
            return got.Count >= 60;
        }, 10000, client));
        // A condition that never holds polls for another 200 ms, so any late duplicates arrive and
        // would break the exact sequence checked below.
        Pump(server, () => false, 200, client);
        got.AddRange(Drain(client));

        // Each level from 1 to 60 arrives exactly once, in the order it was sent.
        Assert.Equal(Enumerable.Range(1, 60), got);
        Assert.True(client.Proxy!.Dropped > 0 && client.Proxy.Duplicated > 0 && client.Proxy.Forwarded > 0);
    }

    [Fact]
    public void N2_ScheduleRepeatsForTheSameSeed()
    {
        var conditions = new NetworkConditions(100, 20, 30, 30);
        // Every enumeration builds a fresh simulator. For each of 200 packets, sent at 0, 10, up
        // to 1990, it yields the count and then that many scheduled times. The times buffer has
        // room for two.
        IEnumerable<double> Run(int seed)
        {
            var simulator = new NetworkSimulator(conditions, seed);
            var times = new double[2];
            for (int i = 0; i < 200; i++)
            {
                int count = simulator.Schedule(i * 10, times);
                yield return count;
                for (int k = 0; k < count; k++) yield return times[k];
            }
        }
        // The lazy sequences are compared element by element, so an equal seed must reproduce the
        // whole schedule and a different seed must change it.
        Assert.Equal(Run(4), Run(4));
        Assert.NotEqual(Run(4), Run(5));
        var all = Run(4).ToList();
        Assert.Contains(0.0, all);
        Assert.Contains(2.0, all);
    }

    [Fact]
    public void N2_FromFlagsRefusesValuesOutOfRange()
    {
        // A null second value becomes 20, and null third and fourth values become 0. With every
        // value null the result is inactive.
        Assert.Equal(new NetworkConditions(200, 20, 0, 0), NetworkConditions.FromFlags(200, null, null, null));
        Assert.False(NetworkConditions.FromFlags(null, null, null, null).IsActive);
        // The exception's ParamName is the command-line flag name, not the C# parameter name.
        Assert.Equal("--sim-jitter", Assert.Throws<ArgumentOutOfRangeException>(() => NetworkConditions.FromFlags(100, 60, 0, 0)).ParamName);
        Assert.Equal("--sim-loss", Assert.Throws<ArgumentOutOfRangeException>(() => NetworkConditions.FromFlags(0, 0, double.NaN, 0)).ParamName);
    }

    [Fact]
    public async Task N3_ClientSessionJoinsOnWelcome()
    {
        var server = Server();
        var joins = 0;
        using var stop = new CancellationTokenSource();
        // The background task polls the server and answers every JoinRequest with a Welcome
        // carrying entity id 7. The client never sends one itself, so the session must send it.
        var host = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                server.Poll();
                foreach (var session in server.Sessions)
                    while (session.TryReceive(out var message))
                        if (message is JoinRequest)
                        {
                            joins++;
                            session.Send(new Welcome(7, DateTimeOffset.UtcNow, [], InventoryChanged.Empty,
                                new CharacterState(Vector3.Zero, Vector3.Zero, true, 0), "Alice", IslandRole.Owner));
                        }
                Thread.Sleep(1);
            }
        });

        using var client = new NetClientSession(Token(server), new ContentRegistry(), new HeightMap(8, 8, 0),
            new NetClientOptions(), TimeProvider.System, _ => { });
        // Blocks the test thread while the host task keeps the server polling.
        var joined = client.WaitUntilJoined(TimeSpan.FromSeconds(5));
        // The host is stopped and awaited before the asserts, so the loop ends and any exception
        // from it surfaces here.
        stop.Cancel();
        await host;

        Assert.True(joined);
        Assert.Equal(7, client.Island.PlayerEntityId);
        Assert.Equal("Alice", client.Island.DisplayName);
        // Exactly one join means the session sent its JoinRequest only once.
        Assert.Equal(1, joins);
    }

    [Fact]
    public async Task N3_WaitUntilJoinedGivesUpWhenRefused()
    {
        var server = Server();
        // The expired token makes the server close the connection, so no Welcome ever arrives.
        var token = Token(server, now: DateTimeOffset.UtcNow.AddHours(-1));
        using var stop = new CancellationTokenSource();
        // This host only polls and never answers joins.
        var host = Task.Run(() => { while (!stop.IsCancellationRequested) { server.Poll(); Thread.Sleep(1); } });

        using var client = new NetClientSession(token, new ContentRegistry(), new HeightMap(8, 8, 0),
            new NetClientOptions(), TimeProvider.System, _ => { });
        var joined = client.WaitUntilJoined(TimeSpan.FromSeconds(5));
        stop.Cancel();
        await host;

        Assert.False(joined);
        Assert.Equal(CloseReason.TokenExpired, client.CloseReason);
    }
}
