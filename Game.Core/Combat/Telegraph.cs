/*
 * Turns an enemy attack into one or more ground areas. Lay picks the origin and flat facing from
 * attacker and target, and Pattern expands a multi-copy attack into circles spread around that
 * origin. Contains tests a target's feet and body against one area. Tiles rasterises an area onto
 * the height map for drawing, and it judges cells through ContainsPoint, which is Contains with a
 * near-zero body, so drawn tiles and hits follow the same geometry.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Terrain;

namespace Game.Core.Combat;

/// <summary>
/// A laid-out enemy attack: the area it covers (y is the feet the area stands on;
/// <see cref="Direction"/> is the unit facing of the attack). Render code reads this
/// to draw the tells; hits are resolved against it.
/// </summary>
public readonly record struct Telegraph(
    TelegraphShape Shape,
    Vector3 Origin,
    Vector3 Direction,
    float Size,
    float Width)
{
    /// <summary>Where a directed attack ends; a circle is its own centre.</summary>
    public Vector3 End => Shape != TelegraphShape.Circle ? Origin + Direction * Size : Origin;
}

/// <summary>
/// One cell of drawn danger.
/// </summary>
public readonly record struct TelegraphTile(
    float MinX,
    float MinZ,
    float Size,
    /// <summary>Standing height the tile sits on (highest sampled surface point it covers).</summary>
    float Height,
    /// <summary>Distance travelled along the attack, 0 at the origin, 1 at the far edge.</summary>
    float FillAt,
    /// <summary>True on the border of the area, so shapes read rather than blur.</summary>
    bool Rim);

/// <summary>
/// Turns an attack into its area, tests targets against it and rasterises it into
/// tiles on the height map.
/// </summary>
public static class Telegraphs
{
    /// <summary>
    /// Vertical reach of the danger: a target whose feet are more than this above
    /// the area's feet is not caught.
    /// </summary>
    public const float ReachUp = 2.5f;

    /// <summary>How far below the area's feet a target's top may be and still be caught.</summary>
    public const float ReachDown = 1f;

    /// <summary>
    /// Metres per tile; doubled when the area's bounds would hold too many tiles.
    /// </summary>
    public const float TileMetres = 0.25f;

    public const int MaxTiles = 1600;

    /// <summary>
    /// Lays the attack onto the ground for the attacker at <paramref name="enemyFeet"/>
    /// against a target at <paramref name="targetFeet"/>. Direction faces the target on
    /// XZ and falls back to <paramref name="fallbackYaw"/> when they share a column.
    /// </summary>
    public static Telegraph Lay(EnemyAttackDef attack, Vector3 enemyFeet, Vector3 targetFeet, float fallbackYaw)
    {
        ArgumentNullException.ThrowIfNull(attack);

        var toTarget = new Vector3(targetFeet.X - enemyFeet.X, 0f, targetFeet.Z - enemyFeet.Z);
        // Height is dropped so the facing lies flat on XZ, and a squared length at or below 1e-6
        // counts as the same column. A fallback yaw of 0 faces (0, 0, -1).
        var direction = toTarget.LengthSquared() > 1e-6f
            ? Vector3.Normalize(toTarget)
            : new Vector3(-MathF.Sin(fallbackYaw), 0f, -MathF.Cos(fallbackYaw));

        // Only a circle may sit on the target; cones and lines always start at the attacker. A
        // cone's Width carries its full arc in degrees, and a line's Width its breadth.
        return attack.Shape switch
        {
            TelegraphShape.Circle => new Telegraph(
                TelegraphShape.Circle,
                attack.Placement == TelegraphPlacement.Target ? targetFeet : enemyFeet,
                direction, attack.Radius, 0f),
            TelegraphShape.Cone => new Telegraph(
                TelegraphShape.Cone, enemyFeet, direction, attack.Length, attack.ArcDegrees),
            TelegraphShape.Line => new Telegraph(
                TelegraphShape.Line, enemyFeet, direction, attack.Length, attack.Width),
            _ => throw new ArgumentOutOfRangeException(nameof(attack), attack.Shape, "Unknown telegraph shape."),
        };
    }

    /// <summary>
    /// Every area the laid-out attack covers: the telegraph itself for a single
    /// attack, otherwise one circle per copy spread around its origin (index order).
    /// </summary>
    public static Telegraph[] Pattern(EnemyAttackDef attack, in Telegraph telegraph)
    {
        ArgumentNullException.ThrowIfNull(attack);
        // A Count below 2 yields the lone telegraph even when the pattern is not None.
        if (attack.Pattern == TelegraphPattern.None || attack.Count < 2)
            return [telegraph];

        var areas = new Telegraph[attack.Count];
        var centre = telegraph.Origin;
        var direction = new Vector2(telegraph.Direction.X, telegraph.Direction.Z);
        // A zero facing falls back to (0, -1), so ring offsets still have an axis to turn from.
        direction = direction.LengthSquared() > 1e-8f ? Vector2.Normalize(direction) : new Vector2(0f, -1f);
        // The centre's raw float bits seed the burst hash, so a given centre always feeds the same
        // seeds.
        var xBits = BitConverter.SingleToInt32Bits(centre.X);
        var zBits = BitConverter.SingleToInt32Bits(centre.Z);

        for (int i = 0; i < areas.Length; i++)
        {
            Vector2 offset;
            if (attack.Pattern == TelegraphPattern.Ring)
            {
                // Copies are spaced evenly around the facing at distance Spread, with copy 0
                // straight ahead; with 4 copies the offsets turn by 0, 90, 180 and 270 degrees.
                var angle = i * (MathF.PI * 2f) / areas.Length;
                var cos = MathF.Cos(angle);
                var sin = MathF.Sin(angle);
                offset = new Vector2(
                    direction.X * cos - direction.Y * sin,
                    direction.X * sin + direction.Y * cos) * attack.Spread;
            }
            else
            {
                // Deterministic golden-angle burst, seeded by the centre's position.
                var angle = Hash.Unit(xBits, zBits, 0, 0x5CA7) * (MathF.PI * 2f) + i * 2.39996f;
                // Distance grows with the square root of i/(Count - 1), so copy 0 sits on the
                // centre and the last reaches Spread before the factor of 0.8 plus 0.2 times the
                // hash is applied.
                var scatter = attack.Spread * MathF.Sqrt(i / (areas.Length - 1f)) *
                              (0.8f + 0.2f * Hash.Unit(xBits, zBits, i, 0x5CA7));
                offset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * scatter;
            }

            // Every copy is a circle of the attack's Radius, whatever shape the base telegraph
            // had.
            areas[i] = new Telegraph(
                TelegraphShape.Circle,
                centre + new Vector3(offset.X, 0f, offset.Y),
                telegraph.Direction,
                attack.Radius,
                0f);
        }

        return areas;
    }

    /// <summary>Whether a target's feet — occupying a disc of <paramref name="target"/>.Radius around them — is caught by the area.</summary>
    public static bool Contains(in Telegraph telegraph, Vector3 targetFeet, HitVolume target)
    {
        var origin = telegraph.Origin;
        // Height is checked as a band: with the area's feet at 10 and a target 1.8 tall, feet
        // above 12.5 or below 7.2 miss.
        if (targetFeet.Y > origin.Y + ReachUp || targetFeet.Y + target.Height < origin.Y - ReachDown)
            return false;

        var planar = new Vector2(targetFeet.X - origin.X, targetFeet.Z - origin.Z);
        var direction = new Vector2(telegraph.Direction.X, telegraph.Direction.Z);

        switch (telegraph.Shape)
        {
            case TelegraphShape.Circle:
                // The area's circle and the target's disc overlap when their centres lie within
                // the sum of their radii.
                return planar.Length() <= telegraph.Size + target.Radius;

            case TelegraphShape.Cone:
            {
                var distance = planar.Length();
                if (distance > telegraph.Size + target.Radius) return false;
                // A full 360 degree arc, or a target overlapping the apex, is hit without an angle
                // test, which also keeps distance above zero for the division below.
                if (telegraph.Width >= 360f || distance <= target.Radius) return true;
                // A zero facing gives no axis, so a partial cone catches nothing.
                if (direction.LengthSquared() < 1e-8f) return false;

                direction = Vector2.Normalize(direction);
                // Clamped because rounding can push the dot product just past ±1, where Acos
                // returns NaN.
                var cos = Math.Clamp(Vector2.Dot(direction, planar / distance), -1f, 1f);
                // Angular pad for the target's footprint at this distance, so edges resolve as bodies rather than points.
                var pad = MathF.Asin(Math.Min(1f, target.Radius / distance));
                // Width is the full arc, so Width * PI / 360 is the half-angle in radians. A 90
                // degree cone allows 45 degrees, and a 0.5 m target 2 m away adds asin(0.25),
                // about 14.5 degrees.
                return MathF.Acos(cos) <= telegraph.Width * MathF.PI / 360f + pad;
            }

            case TelegraphShape.Line:
            {
                if (direction.LengthSquared() < 1e-8f) return false;
                direction = Vector2.Normalize(direction);
                // along is the distance forward along the facing, and across is the perpendicular
                // distance from the centre line, taken from the 2D cross product.
                var along = Vector2.Dot(planar, direction);
                var across = MathF.Abs(planar.X * direction.Y - planar.Y * direction.X);
                // The rectangle from the origin to Size is grown by the target's radius on every
                // side, so its ends are square rather than rounded.
                return along >= -target.Radius &&
                       along <= telegraph.Size + target.Radius &&
                       across <= telegraph.Width / 2f + target.Radius;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Tiles covering the area, clipped to the height map: tiles not wholly on the
    /// map are omitted. Returned in grid order, so the result does not depend on
    /// where it is computed.
    /// </summary>
    public static List<TelegraphTile> Tiles(in Telegraph telegraph, HeightMap map)
    {
        ArgumentNullException.ThrowIfNull(map);

        var t = telegraph;
        var origin = new Vector2(t.Origin.X, t.Origin.Z);
        var direction = new Vector2(t.Direction.X, t.Direction.Z);
        // A zero facing stays zero, which collapses a line's bounds to its origin.
        if (direction.LengthSquared() > 1e-8f) direction = Vector2.Normalize(direction);

        Vector2 min, max;
        if (t.Shape == TelegraphShape.Line)
        {
            var end = origin + direction * t.Size;
            var side = new Vector2(-direction.Y, direction.X) * (t.Width / 2f);
            min = Vector2.Min(Vector2.Min(origin - side, origin + side), Vector2.Min(end - side, end + side));
            max = Vector2.Max(Vector2.Max(origin - side, origin + side), Vector2.Max(end - side, end + side));
        }
        else
        {
            // A square of half-side Size holds both a circle and a cone, since no cone point lies
            // farther than Size from its apex.
            min = origin - new Vector2(t.Size);
            max = origin + new Vector2(t.Size);
        }

        var stride = TileMetres;
        // Example: a circle of radius 8 spans 16 by 16 m, which is 4096 cells at 0.25 m, over
        // 3200, so the cells become 0.5 m and number 1024.
        if ((max.X - min.X) * (max.Y - min.Y) / (stride * stride) > 3200f)
            stride *= 2f;

        // Cell indices sit on a grid anchored at world zero, since x = cx * stride, so tiles from
        // different areas line up.
        var minX = (int)MathF.Floor(min.X / stride);
        var maxX = (int)MathF.Ceiling(max.X / stride);
        var minZ = (int)MathF.Floor(min.Y / stride);
        var maxZ = (int)MathF.Ceiling(max.Y / stride);
        var width = maxX - minX + 2;
        var height = maxZ - minZ + 2;

        // One pad cell all round, so a rim is known without reading outside the list.
        var inside = new bool[width * height];
        // Each cell is judged by its centre point alone.
        for (int cz = minZ; cz <= maxZ; cz++)
            for (int cx = minX; cx <= maxX; cx++)
                inside[(cz - minZ + 1) * width + (cx - minX + 1)] = ContainsPoint(t, new Vector2(
                    (cx + 0.5f) * stride, (cz + 0.5f) * stride));

        var tiles = new List<TelegraphTile>();
        // Bounds of the height map in metres.
        var mapOrigin = new Vector2(map.OriginVoxelX, map.OriginVoxelZ) / HeightMap.VoxelsPerMetre;
        var mapEnd = new Vector2(map.OriginVoxelX + map.SizeX, map.OriginVoxelZ + map.SizeZ) / HeightMap.VoxelsPerMetre;
        for (int cz = minZ; cz <= maxZ; cz++)
        {
            for (int cx = minX; cx <= maxX; cx++)
            {
                var index = (cz - minZ + 1) * width + (cx - minX + 1);
                if (!inside[index]) continue;

                var x = cx * stride;
                var z = cz * stride;
                // A tile that hangs even partly over the map's edge is dropped.
                if (x < mapOrigin.X || z < mapOrigin.Y || x + stride > mapEnd.X || z + stride > mapEnd.Y) continue;

                // The highest surface point the cell covers, sampled every 0.125 m.
                var high = float.NegativeInfinity;
                // This takes 2 by 2 samples at 0.25 m and 4 by 4 at 0.5 m; the tile's Height is
                // their maximum.
                for (float sz = z + 0.0625f; sz < z + stride; sz += 0.125f)
                    for (float sx = x + 0.0625f; sx < x + stride; sx += 0.125f)
                        high = MathF.Max(high, IslandGeometry.SurfaceHeight(map, sx, sz));

                // A rim tile has at least one of its four edge neighbours outside the area.
                var rim = !inside[index - 1] || !inside[index + 1] || !inside[index - width] || !inside[index + width];
                var center = new Vector2(x + stride / 2f, z + stride / 2f);
                // A line measures progress forward along its facing, and other shapes measure
                // straight distance from the origin, both divided by Size; a tile centre 2 m from
                // the middle of a circle of radius 4 gets 0.5. Clamping catches centres behind the
                // origin or past Size in a corner.
                var along = t.Shape == TelegraphShape.Line
                    ? Vector2.Dot(center - origin, direction) / t.Size
                    : Vector2.Distance(center, origin) / t.Size;

                tiles.Add(new TelegraphTile(x, z, stride, high, Math.Clamp(along, 0f, 1f), rim));
            }
        }

        return tiles;
    }

    /// <summary>Whether a point on XZ, at the area's own height, lies within the area.</summary>
    internal static bool ContainsPoint(in Telegraph t, Vector2 point) =>
        Contains(t, new Vector3(point.X, t.Origin.Y, point.Y), new HitVolume(0f, 0.01f));
}
