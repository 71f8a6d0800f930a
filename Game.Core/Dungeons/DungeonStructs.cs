/*
 * Small value types describe one dungeon's doors, enemy spawns, spawn groups and placed pieces. A
 * door turns itself into a Door-kind piece at its own position and quarter, so its collision boxes
 * come from the same piece code as every other piece. A piece looks up its definition in the
 * catalog. It can build a model-to-world matrix for drawing, or turn the catalog's boxes into
 * world boxes. Both pivot about the model's centre at floor height, so what is drawn and what is
 * collided with line up.
 */
using System.Numerics;
using Game.Core.Physics;
using Game.Core.Terrain;
using Game.Core.Zones;

namespace Game.Core.Dungeons;

/// <summary>One door: the room it seals, the doorway's centre at floor level, and the way it faces.</summary>
public readonly record struct DungeonDoor(int Room, Vector3 Position, byte Quarter)
{
    /// <summary>The doorway the generator builds for it.</summary>
    public DungeonPiece Piece => new(DungeonPieceKind.Door, Position, Quarter);

    /// <summary>Its doorway's boxes.</summary>
    public Aabb[] Boxes() => Piece.WorldBoxes();
}

/// <summary>One enemy the dungeon stocks on arrival — a <c>PrefabCatalog</c> name and a
/// ground point.</summary>
public readonly record struct DungeonSpawn(string Enemy, Vector3 Position);

/// <summary>The enemies one room holds: the room index the templates number their cells
/// by, and the spawns the dungeon builds for them — an empty room is absent.</summary>
/// <param name="Room">The room index the templates number cells by.</param>
/// <param name="Enemies">The spawns the dungeon builds for them.</param>
public sealed record DungeonSpawnGroup(int Room, IReadOnlyList<DungeonSpawn> Enemies);

/// <summary>One placed prefab: which one, the ground point its model's centre meets, and
/// the quarter turn about it — what it draws as and what it is to walk into.</summary>
/// <param name="Kind">The prefab.</param>
/// <param name="Position">The ground point its model's centre meets.</param>
/// <param name="Quarter">The quarter turn about it, a <c>YawTable</c> index.</param>
public readonly record struct DungeonPiece(DungeonPieceKind Kind, Vector3 Position, byte Quarter)
{
    /// <summary>What places it.</summary>
    public DungeonPieceDef Def => DungeonPieceCatalog.Of(Kind);

    /// <summary>Its model's vertices to the world: its centre on its own centre, its
    /// floor on its floor, then turned and placed.</summary>
    public Matrix4x4 ModelToWorld
    {
        get
        {
            DungeonPieceDef def = Def;

            // Row-vector matrices apply left to right. The model's centre at floor height is first
            // moved to the origin: half its size back in X and Z, and BuriedMetres down. It is
            // then turned about that point and finally placed at Position. For example, Quarter 1
            // turns it by π/2.
            return Matrix4x4.CreateTranslation(-def.Size.X / 2, -def.BuriedMetres, -def.Size.Z / 2)
                * Matrix4x4.CreateRotationY(Quarter * (MathF.PI / 2))
                * Matrix4x4.CreateTranslation(Position);
        }
    }

    /// <summary>Its collision primitives' boxes, in the world.</summary>
    public Aabb[] WorldBoxes()
    {
        DungeonPieceDef def = Def;
        // This is the same pivot as the first translation in ModelToWorld, so these boxes sit
        // where the model is drawn.
        Vector3 centreOnFloor = new(def.Size.X / 2, def.BuriedMetres, def.Size.Z / 2);
        Aabb[] boxes = new Aabb[def.Boxes.Length];

        for (int i = 0; i < boxes.Length; i++)
        {
            (Vector3 min, Vector3 max) = ZoneProp.Turn(
                def.Boxes[i].Min - centreOnFloor, def.Boxes[i].Max - centreOnFloor, Quarter);

            // Position is added only after the turn, which places the turned box at the piece's
            // ground point.
            boxes[i] = new Aabb(min + Position, max + Position);
        }

        return boxes;
    }
}
