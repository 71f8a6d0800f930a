/*
 * Codes for social features: chat streams, guild ranks, relationship commands, where somebody is,
 * and who may visit. All are byte-backed with explicit numbers, and each enum's 0 member is its
 * default.
 */
namespace Game.Core.Social;

/// <summary>Which stream a chat message is delivered on.</summary>
public enum ChatChannel : byte
{
    /// <summary>Heard by whoever is within earshot.</summary>
    Nearby = 0,
    Group = 1,
    Guild = 2,

    /// <summary>Sent to one named account and nobody else.</summary>
    Whisper = 3,
    WhisperSent = 4,
}

/// <summary>Where somebody stands in their guild.</summary>
public enum GuildRank : byte
{
    /// <summary>
    /// Rank numbers rise with standing, from Member at 0 to Leader at 2.
    /// </summary>
    Member = 0,
    Officer = 1,
    Leader = 2,
}

/// <summary>The kinds of relationship-changing command.</summary>
public enum SocialAction : byte
{
    /// <summary>
    /// None at 0 is the default, so an unset action names no command.
    /// </summary>
    None = 0,

    /// <summary>Friends.</summary>
    RequestFriend = 1,
    AcceptFriend = 2,
    DeclineFriend = 3,

    /// <summary>Removing an established friendship, from either side.</summary>
    RemoveFriend = 4,

    /// <summary>Blocking.</summary>
    Block = 5,
    Unblock = 6,

    /// <summary>Who may visit.</summary>
    SetVisits = 7,

    /// <summary>Guilds.</summary>
    CreateGuild = 8,
    InviteToGuild = 9,
    AcceptGuild = 10,
    DeclineGuild = 11,
    LeaveGuild = 12,
    KickFromGuild = 13,
    SetGuildRank = 14,
    HandOverGuild = 15,
    DisbandGuild = 16,
}

/// <summary>Where somebody is right now.</summary>
public enum SocialPlace : byte
{
    /// <summary>Not connected.</summary>
    Offline = 0,

    /// <summary>On their own island.</summary>
    Island = 1,

    /// <summary>Somebody else’s island, as a visitor.</summary>
    Visiting = 2,

    /// <summary>The shared hub.</summary>
    Hub = 3,

    /// <summary>A map-zone stage.</summary>
    Zone = 4,

    /// <summary>A dungeon the backend manages.</summary>
    Dungeon = 5,
}

/// <summary>Who may visit, as the player’s own setting.</summary>
public enum VisitPolicy : byte
{
    /// <summary>Nobody.</summary>
    Nobody = 0,
    Friends = 1,
    Guild = 2,
    /// <summary>
    /// 3 is numerically 1 | 2, Friends combined with Guild, but the enum has no Flags attribute, so
    /// it is a separate value.
    /// </summary>
    FriendsAndGuild = 3,
}
