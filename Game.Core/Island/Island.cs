/*
 * Codes for island play: which inventory a command targets, the role that decides what a player
 * may change, and the reason a command did nothing. Each is backed by byte, so a code travels as
 * one byte. Container and IslandRole number their members explicitly. RuleError numbers by
 * declaration order, so each value depends on where its member sits.
 */
namespace Game.Core.Island;

/// <summary>Which of a player’s two inventories a command refers to.</summary>
public enum Container : byte
{
    /// <summary>
    /// Bag is 0, so a zeroed container field means the bag.
    /// </summary>
    Bag = 0,
    Storage = 1,
}

/// <summary>A player’s standing on an island, and therefore what they may change there.</summary>
public enum IslandRole : byte
{
    /// <summary>The player whose identity the island was created for.</summary>
    Owner = 0,

    /// <summary>Anybody else on it.</summary>
    Visitor = 1,

    /// <summary>An outsider passing through.</summary>
    Adventurer = 2,
}

/// <summary>Why a command did nothing.</summary>
public enum RuleError : byte
{
    /// <summary>
    /// None is 0, the default, and each later member is one more than the one above. So NotJoined
    /// is 1 and HitToBreak is 114. Inserting a member anywhere but the end renumbers every member
    /// after it.
    /// </summary>
    None,
    NotJoined,
    UnknownObject,
    UnknownItem,
    UnknownRecipe,
    UnknownGear,
    OutOfReach,
    InventoryFull,
    MissingResources,
    NotPlaceable,
    OutsideMap,
    Overlaps,
    BlocksPlayer,
    NotPickable,
    UpgradedProducer,
    NotHarvestable,
    NotRegrown,
    NotProducer,
    NotWorkbench,
    MaxLevel,
    NotUpgradable,
    AlreadyJoined,
    VisitorCannotChange,
    Dead,
    OnCooldown,
    NoWeapon,
    Casting,
    InvalidAttackTime,
    NotOnIsland,
    GroupsUnavailable,
    PlayerNotFound,
    NameAmbiguous,
    CannotInviteSelf,
    NotInGroup,
    AlreadyInGroup,
    TargetInGroup,
    GroupFull,
    NotGroupLeader,
    InviteGone,
    AlreadyInvited,
    TooManyInvites,
    TooManyRequests,
    MissingBlueprint,
    NotDowned,
    AlreadyReviving,
    NotAtEntrance,
    UnknownDungeon,
    TripGone,
    AlreadyQueued,
    NotQueued,
    CheckGone,
    MemberOffline,
    NoServer,
    NoFightingHere,
    NothingToUse,
    TradeUnavailable,
    TradeLocked,
    ItemBound,
    GearEquipped,
    NotInStorage,
    NotTraded,
    NotEnoughCoins,
    DailyCapReached,
    RequestReused,
    NotOnExchange,
    QuantityOutOfRange,
    PriceOutOfRange,
    PriceOffTick,
    TooManyOrders,
    WouldSelfTrade,
    NoOffers,
    OrderGone,
    DurationNotOffered,
    TooManyAuctions,
    AuctionOver,
    OwnAuction,
    AlreadyHighest,
    BidTooLow,
    BidTooHigh,
    NoBuyNow,
    AuctionHasBids,
    SocialUnavailable,
    TextNotAllowed,
    TextTooLong,
    Muted,
    NotReachable,
    YouBlocked,
    CannotTargetSelf,
    AlreadyFriends,
    AlreadyAsked,
    TooManyFriends,
    TheirListFull,
    RequestGone,
    TooManyBlocked,
    AlreadyInGuild,
    NotInGuild,
    GuildLevelTooLow,
    GuildNameNotAllowed,
    GuildNameTaken,
    GuildRankTooLow,
    TargetInGuild,
    GuildFull,
    GuildInviteGone,
    NotAMember,
    NotVisiting,
    SkillTooLow,
    NoProducerSlot,
    NotABoost,
    UnknownLayout,
    LayoutSettled,
    MaxRarity,
    BagFull,
    NotPacked,
    OffGrid,
    HitToBreak,

    /// <summary>Found, and left closed until the island has met what opens it.</summary>
    StageLocked,

    /// <summary>
    /// Counting on from StageLocked at 115, NeedsAscension is 116.
    /// </summary>
    NeedsAscension,
    MaxPhase,
    BelowLevelCap,
    NotFodder,
    NothingToFeed,
    NotSameWeapon,
    MaxRefinement,
    NotForge,
    NotPotion,
    CannotMoveThere,
    PickupGone,
    UnknownTalent,
    TalentLocked,
    NoTalentPoints,
    CollectionTooLow,
    NotTownHall,
    TownHallTooLow,
    TownHallCap,
    AlreadyHaveOne,
    NotWarehouse,
    NotWorkshop,
    WrongInput,
    HopperFull,
    NotMovable,
    /// <summary>
    /// Boosted, the last member, is 140. The byte backing leaves room for members up to 255.
    /// </summary>
    Boosted,
}
