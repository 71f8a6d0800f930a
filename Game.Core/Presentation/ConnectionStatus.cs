/*
 * Words the connection indicator: Describe covers connecting, connected and closed, and
 * Reconnecting covers the retry stretch, with close reasons worded by CloseReasons.
 */
using Game.Core.Island;
using Game.Core.Protocol;

namespace Game.Core.Presentation;

/// <summary>The connection indicator's words for each connection state.</summary>
public static class ConnectionStatus
{
    /// <summary>Shown when the sign-in has run out and the player has to
    /// restart to sign in again.</summary>
    public const string SignInExpired = "Disconnected: please restart to sign in";

    /// <summary>
    /// Any role other than owner or visitor reads as adventurer. A state outside the three listed
    /// throws, so a new ConnectionState needs its own case here.
    /// </summary>
    public static string Describe(
        ConnectionState state,
        CloseReason reason,
        string displayName,
        IslandRole role)
        => state switch
        {
            ConnectionState.Connecting => "Connecting...",
            ConnectionState.Connected => $"Online as {displayName} ({role switch
            {
                IslandRole.Owner => "owner",
                IslandRole.Visitor => "visitor",
                _ => "adventurer"
            }})",
            ConnectionState.Closed => $"Disconnected: {CloseReasons.Describe(reason)}",
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
        };

    /// <summary>The Reconnecting stretch shows why the link went down.</summary>
    public static string Reconnecting(CloseReason lost) => "Reconnecting: " + CloseReasons.Describe(lost);
}
