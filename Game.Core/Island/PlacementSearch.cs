/*
 * Finds the nearest grid cell where an object kind may be placed. It searches square rings of
 * cells 8 units apart, outward from a snapped centre, and returns the first cell that passes. Both
 * searches share the same ring walk and differ only in the test they apply. FreeCellWithinReach
 * checks placement against the player's own body at rotation 0, then checks whether the placed
 * boxes are within reach of the player's eye, and sizes its ring count from the shape.
 * NearestFreeCell checks placement only, with a clear box, rotation and ring limit given by the
 * caller.
 */
using System;
using System.Collections.Generic;
using Game.Core.Content;
using Game.Core.Physics;
using Game.Core.Terrain;

namespace Game.Core.Island;

/// <summary>
/// Searches for free cells on the placement grid, nearest first, so the client can show where
/// something would go before it asks the server to place it.
/// </summary>
public static class PlacementSearch
{
    /// <summary>
    /// The nearest free cell to <paramref name="centreX"/>/<paramref name="centreZ"/> whose placed shape
    /// is within reach of the eye at <paramref name="feet"/>; or <see langword="null"/> when none is in reach.
    /// <para>
    /// <paramref name="centreX"/>/<paramref name="centreZ"/> first, then every ring outward; about one
    /// <see cref="PlacementRules.CanPlace"/> per cell searched.
    /// </para>
    /// </summary>
    public static (int X, int Z)? FreeCellWithinReach(
        IEnumerable<PlacedObject> objects, ContentRegistry content, HeightMap map, ObjectKindId kind,
        System.Numerics.Vector3 feet, int centreX, int centreZ)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(map);

        // Enough rings to cover the reach plus the larger side of the footprint.
        var shape = content[kind].Shape;
        var eye = CharacterMotor.Eye(feet);
        var body = CharacterMotor.Bounds(feet);

        // Ceiling division by the 8-unit cell spacing. With a footprint whose larger side is 16,
        // (24 + 16 + 7) / 8 = 5, so rings 0 to 5 are searched.
        int rings = ((int)MathF.Ceiling(24f) + Math.Max(shape.FootprintX, shape.FootprintZ) + PlacementRules.GridCells - 1) / PlacementRules.GridCells;
        centreX = PlacementRules.Snap(centreX);
        centreZ = PlacementRules.Snap(centreZ);

        // Ring 0 is the snapped centre alone. Ring r walks the (2r+1) by (2r+1) square and tests
        // only its 8r edge cells. Cells are therefore tried in order of Chebyshev distance, and
        // within a ring by ascending z and then ascending x, which settles ties between equally
        // near cells.
        for (int ring = 0; ring <= rings; ring++)
        {
            for (int dz = -ring; dz <= ring; dz++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // The edge of the ring only: the middle of it was asked at the ring before.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                    {
                        continue;
                    }

                    int x = centreX + (dx * PlacementRules.GridCells);
                    int z = centreZ + (dz * PlacementRules.GridCells);

                    // The player's own body must stay clear of the placed object.
                    if (PlacementRules.CanPlace(objects, content, map, kind, x, z, body, 0, 0) != RuleError.None)
                    {
                        continue;
                    }

                    var origin = IslandGeometry.Origin(map, shape, x, z, 0);
                    var boxes = Array.ConvertAll(shape.Boxes, box => box.Translate(origin));
                    // A cell that is free but out of reach does not end the search. Later rings
                    // can still return a cell, and null comes only after every ring is exhausted.
                    if (Reach.Within(eye, boxes))
                    {
                        return (x, z);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The free cell closest to <paramref name="cellX"/>/<paramref name="cellZ"/> where
    /// <paramref name="kind"/> can be placed; or <see langword="null"/> when every cell within
    /// <paramref name="maxRadius"/> rings is taken.
    /// <para>
    /// <paramref name="cellX"/>/<paramref name="cellZ"/> first, then every ring outward; about one
    /// placement check per cell searched.
    /// </para>
    /// </summary>
    public static (int X, int Z)? NearestFreeCell(
        IEnumerable<PlacedObject> objects, ContentRegistry content, HeightMap area,
        ObjectKindId kind, int cellX, int cellZ, Aabb? keepClear, int maxRadius,
        int rotation = 0)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(area);

        cellX = PlacementRules.Snap(cellX);
        cellZ = PlacementRules.Snap(cellZ);

        // A negative maxRadius runs no ring and returns null; zero tests only the snapped cell.
        for (int ring = 0; ring <= maxRadius; ring++)
        {
            for (int dz = -ring; dz <= ring; dz++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // The edge only: the middle of it was asked at the ring before.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                    {
                        continue;
                    }

                    int x = cellX + (dx * PlacementRules.GridCells);
                    int z = cellZ + (dz * PlacementRules.GridCells);

                    if (PlacementRules.CanPlace(objects, content, area, kind, x, z, keepClear, 0, rotation) == RuleError.None)
                    {
                        return (x, z);
                    }
                }
            }
        }

        return null;
    }
}
