/*
 * Holds one generated zone's terrain, per-column surface bytes, markers, paths and props, and
 * derives placement from them. The constructor checks that the surface matches the map and that
 * the first marker is the entry, which Entry relies on. Portal and gate standing points come from
 * InFrontOf, which turns a prop's facing into a ground position and a yaw. PortalAt then tests
 * feet against the cached portal list. Fence, Guards and Portals are each computed once on first
 * read and cached in fields, and Prepare forces all three at once.
 */
using System.Numerics;
using System.Threading;
using Game.Core.Physics;
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>
/// One explorable zone: its tier, its seed, the ground, the surface of each column, the
/// markers, the paths between them and the props standing on it. A zone's level is its
/// <see cref="Seed"/> (<see cref="Stage"/>).
/// </summary>
public sealed class Zone
{
    /// <param name="points">The markers. The first one must be the entry.</param>
    /// <param name="paths">The waypoint paths between markers, or <c>null</c> for none.</param>
    /// <param name="props">The props this zone stands on, or <c>null</c> for none.</param>
    public Zone(
        ZoneTier tier, int seed, HeightMap map, byte[] surface,
        IReadOnlyList<ZonePoint> points, IReadOnlyList<ZonePath>? paths,
        IReadOnlyList<ZoneProp>? props)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(surface);
        // SurfaceAt indexes Surface row by row, so it needs exactly one byte per map column. A 256
        // by 256 map needs 65536 bytes.
        if (surface.Length != map.SizeX * map.SizeZ)
        {
            throw new ArgumentException(
                $"The surface holds {surface.Length} columns, the map {map.SizeX * map.SizeZ}.",
                nameof(surface));
        }

        // Entry just returns Points[0], so an empty list, or one that doesn't start with the
        // entry, is refused here rather than failing later.
        if (points is not { Count: > 0 } || points[0].Kind != ZonePointKind.Entry)
        {
            throw new ArgumentException("The first point must be the entry.", nameof(points));
        }

