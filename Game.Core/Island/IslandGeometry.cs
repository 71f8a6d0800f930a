/*
 * Terrain heights, placement transforms and blocking boxes for placed objects all come from one
 * standing point per cell. Height reads convert metre coordinates into 8-per-metre terrain
 * columns. Origin combines the base height under the contact area, the buried depth and a vertical
 * offset. Transform and Boxes both build on Origin, and UpdateCollision pushes the resulting boxes
 * into the collision world.
 */
namespace Game.Core.Island;

using System.Numerics;
using Game.Core.Content;
using Game.Core.Physics;
using Game.Core.Terrain;

/// <summary>
/// The standing-point convention of a placed object, in one place. Both the colliders and the
/// visual transform are derived from it. World points are 8-per-metre terrain points, exactly what
/// <see cref="HeightMap.GetHeight"/> exposes.
/// </summary>
public static class IslandGeometry
{
    private const int PerMetre = 8;

    /// <summary>The terrain height under <paramref name="x"/>/<paramref name="z"/> in metres.
    /// <exception cref="ArgumentOutOfRangeException">The point is off the map.</exception></summary>
    public static float SurfaceHeight(HeightMap map, float x, float z)
    {
        if (!TrySurfaceHeight(map, x, z, out float height))
        {
            throw new ArgumentOutOfRangeException(nameof(x), $"The point ({x}, {z}) lies off the map.");
        }

        return height;
    }

    /// <summary>Same read, reporting a point off the map or not finite as
    /// <see langword="false"/>.</summary>
    public static bool TrySurfaceHeight(HeightMap map, float x, float z, out float height)
    {
        ArgumentNullException.ThrowIfNull(map);

        height = 0;
        if (!float.IsFinite(x) || !float.IsFinite(z))
        {
            return false;
        }

        // Floor keeps negative coordinates in the right column: x = -0.1 gives -0.8, which floors
        // to -1, where a plain cast would give 0. The map origin is then subtracted to get a local
        // index.
        int columnX = (int)MathF.Floor(x * PerMetre) - map.OriginVoxelX;
        int columnZ = (int)MathF.Floor(z * PerMetre) - map.OriginVoxelZ;
        if (!map.Contains(columnX, columnZ))
        {
            return false;
        }

        // Terrain heights use the same 8-per-metre units, so a stored height of 20 reads as 2.5 m.
        height = map.GetHeight(columnX, columnZ) / (float)PerMetre;
        return true;
    }

    /// <summary>
    /// Anchor height of a cell under a shape, taken across its CONTACT rectangle.
    /// </summary>
    public static float BaseHeight(HeightMap map, ObjectShape shape, int cellX, int cellZ)
    {
        ArgumentNullException.ThrowIfNull(shape);

        CellRect c = shape.Contact;
        // Only the contact rectangle's bounds are passed, so footprint cells outside it do not
        // move the anchor height.
        return AssetScatter.BaseHeight(map, new AssetScatter.Point(cellX, cellZ), (c.MinX, c.MinZ, c.MaxX, c.MaxZ), 1);
    }

    /// <summary>Where an object's shape-root stands. Keeping this in its own name is what keeps
    /// collider placement and visual placement from drifting apart.</summary>
    public static Vector3 Origin(HeightMap map, ObjectShape shape, int cellX, int cellZ, int offsetY = 0)
    {
        // OffsetY is in 16 units to the metre.
        return AssetScatter.Origin(new AssetScatter.Point(cellX, cellZ), BaseHeight(map, shape, cellX, cellZ), shape.BuriedMetres)
            + new Vector3(0, offsetY / (float)PlacedObject.OffsetStepsPerMetre, 0);
    }

    /// <summary>The shape a placed object occupies — footprint turned by its facing.</summary>
    public static ObjectShape Shape(ContentRegistry content, PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(obj);

        // The footprint is turned by the object's rotation, the same way Transform and Boxes turn
        // the shape they pass to Origin.
        return content[obj.Kind].Shape.Turned(obj.Rotation);
    }

    /// <summary>An object's visual transform — turn about its footprint then translate to the same
    /// point the collider uses, so rendering and blocking cannot drift apart.</summary>
    public static Matrix4x4 Transform(HeightMap map, ContentRegistry content, PlacedObject obj)
    {
        return Transform(map, content[obj.Kind].Shape,
            obj.CellX, obj.CellZ, obj.Rotation, obj.OffsetY);
    }

    /// <summary>A shape's stand transform at a slot.</summary>
    public static Matrix4x4 Transform(HeightMap map, ObjectShape shape, int cellX, int cellZ, int rotation, int offsetY = 0)
    {
        ArgumentNullException.ThrowIfNull(shape);

        // With System.Numerics row vectors the left factor applies first, so the model turns about
        // its footprint before it moves to the origin. Origin gets the turned shape, so the base
        // height is sampled under the rotated contact area.
        return shape.Turn(rotation) * Matrix4x4.CreateTranslation(Origin(map, shape.Turned(rotation), cellX, cellZ, offsetY));
    }

    /// <summary>World blocking boxes an object contributes: a harvested node's harvested boxes,
    /// otherwise the boxes of its current stage, otherwise those of its shape.</summary>
    public static Aabb[] Boxes(HeightMap map, ContentRegistry content, PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(obj);

        ObjectDef definition = content[obj.Kind];
        // A harvested node's boxes win first, then the boxes of the stage for the object's level,
        // then the shape's own. A harvested object whose definition has no Node falls through to
        // its stage boxes.
        Aabb[] local = obj.HarvestedAt is not null && definition.Node is { } node
            ? node.HarvestedBoxes
            : definition.StageOf(obj.Level)?.Boxes ?? definition.Shape.Boxes;

        Vector3 origin = Origin(map, definition.Shape.Turned(obj.Rotation), obj.CellX, obj.CellZ, obj.OffsetY);
        // Local boxes are turned first and then translated, the same turn-then-translate order
        // Transform uses.
        return Array.ConvertAll(definition.Shape.TurnBoxes(local, obj.Rotation), box => box.Translate(origin));
    }

    /// <summary>Replaces an object's world blocking from <see cref="Boxes"/>.</summary>
    public static void UpdateCollision(CollisionWorld world, ContentRegistry content, PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(obj);

        // Boxes are computed against the world's own map, so the heights match the terrain the
        // collider sits in.
        world.SetObject(obj.Id, Boxes(world.Map, content, obj), false);
    }
}
