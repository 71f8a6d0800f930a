/*
 * Holds one generated dungeon and answers grid and collision questions about it. The grid is
 * centred on the world origin with 4-metre cells. Centre and CellAt convert between cell indices
 * and ground points, and AreaAt reads the row-major room table, which lets Inward test which side
 * of a door lies in its room. Doors and placed pieces go into a CollisionWorld. SetDoors adds or
 * removes one room's doors under ids taken from each door's index in Doors, counting up from
 * 0xD0000000. AddSolids numbers pieces on from an id the caller chooses.
 */
using System.Numerics;
using Game.Core.Physics;
using Game.Core.Terrain;

namespace Game.Core.Dungeons;

/// <summary>One generated dungeon: its floor, the room each cell is in, the rooms, the
/// corridors between them, each room's doors, and what lives in it. The floor at a point
/// <em>is</em> the plane of the cell under it.</summary>
public sealed class Dungeon
{
    /// <summary>How deep the pit is, in metres.</summary>
    public const int PitMetres = 8;

    /// <summary>
    /// Holds one room index per cell, row by row: cell (x, z) sits at x + CellsX·z, so it needs
    /// CellsX·CellsZ entries. It is read only through AreaAt.
    /// </summary>
    private readonly int[] _areas;

    /// <param name="theme">The biome.</param>
    /// <param name="seed">The replayable seed.</param>
    /// <param name="difficulty">How hard it runs.</param>
    /// <param name="size">How big the graph is.</param>
    /// <param name="cellsX">The floor's cells along local X.</param>
    /// <param name="cellsZ">The floor's cells along local Z.</param>
    /// <param name="areas">The room each cell is in, or <c>-1</c> outside one — indexed
    /// <see cref="AreaAt"/>.</param>
    /// <param name="map">The floor.</param>
    /// <param name="rooms">The rooms, in room number.</param>
    /// <param name="corridors">The corridors.</param>
    /// <param name="doors">Every room's doors.</param>
    /// <param name="groups">What each room holds.</param>
    /// <param name="entrance">Where the party stands.</param>
    /// <param name="entranceYaw">The way it looks, radians.</param>
    /// <param name="boss">Where the boss stands.</param>
    /// <param name="chest">Where the chest stands.</param>
    /// <param name="pieces">Everything placed.</param>
    internal Dungeon(
        DungeonTheme theme,
        int seed,
        DungeonDifficulty difficulty,
        DungeonSize size,
        int cellsX,
        int cellsZ,
        int[] areas,
        HeightMap map,
        IReadOnlyList<DungeonRoom> rooms,
        IReadOnlyList<DungeonCorridor> corridors,
        IReadOnlyList<DungeonDoor> doors,
        IReadOnlyList<DungeonSpawnGroup> groups,
        Vector3 entrance,
        float entranceYaw,
        Vector3 boss,
        Vector3 chest,
        IReadOnlyList<DungeonPiece> pieces)
    {
        Theme = theme;
        Seed = seed;
        Difficulty = difficulty;
        Size = size;
        CellsX = cellsX;
        CellsZ = cellsZ;
        // The array is kept by reference, so later writes by the caller show through AreaAt. Its
        // length is not checked against cellsX·cellsZ here, and AreaAt indexes it directly.
        _areas = areas;
        Map = map;
        Rooms = rooms;
        Corridors = corridors;
        Doors = doors;
        SpawnGroups = groups;
        Entrance = entrance;
        EntranceYaw = entranceYaw;
        BossSpawn = boss;
        Chest = chest;
        Pieces = pieces;
    }

    public DungeonTheme Theme { get; }
    public int Seed { get; }
    public DungeonDifficulty Difficulty { get; }
    public DungeonSize Size { get; }

    /// <summary>The floor's cells along local X.</summary>
    public int CellsX { get; }

    /// <summary>The floor's cells along local Z.</summary>
    public int CellsZ { get; }

    /// <summary>The floor.</summary>
    public HeightMap Map { get; }

    /// <summary>The rooms, in room number.</summary>
    public IReadOnlyList<DungeonRoom> Rooms { get; }

    /// <summary>The corridors.</summary>
    public IReadOnlyList<DungeonCorridor> Corridors { get; }

    /// <summary>Every room's doors — what seals it behind the party.</summary>
    public IReadOnlyList<DungeonDoor> Doors { get; }

    /// <summary>What each room holds, in room number — an empty room is absent.</summary>
    public IReadOnlyList<DungeonSpawnGroup> SpawnGroups { get; }

    /// <summary>Where the party stands.</summary>
    public Vector3 Entrance { get; }

    /// <summary>The way it looks on entering, radians.</summary>
    public float EntranceYaw { get; }

