/*
 * Defines every dungeon piece as a size, a buried depth and the solid boxes it is made of, all
 * derived from shared constants so that walls, doorways and bridges line up on the four-metre
 * cell. The All table is built once from small helper constructors and read by kind through Of.
 * Each box is given from the piece's zero corner.
 */
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Dungeons;

/// <summary>One placeable piece: the shape it occupies on its cell, how far into the ground
/// it sits, and the solid boxes it is made of.</summary>
public sealed record DungeonPieceDef(DungeonPieceKind Kind, Vector3 Size, float BuriedMetres, Aabb[] Boxes);

/// <summary>The shapes a generated map is built from, and the dimensions their walls, doorways
/// and standing spaces are cut to.</summary>
public static class DungeonPieceCatalog
{
    public const float Cell = 4;        // metres across one grid square
    public const float Buried = 0.5f;   // how far under a floor tile's reference point its solid runs
    /// <summary>
    /// Walls, doorways and the portal share this thickness and height, plus a buried half-metre
    /// footing.
    /// </summary>
    public const float WallThickness = 1;
    public const float WallHeight = 6;
    public const float PostWidth = 1.5f;
    /// <summary>
    /// Size of the Doorway opening and of the Door piece that fills it.
    /// </summary>
    public const float DoorWidth = 2.5f, DoorHeight = 3.25f;
    public const float RoomCeiling = 5.5f;      // hollow over a chamber
    public const float CorridorCeiling = 4.25f; // and over a corridor
    public const float DaisMetres = 0.25f;      // a step rising off or falling into terrain
    /// <summary>
    /// Equals the gap Bridge leaves between its two sides: 4 - 2 × 1.125 = 1.75.
    /// </summary>
    public const float BridgeWidth = 1.75f;
    public const float LavaGuard = 2.5f;
    public const float BasinWidth = 3, BasinRim = 0.5f, BridgeDepth = 2;

    /// <summary>Indexed by kind — `All[(int)kind]` is that shape.</summary>
    public static readonly IReadOnlyList<DungeonPieceDef> All =
    [
        // The tiles a map is walked across: half a metre down, with no boxes of their own.
        new(DungeonPieceKind.Floor, new(Cell, Cell / 8, Cell), Buried, []),
        new(DungeonPieceKind.FloorAlt, new(Cell, Cell / 8, Cell), Buried, []),
        new(DungeonPieceKind.Dais, new(Cell, Buried + DaisMetres, Cell), Buried, []),
        Wall(DungeonPieceKind.Wall), Wall(DungeonPieceKind.WallGlow), Wall(DungeonPieceKind.Portal),
        Solid(DungeonPieceKind.Post, new(PostWidth, WallHeight + 1, PostWidth), Buried),
        Doorway(),
        Solid(DungeonPieceKind.Ceiling, new(Cell, Cell / 8, Cell), 0),   // over a room + corridor
        Solid(DungeonPieceKind.Pillar, new(1.25f, WallHeight, 1.25f), Buried / 2),
        Solid(DungeonPieceKind.Light, new(1, 1.75f, 1), 0),
        Solid(DungeonPieceKind.PropLarge, new(2.25f, 1.25f, 1.25f), 0),
        Solid(DungeonPieceKind.PropSmall, new(1, 1.25f, 1), 0),
        Solid(DungeonPieceKind.Door, new(DoorWidth, DoorHeight, 3 * Cell / 16), 0),
        Bridge(DungeonPieceKind.Bridge, false),
        Bridge(DungeonPieceKind.BridgeTurn, true),
        // Sunk pieces: one solid box rising from their buried floor.
        Closed(DungeonPieceKind.LavaChannel, new(Cell, 2 * Cell / 4, Cell), 2 * Cell / 4),
        Closed(DungeonPieceKind.Basin, new(BasinWidth, 1, BasinWidth), Buried),
    ];

    /// <summary>
    /// Indexes the table by the enum's integer value, so All must list the pieces in the same order
    /// as the DungeonPieceKind values.
    /// </summary>
    public static DungeonPieceDef Of(DungeonPieceKind kind) => All[(int)kind];

    /// <summary>
    /// A single box one cell long, 6.5 m tall including its footing and 1 m thick.
    /// </summary>
    private static DungeonPieceDef Wall(DungeonPieceKind kind)
        => Solid(kind, new(Cell, WallHeight + Buried, WallThickness), Buried);

    /// <summary>A block whose floor sits <paramref name="buried"/> under its reference point, cut
    /// into one box the full shape.</summary>
    private static DungeonPieceDef Solid(DungeonPieceKind kind, Vector3 size, float buried)
        => new(kind, size, buried, [new(Vector3.Zero, size)]);

    /// <summary>One box over the shape's footprint, rising two and a half metres above its
    /// buried floor.</summary>
    private static DungeonPieceDef Closed(DungeonPieceKind kind, Vector3 size, float buried)
        => new(kind, size, buried, [new(Vector3.Zero, new(size.X, buried + 2.5f, size.Z))]);

    /// <summary>A bridge tile's solid sides either side of the walkway; a turn walls two sides
    /// and fills the opposite corner.</summary>
    private static DungeonPieceDef Bridge(DungeonPieceKind kind, bool turn)
    {
        // Thickness of each solid side; two of them inside a 4 m cell leave the 1.75 m walkway.
        const float width = 1.125f;
        var size = new Vector3(Cell, BridgeDepth, Cell);
        // 4 - 1.125 = 2.875, the coordinate where the far side strip begins.
        float far = Cell - width;             // where the far side starts
        // Sides stand 4.5 m tall from the piece's floor.
        const float height = Buried + 4;
        // A straight tile has two parallel strips along Z. A turn has strips along the X = 0 and Z
        // = 0 edges plus a 1.125 m square in the opposite corner.
        Aabb[] deck = turn ?
        [
            new(Vector3.Zero, new(width, height, Cell)),
            new(Vector3.Zero, new(Cell, height, width)),
            new(new(far, 0, far), new(Cell, height, Cell)),
        ] :
        [
            new(Vector3.Zero, new(width, height, Cell)),
            new(new(far, 0, 0), new(Cell, height, Cell)),
        ];
        // The tile sits 2 m down, matching its BridgeDepth height.
        return new(kind, size, BridgeDepth, deck);
    }

    /// <summary>A wall with a doorway through it: two legs and a lintel leaving a two-and-a-half
    /// by three-and-a-quarter metre opening above the buried footing.</summary>
    private static DungeonPieceDef Doorway()
    {
        var size = new Vector3(Cell, WallHeight + Buried, WallThickness);
        // (4 - 2.5) / 2 = 0.75 m for each leg, which centres the opening.
        float leg = (size.X - DoorWidth) / 2;
        // The lintel starts 0.5 + 3.25 = 3.75 m up and runs to the wall top at 6.5 m, spanning X
        // 0.75 to 3.25.
        float top = Buried + DoorHeight;
        return new(DungeonPieceKind.Doorway, size, Buried,
        [
            new(Vector3.Zero, new(leg, size.Y, size.Z)),
            new(new(size.X - leg, 0, 0), size),
            new(new(leg, top, 0), new(size.X - leg, size.Y, size.Z)),
        ]);
    }
}
