/*
 * Places a catalog prop in the world. The model is shifted so the middle of its footprint and its
 * buried depth sit at the origin, turned in quarter turns about Y, then moved to Position.
 * WorldBoxes applies the same shift and turn to each collision box, so the solids match what is
 * drawn.
 */
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Zones;

/// <summary>Where one prop stands, and how far it is turned.</summary>
public readonly record struct ZoneProp(int Kind, Vector3 Position, byte Quarter)
{
    public ZonePropDef Def => ZonePropCatalog.All[Kind];

    /// <summary>Model→world, for the renderer: turned about the prop's own middle.</summary>
    public Matrix4x4 ModelToWorld
    {
        get
        {
            var def = Def;
            return Matrix4x4.CreateTranslation(-def.Size.X / 2f, -def.BuriedMetres, -def.Size.Z / 2f)
                 * Matrix4x4.CreateRotationY(Quarter * float.Pi / 2)
                 * Matrix4x4.CreateTranslation(Position);
        }
    }

    /// <summary>Where the solids are in the world.</summary>
    public Aabb[] WorldBoxes()
    {
        var def = Def;
        var boxes = new Aabb[def.Boxes.Length];
        for (int i = 0; i < boxes.Length; i++)
        {
            // A quarter turn maps (x, z) to (z, -x), as CreateRotationY does here, and Turn swaps
            // corners so min stays below max. For example, x 0..2 and z 0..1 become x 0..1 and z
            // -2..0. Quarter is masked to 0..3.
            var (min, max) = (def.Boxes[i].Min, def.Boxes[i].Max);
            (min, max) = Turn(min - new Vector3(def.Size.X / 2f, def.BuriedMetres, def.Size.Z / 2f),
                              max - new Vector3(def.Size.X / 2f, def.BuriedMetres, def.Size.Z / 2f), Quarter);
            boxes[i] = new Aabb(min + Position, max + Position);
        }
        return boxes;
    }

    /// <summary>A box turned by quarter turns about Y, rebuilt from its corners.</summary>
    internal static (Vector3 Min, Vector3 Max) Turn(Vector3 min, Vector3 max, int quarter) => (quarter & 3) switch
    {
        0 => (min, max),
        1 => (new(min.Z, min.Y, -max.X), new(max.Z, max.Y, -min.X)),
        2 => (new(-max.X, min.Y, -max.Z), new(-min.X, max.Y, -min.Z)),
        _ => (new(-max.Z, min.Y, min.X), new(-min.Z, max.Y, max.X)),
    };
}
