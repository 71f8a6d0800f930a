/*
 * Answers the game's ray queries against boxes and the terrain heightmap. Box clips the ray
 * against each axis slab in turn, narrowing one shared near-to-far interval. Terrain walks the ray
 * column by column across the voxel grid, at eight voxels per metre. Boundary tells it where the
 * ray leaves the current column along X and along Z. Each column inside the map is tested against
 * its surface height.
 */
using System;
using System.Numerics;
using Game.Core.Terrain;

namespace Game.Core.Physics;

/// <summary>Every ray the game asks. Authoritative, so both clients answer identically.</summary>
public static class Raycast
{
    private const float VoxelsPerMetre = 8f;

    /// <summary>Where <paramref name="ray"/> enters <paramref name="box"/>, in metres along it.
    /// A ray inside the box enters at zero. <see langword="null"/> when it misses or stops short.</summary>
    public static float? Box(in Ray ray, in Aabb box, float maxDistance)
    {
        // The interval starts as the whole allowed length, so a ray that starts inside the box
        // keeps near at zero, and a box beyond maxDistance empties the interval.
        float near = 0, far = maxDistance;
        for (var axis = 0; axis < 3; axis++)
        {
            var origin = ray.Origin[axis];
            var direction = ray.Direction[axis];
            var low = box.Min[axis];
            var high = box.Max[axis];
            // A ray parallel to this slab never crosses its faces, so it is either within the slab
            // for its whole length or misses it.
            if (direction == 0)
            {
                if (origin < low || origin > high) return null;
                continue;
            }
            var first = (low - origin) / direction;
            var second = (high - origin) / direction;
            // Example: origin 0, direction 1 and a slab from 2 to 4 give first 2 and second 4,
            // which raises near to 2. A slab behind the origin gives two negatives and pulls far
            // below near.
            near = MathF.Max(near, MathF.Min(first, second));
            far = MathF.Min(far, MathF.Max(first, second));
            if (near > far) return null;
        }
        return near;
    }

    /// <summary>Walk the heightmap a column at a time and stop at the first column whose
    /// surface the ray reaches.</summary>
    public static bool Terrain(in Ray ray, HeightMap map, float maxDistance, out TerrainHit hit)
    {
        ArgumentNullException.ThrowIfNull(map);
        var origin = ray.Origin;
        var direction = ray.Direction;
        // Cells are voxel columns, so 1.3 metres becomes cell 10.
        var cellX = (int)MathF.Floor(origin.X * VoxelsPerMetre);
        var cellZ = (int)MathF.Floor(origin.Z * VoxelsPerMetre);
        var stepX = MathF.Sign(direction.X);
        var stepZ = MathF.Sign(direction.Z);
        // Set once any column on the map has been visited, so the walk stops as soon as it steps
        // back off the map rather than running on to maxDistance.
        var over = false;
        var t = 0f;
        while (t <= maxDistance)
        {
            // Where the ray leaves this column along each axis.
            var exitX = Boundary(origin.X, direction.X, cellX, stepX);
            var exitZ = Boundary(origin.Z, direction.Z, cellZ, stepZ);
            var localX = cellX - map.OriginVoxelX;
            var localZ = cellZ - map.OriginVoxelZ;
            if (map.Contains(localX, localZ))
            {
                over = true;
                var surface = map.GetHeight(localX, localZ) / VoxelsPerMetre;
                // The ray is already at or below this column's surface where it enters the column,
                // so it hits at the entry distance.
                if (origin.Y + direction.Y * t <= surface)
                {
                    hit = new TerrainHit(cellX, cellZ, origin + direction * t, t);
                    return true;
                }
                if (direction.Y < 0)
                {
                    // This is the distance at which the descending ray reaches the surface height.
                    // It counts only if it comes before the ray leaves the column and within
                    // maxDistance, and the hit's Y is then set to the surface exactly.
                    var atSurface = (surface - origin.Y) / direction.Y;
                    if (atSurface <= MathF.Min(MathF.Min(exitX, exitZ), maxDistance))
                    {
                        // The ray comes down onto the surface inside this column.
                        hit = new TerrainHit(cellX, cellZ, (origin + direction * atSurface) with { Y = surface }, atSurface);
                        return true;
                    }
                }
            }
            else if (over)
            {
                break;
            }
            // The walk advances into whichever neighbour the ray reaches first, and Z steps on a
            // tie. A vertical ray has both exits infinite, so t becomes infinite and the loop
            // ends.
            if (exitX < exitZ)
            {
                cellX += stepX;
                t = exitX;
            }
            else
            {
                cellZ += stepZ;
                t = exitZ;
            }
        }
        hit = default;
        return false;
    }

    private static float Boundary(float origin, float direction, int cell, int step)
    {
        if (step == 0) return float.PositiveInfinity;
        // The next edge is the cell's far side when stepping up and its near side when stepping
        // down. For example, cell 10 stepping up gives 11 / 8 = 1.375 metres.
        var boundary = (cell + (step > 0 ? 1 : 0)) / VoxelsPerMetre;
        return (boundary - origin) / direction;
    }
}
