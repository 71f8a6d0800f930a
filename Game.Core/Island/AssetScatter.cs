/*
 * Stands a shape on the terrain. A point is a cell in 8-per-metre terrain columns, the corner of a
 * footprint. The base height is the highest terrain column under the contact rectangle (inclusive
 * at both ends, read every step columns), so nothing sinks into a bump it stands on; the
 * origin is the footprint corner in metres at that height, lowered by the buried depth, which is
 * where ObjectShape.Turn measures its boxes from.
 */
namespace Game.Core.Island;

using System.Numerics;
using Game.Core.Terrain;

/// <summary>Where a shape's root stands on a height map.</summary>
public static class AssetScatter
{
    /// <summary>A footprint corner, in terrain columns.</summary>
    public readonly record struct Point(int CellX, int CellZ);

    /// <summary>
    /// The highest terrain, in metres, under the contact rectangle placed at <paramref name="at"/>,
    /// read every <paramref name="step"/> columns; columns off the map are skipped.
    /// </summary>
    public static float BaseHeight(HeightMap map, Point at, (int MinX, int MinZ, int MaxX, int MaxZ) contact, int step)
    {
        ArgumentNullException.ThrowIfNull(map);
        step = Math.Max(1, step);
        var top = int.MinValue;
        for (var x = contact.MinX; x <= contact.MaxX; x += step)
        {
            for (var z = contact.MinZ; z <= contact.MaxZ; z += step)
            {
                int column = at.CellX + x - map.OriginVoxelX, row = at.CellZ + z - map.OriginVoxelZ;
                if (map.Contains(column, row)) top = Math.Max(top, map.GetHeight(column, row));
            }
        }
        return (top == int.MinValue ? map.BaseY : top) / (float)HeightMap.VoxelsPerMetre;
    }

    /// <summary>The shape root: the footprint corner in metres, at the base height less the buried depth.</summary>
    public static Vector3 Origin(Point at, float baseHeight, float buriedMetres) =>
        new(at.CellX / (float)HeightMap.VoxelsPerMetre, baseHeight - buriedMetres, at.CellZ / (float)HeightMap.VoxelsPerMetre);
}
