/*
 * Checks the zone generator through its public results. Most tests build zones with
 * ZoneGenerator.Build at fixed seeds and a layout of two portals and a dungeon gate, then assert
 * determinism, reachability of every marker under ZoneReachability.Beyond, and props that the
 * catalog resolves. Other tests check biome landforms and crop rules, the village and gym zones,
 * the map image and the world map layout. Make and Reached are shared by several tests; Reached
 * maps a world position to the same cell grid that Beyond returns.
 */
using System.Numerics;
using Game.Core.Island;
using Game.Core.Presentation;
using Game.Core.Zones;

namespace Game.Tests;

public class ZoneGeneratorTests
{
    /// <summary>
    /// Side length in metres passed to every zone built through Make; the tier theory asserts that
    /// SizeMetres returns it unchanged.
    /// </summary>
    const int Size = 96;

    /// <summary>
    /// Fixes the layout at two portals with a dungeon gate, so tests built on Make can read
    /// DungeonGate!.Value and expect portals.
    /// </summary>
    static Zone Make(ZoneTier tier, int seed) => ZoneGenerator.Build(tier, seed, new ZoneLayout(2, true), Size, false);

    /// <summary>
    /// Metres times 8 gives the voxel column, since a column is an eighth of a metre; subtracting
    /// the map origin and dividing by CellColumns gives the cell. For example, x = 1.3 floors 10.4
    /// to column 10 before the origin shift. The result is true when that cell is not walled off
    /// from the entry.
    /// </summary>
    static bool Reached(Zone zone, bool[,] beyond, Vector3 at) =>
        !beyond[((int)MathF.Floor(at.X * 8) - zone.Map.OriginVoxelX) / ZoneReachability.CellColumns,
                ((int)MathF.Floor(at.Z * 8) - zone.Map.OriginVoxelZ) / ZoneReachability.CellColumns];

    [Fact]
    public void Z1_same_seed_gives_the_same_zone_and_another_seed_another()
    {
        Zone a = Make(ZoneTier.Fields, 7), b = Make(ZoneTier.Fields, 7), c = Make(ZoneTier.Fields, 8);
        // Flattens the height map row by row: index i reads column i % SizeX of row i / SizeX, so
        // two zones compare element by element.
        int[] Heights(Zone z) => [.. Enumerable.Range(0, z.Map.SizeX * z.Map.SizeZ).Select(i => z.Map.GetHeight(i % z.Map.SizeX, i / z.Map.SizeX))];
        Assert.Equal(Heights(a), Heights(b));
        Assert.Equal(a.Surface, b.Surface);
        Assert.Equal(a.Props, b.Props);
        Assert.Equal(a.Points, b.Points);
        // A different seed has to change at least one column height.
        Assert.NotEqual(Heights(a), Heights(c));
    }

    [Theory]
    [MemberData(nameof(Tiers))]
    public void Z1_every_tier_builds_with_its_portals_gate_and_points_reachable(ZoneTier tier)
    {
        Zone zone = Make(tier, 11);
        Assert.Equal(Size, zone.SizeMetres);
        Assert.Equal(new ZoneLayout(2, true), zone.Layout);
        var beyond = ZoneReachability.Beyond(zone);
        // Collects every portal, the dungeon gate and every point of interest, so each one must
        // lie in a cell the entry's flood reaches.
        var spots = zone.Portals.Select(p => p.Position).Append(zone.DungeonGate!.Value.Position).Concat(zone.PointsOfInterest.Select(p => p.Position));
        foreach (var at in spots) Assert.True(Reached(zone, beyond, at), $"{tier}: {at} is beyond the entry's reach");
        // The trails join markers, and every prop is one the catalog holds.
        Assert.All(zone.Paths, p => Assert.InRange(p.To, 0, zone.Points.Count - 1));
        // A null Def would mean a prop names an id that is missing from the catalog.
        Assert.All(zone.Props, p => Assert.NotNull(p.Def));
    }

    /// <summary>
    /// Returns every ZoneTier value, so the theory runs once per tier.
    /// </summary>
    public static TheoryData<ZoneTier> Tiers() => [.. Enum.GetValues<ZoneTier>()];

