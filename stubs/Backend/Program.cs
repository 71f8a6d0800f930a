/*
 * Stand-in for the game's backend, which is not part of this project and is not rebuilt here: the
 * sign-in service (authorization code with PKCE, rotating refresh tokens, revocation) and the game
 * API that hands out connect tokens, at the BackendApi paths and in the form DesktopLogin speaks.
 * It signs in the one player its settings name without asking anything, keeps everything in
 * memory, and seals connect tokens for the game server at Backend:GameServer with that server's
 * key: STONKS_SERVER_KEY when set, else the file Backend:ServerKeyFile (made on first start).
 * Start it with: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Game.Core.Dungeons;
using Game.Core.Hub;
using Game.Core.Island;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Zones;
using Game.Net;

BackendStandIn.Create(args).Run();

/// <summary>The stand-in's settings, section Backend.</summary>
public sealed record BackendSettings
{
    public string PlayerId { get; init; } = "player";
    public string DisplayName { get; init; } = "Player";
    public TimeSpan AccessTokenLifetime { get; init; } = TimeSpan.FromMinutes(15);
    public string GameServer { get; init; } = $"127.0.0.1:{NetDefaults.Port}";
    public string ServerKeyFile { get; init; } = "server.key";
    public int HubChannels { get; init; } = 3;
    public int HubMaxPlayers { get; init; } = 50;
}

public static class BackendStandIn
{
    /// <summary>The stand-in with all its routes, on the given clock (the system's by default).</summary>
    public static WebApplication Create(string[] args, TimeProvider? time = null)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var settings = app.Configuration.GetSection("Backend").Get<BackendSettings>() ?? new();
        var clock = time ?? TimeProvider.System;
        byte[] serverKey = Environment.GetEnvironmentVariable(ConnectTokens.ServerKeyVariable) is { } text
            ? ConnectTokens.ParseServerKey(text) ?? throw new InvalidOperationException($"{ConnectTokens.ServerKeyVariable} is not a key of {ConnectTokens.KeySize} bytes in Base64.")
            : ServerKeyFile.LoadOrCreate(settings.ServerKeyFile, message => app.Logger.LogInformation("{Message}", message));

        var gate = new object();
        var codes = new Dictionary<string, (string Challenge, string Redirect)>();
        var accessTokens = new Dictionary<string, DateTimeOffset>();
        var refreshTokens = new HashSet<string>();
        var reports = new Queue<DateTimeOffset>();
        var channels = Enumerable.Range(1, settings.HubChannels).Select(channel => HubAddress.Create(channel, Random.Shared)).ToArray();

        static string Secret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
        string Token(string owner, IslandRole role) => Convert.ToBase64String(ConnectTokens.Issue(
            new PlayerIdentity(settings.PlayerId, settings.DisplayName, role), owner, settings.GameServer, serverKey,
            clock.GetUtcNow(), ConnectTokens.DefaultLifetime).ToBytes());

        // Signs the player in at once: straight back to the loopback callback with code and state.
        app.MapGet(BackendApi.AuthorizePath, (HttpRequest request) =>
        {
            var query = request.Query;
            string challenge = query["code_challenge"].ToString();
            if (query["client_id"] != BackendApi.ClientId || query["response_type"] != "code" || query["code_challenge_method"] != "S256" || challenge.Length == 0
                || !Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var redirect) || !redirect.IsLoopback || redirect.AbsolutePath != BackendApi.CallbackPath)
            {
                return Results.BadRequest();
            }
            string code = Secret();
            lock (gate) codes[code] = (challenge, redirect.AbsoluteUri);
            return Results.Redirect($"{redirect.AbsoluteUri}?code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
        });

        // Trades a code once (with its PKCE verifier) or a live refresh token once for a new set.
        app.MapPost(BackendApi.TokenPath, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate)
            {
                bool granted = form["grant_type"] == "authorization_code"
                    ? codes.Remove(form["code"].ToString(), out var grant) && grant.Redirect == form["redirect_uri"]
                      && Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) == grant.Challenge
                    : form["grant_type"] == "refresh_token" && refreshTokens.Remove(form["refresh_token"].ToString());
                if (!granted)
                {
                    return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
                }
                string access = Secret(), refresh = Secret();
                accessTokens[access] = clock.GetUtcNow() + settings.AccessTokenLifetime;
                refreshTokens.Add(refresh);
                return Results.Json(new Dictionary<string, object>
                {
                    ["access_token"] = access,
                    ["token_type"] = "Bearer",
                    ["expires_in"] = (int)settings.AccessTokenLifetime.TotalSeconds,
                    ["refresh_token"] = refresh,
                    ["id_token"] = Part(new { alg = "none", typ = "JWT" }) + "." + Part(new Dictionary<string, string>
                    {
                        ["sub"] = settings.PlayerId,
                        ["name"] = settings.DisplayName,
                        [BackendApi.PlayerIdClaim] = settings.PlayerId,
                    }) + ".",
                });
            }
        });

        app.MapPost(BackendApi.RevokePath, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (gate) refreshTokens.Remove(form["token"].ToString());
            return Results.Ok();
        });

        // The game API answers only a live access token.
        var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            string header = context.HttpContext.Request.Headers.Authorization.ToString();
            bool live;
            lock (gate) live = header.StartsWith("Bearer ", StringComparison.Ordinal)
                && accessTokens.TryGetValue(header["Bearer ".Length..], out var expires) && clock.GetUtcNow() < expires;
            return live ? await next(context) : Results.Unauthorized();
        });

        // Only the signed-in player is online, so only their own island has a host.
        api.MapPost(BackendApi.PlayPath, (PlayRequest play) => play.Island == settings.PlayerId
            ? Results.Ok(new PlayResponse(Token(play.Island, IslandRole.Owner)))
            : Results.Conflict());

        api.MapPost(BackendApi.ZonePath, (ZoneRequest zone) =>
        {
            ZoneStage stage = new((ZoneTier)zone.Tier, zone.Level);
            if (!stage.IsValid) return Results.BadRequest();
            var address = ZoneAddress.Create(stage, Random.Shared);
            return Results.Ok(new ZoneResponse(Token(address.Id, IslandRole.Adventurer), address.Id, (int)address.Tier, address.Seed));
        });

        api.MapPost(BackendApi.DungeonPath, (DungeonRequest dungeon) =>
        {
            if (!ZoneStage.TryParse(dungeon.Stage, out var stage)) return Results.BadRequest();
            var address = DungeonAddress.Create(stage, dungeon.Difficulty, Random.Shared);
            return DungeonAddress.IsValidId(address.Id)
                ? Results.Ok(new DungeonResponse(Token(address.Id, IslandRole.Adventurer), address.Id))
                : Results.BadRequest();
        });

        // A channel is named by its instance or its number; none means the first.
        api.MapPost(BackendApi.HubPath, (HubRequest hub) =>
        {
            int index = hub.Channel is null ? 0 : Array.FindIndex(channels,
                channel => channel.Id == hub.Channel || channel.Channel.ToString(CultureInfo.InvariantCulture) == hub.Channel);
            return index < 0
                ? Results.BadRequest()
                : Results.Ok(new HubResponse(Token(channels[index].Id, IslandRole.Adventurer), channels[index].Id));
        });

        api.MapGet(BackendApi.HubChannelsPath, () => new HubChannelsResponse(settings.HubMaxPlayers,
            channels.Select(channel => new HubChannelInfo(channel.Id, channel.Channel, 0)).ToArray()));

        api.MapPost(BugReports.Path, (HttpRequest request, BugReport report) =>
        {
            if (request.ContentLength > BugReports.MaxBodyBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            if (BugReports.Validate(report) is { } reason) return Results.BadRequest(reason);
            var now = clock.GetUtcNow();
            lock (gate)
            {
                while (reports.TryPeek(out var sent) && now - sent >= BugReports.Window) reports.Dequeue();
                if (reports.Count >= BugReports.PerWindow) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                reports.Enqueue(now);
            }
            return Results.Ok();
        });

        app.MapDownloads();
        return app;
    }
}
