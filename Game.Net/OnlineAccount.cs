/*
 * Holds one player's tokens for the session and turns them into backend requests. SignInAsync
 * builds the account from a refresh of the stored token, or from a browser sign-in when there is
 * none or it has expired. Every construction runs Keep, which sets the access token, the shown
 * identity and the newest refresh token, and writes that token to the store. Each public request
 * goes through WithSignInAsync, which runs requests one at a time on a single gate; on an expired
 * answer it refreshes once and repeats the request with the new access token.
 */
using System;
using System.Buffers.Text;
using System.Text.Json;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Zones;

namespace Game.Net;

/// <summary>
/// A player's account for the session: sign in once (or silently, from the stored token), then ask
/// for as many connect tokens as you want - each for a different island or zone - without the
/// browser ever coming up again. Keeps the newest refresh token: the backend has put the old one on
/// its ignore list, so each request hands one back and needs the next.
/// </summary>
public sealed class OnlineAccount
{
    private readonly DesktopLogin _login;
    private readonly RefreshTokenStore _store;
    private readonly Action<string> _log;

    // Two families of request may run at once: one from an OnlineSession's worker, the login wait
    // right after. They share this gate rather than racing to send the same refresh token twice -
    // the second would be ignored-token reuse, which the backend turns into signing this player out.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaced by Keep only when the backend returns a refresh token, so an answer without one
    /// leaves the previous token in use and on disk.
    /// </summary>
    private string? _refreshToken;
    private string _accessToken = "";

    private OnlineAccount(DesktopLogin login, RefreshTokenStore store, Action<string> log, OnlineTokens tokens)
    {
        _login = login;
        _store = store;
        _log = log;
        Keep(tokens);
    }

    /// <summary>The name to show and the player id, as read from the identity token.</summary>
    public string? DisplayName { get; private set; }
    public string? PlayerId { get; private set; }

    /// <summary>Silent sign-in from the stored token when there is one, the browser once when there is not.</summary>
    public static async Task<OnlineAccount> SignInAsync(DesktopLogin login, RefreshTokenStore store, Action<string> log, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(log);

        var stored = store.Load();
        if (stored is not null)
        {
            try
            {
                // Only SignInExpired falls through to the browser. Any other failure from this
                // refresh propagates to the caller, such as the backend being unavailable, and the
                // stored token stays on disk.
                var fromStored = await login.RefreshAsync(stored, cancellationToken).ConfigureAwait(false);
                log("Signed in with the stored sign-in.");
                return new OnlineAccount(login, store, log, fromStored);
            }
            catch (OnlineLoginException ex) when (ex.Failure == OnlineLoginFailure.SignInExpired)
            {
                // Deleted before the browser sign-in, so a failed or cancelled browser attempt
                // leaves nothing expired to try on the next start. A successful sign-in writes the
                // new token through Keep.
                store.Delete();
                log($"The stored sign-in is no longer valid ({ex.Message}); signing in in the browser.");
            }
        }

        var fresh = await login.SignInAsync(cancellationToken).ConfigureAwait(false);
        return new OnlineAccount(login, store, log, fresh);
    }