    [Fact]
    public void Z1_village_and_gym_build()
    {
        Zone village = VillageGenerator.Generate(ZoneTier.Meadow);
        Assert.Equal(VillageGenerator.SizeMetres, village.SizeMetres);
        Assert.Equal(256, village.Map.StartColumns);
        // Indexes the reachability grid at a quarter of the map's column counts on each axis and
        // expects that cell to be reachable.
        Assert.False(ZoneReachability.Beyond(village)[village.Map.SizeX / 4, village.Map.SizeZ / 4]);
        Zone gym = GymZone.Build();
        Assert.Equal(ZonePointKind.Entry, gym.Entry.Kind);
        Assert.Equal(3, gym.SpawnPoints.Count());
    }

    [Fact]
    public void Z1_no_portals_and_no_dungeon_place_neither()
    {
        // A layout of zero portals and no gate must leave the portal list empty and DungeonGate
        // null.
        Zone zone = ZoneGenerator.Build(ZoneTier.Meadow, 3, new ZoneLayout(0, false), Size, false);
        Assert.Empty(zone.Portals);
        Assert.Null(zone.DungeonGate);
    }

    [Fact]
    public void Z1_landforms_ponds_and_scenery_keep_to_their_ground()
    {
        // The mill hill rises to its top, not to the zone's width; its fields are tilled and sown.
        Zone fields = ZoneGenerator.Build(ZoneTier.Fields, 4, new ZoneLayout(2, true), 128, false);
        // MaxHeight counts layers, and eight layers make a metre, so the peak must lie between 5
        // and 30 metres in a 128 m zone.
        Assert.InRange(fields.Map.MaxHeight / 8f, 5f, 30f);
        Assert.Contains(fields.Props, p => p.Def.Role == ZonePropRole.Crop);
        Assert.Contains(fields.Props, p => p.Def.Id == "zone:windmill");
        // The hill falls off beyond its crown: most of a ring 14 m out lies over a metre below the top.
        Vector3 hill = fields.Points[^1].Position;
        // Samples 36 points, one every 10 degrees (PI/18), on a 14 m circle round the crown. More
        // than 18 of them, that is more than half, must lie over a metre below the crown.
        Assert.True(Enumerable.Range(0, 36).Count(a => IslandGeometry.SurfaceHeight(fields.Map,
            hill.X + (14f * MathF.Cos(a * MathF.PI / 18f)), hill.Z + (14f * MathF.Sin(a * MathF.PI / 18f))) < hill.Y - 1f) > 18);
        // Each riverbed column is dug once, however many bed segments reach it.
        Zone canyon = Make(ZoneTier.Canyon, 4);
        // MinHeight in layers over 8 gives metres, so no column may sink a full metre below layer
        // zero.
        Assert.True(canyon.Map.MinHeight / 8f > -1f);
        // The canyon's landmark stands on its mesa: the top over every terrace, MesaMetres over the terrace it stood on.
        ZoneBiome rock = canyon.Biome;
        // Removing MesaMetres from the landmark's height must land on a terrace level, between
        // zero and the full terrace stack.
        Assert.InRange(canyon.Points[^1].Position.Y - rock.MesaMetres, 0f, rock.Terraces * rock.TerraceMetres);
        Assert.True(canyon.Points[^1].Position.Y > rock.Terraces * rock.TerraceMetres);
        // A meadow holds trees, shrubs and a pond with reeds on its shore, and nothing stands on a trail.
        Zone meadow = ZoneGenerator.Build(ZoneTier.Meadow, 15, new ZoneLayout(2, true), 256, false);
        Assert.Contains(meadow.Props, p => meadow.Biome.Trees.Contains(p.Def.Id));
        Assert.Contains(meadow.Props, p => meadow.Biome.Shrubs.Contains(p.Def.Id));
        // A Special surface column stands for the pond here.
        Assert.Contains(meadow.Surface, s => s == (byte)ZoneSurface.Special);
        Assert.Contains(meadow.Props, p => meadow.Biome.Shore.Contains(p.Def.Id));
        Vector2[] trail = [.. meadow.Paths.SelectMany(t => t.Points).Select(q => new Vector2(q.X, q.Z))];
        // Every prop must stand at least 2 m, measured on the ground plane, from every trail
        // point; the message names the offending prop's id.
        Assert.All(meadow.Props, p => Assert.True(trail.Min(q => Vector2.Distance(q, new(p.Position.X, p.Position.Z))) >= 2f, p.Def.Id));
    }

