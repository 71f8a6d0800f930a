/*
 * Fixes the contract between client and servers. It holds the command and close-reason codes that
 * travel, the backend's paths and names, and auction roles and results. It also holds the
 * interfaces a session and its connections expose. A session is disposable and reports its state
 * and close reason. A connection sends one message type and receives another, returning false when
 * it hands nothing back. Round-trip time is nullable, so a caller can tell no measurement from a
 * measured zero.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Game.Core.Protocol;

/// <summary>The part a player plays in an auction.</summary>
public enum AuctionPart : byte
{
    None = 0,
    Seller = 1,
    Leading = 2,
    Outbid = 3,
}

/// <summary>How an auction ended for a player.</summary>
public enum AuctionResultKind : byte
{
    Sold = 0,
    Won = 1,
    Outbid = 2,
    Unsold = 3,
}

/// <summary>The backend’s client identity, scopes, paths and claim names.</summary>
public static class BackendApi
{
    public const string ClientId = "your-client-id";
    public const string GameScope = "game";
    /// <summary>
    /// Lists the standard OpenID Connect scopes openid, profile and offline_access, followed by the
    /// same text as GameScope, so a change to GameScope has to be made here too.
    /// </summary>
    public const string RequestedScopes = "openid profile offline_access game";
    public const string CallbackPath = "/callback";
    public const string AuthorizePath = "/connect/authorize";
    public const string TokenPath = "/connect/token";
    public const string RevokePath = "/connect/revoke";
    public const string VersionPath = "/api/version";
    public const string PlayPath = "/api/play";
    public const string ZonePath = "/api/zone";
    public const string DungeonPath = "/api/dungeon";
    public const string HubPath = "/api/hub";
    /// <summary>
    /// Sits under HubPath, so a change to that prefix must be mirrored here.
    /// </summary>
    public const string HubChannelsPath = "/api/hub/channels";
    public const string PlayerIdClaim = "player_id";
}

/// <summary>Why a connection was closed.</summary>
public enum CloseReason : byte
{
    /// <summary>
    /// None at 0 is the default. The real reasons run from 1 to 26 with explicit numbers, so a new
    /// one needs a number past 26 to avoid a clash.
    /// </summary>
    None = 0,
    ClientQuit = 1,
    ServerShutdown = 2,
    TimedOut = 3,
    InvalidToken = 4,
    TokenExpired = 5,
    TokenReused = 6,
    WrongServer = 7,
    OwnerOffline = 8,
    OwnerLeft = 9,
    LoggedInElsewhere = 10,
    IslandFull = 11,
    TooManyBadPackets = 12,
    ConnectionFailed = 13,
    IslandUnavailable = 14,
    IslandElsewhere = 15,
    SendQueueFull = 16,
    BackendUnreachable = 17,
    ZoneFull = 18,
    ZoneUnavailable = 19,
    DungeonPrivate = 20,
    DungeonFull = 21,
    HubFull = 22,
    HubUnavailable = 23,
    VisitNotAllowed = 24,
    SentAway = 25,
    Defeated = 26,
    /// <summary>The island was held up elsewhere for the moment; joining again after a pause helps.</summary>
    Conflict = 27,
}

/// <summary>The kinds of command a client sends.</summary>
public enum CommandKind : byte
{
    Join = 0,
    Move = 1,
    Harvest = 2,
    Place = 3,
    PickUp = 4,
    Collect = 5,
    UpgradeProducer = 6,
    Craft = 7,
    UpgradeGear = 8,
    EquipGear = 9,
    UseAbility = 10,
    GroupInvite = 11,
    GroupAnswer = 12,
    GroupLeave = 13,
    GroupKick = 14,
    Revive = 15,
    EnterDungeon = 16,
    StartZoneTrip = 17,
    TripAnswer = 18,
    FinderQueue = 19,
    FinderLeave = 20,
    FinderAnswer = 21,
    Interact = 22,
    StartHubTrip = 23,
    /// <summary>
    /// The numbers jump from 23 to 26, so no member has 24 or 25, and a byte with either value
    /// casts to an unnamed command.
    /// </summary>
    Trader = 26,
    PlaceOrder = 27,
    CancelOrder = 28,
    WatchMarket = 29,
    ListAuction = 30,
    Bid = 31,
    CancelAuction = 32,
    SearchAuctions = 33,
    Chat = 34,
    Social = 35,
    SendAway = 36,
    UpgradeIsland = 37,
    BoostProducer = 38,
    ChooseLayout = 39,
    Letters = 40,
    NameIsland = 41,
    ReforgeGear = 42,
    UpgradeContainer = 43,
    Compress = 44,
    DiscardGear = 45,
    Pack = 46,
    AscendGear = 47,
    RefineGear = 48,
    Drink = 49,
    MoveSlot = 50,
    SortContainer = 51,
    StoreAll = 52,
    Sweep = 53,
    StartIslandTrip = 54,
    GroupPromote = 55,
    ClaimAuction = 56,
    BuyTalent = 57,
    ResetTalents = 58,
    LoadWorkshop = 59,
    MoveObject = 60,
}

/// <summary>Where a connection is in its life.</summary>
public enum ConnectionState
{
    /// <summary>
    /// Has no backing type, so this is an int enum, and Connecting at 0 is its default.
    /// </summary>
    Connecting,
    Connected,
    Closed,
}

/// <summary>A client’s session with a server.</summary>
public interface IClientSession : IDisposable
{
    ClientIsland Island { get; }

    DateTimeOffset Now { get; }

    ConnectionState State { get; }

    CloseReason CloseReason { get; }

    void Send(IClientMessage message);

    void Tick();

    void Poll();
}

/// <summary>A two-way message channel.</summary>
public interface IConnection<TOut, TIn>
{
    void Send(TOut message);

    /// <summary>
    /// MaybeNullWhen(false) lets message be null when this returns false, so message should be read
    /// only after a true result.
    /// </summary>
    bool TryReceive([MaybeNullWhen(false)] out TIn message);
}

/// <summary>Something that knows the current round-trip time, if it has measured one.</summary>
public interface IRoundTripSource
{
    /// <summary>
    /// Null means no round trip has been measured yet, which a caller must not read as zero.
    /// </summary>
    double? RoundTripMs { get; }
}

/// <summary>What a player does with their letters.</summary>
public enum LettersAction : byte
{
    /// <summary>
    /// Starts at 1, so a zeroed LettersAction names no action.
    /// </summary>
    Skip = 1,
    VisitedHub = 2,
}

/// <summary>The kinds of non-player character.</summary>
public enum NpcKind : byte
{
    TrainingDummy = 0,
    Enemy = 1,
    ResourceNode = 2,
}
