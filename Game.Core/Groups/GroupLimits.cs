namespace Game.Core.Groups;

/// <summary>
/// The group authority's timing and abuse constants as plain data.
/// </summary>
public sealed record GroupLimits
{
    /// <summary>The party's hard size cap: leader plus five members.</summary>
    public const int MaxMembers = 6;

    /// <summary>
    /// How long an invite lives before it expires. Shorter than <see cref="SeatGrace"/>,
    /// so an unanswered invite lapses rather than tying up a seat.
    /// </summary>
    public TimeSpan InviteLifetime { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a seat survives after its holder's connection is gone. This is a separate
    /// timer from <see cref="PresenceTimeout"/>, which covers a connection that is still
    /// open but silent.
    /// </summary>
    public TimeSpan SeatGrace { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// How long a liveness beat may go missing before the authority treats the holder as
    /// gone, independent of whether its connection has closed.
    /// </summary>
    public TimeSpan PresenceTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The cooldown an inviter sits out against one target before re-inviting them; lets a
    /// lapsed invite be retried without letting it be hammered.
    /// </summary>
    public TimeSpan RepeatDelay { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The rolling window <see cref="MaxInvitesPerWindow"/> is counted over.
    /// </summary>
    public TimeSpan InviteWindow { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>Invites one player may send inside <see cref="InviteWindow"/>: the outgoing-flood limit.</summary>
    public int MaxInvitesPerWindow { get; init; } = 8;

    /// <summary>
    /// Pending invites one target may hold at a time, across every inviter: the
    /// incoming-spam limit.
    /// </summary>
    public int MaxPendingPerTarget { get; init; } = 3;
}
