/*
 * Holds a player's full social snapshot and decides visitor entry from it. Welcomes checks Hidden
 * first, so a hidden visitor is refused under every policy, then matches the visitor's id against
 * friends or guild members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Social;

/// <summary>
/// Without a guild the guild check yields false, and any other policy admits nobody.
/// </summary>
public sealed record SocialView
(
    string PlayerId,
    IReadOnlyList<FriendView> Friends,
    IReadOnlyList<SocialName> Incoming,
    IReadOnlyList<SocialName> Outgoing,
    IReadOnlyList<SocialName> Blocked,
    IReadOnlyCollection<string> Hidden,
    VisitPolicy Visits,
    GuildView? Guild,
    IReadOnlyList<GuildInviteView> GuildInvites,
    DateTimeOffset MutedUntil
)
{
    // Invited here?
    public bool Welcomes(string visitor)
        => !Hidden.Contains(visitor)
           && ((Visits is VisitPolicy.Friends or VisitPolicy.FriendsAndGuild)
              && Friends.Any(f => f.PlayerId == visitor)
           || (Visits is VisitPolicy.Guild or VisitPolicy.FriendsAndGuild)
              && Guild?.Members.Any(m => m.PlayerId == visitor) == true);
}
