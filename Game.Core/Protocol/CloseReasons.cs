namespace Game.Core.Protocol;

/// <summary>
/// The lines shown to a player when a connection ends, one per <see cref="CloseReason"/>.
/// </summary>
/// <remarks>
/// Kept here rather than in the client so the transports say the same words a
/// server reported against, and so the mapping is exhaustive where a missing
/// reason would otherwise show nothing.
/// </remarks>
public static class CloseReasons
{
    /// <summary>The line shown for a close; an empty line alone means show nothing.</summary>
    public static string Describe(Protocol.CloseReason reason) => reason switch
    {
        Protocol.CloseReason.None => "",
        Protocol.CloseReason.ClientQuit => "You left.",
        Protocol.CloseReason.ServerShutdown => "The server shut down.",
        Protocol.CloseReason.TimedOut => "The connection timed out.",
        Protocol.CloseReason.InvalidToken => "The token is not valid.",
        Protocol.CloseReason.TokenExpired => "The token has expired. Issue a new one.",
        Protocol.CloseReason.TokenReused => "The token was already used. Issue a new one.",
        Protocol.CloseReason.WrongServer => "The token is for another server.",
        Protocol.CloseReason.OwnerOffline => "The owner is offline.",
        Protocol.CloseReason.OwnerLeft => "The owner left.",
        Protocol.CloseReason.LoggedInElsewhere => "Logged in elsewhere.",
        Protocol.CloseReason.IslandFull => "The island is full.",
        Protocol.CloseReason.TooManyBadPackets => "Too many bad packets.",
        Protocol.CloseReason.ConnectionFailed => "Could not reach the server.",
        Protocol.CloseReason.IslandUnavailable => "The island could not be loaded.",
        Protocol.CloseReason.IslandElsewhere => "The island is on another server now. Join again.",
        Protocol.CloseReason.SendQueueFull => "The connection fell too far behind.",
        Protocol.CloseReason.BackendUnreachable => "The server lost contact with the backend.",
        Protocol.CloseReason.ZoneFull => "The zone is full. Ask for another one.",
        Protocol.CloseReason.ZoneUnavailable => "The zone could not be opened.",
        Protocol.CloseReason.DungeonPrivate => "That dungeon belongs to another group.",
        Protocol.CloseReason.DungeonFull => "The dungeon is full.",
        Protocol.CloseReason.HubFull => "That channel of Evenhold is full.",
        Protocol.CloseReason.HubUnavailable => "Evenhold could not be opened.",
        Protocol.CloseReason.VisitNotAllowed => "You cannot visit that island now.",
        Protocol.CloseReason.SentAway => "The owner sent you away.",
        Protocol.CloseReason.Defeated => "You fell and were carried home to your island.",
        Protocol.CloseReason.Conflict => "The island is busy on another server.",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unmapped close reason."),
    };
}
