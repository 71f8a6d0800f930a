/*
 * Value-equal records pair a player id with a name; SocialPlayer adds a SocialPlace.
 */
namespace Game.Core.Social;

public sealed record SocialPlayer(string PlayerId, string Name, SocialPlace Place);

public sealed record SocialName(string PlayerId, string Name);
