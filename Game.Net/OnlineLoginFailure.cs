namespace Game.Net;

/// <summary>
/// Why the lobby refused or failed a login or owner lookup. Kept apart so the caller can
/// word its message and choose its behaviour: retry, prompt again, or give up.
/// </summary>
public enum OnlineLoginFailure
{
    /// <summary>The backend answered and refused.</summary>
    Refused,
    /// <summary>The address could not be reached, or answered with something that is not the API.</summary>
    Unavailable,
    /// <summary>The stored sign-in has expired — sign in again.</summary>
    SignInExpired,
    /// <summary>The host's owner could not be resolved.</summary>
    OwnerOffline,
    /// <summary>The backend refused the access token: refresh once and ask again.</summary>
    AccessExpired,
}
