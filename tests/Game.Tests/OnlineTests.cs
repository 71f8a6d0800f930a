/*
 * Tests desktop sign-in, backend token requests and session reconnects against a backend built by
 * BackendStandIn.Create on a random local port. The backend reads its time from the adjustable
 * Clock. It writes server.key into the temporary folder, and InitializeAsync reads that key after
 * startup so Claims can validate the connect tokens the backend issues. Login builds a
 * DesktopLogin whose authorize callback plays the browser by requesting the sign-in page and
 * counting visits in _authorizations. Recorder keeps the path of every request made through the
 * game side's HttpClient. Moving _clock.Now forward past the ten-minute access token lifetime
 * drives the expiry cases.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Terrain;
using Game.Core.Zones;
using Game.Net;
using Microsoft.AspNetCore.Builder;

namespace Game.Tests;

/// <summary>Sign-in and backend requests against the backend stand-in, started here on 127.0.0.1.</summary>
public sealed class OnlineTests : IAsyncLifetime
{
    /// <summary>
    /// The backend puts this game-server address into the tokens it issues, and Claims validates
    /// tokens against the same value.
    /// </summary>
    private const string GameServer = "127.0.0.1:40500";
    private readonly string _dir = Directory.CreateTempSubdirectory("online").FullName;
    /// <summary>
    /// One clock serves both the backend's expiry checks and Claims' validation, so advancing it
    /// affects both sides alike.
    /// </summary>
    private readonly Clock _clock = new();
    private readonly Recorder _recorder = new();
    /// <summary>
    /// A concurrent queue, because log lines also come from the server's and sessions' polling on
    /// the N5 background task.
    /// </summary>
    private readonly ConcurrentQueue<string> _log = new();
    private WebApplication _backend = null!;
    private Uri _url = null!;
    private byte[] _key = null!;
    private int _authorizations;

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Keeps the path of every request the game's side sends.</summary>
    private sealed class Recorder() : DelegatingHandler(new HttpClientHandler())
    {
        public readonly List<string> Paths = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The lock keeps concurrent sends from corrupting the list.
            lock (Paths) Paths.Add(request.RequestUri!.AbsolutePath);
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>Answers every request alike, as a server that is not the API might.</summary>
    private sealed class Canned(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    public async Task InitializeAsync()
    {
        (_backend, _url) = await StartAsync(GameServer);
        // No test writes the key file, so the backend must have created it during startup. Reading
        // it here gives the key its tokens are sealed with.
        _key = File.ReadAllBytes(Path.Combine(_dir, "server.key"));
    }

    /// <summary>A stand-in that signs in Ada and issues tokens for the given game server.</summary>
    private async Task<(WebApplication, Uri)> StartAsync(string gameServer)
    {
        // The access token lifetime is ten minutes, so tests advance the clock by eleven to pass
        // it.
        var backend = BackendStandIn.Create([
            "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--Backend:PlayerId=ada", "--Backend:DisplayName=Ada", "--Backend:AccessTokenLifetime=00:10:00",
            $"--Backend:GameServer={gameServer}", $"--Backend:ServerKeyFile={Path.Combine(_dir, "server.key")}"], _clock);
        await backend.StartAsync();
        return (backend, new Uri(backend.Urls.First()));
    }

    public async Task DisposeAsync()
    {
        await _backend.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>The browser's part: follow the sign-in page, which sends it on to the game's callback.</summary>
    private DesktopLogin Login(TimeSpan? timeout = null, Uri? backend = null) => new(new HttpClient(_recorder), backend ?? _url, authorize: page =>
    {
        _authorizations++;
        // The page request is started and not awaited, so authorize returns at once and
        // DesktopLogin waits for the callback on its own. The default handler follows the redirect
        // on to the callback.
        _ = new HttpClient().GetStringAsync(page);
        return Task.CompletedTask;
    }, timeout ?? TimeSpan.FromSeconds(30));

    private TokenClaims Claims(ConnectToken token)
    {
        // Validation must succeed against the fixed game-server address at the test clock's time,
        // and the claims are then returned.
        Assert.Equal(TokenRejection.None, ConnectTokens.Validate(token.SealedClaims, _key, GameServer, _clock.Now, out var claims));
        return claims!;
    }

    [Fact]
    public async Task N4_signs_in_once_then_silently_and_asks_for_every_token()
    {
        var store = new RefreshTokenStore(_dir, _url);
        var login = Login();
        var account = await OnlineAccount.SignInAsync(login, store, _log.Enqueue);
        Assert.Equal(("Ada", "ada"), (account.DisplayName, account.PlayerId));
        // The first sign-in goes through the browser and leaves a refresh token in the store.
        Assert.NotNull(store.Load());

        account = await OnlineAccount.SignInAsync(login, store, _log.Enqueue);
        // Signing in again uses the stored token, so there is still only one browser visit.
        Assert.Equal(1, _authorizations);
        Assert.Contains("Signed in with the stored sign-in.", _log);

        var island = Claims(await account.RequestConnectTokenAsync("ada"));
        Assert.Equal(("ada", "Ada", IslandRole.Owner), (island.IslandOwnerId, island.DisplayName, island.Role));

        var stage = new ZoneStage(ZoneTier.Meadow, 3);
        var zone = await account.RequestZoneTokenAsync(stage);
        Assert.Equal(stage, zone.Address.Stage);
        // A zone token carries the zone address's id as its island owner and grants the Adventurer
        // role.
        Assert.Equal((zone.Address.Id, IslandRole.Adventurer), (Claims(zone.Token).IslandOwnerId, Claims(zone.Token).Role));
        var dungeon = await account.RequestDungeonTokenAsync(stage, 2);
        Assert.Equal((stage, 2, dungeon.Address.Id), (dungeon.Address.Stage, dungeon.Address.Difficulty, Claims(dungeon.Token).IslandOwnerId));

        var channels = await account.RequestHubChannelsAsync();
        Assert.Equal(3, channels.Channels.Length);
        // Without an argument, the hub token comes for channel 1. With an instance from the
        // channel list, that instance becomes the token's island owner.
        Assert.Equal(1, (await account.RequestHubTokenAsync()).Address.Channel);
        var hub = await account.RequestHubTokenAsync(channels.Channels[1].Instance);
        Assert.Equal(channels.Channels[1].Instance, Claims(hub.Token).IslandOwnerId);

        var report = new BugReport(Guid.NewGuid(), "gameplay", "The bridge is gone.", "1.0", "zone", 1, 2, 3, _clock.Now, "");
        Assert.True(await account.SendBugReportAsync(report));
        // The same report with only the category changed to "Crash" is turned down, and
        // SendBugReportAsync returns false.
        Assert.False(await account.SendBugReportAsync(report with { Category = "Crash" }));
    }

    [Fact]
    public async Task N4_an_expired_access_token_is_refreshed_once()
    {
        var store = new RefreshTokenStore(_dir, _url);
        var account = await OnlineAccount.SignInAsync(Login(), store, _log.Enqueue);
        var spent = store.Load();
        // Eleven minutes pass the ten-minute access token lifetime, while the refresh token stays
        // usable.
        _clock.Now += TimeSpan.FromMinutes(11);
        _recorder.Paths.Clear();

        await account.RequestConnectTokenAsync("ada");
        // The exact sequence, play then token then play, shows one failed request, one refresh and
        // one retry. The next line checks that the stored refresh token was replaced.
        Assert.Equal(new[] { BackendApi.PlayPath, BackendApi.TokenPath, BackendApi.PlayPath }, _recorder.Paths);
        Assert.NotEqual(spent, store.Load());
    }

    [Fact]
    public async Task N4_a_spent_refresh_token_sends_the_player_to_the_browser_and_sign_out_revokes()
    {
        var store = new RefreshTokenStore(_dir, _url);
        var login = Login();
        await OnlineAccount.SignInAsync(login, store, _log.Enqueue);
        // Refreshing through DesktopLogin directly spends the stored refresh token without saving
        // the new one. The next sign-in therefore falls back to the browser, making two visits.
        await login.RefreshAsync(store.Load()!);

        await OnlineAccount.SignInAsync(login, store, _log.Enqueue);
        Assert.Equal(2, _authorizations);

        // The token is kept before sign-out, so the test can check afterwards that the backend
        // revoked it.
        var kept = store.Load()!;
        Assert.True(await OnlineAccount.SignOutAsync(login, store));
        Assert.Null(store.Load());
        var refused = await Assert.ThrowsAsync<OnlineLoginException>(() => login.RefreshAsync(kept));
        Assert.Equal(OnlineLoginFailure.SignInExpired, refused.Failure);
        // With nothing left in the store, a second sign-out returns false.
        Assert.False(await OnlineAccount.SignOutAsync(login, store));
    }

    [Fact]
    public async Task N4_failures_map_to_what_the_callers_branch_on()
    {
        var account = await OnlineAccount.SignInAsync(Login(), new RefreshTokenStore(_dir, _url), _log.Enqueue);
        // A connect token for another player's island fails with OwnerOffline.
        var offline = await Assert.ThrowsAsync<OnlineLoginException>(() => account.RequestConnectTokenAsync("bob"));
        Assert.Equal(OnlineLoginFailure.OwnerOffline, offline.Failure);

        var login = Login();
        // These tokens come from DesktopLogin itself, not from OnlineAccount, so after the clock
        // moves forward an expired access token surfaces as AccessExpired rather than being
        // refreshed.
        var tokens = await login.SignInAsync();
        _clock.Now += TimeSpan.FromMinutes(11);
        var expired = await Assert.ThrowsAsync<OnlineLoginException>(() => login.RequestHubChannelsAsync(tokens.AccessToken));
        Assert.Equal(OnlineLoginFailure.AccessExpired, expired.Failure);

        foreach (var (status, body, failure) in new[]
        {
            (HttpStatusCode.OK, "<html>a router's page</html>", OnlineLoginFailure.Unavailable),
            (HttpStatusCode.ServiceUnavailable, "", OnlineLoginFailure.Unavailable),
            (HttpStatusCode.Forbidden, "", OnlineLoginFailure.Refused),
        })
        {
            // Canned answers every request alike. A 200 with an HTML body and a 503 both map to
            // Unavailable, while a 403 maps to Refused.
            var canned = new DesktopLogin(new HttpClient(new Canned(status, body)), _url, _ => Task.CompletedTask, TimeSpan.FromSeconds(1));
            Assert.Equal(failure, (await Assert.ThrowsAsync<OnlineLoginException>(() => canned.RequestConnectTokenAsync("a", "ada"))).Failure);
        }
        // With the backend stopped, the refresh cannot reach it and maps to Unavailable.
        await _backend.StopAsync();
        Assert.Equal(OnlineLoginFailure.Unavailable, (await Assert.ThrowsAsync<OnlineLoginException>(() => login.RefreshAsync("x"))).Failure);
    }

    [Fact]
    public async Task N4_the_callback_must_carry_the_state_and_come_in_time()
    {
        var forged = new DesktopLogin(new HttpClient(), _url, authorize: async page =>
        {
            // Redirects are turned off, so the callback address can be read from the Location
            // header. Everything after "&state=", whose seven characters are kept by the +7, is
            // replaced with "forged".
            var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var callback = (await browser.GetAsync(page)).Headers.Location!.AbsoluteUri;
            _ = browser.GetStringAsync(callback[..(callback.IndexOf("&state=") + 7)] + "forged");
        }, TimeSpan.FromSeconds(30));
        Assert.Equal(OnlineLoginFailure.Refused, (await Assert.ThrowsAsync<OnlineLoginException>(() => forged.SignInAsync())).Failure);

        // The browser step does nothing, so no callback comes within 200 ms, and this maps to
        // Unavailable.
        var abandoned = new DesktopLogin(new HttpClient(), _url, _ => Task.CompletedTask, TimeSpan.FromMilliseconds(200));
        Assert.Equal(OnlineLoginFailure.Unavailable, (await Assert.ThrowsAsync<OnlineLoginException>(() => abandoned.SignInAsync())).Failure);
    }

    [Fact]
    public async Task N5_a_session_joins_with_a_token_from_the_backend_and_rejoins_after_a_drop()
    {
        using var server = new NetServer(new NetServerOptions(0), _key, _ => CloseReason.None, TimeProvider.System, _log.Enqueue);
        server.Start();
        // A second backend issues tokens for this real server's address, and its key file is the
        // same one the server was given.
        var (backend, url) = await StartAsync(server.PublicAddress);
        await using var _ = backend;
        var account = await OnlineAccount.SignInAsync(Login(backend: url), new RefreshTokenStore(_dir, url), _log.Enqueue);

        // The game server's part: welcome every join, and drop the player once when asked.
        int joins = 0;
        // The flag is read and written with Volatile because the test thread sets it while the
        // host task reads it.
        bool drop = false;
        using var stop = new CancellationTokenSource();
        var host = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                server.Poll();
                // Iterates over a snapshot, so closing a peer does not change the collection while
                // it is being enumerated.
                foreach (var peer in server.Sessions.ToArray())
                {
                    if (Volatile.Read(ref drop))
                    {
                        // Cleared before closing, so one request drops exactly one peer.
                        Volatile.Write(ref drop, false);
                        peer.Close(CloseReason.ServerShutdown);
                        continue;
                    }
                    while (peer.TryReceive(out var message))
                        if (message is JoinRequest)
                        {
                            Interlocked.Increment(ref joins);
                            peer.Send(new Welcome(7, DateTimeOffset.UtcNow, [], InventoryChanged.Empty,
                                new CharacterState(Vector3.Zero, Vector3.Zero, true, 0), "Ada", IslandRole.Owner));
                        }
                }
                Thread.Sleep(1);
            }
        });

        // The first reconnect can't even open its socket: it is retried, and the drop's reason stays.
        int connects = 0;
        using var session = new OnlineSession(new ClientIsland(new ContentRegistry(), new HeightMap(8, 8, 0)),
            stopping => account.RequestConnectTokenAsync("ada", stopping),
            (token, island) => ++connects == 2 ? throw new SocketException((int)SocketError.NetworkUnreachable)
                : new NetClientSession(token, island, new NetClientOptions(), TimeProvider.System, _log.Enqueue),
            TimeProvider.System, _log.Enqueue);
        bool Until(Func<bool> done)
        {
            // Polls the session every 2 ms for up to ten seconds, and reports whether the
            // condition held.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(2))
            {
                session.Poll();
                if (done()) return true;
            }
            return false;
        }

        Assert.True(Until(() => session.State == ConnectionState.Connected));
        Assert.Equal("Online as Ada (owner)", session.Status);
        Volatile.Write(ref drop, true);
        Assert.True(Until(() => session.Reconnecting));
        Assert.Equal("Reconnecting: The server shut down.", session.Status);
        Assert.True(Until(() => _log.Any(line => line.StartsWith("Could not join"))));
        Assert.Equal("Reconnecting: The server shut down.", session.Status);
        // The third factory call succeeds, giving two joins in total: the first connect and the
        // one after the drop.
        Assert.True(Until(() => session.State == ConnectionState.Connected));
        stop.Cancel();
        await host;

        Assert.Equal(2, joins);
        Assert.Contains(_log, line => line.StartsWith("Reconnected after"));
    }

    [Fact]
    public void N6_the_store_keeps_one_token_per_origin()
    {
        var store = new RefreshTokenStore(_dir, new Uri("http://Backend.example:5080/a"));
        // Stores sharing an origin share a file: the host's case and the path do not matter, but a
        // different port gives a different file.
        Assert.Equal(store.FilePath, new RefreshTokenStore(_dir, new Uri("http://backend.example:5080/b")).FilePath);
        Assert.NotEqual(store.FilePath, new RefreshTokenStore(_dir, new Uri("http://backend.example:5081/")).FilePath);

        store.Save("first");
        // A second Save replaces the first, so Load returns only the latest token.
        store.Save("second");
        Assert.Equal("second", store.Load());
        store.Delete();
        Assert.Null(store.Load());
        // Persists is true only when the tests run on Windows.
        Assert.Equal(OperatingSystem.IsWindows(), RefreshTokenStore.Persists);
    }
}
