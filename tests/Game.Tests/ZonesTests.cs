/*
 * Tests the zone subsystems that surround generation. These cover reachability flooding with its
 * fences and guard walls, terrain levels, palettes and padded tiles, baking to a stream and
 * comparing two builds, the stage ladder and its locks, the matchmaker's seats and copies, loot
 * rolls and reward filling, and resource nodes and crops. Flat, Raise and Hill build small
 * synthetic zones whose heights are known exactly, so expected cells, walls and layers can be
 * worked out by hand. Solid stands in for a mesher and counts solid voxels, so mesh totals can be
 * checked without real geometry.
 */
using System.IO.Compression;
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Progression;
using Game.Core.Terrain;
using Game.Core.Zones;

namespace Game.Tests;

public class ZonesTests
{
    /// <summary>
    /// Fixed base instant for the matchmaker tests; each step adds seconds to it, so seat lapses
    /// follow exact arithmetic.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A zone of n x n columns (n/8 metres a side, centred on zero) standing at <paramref name="floor"/> layers,
    /// with its entry in the middle and the markers given after it.
    /// </summary>
    static Zone Flat(int n = 128, int floor = 16, int baseY = 0, ZoneTier tier = ZoneTier.Meadow,
        ZoneSurface surface = ZoneSurface.Ground, Action<HeightMap, byte[]>? shape = null, ZoneProp[]? props = null, params ZonePoint[] more)
    {
        var map = new HeightMap(n, n, baseY);
        // Holds one surface byte per column, row-major as x + n * z, matching the indexing the
        // shape callbacks use.
        var ground = new byte[n * n];
        Array.Fill(ground, (byte)surface);
        // Raises every column to the floor first, so a shape callback only needs to overwrite the
        // columns it changes.
        Raise(map, 0, 0, n, n, floor);
        shape?.Invoke(map, ground);
        // Puts the entry at floor / 8 metres, so a floor of 16 layers stands it at 2 m, and places
        // it first in the point list ahead of the extra markers. The zone has no paths.
        return new Zone(tier, 5, map, ground, [new ZonePoint(ZonePointKind.Entry, new Vector3(0, floor / 8f, 0)), .. more], null, props);
    }

    /// <summary>
    /// Sets every column in the half-open rectangle [x0, x1) by [z0, z1) to the given height.
    /// </summary>
    static void Raise(HeightMap map, int x0, int z0, int x1, int z1, int height)
    {
        for (var z = z0; z < z1; z++)
            for (var x = x0; x < x1; x++)
                map.SetHeight(x, z, height);
    }

    /// <summary>A 128-column zone whose heights vary from column to column and row to row.</summary>
    static Zone Hill(int seed = 5)
    {
        var map = new HeightMap(128, 128, 0);
        for (var z = 0; z < 128; z++)
            for (var x = 0; x < 128; x++)
                map.SetHeight(x, z, 16 + (x * 7 + z * 3) % 5);
        // The seed parameter lets a comparison test build two zones that differ in seed alone. The
        // surface array is all zero.
        return new Zone(ZoneTier.Meadow, seed, map, new byte[128 * 128], [new ZonePoint(ZonePointKind.Entry, new Vector3(0, 2, 0))], null, null);
    }

    /// <summary>The reachability cell of a point in world metres.</summary>
    static (int X, int Z) Cell(Zone zone, float x, float z) =>
        (((int)MathF.Floor(x * 8) - zone.Map.OriginVoxelX) / 2, ((int)MathF.Floor(z * 8) - zone.Map.OriginVoxelZ) / 2);

    /// <summary>
    /// Cell multiplies metres by 8 to get a voxel column, shifts by the origin and halves, so each
    /// cell spans two columns per side.
    /// </summary>
    static bool Beyond(Zone zone, bool[,] beyond, float x, float z)
    {
        var (cx, cz) = Cell(zone, x, z);
        return beyond[cx, cz];
    }

    /// <summary>Counts a tile's solid voxels as its quads.</summary>
    sealed class Solid : IZoneTileMesher
    {
        /// <summary>
        /// Returns an array as long as the count of non-zero voxels in the padded tile, so a mesh
        /// set's quad totals are solid-voxel totals.
        /// </summary>
        public ulong[] Mesh(ReadOnlySpan<ushort> padded)
        {
            var n = 0;
            foreach (var v in padded) if (v != 0) n++;
            return new ulong[n];
        }
    }

    // ----- Z2 -----------------------------------------------------------

    [Fact]
    public void Z2_gym_zone_answers_its_queries_and_walls_off_what_a_jump_cannot_reach()
    {
        var gym = GymZone.Build();
        Assert.Equal(new ZoneLayout(0, false), gym.Layout);
        Assert.Null(gym.DungeonGate);
        // PortalAt returns -1 where no portal stands.
        Assert.Equal(-1, gym.PortalAt(gym.Entry.Position));
        Assert.Equal(3, gym.SpawnPoints.Count());
        Assert.Empty(gym.PointsOfInterest);
        Assert.Equal(ZoneSurface.Trail, gym.SurfaceAt(496, 432));   // the mark at the firing spot (14, 6)

        // Floods from the gym entry; the cases below probe step heights between 1 m and 4 m.
        var beyond = ZoneReachability.Beyond(gym);
        Assert.False(Beyond(gym, beyond, 0, 12));          // the entry
        Assert.False(Beyond(gym, beyond, -22.5f, -20));    // the 1 m step
        Assert.True(Beyond(gym, beyond, -14.5f, -20));     // the 1.5 m step
        Assert.False(Beyond(gym, beyond, -41, 3));         // the 4 m block, up its ramp
        Assert.True(Beyond(gym, beyond, -31.5f, 24.5f));   // a 4 m pillar
        Assert.True(Beyond(gym, beyond, -9.5f, 30));       // the 3 m wall

        // A fence box must span the 4 m pillar's cell at x = -31.9, z = 24.5.
        Assert.Contains(gym.Prepare().Fence.SelectMany(r => r), b => b.Min.X <= -31.9f && b.Max.X >= -31.9f && b.Min.Z <= 24.5f && b.Max.Z >= 24.5f);
        Assert.Empty(gym.Guards);

        // A surface array whose length differs from the map's column count is refused.
        Assert.Throws<ArgumentException>(() => new Zone(ZoneTier.Meadow, 1, gym.Map, new byte[3], gym.Points, null, null));
        // A point list built only from the spawn points is refused too.
        Assert.Throws<ArgumentException>(() => new Zone(ZoneTier.Meadow, 1, gym.Map, gym.Surface, gym.SpawnPoints.ToList(), null, null));
    }