    /// <summary>Where the boss stands.</summary>
    public Vector3 BossSpawn { get; }

    /// <summary>Where the chest stands.</summary>
    public Vector3 Chest { get; }

    /// <summary>Everything placed, start to finish.</summary>
    public IReadOnlyList<DungeonPiece> Pieces { get; }

    /// <summary>The room that holds the boss, or <c>-1</c> without one.</summary>
    public int BossRoom => Rooms.ToList().FindIndex(r => r.Kind == DungeonRoomKind.Boss);

    /// <summary>The room <paramref name="cell"/> is in, or <c>-1</c> outside one.</summary>
    public int AreaAt(DungeonCell cell) =>
        (uint)cell.X >= (uint)CellsX || (uint)cell.Z >= (uint)CellsZ
            ? -1
            : _areas[cell.X + (CellsX * cell.Z)];

    /// <summary>The ground point of <paramref name="cell"/>'s centre, on the plane.</summary>
    public Vector3 Centre(DungeonCell cell) => new(
        ((cell.X + 0.5f) - (CellsX / 2f)) * DungeonPieceCatalog.Cell,
        0,
        ((cell.Z + 0.5f) - (CellsZ / 2f)) * DungeonPieceCatalog.Cell);

    /// <summary>The grid cell under <paramref name="point"/> — outside the grid off an edge.</summary>
    public DungeonCell CellAt(Vector3 point) => new(
        (int)MathF.Floor((point.X / DungeonPieceCatalog.Cell) + (CellsX / 2f)),
        (int)MathF.Floor((point.Z / DungeonPieceCatalog.Cell) + (CellsZ / 2f)));

    /// <summary>The way a door faces into its room: along its own axis, towards the side
    /// its room is on.</summary>
    public Vector3 Inward(DungeonDoor door)
    {
        // Even quarters lie along Z and odd ones along X, since each quarter turn swaps the axes.
        // Quarter 2, a half turn, still lies along Z.
        Vector3 normal = door.Quarter % 2 == 0 ? Vector3.UnitZ : Vector3.UnitX;

        // The probe steps one metre along the axis from the doorway centre, which lands in the
        // cell on one side of the door. In a 10×10 grid, a door at the origin probes (0,0,1), and
        // CellAt gives floor(0+5), floor(0.25+5), which is cell (5,5). If that cell is not the
        // door's room, including off the grid where AreaAt gives -1, the opposite direction is
        // returned.
        return AreaAt(CellAt(door.Position + normal)) == door.Room ? normal : -normal;
    }

    /// <summary>The collision id of door number <paramref name="door"/>.</summary>
    public static uint DoorId(int door) => unchecked(0xD000_0000u + (uint)door);

    /// <summary>Closes or opens every door of <paramref name="room"/> in <paramref name="world"/>.</summary>
    public void SetDoors(CollisionWorld world, int room, bool closed)
    {
        // The null check throws before any door is touched.
        ArgumentNullException.ThrowIfNull(world);

        // Ids come from each door's index in Doors, so closing and later opening the same room
        // touch the same ids. DoorId(3) is 0xD0000003.
        for (int i = 0; i < Doors.Count; i++)
        {
            // Only this room's doors change; the doors of every other room keep their state.
            if (Doors[i].Room != room)
            {
                continue;
            }

            if (closed)
            {
                // Closing builds the doorway's boxes fresh from the door and passes false as the
                // last argument. AddSolids passes the same value for every kind except stairs,
                // ramps, bridges and platforms.
                world.SetObject(DoorId(i), Doors[i].Boxes(), false);
            }
            else
            {
                // Opening removes the object by the same id that closing set.
                world.RemoveObject(DoorId(i));
            }
        }
    }

    /// <summary>Adds every piece that has boxes to <paramref name="world"/>, numbering them
    /// on from <paramref name="firstId"/>.</summary>
    public void AddSolids(CollisionWorld world, uint firstId)
    {
        // The null check throws before any piece is added.
        ArgumentNullException.ThrowIfNull(world);

        // Pieces are visited in list order, so the k-th piece that has boxes always gets firstId +
        // k for the same dungeon.
        foreach (DungeonPiece piece in Pieces)
        {
            Aabb[] boxes = piece.WorldBoxes();

            // A piece whose definition has no boxes is skipped and uses up no id.
            if (boxes is { Length: > 0 })
            {
                // The post-increment hands out the current id and then advances it for the next
                // piece.
                world.SetObject(
                    firstId++,
                    boxes,
                    piece.Kind is DungeonPieceKind.Stairs or DungeonPieceKind.Ramp
                        or DungeonPieceKind.Bridge or DungeonPieceKind.Dais);
            }
        }
    }
}
