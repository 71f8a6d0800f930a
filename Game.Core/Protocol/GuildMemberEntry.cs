using Game.Core.Social;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>One line of the guild roster.</summary>
[MemoryPackable]
public sealed partial record GuildMemberEntry(
    string? PlayerId,
    string? Name,
    GuildRank Rank,
    SocialPlace Place,
    int DaysAway
);