    [Theory]
    [InlineData(0, 16)]
    [InlineData(-200, -160)]   // ground below the zero layer
    public void Z2_a_cliff_above_a_jump_is_beyond_and_fenced_a_metre_step_is_not(int baseY, int floor)
    {
        // A 3 m plateau east of column 96, a 1 m shelf west of column 32.
        var zone = Flat(baseY: baseY, floor: floor, shape: (m, _) =>
        {
            // Floor plus 24 layers puts the plateau 3 m up, from column 96 eastward.
            Raise(m, 96, 0, 128, 128, floor + 24);
            // Floor plus 8 layers puts a 1 m shelf on columns 0 to 31.
            Raise(m, 0, 0, 32, 128, floor + 8);
        });
        // With 128 columns and two columns per cell, the grid is 64 cells wide, and column 96
        // starts cell 48.
        var beyond = ZoneReachability.Beyond(zone);
        // Cell 0 sits on the 1 m shelf, which counts as reachable.
        Assert.False(beyond[0, 32]);
        Assert.False(beyond[47, 32]);
        // Cell 47 is the last floor cell and cell 48 the first plateau cell.
        Assert.True(beyond[48, 32]);

        // One wall per row of cells, on the plateau's first cell, from the base to 4 m over the plateau.
        Assert.Equal(64, zone.Fence.Count);
        // In the zone centred on zero, column 96 lies at 96 / 8 - 8 = 4 m, one cell is 0.25 m
        // deep, and row 0 starts at -8 m. The wall runs from baseY / 8 up to the plateau top plus
        // 4 m; with floor 16 that is 40 / 8 + 4 = 9.
        Assert.Equal(new Aabb(new Vector3(4, baseY / 8f, -8), new Vector3(4.25f, (floor + 24) / 8f + 4, -7.75f)), Assert.Single(zone.Fence[0]));
    }

    [Theory]
    [InlineData(ZoneTier.Volcanic, true)]
    [InlineData(ZoneTier.Meadow, false)]
    public void Z2_guarded_ground_is_walled_and_stops_the_flood(ZoneTier tier, bool guarded)
    {
        // A strip of the biome's Special surface across the whole map at columns 80 to 83.
        var zone = Flat(tier: tier, shape: (_, s) =>
        {
            for (var z = 0; z < 128; z++)
                for (var x = 80; x < 84; x++)
                    s[x + 128 * z] = (byte)ZoneSurface.Special;
        });
        // Cell 45 covers columns 90 and 91, east of the strip, while the entry sits near cell 32.
        // Only a guarded strip stops the flood from crossing.
        Assert.Equal(guarded, ZoneReachability.Beyond(zone)[45, 10]);
        // A guarded strip gets one wall per row of columns, 128 in all.
        Assert.Equal(guarded ? 128 : 0, zone.Guards.Count);
        // Column 80 lies at 2 m, the strip is 4 columns (0.5 m) wide, and each row is 0.125 m
        // deep. The wall rises from 0 to the 2 m ground plus 4 m.
        if (guarded)
            Assert.Equal(new Aabb(new Vector3(2, 0, -8), new Vector3(2.5f, 6, -7.875f)), Assert.Single(zone.Guards[0]));

        // An entry off the map reaches nothing.
        var lost = new Zone(tier, 5, zone.Map, zone.Surface, [new ZonePoint(ZonePointKind.Entry, new Vector3(50, 2, 0))], null, null);
        // An entry 50 m out lies past the 8 m half-width of the map, so every cell stays beyond.
        Assert.All(ZoneReachability.Beyond(lost).Cast<bool>(), Assert.True);
    }

    // ----- Z3 -----------------------------------------------------------

    [Fact]
    public void Z3_every_biome_paints_and_a_zone_meshes_at_every_level()
    {
        var materials = CoreMaterials.CreateRegistry();
        // Palette must return without throwing for every tier against the core registry.
        Assert.All(Enum.GetValues<ZoneTier>(), t => ZoneBiome.Of(t).Palette(materials));
        Assert.All(CoreMaterials.ModelMaterials, id => Assert.True(materials.TryGet(id, out _)));

        // Hill is 128 columns wide, which this build meshes as one chunk per side.
        var meshes = ZoneMeshSet.Build(Hill(), materials, () => new Solid());
        Assert.Equal(1, meshes.ChunksPerSide);
        // Every terrain level must yield some quads in chunk 0.
        Assert.All(Enumerable.Range(0, ZoneTerrain.Levels), l => Assert.True(meshes.Quads(l, 0) > 0));

        var island = MapTerrain.Generate(MapTerrain.TestMapSeed);
        // The test island's BaseY lies eight layers under its lowest column.
        Assert.Equal(island.MinHeight - 8, island.BaseY);
        Assert.InRange(island.MaxHeight, 8, 24);
        // Generating twice from the same seed gives identical heights.
        Assert.Equal(island.GetHeight(100, 40), MapTerrain.Generate(MapTerrain.TestMapSeed).GetHeight(100, 40));
    }

