/*
 * Immutable record of a pending guild invitation naming the guild and inviter.
 */
using System;

namespace Game.Core.Social;

public sealed record GuildInviteView
(
    Guid   GuildId,
    string GuildName,
    string InviterName
);
