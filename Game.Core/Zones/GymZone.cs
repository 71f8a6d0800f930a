/*
 * Builds the fixed training ground on a flat voxel height map at eight voxels per metre. Raise
 * lifts half-open rectangles, given in world metres, into steps, ramps, blocks, pillars and a
 * wall. Only cells left at floor height get floor markings. The dummy list is computed once from
 * the firing spot and the distance table, while Build makes a new zone on every call.
 */
using System.Numerics;
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>The training ground: a plain to test every gun at every range, steps, ramps and blocks to climb, and dummies
/// set out in range bands.</summary>
public static class GymZone
{
    public const int SizeMetres = 96;
    public const float FloorMetres = 2f;
    public const int Seed = 6_781_293;

    const int V = 8;

    /// <summary>Firing line and the dummies set out from it.</summary>
    public static readonly Vector3 FiringSpot = new(14f, FloorMetres, 6f);

    public static readonly IReadOnlyList<float> DummyDistances = [3, 6, 10, 15, 25, 40];

    /// <summary>
    /// Static initialisers run in text order, so this must stay below FiringSpot and
    /// DummyDistances; placed above them, BuildDummies would read an unset list.
    /// </summary>
    public static IReadOnlyList<(Vector3 Position, float Facing)> Dummies { get; } = BuildDummies();

    public static Zone Build()
    {
        const int Base = 768;
        var map = new HeightMap(Base, Base, 8);
        int floor = 16;

        // Raises a rectangle of ground to the given height above the floor.
        void Raise(float x0, float z0, float x1, float z1, float metres)
        {
            // Metres become voxels above the floor, rounded: 0.125 m is one voxel and 1.5 m is
            // twelve. The end columns are excluded, so -44 to -41 covers exactly 3 m.
            int y = floor + (int)float.Round(metres * V);
            for (int z = Column(map, z0); z < Column(map, z1); z++)
                for (int x = Column(map, x0); x < Column(map, x1); x++)
                    map.SetHeight(x, z, y);
        }
        for (int z = 0; z < Base; z++)
            for (int x = 0; x < Base; x++)
                map.SetHeight(z, x, floor);

        // Eight steps, each a little higher than the last.
        var step = new[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1f, 1.25f, 1.5f };
        // Each step is 3 m wide on a 4 m pitch, leaving 1 m between steps; the first spans x -44
        // to -41 and the last -16 to -13.
        for (int i = 0; i < step.Length; i++) Raise(-44 + 4 * i, -22, -41 + 4 * i, -18, step[i]);

        // A short ramp up to 1 m, then 1 m blocks with widening gaps between them.
        for (int i = 1; i <= 4; i++) Raise(-46 + .5f * (i - 1), -36, -46 + .5f * i, -33, .25f * i);
        // The ramp above climbs in 0.5 m slices from x -46 to -44, where it meets the first 1 m
        // block; the trailing gap of zero adds nothing.
        float x2 = -44;
        foreach (float gap in new[] { 1f, 1.5f, 2f, 2.5f, 3f, 3.5f, 4f, 0f })
        {
            Raise(x2, -36, x2 + 3, -33, 1);
            x2 += 3f + gap;
        }

        // Two blocks, 4 m and 8 m high, each with a ramp up to its top.
        Raise(-44, 0, -38, 6, 4);
        // Each 0.5 m slice rises 0.125 m; slice 32 spans z 6 to 6.5 at 4 m, flush with the block's
        // edge at z 6.
        for (int i = 1; i <= 32; i++) Raise(-43, 22 - .5f * i, -39, 22.5f - .5f * i, .125f * i);
        Raise(-28, 0, -22, 6, 8);
        // This ramp runs along x at 0.25 m per slice; slice 32 spans x -22 to -21.5 at 8 m,
        // meeting the block's edge at x -22.
        for (int i = 1; i <= 32; i++) Raise(-6 - .5f * i, 1.5f, -5.5f - .5f * i, 4.5f, .25f * i);

        // A grid of 4 m pillars.
        for (float z = 24; z <= 36; z += 3)
            for (float x = -32; x <= -14; x += 3)
                Raise(x, z, x + 1, z + 1, 4);

        // A 3 m wall.
        Raise(-10, 20, -9, 44, 3);

        // Floor markings on the plain: a grid every 5 m and a patch around the firing spot.
        var surface = new byte[Base * Base];
        int fx = Column(map, FiringSpot.X), fz = Column(map, FiringSpot.Z);
        for (int z = 0; z < Base; z++)
            for (int x = 0; x < Base; x++)
            {
                if (map.GetHeight(x, z) != floor) continue;
                // The map origin is added so lines follow world voxels: a line two voxels (0.25 m)
                // wide every 40 voxels (5 m). Mod keeps negative values in range, so -3 gives 37.
                bool strip = Mod(x + map.OriginVoxelX, 40) < 2 || Mod(z + map.OriginVoxelZ, 40) < 2;
                // A 15 by 15 voxel square, under 2 m across, centred on the firing spot.
                bool cross = Math.Abs(x - fx) < 8 && Math.Abs(z - fz) < 8;
                if (strip || cross) surface[x + (Base * z)] = 1;
            }

        var spawns = new[]
        {
            new ZonePoint(ZonePointKind.Entry, new Vector3(0, FloorMetres, 12)),

            new ZonePoint(ZonePointKind.EnemyGroup, new Vector3(28, FloorMetres, 32)),
            new ZonePoint(ZonePointKind.EnemyGroup, new Vector3(40, FloorMetres, 26)),
            new ZonePoint(ZonePointKind.EnemyGroup, new Vector3(40, FloorMetres, 40)),
        };
        return new Zone(ZoneTier.Meadow, Seed, map, surface, spawns, [], []);
    }

    static List<(Vector3 Position, float Facing)> BuildDummies()
    {
        const float band = 20f;
        var list = new List<(Vector3 Position, float Facing)>();
        for (int i = 0; i < DummyDistances.Count; i++)
        {
            // With six distances the angle steps 8 degrees from -20 to 20. Since (sin, 0, -cos)
            // points down -Z, the 3 m dummy lands near (12.97, 2, 3.18).
            float bearing = (-band + (2f * band / (DummyDistances.Count - 1) * i)) * float.Pi / 180f; // a fan across both ways
            var pos = FiringSpot + (DummyDistances[i] * new Vector3(float.Sin(bearing), 0, -float.Cos(bearing)));
            list.Add((pos, Facing(pos, FiringSpot)));
        }

        // A group of three in a small triangle, facing the entry.
        var grpBase = new Vector3(32, FloorMetres, 0);
        Vector3[] offsets = [new(0, 0, -1), new(-.9f, 0, .6f), new(.9f, 0, .6f)];
        foreach (var off in offsets)
        {
            var pos = grpBase + (1.5f * off);
            // All three take their facing from the group centre, so they stay parallel.
            list.Add((pos, Facing(grpBase, new Vector3(0, FloorMetres, 12))));
        }
        return list;
    }

    /// <summary>Model front is -Z: a unit pointed at <c>to</c> from <c>from</c>.</summary>
    static float Facing(Vector3 from, Vector3 to) => float.Atan2(-(to.X - from.X), -(to.Z - from.Z));

    /// <summary>A world metre as the map's voxel column.</summary>
    static int Column(HeightMap map, float metres) => (int)float.Round(metres * V) - map.OriginVoxelX;

    static int Mod(int value, int m) => ((value % m) + m) % m;
}