    [Fact]
    public void Z3_levels_average_the_columns_and_skirts_never_float_over_a_hole()
    {
        // Column (10, 10) becomes a 2-layer hole with a trail surface in a 16-layer floor.
        var zone = Flat(shape: (m, s) => { m.SetHeight(10, 10, 2); s[10 + 128 * 10] = (byte)ZoneSurface.Trail; });
        var levels = ZoneTerrain.Build(zone);
        // Level scales are 1, 2 and 4 columns per cell.
        Assert.Equal([1, 2, 4], levels.Select(l => l.Scale));
        Assert.Equal(6, levels[1].Height(5, 5));     // (16 + 16 + 16 + 2) / 4 / 2 = 6.25
        Assert.Equal(1, levels[1].Skirt(5, 5));      // the hole's 2, floored at scale 2
        Assert.Equal(12, levels[0].Skirt(11, 10));   // under the scale-2 cell over the hole
        // The scale-2 cell over the trail column still reads Ground, and that level's surface rows
        // are 64 cells wide.
        Assert.Equal((byte)ZoneSurface.Ground, levels[1].Surface[5 + 64 * 5]);
        // A 96-column map is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => ZoneTerrain.Build(Flat(n: 96)));

        // A tile wholly buried under the lowest surface round it is left out.
        var tall = ZoneTerrain.Build(Flat(floor: 100))[0];
        // Of the 32-layer tiles at column 32 in a 100-layer floor, only Y 0 and Y 96 are listed;
        // 32 and 64 are left out.
        Assert.Equal([0, 96], ZoneTerrain.Tiles(tall, 0, 0).Where(t => t.X == 32 && t.Z == 32).Select(t => t.Y));

        var palette = zone.Biome.Palette(CoreMaterials.CreateRegistry());
        // A padded tile is 34 per side, 32 plus a one-voxel border on each face; At adds 1 to each
        // axis and steps x first, then y, then z.
        var tile = new ushort[34 * 34 * 34];
        ZoneTerrain.FillPadded(levels[0], palette, 0, 0, 0, 0, 0, tile);
        ushort At(int x, int y, int z) => tile[x + 1 + 34 * (y + 1 + 34 * (z + 1))];
        // Layer 1 is the top of the 2-layer hole, so it takes the trail material.
        Assert.Equal(palette.Trail.Value, At(10, 1, 10));
        // Column 11 stands 16 layers high, and layer 13 lies under its top, so it reads soil.
        Assert.Equal(palette.Soil.Value, At(11, 13, 10));
        Assert.Equal(0, At(-1, 0, 0));               // off the map
        // Layer 16 is the first layer above a 16-layer column, so it is empty.
        Assert.Equal(0, At(11, 16, 10));             // air
    }

    [Theory]
    [InlineData(ZoneSurface.Special, 9, 10, false, 6)]    // crop on an even column
    [InlineData(ZoneSurface.Special, 10, 11, false, 7)]   // furrow on an odd one
    [InlineData(ZoneSurface.Trail, 39, 40, true, 5)]      // a steep trail keeps its top
    [InlineData(ZoneSurface.Ground, 39, 40, true, 1)]     // a cliff's top
    [InlineData(ZoneSurface.Trail, 35, 40, false, 2)]
    [InlineData(ZoneSurface.Trail, 31, 40, false, 4)]     // banded stone
    [InlineData(ZoneSurface.Trail, 15, 40, false, 3)]
    [InlineData(ZoneSurface.Bank, 39, 40, true, 8)]
    public void Z3_palette_layers_a_column_by_its_surface_and_depth(ZoneSurface surface, int y, int height, bool steep, byte expected)
    {
        // Gives each palette slot a distinct value from 1 to 8, so the expected byte in each case
        // shows which slot the layering rules chose.
        var palette = new ZonePalette(new(1), new(2), new(3), new(4), new(5), new(6)) { Furrow = new(7), Lush = new(8) };
        Assert.Equal(expected, palette.At(y, height, surface, steep).Value);
    }

    [Fact]
    public void Z3_terrain_tiles_skip_buried_layers_and_fill_from_paint_or_the_defaults()
    {
        var materials = CoreMaterials.CreateRegistry();
        materials.TryGet(CoreMaterials.Grass, out var grass);
        materials.TryGet(CoreMaterials.Dirt, out var dirt);
        materials.TryGet(CoreMaterials.Sand, out var sand);
        materials.TryGet(CoreMaterials.Rock, out var rock);
        // A 64-column map carrying one paint entry, Rock over Dirt, which SetPaint later lays by
        // index.
        var map = new HeightMap(64, 64, 0) { Paints = [new TerrainPaint(CoreMaterials.Rock, CoreMaterials.Dirt)] };
        Raise(map, 0, 0, 64, 64, 100);
        // An inner column 100 layers high lists only tiles Y 0 and Y 96.
        Assert.Equal([0, 96], TerrainTile.Layers(map, 16, 16));
        Assert.Equal([0, 32, 64, 96], TerrainTile.Layers(map, 0, 0));   // the edge reaches down to the sea

        // Lowers column (1, 0) to 10 layers for the sand check below.
        map.SetHeight(1, 0, 10);
        var view = map.Window(62);
        map.SetPaint(2, 1, 1);
        Assert.Equal(1, view.GetPaint(1, 0));   // a window sees paint laid after it was made
        // Resolves each paint entry's material ids against the registry; an unknown id throws, as
        // the last case shows.
        var paints = TerrainTile.PaintMaterials(map, materials);
        var tile = new ushort[TerrainTile.PaddedVolume];
        ushort At(int x, int y, int z) => tile[x + 1 + 34 * (y + 1 + 34 * (z + 1))];
        TerrainTile.FillPadded(map, 0, 0, 0, grass, dirt, tile, (sand, 10), paints);
        // In the 10-layer column, top layer 9 reads sand, layer 7 reads dirt and layer 10 reads
        // air.
        Assert.Equal((sand.Value, dirt.Value, (ushort)0), (At(1, 9, 0), At(1, 7, 0), At(1, 10, 0)));
        TerrainTile.FillPadded(map, 0, 96, 0, grass, dirt, tile, (sand, 10), paints);
        // In the tile starting at layer 96, the painted column (2, 1) shows rock at local layer 3
        // and dirt at local layer 1, while the unpainted neighbour keeps grass.
        Assert.Equal((rock.Value, grass.Value, dirt.Value), (At(2, 3, 1), At(3, 3, 1), At(2, 1, 1)));

        map.Paints = [new TerrainPaint("core:nothing", CoreMaterials.Dirt)];
        Assert.Throws<InvalidOperationException>(() => TerrainTile.PaintMaterials(map, materials));
        // Registering an id that is already present throws ArgumentException.
        Assert.Throws<ArgumentException>(() => materials.Register(new MaterialDefinition(CoreMaterials.Grass, 0)));
    }

