/*
 * Immutable positional records hold the social limits, with SocialRules composing the four
 * per-area records; all compare by value and change via with-expressions.
 */
using System;

namespace Game.Core.Social;

public sealed record SocialRules(ChatRules Chat, FriendRules Friends, GuildRules Guilds, VisitRules Visits);

/// <summary>
/// PerSecond is a double, so fractional rates fit.
/// </summary>
public sealed record ChatRules(int MaxLength, double PerSecond, int Burst, int MaxRepeats, TimeSpan RepeatWindow,
    TimeSpan Mute);

public sealed record FriendRules(int Max, int MaxRequests, int MaxBlocked, int RequestsPerMinute, TimeSpan RepeatDelay);

public sealed record GuildRules(int CreateLevel, int MinNameLength, int MaxNameLength, int MaxMembers, int MaxInvites,
    TimeSpan InviteLifetime, TimeSpan LeaderAway);

public sealed record VisitRules(TimeSpan SentAway);