    /// <summary>
    /// Signs this installation out: the refresh-token family is revoked at the backend and the
    /// stored file is deleted, so the next start asks in the browser again. False when there was
    /// nothing stored - no request is made in that case.
    /// </summary>
    public static async Task<bool> SignOutAsync(DesktopLogin login, RefreshTokenStore store, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(store);

        var token = store.Load();
        if (token is null)
        {
            return false;
        }

        // The file goes first, so even when the revoke request throws, the next start finds
        // nothing stored and opens the browser.
        store.Delete();
        await login.RevokeAsync(token, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public Task<ConnectToken> RequestConnectTokenAsync(string island, CancellationToken cancellationToken = default) =>
        WithSignInAsync(access => _login.RequestConnectTokenAsync(access, island, cancellationToken), cancellationToken);

    public Task<ZoneTicket> RequestZoneTokenAsync(ZoneStage stage, string? returnTo = null, bool withGroup = false,
        CancellationToken cancellationToken = default) =>
        WithSignInAsync(access => _login.RequestZoneTokenAsync(access, stage, returnTo, withGroup, cancellationToken), cancellationToken);

    public Task<DungeonTicket> RequestDungeonTokenAsync(ZoneStage stage, int difficulty, CancellationToken cancellationToken = default) =>
        WithSignInAsync(access => _login.RequestDungeonTokenAsync(access, stage, difficulty, cancellationToken), cancellationToken);

    public Task<HubTicket> RequestHubTokenAsync(string? channel = null, CancellationToken cancellationToken = default) =>
        WithSignInAsync(access => _login.RequestHubTokenAsync(access, channel, cancellationToken), cancellationToken);

    public Task<HubChannelsResponse> RequestHubChannelsAsync(CancellationToken cancellationToken = default) =>
        WithSignInAsync(access => _login.RequestHubChannelsAsync(access, cancellationToken), cancellationToken);

    public Task<bool> SendBugReportAsync(BugReport report, CancellationToken cancellationToken = default) =>
        WithSignInAsync(access => _login.SendBugReportAsync(access, report, cancellationToken), cancellationToken);

    private async Task<T> WithSignInAsync<T>(Func<string, Task<T>> request, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws without holding the gate, and
        // the finally never releases a slot that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // The filter below retries only while a refresh token is held. Without one, the
                // expired answer propagates unchanged.
                return await request(_accessToken).ConfigureAwait(false);
            }
            catch (OnlineLoginException ex) when (ex.Failure is OnlineLoginFailure.AccessExpired or OnlineLoginFailure.SignInExpired && _refreshToken is not null)
            {
                // The access token could be a minute stale by the time the browser answered, or just
                // expired over there: renew once and ask again before accepting it.
                Keep(await _login.RefreshAsync(_refreshToken, cancellationToken).ConfigureAwait(false));
                // Only one retry: a second expired answer, or a failure of the refresh itself,
                // propagates. When the refresh returned a new refresh token, Keep has already
                // swapped it in, so no later call resends the one just spent.
                return await request(_accessToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Keep(OnlineTokens tokens)
    {
        _accessToken = tokens.AccessToken;

        // Name and id change only when the identity token parses. A refresh without a readable
        // identity token leaves the previous values shown.
        if (ReadIdentity(tokens.IdentityToken) is { } profile)
        {
            DisplayName = profile.Name;
            PlayerId = profile.Id;
        }

        if (tokens.RefreshToken is not { } token)
        {
            return;
        }
        _refreshToken = token;
        try
        {
            // Other exception types from Save propagate out of Keep, and so out of the constructor
            // or the request that renewed the tokens.
            _store.Save(token);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Keep playing: the game works on the token in memory, and signing in again next start costs
            // one browser round trip when it cannot be stored.
            _log($"Could not store the sign-in for the next start: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads name and player id out of the identity token's payload - for display only; the
    /// backend verifies the signature, this side merely shows what it says. A claim that is missing
    /// or not a string comes back as null; a malformed token gives null altogether.
    /// </summary>
    public static (string? Name, string? Id)? ReadIdentity(string? identityToken)
    {
        // A null token becomes an empty array and returns null below. The check demands exactly
        // three dot-separated parts: "a.b.c" goes on to decoding, while "a.b" or a token with four
        // dots does not.
        var parts = identityToken?.Split('.') ?? [];
        if (parts.Length != 3)
        {
            return null;
        }
        try
        {
            // Base64Url decoding throws FormatException on a bad payload, and Parse throws
            // JsonException on bytes that are not JSON; both map to null. The signature part is
            // never looked at here.
            using var document = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1].AsSpan()));
            return (Claim(document.RootElement, "name"), Claim(document.RootElement, BackendApi.PlayerIdClaim));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A root that is not an object, a missing property or a non-string value, such as a numeric
    /// id, all yield null rather than throwing.
    /// </summary>
    internal static string? Claim(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var claim) && claim.ValueKind == JsonValueKind.String
            ? claim.GetString()
            : null;
}