    // ----- Z4 -----------------------------------------------------------

    [Fact]
    public void Z4_bake_writes_a_header_that_matches_its_stage_and_a_body_of_height_steps()
    {
        var zone = Hill();
        var meshes = ZoneMeshSet.Build(zone, CoreMaterials.CreateRegistry(), () => new Solid());
        using var file = new MemoryStream();
        // Writes a header followed by a compressed body; ReadHeader leaves the stream positioned
        // where the body begins.
        ZoneBake.Write(file, zone, meshes);
        file.Position = 0;
        var header = ZoneBake.ReadHeader(file);
        Assert.Equal(new ZoneBake.Header(ZoneBake.FormatVersion, 23, ZoneTier.Meadow, 5, new ZoneLayout(0, false), 128), header);
        // Matches requires both the same stage and the same layout; the next two lines change one
        // of each.
        Assert.True(header.Matches(zone.Stage, zone.Layout));
        Assert.False(header.Matches(zone.Stage, new ZoneLayout(1, false)));
        Assert.False(header.Matches(new ZoneStage(ZoneTier.Meadow, 6), zone.Layout));
        Assert.Equal("zone-1-5.stzone", ZoneBake.FileName(zone.Stage));

        // Each height is its step from the one before; a row starts from the first height of the row above.
        using var body = new BinaryReader(new ZLibStream(file, CompressionMode.Decompress));
        // The body opens with BaseY as an Int32, and each height follows as an Int16 step.
        Assert.Equal(zone.Map.BaseY, body.ReadInt32());
        // Each row's deltas start from the first height of the row above. For Hill, row 0 begins
        // 16 then 18 (+2), and row 1 starts at 19, which is +3 from 16.
        var anchor = zone.Map.BaseY;
        // Only the first two rows are checked.
        for (var z = 0; z < 2; z++)
        {
            var previous = anchor;
            for (var x = 0; x < 128; x++)
            {
                previous += body.ReadInt16();
                Assert.Equal(zone.Map.GetHeight(x, z), previous);
                if (x == 0) anchor = previous;
            }
        }
    }

