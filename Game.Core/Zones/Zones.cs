/*
 * Codes for zone maps: tile surfaces, what stands on a point of interest, point kinds, stage locks
 * and the tier order. It also defines the contract of a tile mesher, which reads a padded grid of
 * ushort values and returns ulong values.
 */
using System;

namespace Game.Core.Zones;

/// <summary>Builds the mesh of a zone’s tiles from a padded grid.</summary>
public interface IZoneTileMesher
{
    /// <summary>
    /// The input is a read-only span, so a caller can pass an array or a slice of one without a
    /// copy, and the mesher cannot write into it.
    /// </summary>
    ulong[] Mesh(ReadOnlySpan<ushort> padded);
}

/// <summary>What a tile is made of.</summary>
public enum ZoneSurface : byte
{
    Ground = 0,
    Trail = 1,
    Special = 2,
    Lush = 3,
    ForestFloor = 4,
    Gravel = 5,
    Rock = 6,
    RockDark = 7,
    RockLight = 8,
    MossRock = 9,
    Bank = 10,
    /// <summary>The skirt around a chunk and the crust of the ground's edge.</summary>
    Crust = 11,
}

/// <summary>What sits on a point of interest’s spot.</summary>
public enum ZonePropRole : byte
{
    Tree = 0,
    Rock = 1,
    Plant = 2,
    Arch = 3,
    Overhang = 4,
    Cave = 5,
    DungeonEntrance = 6,
    Portal = 7,
    Bridge = 8,
    Crop = 9,
    Snow = 10,
    Ice = 11,
    Ruin = 12,
    Tower = 13,
    /// <summary>A loose rock, log, spire or stack standing on its own.</summary>
    Boulder = 14,
    /// <summary>A fence piece or a scarecrow.</summary>
    Fence = 15,
}

/// <summary>What kind of thing a point of interest is.</summary>
public enum ZonePointKind : byte
{
    Entry = 0,
    Landmark = 1,
    Clearing = 2,
    EnemyGroup = 3,
    /// <summary>A glade off the route where a trail rests.</summary>
    Waypoint = 4,
    /// <summary>A glade off the route with a camp.</summary>
    Camp = 5,
    /// <summary>A glade off the route where enemies wait.</summary>
    EnemySpot = 6,
}

/// <summary>What is locking a stage the player cannot enter.</summary>
public enum StageLock : byte
{
    /// <summary>
    /// None at 0 means no lock and is the default.
    /// </summary>
    None = 0,

    Unknown = 1,

    /// <summary>Walkable, locked until somebody finds the portal.</summary>
    Portal = 2,

    /// <summary>Locked until the named boss stage is won.</summary>
    Boss = 3,

    /// <summary>Waiting on its combat-level height.</summary>
    CombatLevel = 4,
}

/// <summary>The order of the zone tiers. Append-only.</summary>
public enum ZoneTier : byte
{
    /// <summary>
    /// Tiers start at 1, so a zeroed ZoneTier names no tier.
    /// </summary>
    Meadow = 1,
    Canyon = 2,
    Volcanic = 3,
    Fields = 4,
    Blossom = 5,
    Wildwood = 6,
    Mirefen = 7,
    VerdantTangle = 8,
    Rimefrost = 9,
    Glimmerdeep = 10,
    Skyreach = 11,
    Hollow = 12,
}
