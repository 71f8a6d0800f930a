/*
 * Game.Core and Game.Net at work together, against the backend stand-in (stubs/Backend), started
 * first from the same folder. The game client's part: sign in with OnlineAccount and DesktopLogin
 * (an HttpClient plays the browser and follows the sign-in page, which the stand-in sends straight
 * on to the callback), then join the player's own island through OnlineSession and
 * NetClientSession. The game server's part: the stand-in's server key (STONKS_SERVER_KEY, else the
 * file it keeps in its own folder), a NetServer on the address the stand-in's tokens name, and a
 * Welcome for every JoinRequest. Run it from the repository root:
 *     Example [backend URL, default http://127.0.0.1:5080] [key file, default stubs/Backend/server.key]
 */
using System.Diagnostics;
using System.Net;
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Terrain;
using Game.Net;

var backend = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
Action<string> log = line => Console.WriteLine("  " + line);

OnlineAccount account;
string address;
try
{
    var login = new DesktopLogin(new HttpClient(), backend, authorize: page =>
    {
        _ = new HttpClient().GetStringAsync(page);
        return Task.CompletedTask;
    }, TimeSpan.FromSeconds(10));
    account = await OnlineAccount.SignInAsync(login, new RefreshTokenStore(RefreshTokenStore.DefaultDirectory, backend), log);
    Console.WriteLine($"Signed in as {account.DisplayName} ({account.PlayerId})");
    address = (await account.RequestConnectTokenAsync(account.PlayerId!)).ServerAddress;
}
catch (OnlineLoginException ex)
{
    Console.WriteLine($"Sign-in failed: {ex.Message}");
    return 1;
}

// The game server's part: admit every valid token, welcome every join to the token's island.
byte[] key = Environment.GetEnvironmentVariable(ConnectTokens.ServerKeyVariable) is { } text
    ? ConnectTokens.ParseServerKey(text) ?? throw new InvalidOperationException($"{ConnectTokens.ServerKeyVariable} is not a key.")
    : ServerKeyFile.LoadOrCreate(args.Length > 1 ? args[1] : "stubs/Backend/server.key", log);
var endpoint = IPEndPoint.Parse(address);
using var server = new NetServer(new NetServerOptions(endpoint.Port, endpoint.Address, address), key, _ => CloseReason.None, TimeProvider.System, log);
server.Start();
using var stop = new CancellationTokenSource();
var host = Task.Run(() =>
{
    while (!stop.IsCancellationRequested)
    {
        server.Poll();
        foreach (var peer in server.Sessions.ToArray())
            while (peer.TryReceive(out var message))
                if (message is JoinRequest)
                    peer.Send(new Welcome(1, DateTimeOffset.UtcNow, [], InventoryChanged.Empty,
                        new CharacterState(Vector3.Zero, Vector3.Zero, true, 0), peer.Claims.DisplayName, peer.Claims.Role,
                        IslandName: peer.Claims.IslandOwnerId));
        Thread.Sleep(1);
    }
});

// The game client's part: join the player's own island with a fresh token.
using var session = new OnlineSession(new ClientIsland(new ContentRegistry(), new HeightMap(8, 8, 0)),
    stopping => account.RequestConnectTokenAsync(account.PlayerId!, stopping),
    (token, island) => new NetClientSession(token, island, new NetClientOptions(), TimeProvider.System, log),
    TimeProvider.System, log);
for (var clock = Stopwatch.StartNew(); session.State == ConnectionState.Connecting && clock.Elapsed < OnlineSession.JoinWindow * 2; Thread.Sleep(5))
    session.Poll();
stop.Cancel();
await host;

bool joined = session.State == ConnectionState.Connected;
if (joined) Console.WriteLine($"Joined island '{session.Island.IslandName}' as {session.Island.DisplayName}");
Console.WriteLine($"Status: {session.Status}");
return joined ? 0 : 1;
