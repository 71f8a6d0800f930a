/*
 * Gives the dungeon generator and clients a shared set of codes. These cover the pieces a layout
 * is built from, room kinds and life stages, dungeon size and theme, and the outcomes of asking
 * for a seat. Sizes and themes start at 1, so their default value of 0 names nothing.
 */
namespace Game.Core.Dungeons;

/// <summary>Every piece the generator speaks. Append-only and indexed on the client.</summary>
public enum DungeonPieceKind : byte
{
    /// <summary>
    /// Pieces run from Floor at 0 to Basin at 17, eighteen in all, so a table with one entry per
    /// piece needs eighteen slots.
    /// </summary>
    Floor = 0,
    FloorAlt = 1,
    Dais = 2,
    Wall = 3,
    WallGlow = 4,
    Portal = 5,
    Post = 6,
    Doorway = 7,
    Ceiling = 8,
    Pillar = 9,
    Light = 10,
    PropLarge = 11,
    PropSmall = 12,
    Door = 13,
    Bridge = 14,
    BridgeTurn = 15,
    LavaChannel = 16,
    Basin = 17,
    Stairs = 18,
    Ramp = 19,
}

/// <summary>A room’s place in the layout.</summary>
public enum DungeonRoomKind : byte
{
    Entrance = 0,
    Main = 1,
    Side = 2,
    Boss = 3,
}

/// <summary>Where a room is in its life.</summary>
public enum DungeonRoomState : byte
{
    /// <summary>Nobody has put a foot in it.</summary>
    Waiting = 0,

    /// <summary>Somebody has, and every foe is being brought back to its post first.</summary>
    Waking = 1,

    /// <summary>
    /// The numbers rise with a room's life, from Waiting at 0 through Waking and Fighting to
    /// Cleared at 3.
    /// </summary>
    Fighting = 2,

    /// <summary>Every foe is down.</summary>
    Cleared = 3,
}

/// <summary>One dungeon’s scale.</summary>
public enum DungeonSize : byte
{
    /// <summary>
    /// Starts at 1, so a zeroed DungeonSize names no size.
    /// </summary>
    Small = 1,
    Medium = 2,
    Large = 3,
}

/// <summary>A dungeon’s theme. Append-only.</summary>
public enum DungeonTheme : byte
{
    /// <summary>
    /// Starts at 1, so a zeroed DungeonTheme names no theme.
    /// </summary>
    SunkenCrypt = 1,
    EmberForge = 2,
    ObsidianVault = 3,
    OldGranary = 4,
    WaxenHive = 5,
    Rootwarren = 6,
    DrownedCellars = 7,
    OvergrownSanctum = 8,
    FrostboundHalls = 9,
    PrismDepths = 10,
    Stormspire = 11,
    SunderedDeep = 12,
}

// Left out of the build: DungeonBook.cs holds the DungeonSeatStatus that is built.
#if false
/// <summary>The outcome of asking for a seat in a dungeon.</summary>
public enum DungeonSeatStatus
{
    /// <summary>Somebody stepped and the dungeon has them.</summary>
    Placed,

    /// <summary>Nobody is keeping: the service is off, or not ready yet.</summary>
    NoServer,

    /// <summary>The dungeon is at capacity.</summary>
    Full,

    /// <summary>The island is already keeping as many dungeons at once as it may.</summary>
    Over,
}
#endif
