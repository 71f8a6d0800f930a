/*
 * Immutable snapshot of one guild member, with rank, place and last-seen time.
 */
using System;

namespace Game.Core.Social;

public sealed record GuildMemberView
(
    string PlayerId,
    string Name,
    GuildRank Rank,
    SocialPlace Place,
    DateTimeOffset SeenAt
);
