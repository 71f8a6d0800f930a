/*
 * Gathers every persisted social collection into one immutable snapshot, offers a shared empty one
 * to start from, and defines the invite row and the envelope that carries a single row or its
 * removal.
 */
using System.Collections.Generic;

namespace Game.Core.Social;

/// <summary>
/// Every persisted social row.
/// </summary>
public sealed record SocialSnapshot(
    IReadOnlyList<StoredPlayer> Players,
    IReadOnlyList<StoredFriendship> Friendships,
    IReadOnlyList<StoredBlock> Blocks,
    IReadOnlyList<StoredGuild> Guilds,
    IReadOnlyList<StoredMember> Members,
    IReadOnlyList<StoredInvite> Invites)
{
    /// <summary>
    /// A single shared instance made of six empty collections, so callers can start from nothing
    /// without building a new snapshot.
    /// </summary>
    public static readonly SocialSnapshot Empty =
        new([], [], [], [], [], []);
}

public sealed record StoredInvite(
    string PlayerId,
    System.Guid GuildId,
    string InviterId,
    System.DateTimeOffset At);

/// <summary>
/// One row as the network layer relays it, or its removal when <see cref="Removed"/> is set.
/// </summary>
public sealed record SocialChange(object Row, bool Removed = false);
