namespace Game.Core.Social;

/// <summary>One persisted player: id, name, visit policy and when the player was last seen.</summary>
public sealed record StoredPlayer(string PlayerId, string Name, VisitPolicy Visits,
    DateTimeOffset SeenAt);

/// <summary>One friendship between two players, with the player who requested it.</summary>
public sealed record StoredFriendship(string Low, string High, string RequestedBy);

/// <summary>One block, directed exactly as the player set it.</summary>
public sealed record StoredBlock(string PlayerId, string BlockedId);

/// <summary>One guild, with its id, name and key.</summary>
public sealed record StoredGuild(Guid Id, string Name, string Key);

/// <summary>One membership row: who belongs to which guild, at what rank and since when.</summary>
public sealed record StoredMember(string PlayerId, Guid GuildId, GuildRank Rank,
    DateTimeOffset JoinedAt);
