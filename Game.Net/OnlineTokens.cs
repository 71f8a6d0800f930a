/*
 * What the backend's token endpoint hands back from a sign-in or a refresh.
 */
namespace Game.Net;

/// <summary>
/// The access token for API requests, the next refresh token when the backend sent one, and the
/// identity token that names the player when it sent one.
/// </summary>
public sealed record OnlineTokens(string AccessToken, string? RefreshToken, string? IdentityToken);
