/*
 * Immutable snapshot of one friend: id, display name and last known place.
 */
namespace Game.Core.Social;

public sealed record FriendView
(
    string PlayerId,
    string Name,
    SocialPlace Place
);
