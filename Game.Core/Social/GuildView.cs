using System;
using System.Collections.Generic;

namespace Game.Core.Social;

// All the kin and the place each of them was last seen.
public sealed record GuildView
(
    Guid Id,
    string Name,
    IReadOnlyList<GuildMemberView> Members
);
