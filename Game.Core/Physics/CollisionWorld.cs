/*
 * Gathers the boxes a swept region may hit. Placed objects' boxes come first, in ascending id
 * order. Then comes one box per overlapping terrain column, reaching from the map base up to the
 * column height in metres. SetObject and RemoveObject only change the sorted list and drop the
 * cached array, which the next Collect rebuilds.
 */
namespace Game.Core.Physics;

using System.Numerics;
using Game.Core.Terrain;

/// <summary>
/// <para>
/// Broad-phase collider set for one <see cref="HeightMap"/>: every static solid
/// object bucketed by id, plus the terrain's voxel columns.
/// </para>
/// <para>
/// <see cref="Collect(in Aabb, List{Aabb}, bool)"/> hands a sweep its solids;
/// object boxes come back exactly like voxel boxes, so level geometry is
/// collidable with no special casing. The ordered set is rebuilt only after an
/// object is added, replaced or removed.
/// </para>
/// </summary>
public sealed class CollisionWorld
{
    private const int VoxelsPerMetre = 8;

    // (bounds, boxes, fence); a SortedList keeps the per-sweep iteration id-stable.
    private readonly SortedList<uint, (Aabb Bounds, Aabb[] Boxes, bool Fence)> _objects = new();
    private (Aabb Bounds, Aabb[] Boxes, bool Fence)[]? _ordered;

    public CollisionWorld(HeightMap map) => Map = map ?? throw new ArgumentNullException(nameof(map));

    public HeightMap Map { get; }

    /// <summary>The voxel footprint on the ground plane, in metres.</summary>
    public (Vector2 Min, Vector2 Max) Extent => (
        new Vector2(Map.OriginVoxelX, Map.OriginVoxelZ) / VoxelsPerMetre,
        new Vector2(Map.OriginVoxelX + Map.SizeX, Map.OriginVoxelZ + Map.SizeZ) / VoxelsPerMetre);

    /// <summary>Stamp an object's world-space boxes under its id, optionally flagged as a fence.</summary>
    public void SetObject(uint objectId, IReadOnlyList<Aabb> worldBoxes, bool fence = false)
    {
        ArgumentNullException.ThrowIfNull(worldBoxes);
        // The array copy keeps later edits to the caller's list out of the stored boxes.
        var boxes = worldBoxes.ToArray();
        // The object bound is the componentwise min and max over its boxes; with no boxes it is a
        // default Aabb and adds nothing, since the box array is empty.
        var bounds = boxes.Length == 0
            ? new Aabb()
            : new Aabb(boxes.Select(b => b.Min).Aggregate(Vector3.Min),
                       boxes.Select(b => b.Max).Aggregate(Vector3.Max));

        // The indexer replaces any entry already stored under the same id.
        _objects[objectId] = (bounds, boxes, fence);
        _ordered = null;
    }

    /// <summary>Remove an object. Idempotent.</summary>
    public void RemoveObject(uint objectId)
    {
        if (_objects.Remove(objectId))
            _ordered = null;
    }

    /// <summary>How often a sweep asked for the boxes.</summary>
    public long Lookups { get; private set; }

    /// <summary>
    /// The solid boxes a sweep of <paramref name="region"/> must resolve against:
    /// each overlapping object's boxes first (fences only when
    /// <paramref name="fences"/> is set), then the voxel boxes under the same
    /// clip. Boxes that do not overlap the sweep are left out.
    /// </summary>
    public void Collect(in Aabb region, List<Aabb> solids, bool fences = true)
    {
        ArgumentNullException.ThrowIfNull(solids);
        solids.Clear();
        // Counted on every call, even when nothing is found.
        Lookups++;

        var objects = _ordered ??= [.. _objects.Values];
        foreach (var (bounds, boxes, fence) in objects)
        {
            // Testing the object bound first skips all of its boxes when the object is clear of
            // the sweep.
            if ((fence && !fences) || !bounds.Intersects(region)) continue;
            foreach (var box in boxes)
                if (box.Intersects(region)) solids.Add(box);
        }

        // Clamping keeps indices inside the map, so a region past the edge still scans the edge
        // columns, which the intersection test below keeps only if they truly overlap. Example:
        // 1.3 m at origin 4 gives floor(10.4) − 4 = 6.
        int X0 = Column(region.Min.X, Map.OriginVoxelX, Map.SizeX);
        int X1 = Column(region.Max.X, Map.OriginVoxelX, Map.SizeX);
        int Z0 = Column(region.Min.Z, Map.OriginVoxelZ, Map.SizeZ);
        int Z1 = Column(region.Max.Z, Map.OriginVoxelZ, Map.SizeZ);
        float bottom = Map.BaseY / 8f;
        for (int mz = Z0; mz <= Z1; mz++)
            for (int mx = X0; mx <= X1; mx++)
            {
                // A column whose top is at or below the region's bottom cannot block it; a height
                // of 16 voxels tops out at 2 m.
                if (region.Min.Y >= Map.GetHeight(mx, mz) / 8f) continue;
                int x = Map.OriginVoxelX + mx;
                int z = Map.OriginVoxelZ + mz;
                // Voxel x = 10 spans 1.25 m to 1.375 m.
                var cell = new Aabb(
                    new((float)x / VoxelsPerMetre, bottom, (float)z / VoxelsPerMetre),
                    new((float)(x + 1) / VoxelsPerMetre, (float)Map.GetHeight(mx, mz) / VoxelsPerMetre, (float)(z + 1) / VoxelsPerMetre));
                if (cell.Intersects(region)) solids.Add(cell);
            }
    }

    private static int Column(float metres, int origin, int size) =>
        (int)Math.Clamp(MathF.Floor(metres * VoxelsPerMetre) - origin, 0, size - 1);
}
