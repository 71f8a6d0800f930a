/*
 * Speaks to the backend over HTTP at the BackendApi paths. SignInAsync runs the authorization-code
 * sign-in with PKCE: it listens on a free 127.0.0.1 port, hands authorize the AuthorizePath URL
 * that redirects to CallbackPath on that port with a random state and the S256 challenge, waits up
 * to the timeout for the redirect, checks its state and trades the code at TokenPath. RefreshAsync
 * trades a refresh token there, RevokeAsync posts one to RevokePath; both send forms. The API
 * requests carry the access token as bearer and JSON both ways; a connect token travels as Base64
 * of ConnectToken's bytes. Every failure becomes an OnlineLoginException: 401 from the API is
 * AccessExpired, a refused refresh SignInExpired, 409 OwnerOffline, no answer, 404, 5xx or a body
 * that is not the API's Unavailable, and any other refusal Refused.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Game.Core.Dungeons;
using Game.Core.Hub;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Zones;

namespace Game.Net;

/// <summary>
/// The desktop's side of the backend: signs the player in through the browser, keeps nothing
/// itself, and turns an access token into connect tokens and other API answers.
/// </summary>
public sealed class DesktopLogin
{
    private readonly HttpClient _http;
    private readonly Uri _backend;
    private readonly Func<Uri, Task> _authorize;
    private readonly TimeSpan _timeout;

    /// <param name="authorize">Shows the player the sign-in page at the given URL.</param>
    /// <param name="timeout">How long the player has to finish signing in.</param>
    public DesktopLogin(HttpClient http, Uri backend, Func<Uri, Task> authorize, TimeSpan timeout)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _authorize = authorize ?? throw new ArgumentNullException(nameof(authorize));
        _timeout = timeout;
    }

    /// <summary>Signs in through the browser and returns the first tokens.</summary>
    public async Task<OnlineTokens> SignInAsync(CancellationToken cancellationToken = default)
    {
        string verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

        // The port is free the moment it is asked for; the listener takes it right after.
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        string redirect = $"http://127.0.0.1:{port}{BackendApi.CallbackPath}";
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        await _authorize(new Uri(_backend, BackendApi.AuthorizePath + "?" + Query(
            ("response_type", "code"), ("client_id", BackendApi.ClientId), ("redirect_uri", redirect),
            ("scope", BackendApi.RequestedScopes), ("state", state),
            ("code_challenge", challenge), ("code_challenge_method", "S256")))).ConfigureAwait(false);

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(_timeout);
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().WaitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new OnlineLoginException(OnlineLoginFailure.Unavailable, "The sign-in was not finished in time.", ex);
            }

            // Anything else the browser asks for on this port, such as an icon, is not the answer.
            if (context.Request.Url?.AbsolutePath != BackendApi.CallbackPath)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            var answer = context.Request.QueryString;
            bool signedIn = answer["state"] == state && answer["code"] is { Length: > 0 };
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.Close(Encoding.UTF8.GetBytes(signedIn
                ? "<p>You are signed in. You can go back to the game.</p>"
                : "<p>The sign-in did not succeed. Go back to the game and try again.</p>"), willBlock: false);
            if (!signedIn)
            {
                throw new OnlineLoginException(OnlineLoginFailure.Refused, "The sign-in was refused.");
            }

            return await TokensAsync(OnlineLoginFailure.Refused, cancellationToken,
                ("grant_type", "authorization_code"), ("code", answer["code"]!), ("redirect_uri", redirect),
                ("client_id", BackendApi.ClientId), ("code_verifier", verifier)).ConfigureAwait(false);
        }
    }

    /// <summary>Trades a refresh token for new tokens; a refused one is SignInExpired.</summary>
    public Task<OnlineTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default) =>
        TokensAsync(OnlineLoginFailure.SignInExpired, cancellationToken,
            ("grant_type", "refresh_token"), ("refresh_token", refreshToken), ("client_id", BackendApi.ClientId));

    /// <summary>Revokes a refresh token at the backend; the answer is not read.</summary>
    public async Task RevokeAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_backend, BackendApi.RevokePath))
        {
            Content = Form(("token", refreshToken), ("token_type_hint", "refresh_token"), ("client_id", BackendApi.ClientId)),
        };
        using var response = await SendAsync(request, _ => OnlineLoginFailure.Refused, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ConnectToken> RequestConnectTokenAsync(string accessToken, string island, CancellationToken cancellationToken = default) =>
        ReadToken((await ApiAsync<PlayResponse>(accessToken, BackendApi.PlayPath, new PlayRequest(island), cancellationToken).ConfigureAwait(false)).Token);

    public async Task<ZoneTicket> RequestZoneTokenAsync(string accessToken, ZoneStage stage, string? returnTo, bool withGroup, CancellationToken cancellationToken = default)
    {
        var answer = await ApiAsync<ZoneResponse>(accessToken, BackendApi.ZonePath,
            new ZoneRequest((int)stage.Biome, returnTo, withGroup, stage.Level), cancellationToken).ConfigureAwait(false);
        return ZoneAddress.TryParse(answer.Instance, out var address) ? new ZoneTicket(ReadToken(answer.Token), address) : throw NotTheApi();
    }

    public async Task<DungeonTicket> RequestDungeonTokenAsync(string accessToken, ZoneStage stage, int difficulty, CancellationToken cancellationToken = default)
    {
        var answer = await ApiAsync<DungeonResponse>(accessToken, BackendApi.DungeonPath,
            new DungeonRequest(stage.Id, difficulty), cancellationToken).ConfigureAwait(false);
        return DungeonAddress.TryParse(answer.Instance, out var address) ? new DungeonTicket(ReadToken(answer.Token), address) : throw NotTheApi();
    }

    /// <param name="channel">The channel to join; null for any.</param>
    public async Task<HubTicket> RequestHubTokenAsync(string accessToken, string? channel, CancellationToken cancellationToken = default)
    {
        var answer = await ApiAsync<HubResponse>(accessToken, BackendApi.HubPath, new HubRequest(channel), cancellationToken).ConfigureAwait(false);
        return HubAddress.TryParse(answer.Instance, out var address) ? new HubTicket(ReadToken(answer.Token), address) : throw NotTheApi();
    }

    public Task<HubChannelsResponse> RequestHubChannelsAsync(string accessToken, CancellationToken cancellationToken = default) =>
        ApiAsync<HubChannelsResponse>(accessToken, BackendApi.HubChannelsPath, null, cancellationToken);

    /// <summary>True when the backend took the report, false when it refused it.</summary>
    public async Task<bool> SendBugReportAsync(string accessToken, BugReport report, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await ApiAsync(accessToken, BugReports.Path, report, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OnlineLoginException ex) when (ex.Failure == OnlineLoginFailure.Refused)
        {
            return false;
        }
    }

    /// <summary>The token endpoint's answer, in its own names.</summary>
    private sealed record TokenAnswer(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("id_token")] string? IdentityToken);

    private async Task<OnlineTokens> TokensAsync(OnlineLoginFailure refused, CancellationToken cancellationToken, params (string Name, string Value)[] form)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_backend, BackendApi.TokenPath)) { Content = Form(form) };
        using var response = await SendAsync(request, _ => refused, cancellationToken).ConfigureAwait(false);
        var answer = await ReadAsync<TokenAnswer>(response, cancellationToken).ConfigureAwait(false);
        return answer.AccessToken is { Length: > 0 } access
            ? new OnlineTokens(access, answer.RefreshToken, answer.IdentityToken)
            : throw NotTheApi();
    }

    private async Task<T> ApiAsync<T>(string accessToken, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await ApiAsync(accessToken, path, body, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>GET without a body, POST of the body as JSON otherwise.</summary>
    private Task<HttpResponseMessage> ApiAsync(string accessToken, string path, object? body, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(_backend, path))
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType()),
        };
        request.Headers.Authorization = new("Bearer", accessToken);
        return SendAsync(request, status => status switch
        {
            HttpStatusCode.Unauthorized => OnlineLoginFailure.AccessExpired,
            HttpStatusCode.Conflict => OnlineLoginFailure.OwnerOffline,
            _ => OnlineLoginFailure.Refused,
        }, cancellationToken);
    }

    /// <summary>The answer when it succeeded; every other outcome except the caller's cancellation throws.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, Func<HttpStatusCode, OnlineLoginFailure> refusal, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new OnlineLoginException(OnlineLoginFailure.Unavailable, "The server could not be reached.", ex);
        }
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var failure = response.StatusCode is HttpStatusCode.NotFound or >= HttpStatusCode.InternalServerError
                ? OnlineLoginFailure.Unavailable
                : refusal(response.StatusCode);
            throw new OnlineLoginException(failure, failure switch
            {
                OnlineLoginFailure.Unavailable => "The server is not available right now.",
                OnlineLoginFailure.SignInExpired => "The sign-in has expired.",
                OnlineLoginFailure.AccessExpired => "The sign-in for this session has run out.",
                OnlineLoginFailure.OwnerOffline => "The owner of that island is not online.",
                _ => $"The server refused the request ({(int)response.StatusCode}).",
            });
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false) ?? throw NotTheApi();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw NotTheApi(ex);
        }
    }

    private static ConnectToken ReadToken(string? token)
    {
        try
        {
            return ConnectToken.FromBytes(Convert.FromBase64String(token ?? ""));
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException)
        {
            throw NotTheApi(ex);
        }
    }

    private static OnlineLoginException NotTheApi(Exception? inner = null) =>
        new(OnlineLoginFailure.Unavailable, "The server answered with something that is not the game's API.", inner);

    private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(field => KeyValuePair.Create(field.Name, field.Value)));

    private static string Query(params (string Name, string Value)[] fields) =>
        string.Join("&", fields.Select(field => field.Name + "=" + Uri.EscapeDataString(field.Value)));
}