        Tier = tier;
        Seed = seed;
        Map = map;
        Surface = surface;
        Points = points;
        // Null paths and props become empty collections, so Portals, DungeonGate and the bake
        // writer never have to check for null.
        Paths = paths ?? [];
        Props = props ?? [];
    }

    public ZoneTier Tier { get; }

    /// <summary>
    /// The zone's level, and the seed <see cref="ZoneGenerator"/> lays it out with.
    /// </summary>
    public int Seed { get; }

    /// <summary>The biome of this zone's tier.</summary>
    public ZoneBiome Biome => ZoneBiome.Of(Tier);

    /// <summary>The level and tier this zone stands for.</summary>
    public ZoneStage Stage => new(Tier, Seed);

    public HeightMap Map { get; }

    public IReadOnlyList<ZonePoint> Points { get; }

    /// <summary>
    /// The waypoint paths between the markers. Empty when the zone has none.
    /// </summary>
    public IReadOnlyList<ZonePath> Paths { get; }

    /// <summary>The props standing on this zone. Empty when the zone has none.</summary>
    public IReadOnlyList<ZoneProp> Props { get; }

    /// <summary>The portals and the dungeon gate the zone stands with, read from its props.</summary>
    public ZoneLayout Layout => new(Portals.Count, DungeonGate is not null);

    /// <summary><see cref="Map"/>'s grid, one byte per column, as <see cref="ZoneSurface"/> values.</summary>
    public byte[] Surface { get; }

    /// <summary>
    /// Where a player enters the zone: the <see cref="ZonePointKind.Entry"/> marker.
    /// </summary>
    public ZonePoint Entry => Points[0];

    /// <summary>
    /// The <see cref="ZonePointKind.Landmark"/> and <see cref="ZonePointKind.Clearing"/> markers.
    /// </summary>
    public IEnumerable<ZonePoint> PointsOfInterest =>
        Points.Where(p => p.Kind is ZonePointKind.Landmark or ZonePointKind.Clearing);

    /// <summary>
    /// The <see cref="ZonePointKind.EnemyGroup"/> markers.
    /// </summary>
    public IEnumerable<ZonePoint> SpawnPoints => Points.Where(p => p.Kind == ZonePointKind.EnemyGroup);

    /// <summary>
    /// Where a figure stands in front of the dungeon gate and its yaw, or <c>null</c> when
    /// the zone has no gate. A dungeon gate is a prop
    /// (<see cref="ZonePropRole.DungeonEntrance"/>), not a point - so it is never among
    /// <see cref="Points"/>, <see cref="PointsOfInterest"/> or <see cref="SpawnPoints"/>.
    /// </summary>
    public (Vector3 Position, float Yaw)? DungeonGate
    {
        get
        {
            // Props are scanned in order and the first dungeon entrance wins; any later one is
            // ignored.
            foreach (var prop in Props)
            {
                if (prop.Def.Role == ZonePropRole.DungeonEntrance)
                {
                    return InFrontOf(prop, DungeonGateRadius);
                }
            }

            return null;
        }
    }

    /// <summary>
    /// How close feet must be to a portal's standing point for <see cref="PortalAt"/> to
    /// count them as in it.
    /// </summary>
    public const float PortalRadius = 3f;

    /// <summary>
    /// How far in front of the dungeon gate <see cref="DungeonGate"/> places the figure.
    /// </summary>
    public const float DungeonGateRadius = 4f;

    /// <summary>
    /// Stays null until Portals is first read.
    /// </summary>
    private IReadOnlyList<(Vector3 Position, float Yaw)>? _portals;

    /// <summary>
    /// Where a figure stands in front of each portal prop and its yaw, in the order of
    /// <see cref="Props"/>. Worked out once, on first use.
    /// </summary>
    public IReadOnlyList<(Vector3 Position, float Yaw)> Portals => LazyInitializer.EnsureInitialized(
        ref _portals,
        () =>
        [
            .. Props
                .Where(p => p.Def.Role == ZonePropRole.Portal)
                .Select(p => InFrontOf(p, PortalRadius + 0.5f)),
        ]);

    /// <summary>
    /// The portal a feet position is in, as its index in <see cref="Portals"/>, or -1 when
    /// it is in none. Only the first <paramref name="count"/> portals are looked at, and of
    /// those within <see cref="PortalRadius"/> the nearest wins.
    /// </summary>
    public int PortalAt(Vector3 feet, int count = 3)
    {
        // Starting the best distance at PortalRadius makes the radius the cut-off: a portal more
        // than 3 metres away can never win, and feet at exactly 3 metres still count. Standing
        // points sit PortalRadius + 0.5 out, so feet on the prop itself are 3.5 metres away,
        // outside the radius.
        var best = -1;
        var bestDistance = PortalRadius;
        // Math.Min keeps a count larger than the list in range. A count of zero or less skips the
        // loop and returns -1.
        for (var i = 0; i < Math.Min(count, Portals.Count); i++)
        {
            var distance = Vector3.Distance(Portals[i].Position, feet);
            // Because the test is <=, a later portal at exactly the same distance replaces an
            // earlier one. For example, portals 2.5 and 1.0 metres away give index 1.
            if (distance <= bestDistance)
            {
                (best, bestDistance) = (i, distance);
            }
        }

        return best;
    }

    /// <summary>
    /// The point <paramref name="metres"/> out along a prop's front, set on the ground,
    /// and the yaw along that front.
    /// </summary>
    private (Vector3, float) InFrontOf(ZoneProp prop, float metres)
    {
        // A prop's front is its -Z, turned by its quarter turns about Y.
        var forward = Vector3.TransformNormal(
            -Vector3.UnitZ, Matrix4x4.CreateRotationY(prop.Quarter * MathF.PI / 2));
        // Only X and Z of this offset are kept; the next step replaces the height.
        var offset = prop.Position + forward * metres;
        // Y comes from IslandGeometry.SurfaceHeight at the offset's X and Z, so the figure is
        // placed by the map rather than at the prop's own height.
        var at = offset with
        {
            Y = Game.Core.Island.IslandGeometry.SurfaceHeight(Map, offset.X, offset.Z),
        };
        // Quarter 0 gives forward (0,0,-1) and yaw Atan2(0,1) = 0. Quarter 1 gives forward
        // (-1,0,0) and yaw Atan2(1,0) = π/2. So the yaw is the prop's quarter turns in radians,
        // within Atan2's range.
        return (at, MathF.Atan2(-forward.X, -forward.Z));
    }

    /// <summary>
    /// The zone's fence boxes, from <see cref="ZoneReachability.Fence"/>. Worked out once,
    /// on first use.
    /// </summary>
    public IReadOnlyList<Aabb[]> Fence => LazyInitializer.EnsureInitialized(
        ref _fence, () => ZoneReachability.Fence(this));

    /// <summary>
    /// The zone's guard boxes, from <see cref="ZoneReachability.Guards"/>. Worked out once,
    /// on first use.
    /// </summary>
    public IReadOnlyList<Aabb[]> Guards => LazyInitializer.EnsureInitialized(
        ref _guards, () => ZoneReachability.Guards(this));

    /// <summary>
    /// Both caches are filled through LazyInitializer.EnsureInitialized. If threads race on the
    /// first read, the builder may run more than once, but only one result is stored and every
    /// reader sees that one.
    /// </summary>
    private IReadOnlyList<Aabb[]>? _fence;
    private IReadOnlyList<Aabb[]>? _guards;

    /// <summary>
    /// Works out <see cref="Fence"/>, <see cref="Guards"/> and <see cref="Portals"/> now
    /// rather than on first use. Returns the zone, so a caller can both build it and
    /// share it.
    /// </summary>
    public Zone Prepare()
    {
        // Each discarded read runs that property's builder now, so later readers, possibly on
        // other threads, find the value already cached.
        _ = Fence;
        _ = Guards;
        _ = Portals;
        return this;
    }

    /// <summary>The side's length in metres (eight cells per metre).</summary>
    public float SizeMetres => Map.SizeX / 8f;

    /// <summary>The surface under a column.</summary>
    public ZoneSurface SurfaceAt(int x, int z) => (ZoneSurface)Surface[x + (Map.SizeX * z)];

    /// <summary>
    /// Whether a surface is ground a figure walks on: turf, trails, forest floor, gravel, banks and
    /// bare rock.
    /// </summary>
    public static bool IsGround(ZoneSurface surface) => surface is
        ZoneSurface.Ground or ZoneSurface.Trail or ZoneSurface.Lush or ZoneSurface.ForestFloor
        or ZoneSurface.Gravel or ZoneSurface.Bank or ZoneSurface.Rock;
}