    [Theory]
    [InlineData(ZoneTier.Blossom)]
    [InlineData(ZoneTier.Wildwood)]
    [InlineData(ZoneTier.Mirefen)]
    public void Z1_wild_crops_grow_as_their_biome_sets_them_and_a_swing_cuts_one(ZoneTier tier)
    {
        Zone zone = ZoneGenerator.Build(tier, 11, new ZoneLayout(2, true), 256, false);
        // Takes the first crop id the biome sets, trying bloom, ring and marsh in that order.
        string crop = zone.Biome.BloomCrop ?? zone.Biome.RingCrop ?? zone.Biome.MarshCrop;
        // Holds indices into zone.Props, not props.
        int[] crops = ZoneCrops.Of(zone);
        int[] wild = [.. crops.Where(i => zone.Props[i].Def.Id == crop)];
        Assert.NotEmpty(wild);
        // Rings stand whole, eight to a ring; the marsh crop stands on the marsh's gravel.
        if (tier == ZoneTier.Wildwood) Assert.Equal(0, wild.Length % 8);
        // Converts each crop's position to a local voxel column in the same way Reached does, then
        // reads that column's surface.
        if (tier == ZoneTier.Mirefen)
            Assert.All(wild, i => Assert.Equal(ZoneSurface.Gravel, zone.SurfaceAt((int)MathF.Floor(zone.Props[i].Position.X * 8) - zone.Map.OriginVoxelX,
                (int)MathF.Floor(zone.Props[i].Position.Z * 8) - zone.Map.OriginVoxelZ)));
        Vector3 at = zone.Props[wild[0]].Position;
        // A sweep starting a metre west of the crop and facing east must include it.
        Assert.Contains(wild[0], ZoneCrops.InSweep(zone, crops, at - Vector3.UnitX, Vector3.UnitX));
    }

    [Fact]
    public void Z1_catalog_holds_every_prop_a_biome_names_once()
    {
        // The catalog must not repeat an id.
        Assert.Equal(ZonePropCatalog.All.Count, ZonePropCatalog.All.Select(d => d.Id).Distinct().Count());
        foreach (var tier in Enum.GetValues<ZoneTier>())
        {
            var b = ZoneBiome.Of(tier);
            // Gathers every prop id the biome names, and checks that IndexOf maps each one to the
            // catalog entry with that same id.
            foreach (var id in b.Trees.Concat(b.Rocks).Concat(b.Plants).Concat(b.Spires).Concat(b.SpikeFields).Concat(b.Shore)
                         .Append(b.Arch).Append(b.Portal).Append(b.DungeonEntrance).Append(b.Islet))
                Assert.Equal(id, ZonePropCatalog.All[ZonePropCatalog.IndexOf(id)].Id);
        }
    }

    [Fact]
    public void PS7_map_image_of_a_generated_zone()
    {
        Zone zone = Make(ZoneTier.Canyon, 2);
        var image = ZoneMapImage.Build(zone);
        // One pixel covers DefaultColumnsPerPixel columns across, and the pixel array holds Width
        // times Height entries.
        Assert.Equal(zone.Map.SizeX / ZoneMapImage.DefaultColumnsPerPixel, image.Width);
        Assert.Equal(image.Width * image.Height, image.Pixels.Length);
        // More than one distinct pixel value shows that the image is not a single flat fill.
        Assert.True(image.Pixels.Distinct().Count() > 1);
    }

    [Fact]
    public void PS7_world_map_lays_each_stage_inside_its_territory()
    {
        var map = WorldMap.Layout(new ZoneRules(40, 30, 2, 1, 4, "kill", [], []));
        // A point is inside an outline when a ray from it crosses the outline an odd number of times.
        static bool Inside(IReadOnlyList<Vector2> o, Vector2 p) => Enumerable.Range(0, o.Count).Count(i =>
            (o[i].Y > p.Y) != (o[(i + 1) % o.Count].Y > p.Y)
            && p.X < o[i].X + (p.Y - o[i].Y) / (o[(i + 1) % o.Count].Y - o[i].Y) * (o[(i + 1) % o.Count].X - o[i].X)) % 2 == 1;
        Assert.NotEmpty(map.Nodes);
        // Each node's centre must lie inside at least one outline of the region it names.
        Assert.All(map.Nodes, n => Assert.Contains(map.Regions[n.Region].Outlines, o => Inside(o, n.Centre)));
    }
}