    [Theory]
    [InlineData("STZ")]
    [InlineData("XTZN0123456789")]
    [InlineData("STZN0123")]
    public void Z4_a_header_that_is_not_a_bake_is_refused(string bytes) =>
        Assert.Throws<InvalidDataException>(() => ZoneBake.ReadHeader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(bytes))));

    [Fact]
    public void Z4_comparison_names_the_first_part_two_builds_differ_in()
    {
        var a = Hill();
        var materials = CoreMaterials.CreateRegistry();
        var meshes = ZoneMeshSet.Build(a, materials, () => new Solid());
        // Identical builds, meshes included, compare as null.
        Assert.Null(ZoneComparison.Difference(a, meshes, Hill(), ZoneMeshSet.Build(Hill(), materials, () => new Solid())));

        // The comparison checks parts in order and names the first one that differs; a seed change
        // is caught first.
        Assert.StartsWith("tier/seed", ZoneComparison.Difference(a, Hill(6)));
        var b = Hill();
        b.Map.SetHeight(5, 7, 40);
        Assert.Equal("height of column (5, 7)", ZoneComparison.Difference(a, b));
        var c = Hill();
        c.Surface[3] = 1;
        Assert.Equal("surface", ZoneComparison.Difference(a, c));
        // Builds a zone that shares a's map, surface, tier and seed, so only the points, paths or
        // props given differ.
        Zone With(ZonePoint[] points, ZonePath[]? paths, ZoneProp[]? props) => new(a.Tier, a.Seed, a.Map, a.Surface, points, paths, props);
        Assert.Equal("points", ZoneComparison.Difference(a, With([a.Entry, a.Entry], null, null)));
        Assert.Equal("trail count", ZoneComparison.Difference(a, With([a.Entry], [new ZonePath(0, 0, [])], null)));
        Assert.Equal("trail 0", ZoneComparison.Difference(With([a.Entry], [new ZonePath(0, 0, [])], null), With([a.Entry], [new ZonePath(0, 0, [Vector3.One])], null)));
        Assert.Equal("props", ZoneComparison.Difference(a, With([a.Entry], null, [new ZoneProp(0, Vector3.One, 0)])));
        // A mesh set whose three levels each hold one empty chunk differs from a's in chunk 0 of
        // level 0's tile count.
        Assert.Equal("tile count of level 0 chunk 0", ZoneComparison.Difference(a, meshes, a, new ZoneMeshSet(1, [[[]], [[]], [[]]])));
    }

    // ----- Z5 -----------------------------------------------------------

    static readonly ZoneStage M1 = new(ZoneTier.Meadow, 1), M2 = new(ZoneTier.Meadow, 2), M3 = new(ZoneTier.Meadow, 3),
        M4 = new(ZoneTier.Meadow, 4), M5 = new(ZoneTier.Meadow, 5), C1 = new(ZoneTier.Canyon, 1);

    /// <summary>
    /// Every tier gets the same base fields, and only the list of levels varies.
    /// </summary>
    static ZoneTierDef Tier(ZoneTier tier, IReadOnlyList<ZoneLevelDef>? levels = null) =>
        new(tier, 1, 1, 1, 1, ["wolf", "boar", "bee"], "alpha", 6, "kill", "elite", "event", ["t:herb"], "gather", 10, levels);

    /// <summary>Meadow: a start, two rank-2 levels (one a side branch), a boss and a level above it; Canyon has no levels of its own.</summary>
    static ZoneRules Ladder() => new(16, 30, 2, 1, 4, "kill", [], [],
        [Tier(ZoneTier.Meadow, [new(1, 1, [M2, M3], Start: true), new(3, 2, [M4]), new(2, 2, [M4], Side: true),
            new(4, 3, [M5, C1], Boss: true), new(5, 4, [])]), Tier(ZoneTier.Canyon)],
        [new ZoneRankDef(1, 1, 1, 1, 1), new(1, 5, 2, 2, 2), new(2, 12, 3, 3, 3), new(2, 20, 4, 4, 4)],
        [new ZoneGearLootDef(2, "k2", "e2", "v2", "n2")]);

    [Fact]
    public void Z5_a_ladder_lists_names_links_and_locks_its_stages()
    {
        var rules = Ladder();
        // Stages list the Meadow levels in number order, then the Canyon's single stage.
        Assert.Equal([M1, M2, M3, M4, M5, C1], rules.Stages);
        Assert.Equal([M1], rules.Starts);
        // The two rank-2 levels share numeral II and are told apart by the suffixes A and B, in
        // level order.
        Assert.Equal(["I", "II-A", "II-B", "III", "IV"], new[] { M1, M2, M3, M4, M5 }.Select(rules.NumeralOf));
        Assert.Equal("Greenreach Meadows III", rules.NameOf(M4));
        // A level the ladder does not list falls back to its bare number.
        Assert.Equal("7", rules.NumeralOf(new ZoneStage(ZoneTier.Meadow, 7)));
        Assert.Equal([M2, M3], rules.PortalUnlocks(M1));
        Assert.Empty(rules.PortalUnlocks(M4));
        Assert.Equal([M5, C1], rules.BossOpens(M4));
        // Entries lists the levels whose exits lead to M4.
        Assert.Equal([M2, M3], rules.Entries(M4));
        Assert.Equal(new ZoneLayout(2, true), rules.LayoutOf(M1));
        Assert.Equal(M4, rules.BossLevelOf(ZoneTier.Meadow));
        // Dungeon size follows rank: M1, M2 and M4 sit at ranks 1, 2 and 3.
        Assert.Equal([Game.Core.Dungeons.DungeonSize.Small, Game.Core.Dungeons.DungeonSize.Medium, Game.Core.Dungeons.DungeonSize.Large],
            new[] { M1, M2, M4 }.Select(rules.DungeonSizeOf));

        // Canyon stands as one boss level, no start, entered from the Meadow's boss.
        Assert.True(rules.IsBossLevel(C1));
        Assert.False(rules.IsStart(C1));

        string[] none = [];
        Assert.Equal(StageLock.None, rules.LockOf(M1, none, 1));
        Assert.Equal(StageLock.Portal, rules.LockOf(M2, none, 50));
        Assert.Equal(StageLock.Boss, rules.LockOf(C1, none, 50));
        // M4 is listed as unlocked, yet combat level 11 falls short of what its rank asks.
        Assert.Equal(StageLock.CombatLevel, rules.LockOf(M4, [M4.Id], 11));
        Assert.Equal(StageLock.None, rules.LockOf(M2, none, 5, carried: true));
        // A stage outside the ladder reports Unknown.
        Assert.Equal(StageLock.Unknown, rules.LockOf(new ZoneStage(ZoneTier.Hollow, 1), none, 50));
        Assert.True(rules.IsVisible(M2, none));
        Assert.False(rules.IsVisible(M4, none));
        // Flat has no portals, so no position maps to a target.
        Assert.Null(rules.PortalTarget(Flat(), Vector3.Zero));
        Assert.Throws<ArgumentOutOfRangeException>(() => rules.Exits(new ZoneStage(ZoneTier.Meadow, 9)));

        var made = ZoneAddress.Create(M2, new Random(4));
        // The created address must parse back from its id to an equal value.
        Assert.True(ZoneAddress.TryParse(made.Id, out var back) && back == made);
        // Level 0 is out of range for an address.
        Assert.Throws<ArgumentOutOfRangeException>(() => ZoneAddress.Create(new ZoneStage(ZoneTier.Meadow, 0), new Random(4)));
    }

    [Fact]
    public void Z5_tier_of_a_level_layers_its_rank_side_branch_and_high_end_loot()
    {
        var rules = Ladder();
        var side = rules.TierOf(M2)!;
        Assert.Equal((5, 2, 2, 2f), (side.CombatLevel, side.EliteEvery, side.NodeRolls, side.Health));   // 6 - 1 earlier rank, halved
        Assert.Equal(["boar", "bee"], side.Enemies);                                                       // pair 2 of 3
        Assert.Equal("kill", rules.TierOf(M4)!.KillLoot);
        Assert.Equal(("k2", "n2", 20), (rules.TierOf(M5)!.KillLoot, rules.TierOf(M5)!.NodeLoot, rules.TierOf(M5)!.CombatLevel));
        Assert.Null(rules.TierOf(new ZoneStage(ZoneTier.Hollow, 1)));
        // M5 takes loot tier 2 from the gear-loot entry; an unlisted level takes tier 1, and
        // Meadow's lowest combat level is 1.
        Assert.Equal((2, 1, 1), (rules.LootTierOf(M5), rules.LootTierOf(new ZoneStage(ZoneTier.Meadow, 9)), rules.LowestCombatLevel(ZoneTier.Meadow)));
        // Mix hands back the same list instance in this case.
        Assert.Same(side.Nodes, ZoneRules.Mix(side.Nodes, 3));
        // HealthOf(6) gives 12 with this tier's Health of 2, and a negative input yields 0
        // experience.
        Assert.Equal((12, 0), (side.HealthOf(6), side.ExperienceOf(-3)));
    }

    [Theory]
    [InlineData("3-12", true)]
    [InlineData("03-7", false)]
    [InlineData("3--1", false)]
    [InlineData("13-1", false)]
    [InlineData("1-0", false)]
    [InlineData("1-100", false)]
    [InlineData(null, false)]
    public void Z5_stage_ids_parse_in_their_one_spelling(string? id, bool valid)
    {
        // Only the canonical spelling parses; a leading zero, a doubled dash, tier 13, levels 0
        // and 100, and null are refused.
        Assert.Equal(valid, ZoneStage.TryParse(id, out var stage));
        // A valid id must print back exactly as given.
        if (valid) Assert.Equal(id, stage.Id);
    }

    [Theory]
    [InlineData("zone-2-17-ab12cd", true)]
    [InlineData("zone-2-17-AB12CD", false)]
    [InlineData("zone-2-17-", false)]
    [InlineData("zone-2-17-abcdefghijklm", false)]
    [InlineData("zone-2-17-ab-cd", false)]
    public void Z5_zone_addresses_round_trip_through_their_id(string id, bool valid)
    {
        // The suffix must be short lower-case letters and digits; upper case, empty, too long or
        // dashed suffixes are refused.
        Assert.Equal(valid, ZoneAddress.TryParse(id, out var address));
        if (valid) Assert.Equal(id, address.Id);
    }

    // ----- Z6 -----------------------------------------------------------

    [Fact]
    public void Z6_matchmaker_fills_a_copy_before_opening_another_and_keeps_each_seat()
    {
        // Each copy holds at most two players, and an unconfirmed seat lapses after 30 seconds.
        var mm = new ZoneMatchmaker(new Random(1), TimeSpan.FromSeconds(30), maxPlayers: 2);
        // The server factory runs only when a new copy opens.
        var a = mm.Place(M1, "a", T0, () => "s1")!.Value;
        Assert.Equal((M1, "s1"), (a.Address.Stage, a.ServerId));
        // Placing a player who already holds a seat returns that seat without calling the factory.
        Assert.Equal(a, mm.Place(M1, "a", T0, () => "s2"));
        // b takes the second seat in a's copy.
        Assert.Equal(a, mm.Place(M1, "b", T0, () => "s2"));
        // The copy is full, so c opens a new copy on s2.
        var c = mm.Place(M1, "c", T0, () => "s2")!.Value;
        Assert.Equal("s2", c.ServerId);
        Assert.NotEqual(a.Address, c.Address);

        // a arrives; b never does, and his seat lapses; c gives his back.
        mm.Report("s1", [new ZoneInstanceReport(a.Address.Id, ["a"])], T0.AddSeconds(1));
        Assert.Equal(["a"], mm.PlayersIn(a.Address.Id));
        // Releasing c's seat empties his copy, which leaves s2 with no instances.
        mm.Release(c.Address.Id, ["c"], T0.AddSeconds(2));
        Assert.Equal(0, mm.InstancesOn("s2"));
        // b was booked at T0 and never reported, so at T0 + 31 his seat has lapsed and d fits into
        // a's copy.
        Assert.Equal(a, mm.Place(M1, "d", T0.AddSeconds(31), () => "s3"));
        // The copy now counts two players: a, confirmed, and d.
        Assert.Equal([(a.Address, "s1", 2)], mm.Instances(T0.AddSeconds(31)));
        mm.RemoveServer("s1");
        Assert.Empty(mm.Instances(T0.AddSeconds(31)));
    }

    [Fact]
    public void Z6_returns_parties_and_refusals()
    {
        var mm = new ZoneMatchmaker(new Random(1), TimeSpan.FromSeconds(30), maxPlayers: 3);
        // A factory that returns null opens no copy, so Place returns null.
        Assert.Null(mm.Place(M1, "a", T0, () => null!));
        var home = mm.Place(M1, "a", T0, () => "s1")!.Value;
        mm.Place(M1, "b", T0, () => "s1");
        mm.Place(M1, "c", T0, () => "s1");

        // A full copy: only-there refuses, else the player goes to a new copy.
        Assert.Null(mm.Place(M1, "d", T0, () => "s2", home.Address, onlyThere: true));
        Assert.NotEqual(home.Address, mm.Place(M1, "d", T0, () => "s2", home.Address)!.Value.Address);

        // A party that does not fit where one of its members is opens a copy of its own, all or none.
        var party = mm.PlaceParty(M1, ["a", "e", "f"], T0, () => "s3")!.Value;
        Assert.Equal("s3", party.ServerId);
        // A party of four exceeds the three-player limit and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => mm.PlaceParty(M1, ["a", "b", "c", "d"], T0, () => "s3"));

        // A copy the report leaves out, with nobody booked, is forgotten; going back reopens its address.
        mm.Report("s1", [], T0.AddSeconds(31));
        Assert.Equal(0, mm.InstancesOn("s1"));
        // The forgotten copy's address is reopened on the new server s4.
        Assert.Equal(new ZoneSeat(home.Address, "s4"), mm.Place(M1, "a", T0.AddSeconds(32), () => "s4", home.Address));
        // Level 0 is refused before any placement.
        Assert.Throws<ArgumentOutOfRangeException>(() => mm.Place(new ZoneStage(ZoneTier.Meadow, 0), "a", T0, () => "s1"));
    }

    // ----- Z7 -----------------------------------------------------------

    /// <summary>Ore, two helmets of rarity 1 (no set and set 1), a helmet of rarity 0, and two kits of weapons.</summary>
    static ContentRegistry Loot()
    {
        var content = new ContentRegistry { Progression = ProgressionRules.None with { Sets = [new SetDef("t:set", "Set", [], null)] } };
        content.AddItem(new ItemDef("t:ore", "Ore", ItemKind.Resource, 5));
        foreach (var (id, rarity, set) in new[] { ("t:helm", 0, 0), ("t:helm1", 1, 0), ("t:helm1s", 1, 1) })
            content.AddItem(new ItemDef(id, id, ItemKind.Gear, 1, new GearDef(20) { Slot = GearSlot.Helmet, Piece = "helm", Rarity = rarity, Set = set }));
        foreach (var (id, kit, rarity) in new[] { ("t:sword", "blade", 0), ("t:sword2", "blade", 2), ("t:sword3", "blade", 3), ("t:axe", "axe", 1) })
            content.AddItem(new ItemDef(id, id, ItemKind.Gear, 1, new GearDef(20, kit) { Slot = GearSlot.Weapon, Rarity = rarity, Weapon = new WeaponDef(new ValueRange(1, 1)) }));
        return content;
    }

    [Fact]
    public void Z7_a_reward_rolls_the_same_for_its_id_scaled_by_tier_with_gear_of_the_drawn_rarity_and_set()
    {
        var content = Loot();
        var table = new LootTableDef("chest", [new LootRollDef("t:ore", 1, 1, 2)], new LootGearDef(1, ["t:helm"], [0, 1], ["t:set"]));
        var reward = LootRoller.Roll(table, content, 3, "run-1");
        Assert.Equal(content.Item("t:ore"), Assert.Single(reward.Stacks).Item);
        // A tier of 3 scales the ore roll, so the count is 3 or 6.
        Assert.Contains(reward.Stacks[0].Count, new[] { 3, 6 });
        // The gear draw lands on the rarity-1 helmet in set 1.
        Assert.Equal(content.Item("t:helm1s"), Assert.Single(reward.Gear).Item);
        // Rolling with the same id "run-1" repeats the reward exactly.
        var again = LootRoller.Roll(table, content, 3, "run-1");
        Assert.Equal(reward.Stacks, again.Stacks);
        Assert.Equal(reward.Gear, again.Gear);

        // A weapon takes the rarest of its kit in the pool not above the roll.
        var blade = table with { Gear = new LootGearDef(1, ["t:sword"], [0, 0, 1], Weapons: ["t:sword3", "t:sword2", "t:axe"]) };
        Assert.Equal(content.Item("t:sword2"), LootRoller.Roll(blade, content, 1, "run-2").Gear[0].Item);

        // A table whose every chance misses still gives its first entry.
        var slim = new LootTableDef("slim", [new LootRollDef("t:ore", 1e-12, 2, 4)], null);
        Assert.Equal([new ItemStack(content.Item("t:ore"), 4)], LootRoller.Roll(slim, content, 2, "run-3").Stacks);
        // RollDrop on its own gives nothing when the chance misses.
        Assert.Null(LootRoller.RollDrop(slim.Rolls[0], content, 1, "run-3"));
        // Tier 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => LootRoller.Roll(table, content, 0, "run-1"));
    }

    [Fact]
    public void Z7_tier_loot_swaps_rare_weapons_and_rewards_fill_what_fits()
    {
        var content = Loot();
        var table = new LootTableDef("t", [], new LootGearDef(1, ["t:helm"], Sets: ["t:set"], Weapons: ["t:sword2", "t:sword"]));
        var plain = Tier(ZoneTier.Meadow);
        // A tier without rare weapons returns the same table instance.
        Assert.Same(table, plain.LootOf(table, content));
        var widened = (plain with { RareWeapons = ["t:sword3", "t:axe"] }).LootOf(table, content).Gear!;
        // The widened list comes out sorted: it holds t:sword3 and t:axe and drops t:sword2.
        Assert.Equal(["t:axe", "t:sword", "t:sword3"], widened.Weapons);
        Assert.Equal(["t:set"], widened.Sets);

        var bag = new Inventory(content) { Capacity = 2 };
        var held = new GearItem(Guid.NewGuid(), content.Item("t:helm"), 1);
        bag.AddGear(held);
        var spare = held with { Id = Guid.NewGuid() };
        // With two slots and the held helmet already in the bag, only part of the ore and only the
        // spare helmet come back as fitting.
        var (stacks, gear) = RewardRules.Fill(bag, [new ItemStack(content.Item("t:ore"), 7)], [held, spare]);
        Assert.Equal([new ItemStack(content.Item("t:ore"), 2)], stacks);
        Assert.Equal([spare], gear);

        // Losses go first and take no more than is held; a reward for another container adds nothing.
        var ore = content.Item("t:ore");
        // r1 takes the held helmet and caps its 50-ore loss at what is held, then adds 3 ore and
        // the spare. r2 is for the Bag container and adds nothing.
        var after = RewardRules.Pending(content, bag.ToState(), [
            new LootReward("r1", [new ItemStack(ore, 3)], [spare], [held.Id], [new ItemStack(ore, 50)]),
            new LootReward("r2", [new ItemStack(ore, 1)], [], Into: Container.Bag)]);
        var view = Inventory.FromState(content, after);
        Assert.Equal(3, view.Count(ore));
        Assert.Equal([spare], view.Gear);
    }

    // ----- Z8 -----------------------------------------------------------

    [Theory]
    [InlineData(new[] { 5, 3 }, 2, new[] { 3, 1 }, new[] { 2, 2 })]
    [InlineData(new[] { 1 }, 3, new[] { 1 }, new int[0])]
    [InlineData(new[] { 4 }, 1, new[] { 4 }, null)]
    public void Z8_a_node_splits_evenly_and_hands_the_odd_ones_round(int[] counts, int sharers, int[] first, int[]? second)
    {
        // Gives each stack a distinct item id taken from its position.
        var stacks = counts.Select((c, i) => new ItemStack(new ItemId((ushort)i), c)).ToArray();
        // Splits each stack evenly and hands the remainder out in turn. For counts 5 and 3 over
        // two sharers, 5 gives 2 each with one extra to the first hand, and 3 gives 1 each with
        // one extra to the second, so the hands hold [3, 1] and [2, 2].
        var hands = ZoneNodes.Split(stacks, sharers);
        Assert.Equal(sharers, hands.Length);
        Assert.Equal(first, hands[0].Select(s => s.Count));
        if (second is not null) Assert.Equal(second, hands[1].Select(s => s.Count));
        // The split must never lose or create items.
        Assert.Equal(counts.Sum(), hands.Sum(h => h.Sum(s => s.Count)));
        // Zero sharers is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => ZoneNodes.Split(stacks, 0));
    }

    [Theory]
    [InlineData(ZoneSurface.Ground, 16, true)]
    [InlineData(ZoneSurface.Trail, 16, true)]
    [InlineData(ZoneSurface.Bank, 16, true)]
    [InlineData(ZoneSurface.Special, 16, false)]
    [InlineData(ZoneSurface.Ground, 40, false)]   // ground 3 m above the homes
    public void Z8_nodes_stand_on_ground_near_each_home_in_pool_rotation(ZoneSurface surface, int floor, bool placed)
    {
        // One landmark and two enemy groups serve as homes, all at 2 m.
        ZonePoint[] homes = [new(ZonePointKind.Landmark, new Vector3(2, 2, 2)), new(ZonePointKind.EnemyGroup, new Vector3(-2, 2, -2)),
            new(ZonePointKind.EnemyGroup, new Vector3(2, 2, -2))];
        var tier = Tier(ZoneTier.Meadow) with { Nodes = ["t:herb", "t:ore"] };
        // With floor 40 the ground stands at 5 m, 3 m above the homes, so no node is placed.
        var nodes = ZoneNodes.Place(Flat(floor: floor, surface: surface, more: homes), tier);
        if (!placed)
        {
            Assert.Empty(nodes);
            return;
        }

        Assert.Equal(["t:ore", "t:herb", "t:ore"], nodes.Select(n => n.Object));   // (index + seed 5) mod 2
        // Each node lies 4.5 m from its home on the ground plane, to three decimal places.
        Assert.All(nodes.Zip(homes), p => Assert.Equal(4.5f, Vector2.Distance(new(p.First.Position.X, p.First.Position.Z), new(p.Second.Position.X, p.Second.Position.Z)), 3));
        // Nodes stand on the 16-layer floor at 2 m.
        Assert.All(nodes, n => Assert.Equal(2f, n.Position.Y));
        // A tier with an empty node list places nothing.
        Assert.Empty(ZoneNodes.Place(Flat(more: homes), tier with { Nodes = [] }));
    }

    [Fact]
    public void Z8_a_swing_cuts_uncut_crops_in_reach_and_arc_and_names_the_harvest()
    {
        // Every crop uses prop def 0 with zero rotation.
        ZoneProp Crop(float x, float y, float z) => new(0, new Vector3(x, y, z), 0);
        var zone = Flat(props: [Crop(1, 2, 0), Crop(0, 2, 1), Crop(3, 2, 0), Crop(1, 4, 0), Crop(0.2f, 2, 0.2f), Crop(1, 2, 0.5f)]);
        int[] all = [0, 1, 2, 3, 4, 5];
        var feet = new Vector3(0, 2, 0);
        // Facing +X from the origin, the sweep leaves out crop 2 (3 m away), crop 3 (2 m higher)
        // and crop 1 (off the arc). The predicate marks crop 5 as cut, leaving crops 0 and 4.
        Assert.Equal([0, 4], ZoneCrops.InSweep(zone, all, feet, Vector3.UnitX, i => i == 5));
        // A facing with no ground-plane part falls back to +Z and picks crops 1, 4 and 5.
        Assert.Equal([1, 4, 5], ZoneCrops.InSweep(zone, all, feet, Vector3.UnitY));   // no flat facing: +Z

        ZonePropDef Def(string id) => new(id, ZonePropRole.Crop, Vector3.One, 0, []);
        Assert.Equal(("core:wheat", (string?)null), ZoneCrops.Yield(Def("zone:crop_wheat")));
        // Flax yields fiber plus a second item, while wheat yields only wheat.
        Assert.Equal(("core:fiber", "core:flax"), ZoneCrops.Yield(Def("zone:crop_flax")));
        Assert.Equal((ZoneCrops.BambooStubs, ZoneCrops.Stubble), (ZoneCrops.StubbleOf("zone:crop_bamboo"), ZoneCrops.StubbleOf("zone:crop_wheat")));
        Assert.Equal(0f, ZoneCrops.DoubleChance(0));
        // The double chance is 0 at input 0 and 0.1 at 11, to five places.
        Assert.Equal(0.1f, ZoneCrops.DoubleChance(11), 5);
    }
}
