/*
 * Renders a zone into one packed 32-bit pixel array for the map in several passes. Columns are
 * first averaged into pixels, giving a colour, a ground height in metres and an unreachable share
 * for each. The colours are then shaded by hillshade and by height relative to the entry. Every
 * prop's ground shadow is painted, and after that every prop shape in layer order. Last, the
 * blurred unreachable share darkens each pixel toward night before packing. Each pass reads only
 * arrays the previous pass has finished, so rows inside one pass can run in parallel.
 */
using System.Numerics;

using Game.Core.Terrain;
using Game.Core.Zones;

using MathF = System.MathF;

namespace Game.Core.Presentation;

/// <summary>
/// A zone top-down as one plain pixel image: each pixel the averaged colour of its columns' surfaces, shaded by its
/// terrain's altitude and hillshade, each prop as its own ground-shadowed shape, and everywhere the player cannot
/// reach darkened toward night.
///
/// Map-only chrome, so it never reaches the deterministic simulation: built once per zone, shared, never mutated.
/// </summary>
public sealed class ZoneMapImage
{
    /// <summary>The natural downsample: a pixel per 50cm of map (4 columns each way).</summary>
    public const int DefaultColumnsPerPixel = 4;

    /// <summary>The hillshade's weight and the darkest and brightest it may take a column.</summary>
    private const float Relief = 0.9f;
    /// <summary>
    /// A flat column's shade is exactly 1; the clamp keeps steep sunlit or shadowed faces within
    /// half to 1.3 times their colour.
    /// </summary>
    private const float MinShade = 0.5f;
    private const float MaxShade = 1.3f;

    /// <summary>How far altitude shows on the map, and the height above or below the entry it makes the most of:
    /// high country brightens over the entry, low country dims.</summary>
    private const float Elevation = 0.08f;
    /// <summary>
    /// A column 8 m above the entry gets 1 + 0.08 * 0.5 = 1.04; anything 16 m or more away
    /// saturates at ±8%.
    /// </summary>
    private const float ElevationRange = 16f;

    /// <summary>How far each layer's ground shadow is cast: low props, rocks, trees.</summary>
    private static readonly float[] ShadowMetres = [0.3f, 0.6f, 0.8f];

    /// <summary>How much of a covered column's colour survives, and how far toward night it is drawn.</summary>
    private const float BeyondDim = 0.3f;
    /// <summary>
    /// A fully covered pixel ends as 0.4 * 0.3 = 0.12 of its colour plus 0.6 of Night.
    /// </summary>
    private const float BeyondNight = 0.6f;
    /// <summary>
    /// Light comes from negative x and z, the image's upper left; its Y component is about 0.75
    /// after normalising, and the hillshade subtracts that so level ground is unshaded.
    /// </summary>
    private static readonly Vector3 Light = Vector3.Normalize(new Vector3(-1f, 1.6f, -1f));
    private static readonly Vector3 Night = Hex(0x121827u);

    /// <summary>The graded edge's width around the unreachable ground.</summary>
    private const float EdgeRoundMetres = 1f;

    /// <summary>The ground a shape's shadow darkens, and the light a shape's upper-left side takes.</summary>
    private const float ShadowShade = 0.68f;
    /// <summary>
    /// Scales the tilt term in Paint, so the upper-left side gains up to 16% and the lower-right
    /// side loses up to 16%.
    /// </summary>
    private const float Highlight = 0.16f;
    /// <summary>How dark a shape's rim, within a pixel of its edge, is drawn.</summary>
    private const float RimShade = 0.72f;

    /// <summary>The layers a shape is drawn in, lowest first.</summary>
    private const int Low = 0;
    /// <summary>
    /// These values index ShadowMetres, so they must stay 0 to 2 in that array's order.
    /// </summary>
    private const int Rocks = 1;
    private const int Trees = 2;

    /// <summary>The smallest plant, in metres across, that still shows as a shape.</summary>
    private const float SmallestPlant = 1.5f;

    /// <summary>
    /// Min and Max are world x,z corners in metres; Layer picks both the shadow offset and the draw
    /// order.
    /// </summary>
    private readonly record struct Shape(
        Vector2 Min,
        Vector2 Max,
        bool Round,
        Vector3 Colour,
        int Layer);

    private ZoneMapImage(
        int width,
        int height,
        uint[] pixels,
        float metresPerPixel,
        Vector2 origin)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
        MetresPerPixel = metresPerPixel;
        Origin = origin;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Row-major, index x + Width * y, one packed colour per pixel in the layout Pack produces.
    /// </summary>
    public uint[] Pixels { get; }

    public float MetresPerPixel { get; }

    /// <summary>World x, z of the image's corner pixel edge.</summary>
    public Vector2 Origin { get; }

    /// <summary>A world x,z as pixel coordinates (top-left origin like the image).</summary>
    public Vector2 PixelOf(float x, float z)
    {
        // The inverse of Build's mapping: at the default 0.5 m per pixel, a point 3 m past Origin
        // on x lands at pixel x 6.
        return (new Vector2(x, z) - Origin) / MetresPerPixel;
    }

    /// <summary>How many columns wide a pixel must be for the map to fit <paramref name="maxSide"/>.</summary>
    public static int ColumnsPerPixelFor(Zone zone, int maxSide)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSide, 1);
        // The longer map side decides, so the image fits maxSide both ways.
        var largest = Math.Max(zone.Map.SizeX, zone.Map.SizeZ);
        // Ceiling division, never below the default: 2000 columns at maxSide 256 gives (2000 +
        // 255) / 256 = 8; 600 columns gives 3, raised to 4.
        return Math.Max(DefaultColumnsPerPixel, (largest + maxSide - 1) / maxSide);
    }

    /// <summary>Paints <paramref name="zone"/> at <paramref name="columnsPerPixel"/> columns to an image's pixel.</summary>
    public static ZoneMapImage Build(Zone zone, int columnsPerPixel = DefaultColumnsPerPixel)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentOutOfRangeException.ThrowIfLessThan(columnsPerPixel, 1);
        var map = zone.Map;
        var count = columnsPerPixel;
        // Ceiling division, so a partial block of columns at the far edge still gets a pixel: 10
        // columns at 4 per pixel gives 3 pixels.
        var width = (map.SizeX + count - 1) / count;
        var height = (map.SizeZ + count - 1) / count;
        // Positions are in metres and one column is an eighth of one, so 4 columns per pixel is
        // 0.5 m.
        var metres = count / 8f;
        var origin = new Vector2(map.OriginVoxelX, map.OriginVoxelZ) / 8f;
        var materials = CoreMaterials.CreateRegistry();
        var palette = zone.Biome.Palette(materials);
        var surfaces = SurfaceColours(palette, materials);
        // Indexed by columnsPerCell-sized cells, not by columns.
        var beyond = ZoneReachability.Beyond(zone);
        // Each reachability cell spans 2 by 2 columns, so column (5, 7) reads cell (2, 3).
        var columnsPerCell = 2;

        // Per pixel, the averaged colour of its columns' surfaces, the averaged ground height for the hillshade,
        // and the share of its columns that lie beyond reach.
        var colors = new Vector3[width * height];
        var ground = new float[width * height];
        var outside = new float[width * height];
        // Each row writes only its own pixels in the three arrays, so rows run in parallel without
        // locking.
        Parallel.For(
            0,
            height,
            y =>
            {
                for (var x = 0; x < width; x++)
                {
                    var sum = Vector3.Zero;
                    long heightSum = 0;
                    var covered = 0;
                    var visited = 0;

                    // The Min bounds clip the last row and column of pixels to the map, so an edge
                    // pixel averages only the columns that exist.
                    for (var z = y * count; z < Math.Min(y * count + count, map.SizeZ); z++)
                    {
                        for (var col = x * count; col < Math.Min(x * count + count, map.SizeX); col++)
                        {
                            var index = zone.Surface[col + (map.SizeX * z)];
                            // A surface class outside the table falls back to the first entry
                            // rather than throwing.
                            sum += index < surfaces.Length ? surfaces[index] : surfaces[0];
                            heightSum += map.GetHeight(col, z);
                            if (beyond[col / columnsPerCell, z / columnsPerCell])
                            {
                                covered++;
                            }

                            // Counts every column visited, covered or not; since x < width always
                            // leaves at least one column, the divisions below never see zero.
                            visited++;
                        }
                    }

                    var pixel = x + (width * y);
                    colors[pixel] = sum / visited;
                    // Averaged and divided by 8 onto the same metre scale as metres and the entry
                    // height.
                    ground[pixel] = heightSum / (float)visited / 8f;
                    // The fraction of the pixel's columns in unreachable cells, from 0 to 1;
                    // RoundOff blurs it later.
                    outside[pixel] = covered / (float)visited;
                }
            });

        // The entry's height is the reference level for the elevation tint.
        var entry = zone.Entry.Position.Y;
        Parallel.For(
            0,
            height,
            y =>
            {
                for (var x = 0; x < width; x++)
                {
                    // Central differences over two pixels give rise per metre; at the image edge
                    // Ground clamps, so the difference spans one pixel but is still divided by
                    // two.
                    var slopeX = (Ground(x + 1, y) - Ground(x - 1, y)) / (2f * metres);
                    var slopeZ = (Ground(x, y + 1) - Ground(x, y - 1)) / (2f * metres);
                    // Ground rising toward +x tilts the normal toward -x, the light's side, so
                    // such slopes brighten.
                    var normal = Vector3.Normalize(new Vector3(-slopeX, 1f, -slopeZ));
                    var dot = Vector3.Dot(normal, Light);
                    // dot equals Light.Y on level ground, so shade is 1 there and moves with the
                    // deviation, weighted by Relief.
                    var shade = Math.Clamp(1f + Relief * (dot - Light.Y), MinShade, MaxShade);
                    // Multiplies onto the hillshade, so both effects compound; the clamp caps the
                    // tint at ±Elevation.
                    shade *= 1f + Elevation * Math.Clamp((Ground(x, y) - entry) / ElevationRange, -1f, 1f);
                    colors[x + (width * y)] *= shade;
                }

                // Reads only the finished ground array, so neighbouring rows can be read while
                // other rows are written.
                float Ground(int x, int y) => ground[Math.Clamp(x, 0, width - 1) + (width * Math.Clamp(y, 0, height - 1))];
            });

        // The colour for structural boxes and for props whose look has no colour of its own.
        var rock = Colour(materials, palette.Rock);

        // Materialised once because it is walked twice, first for shadows and then for shapes.
        var shapes = zone.Props.SelectMany(prop => ShapesOf(prop, rock)).ToList();

        // Every shadow is painted before any shape, so shadows darken only ground and earlier
        // shadows and never sit on top of another prop.
        foreach (var shape in shapes)
        {
            // Shifted toward +x and +z, the lower right, away from the light; tree shadows fall
            // 0.8 m away.
            var cast = new Vector2(ShadowMetres[shape.Layer]);
            Paint(colors, width, height, origin, metres, shape with { Min = shape.Min + cast, Max = shape.Max + cast }, shadow: true);
        }
        // OrderBy is stable, so within a layer props keep their listed order and trees cover
        // rocks, which cover low props.
        foreach (var shape in shapes.OrderBy(s => s.Layer))
        {
            Paint(colors, width, height, origin, metres, shape, shadow: false);
        }

        // The unreachable ground's edge, graded rather than binary, so the dark never shows a stepped silhouette.
        outside = RoundOff(outside, width, height, Math.Max(1, (int)MathF.Round(EdgeRoundMetres / metres)));

        // A single sequential pass, since each pixel depends only on its own entries.
        var pixels = new uint[width * height];
        for (var pixel = 0; pixel < pixels.Length; pixel++)
        {
            // The night colour is taken from the pixel's own darkened colour, so covered ground
            // keeps a trace of its surface.
            var dark = Vector3.Lerp(colors[pixel] * BeyondDim, Night, BeyondNight);
            // outside 0 leaves the colour untouched and 1 gives the full dark; values in between
            // blend linearly.
            pixels[pixel] = Pack(Vector3.Lerp(colors[pixel], dark, outside[pixel]));
        }

        // The origin and metres per pixel passed here make PixelOf match the painted pixels.
        return new ZoneMapImage(width, height, pixels, metres, origin);
    }

    /// <summary>Two separable box passes (along x, then z), then a smoothstep: the graded edge with no visible steps.</summary>
    private static float[] RoundOff(float[] share, int width, int height, int radius)
    {
        // Equal weights over 2 * radius + 1 samples; at the default 0.5 m per pixel the radius is
        // round(1 / 0.5) = 2, a 5-pixel window.
        var box = 1f / (2 * radius + 1);
        var across = new float[share.Length];
        var rounded = new float[share.Length];
        // First pass averages along each row, clamping at the edges so border pixels repeat
        // outward.
        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                var sum = 0f;
                for (var k = -radius; k <= radius; k++)
                {
                    sum += share[Math.Clamp(x + k, 0, width - 1) + (width * y)];
                }
                across[x + (width * y)] = sum * box;
            }
        });
        // Second pass averages the row results down each column; both passes together give a full
        // square box average.
        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                var sum = 0f;
                for (var k = -radius; k <= radius; k++)
                {
                    sum += across[x + (width * Math.Clamp(y + k, 0, height - 1))];
                }
                // Remaps the averaged share so below 0.3 is fully clear and above 0.7 fully dark:
                // a share of 0.6 gives t = 0.75 and then 0.84, while 0.5 stays 0.5.
                var t = Math.Clamp(((sum * box) - BeyondDim) / 0.4f, 0f, 1f);
                rounded[x + (width * y)] = t * t * (3f - 2f * t);
            }
        });
        return rounded;
    }

    /// <summary>Each surface class's colour: a material's authored value straight, with the base and stream
    /// surfaces blended a little toward each other's end.</summary>
    private static Vector3[] SurfaceColours(ZonePalette palette, MaterialRegistry materials)
    {
        // Reads the material's colour through Colour, which takes red from the low byte.
        Vector3 Of(MaterialId id) => Colour(materials, id);
        var top = Of(palette.Top);
        var lush = Of(palette.Lush);

        // The position in this array is the surface class stored in zone.Surface: entry 0 is top
        // pulled 15% toward lush, entry 3 the reverse, and entry 10 plain lush.
        return [
            Vector3.Lerp(top, lush, 0.15f),
            Of(palette.Trail),
            Of(palette.Special),
            Vector3.Lerp(lush, top, 0.15f),
            Of(palette.ForestFloor),
            Of(palette.Gravel),
            Of(palette.Rock),
            Of(palette.RockDark),
            Of(palette.RockLight),
            Of(palette.MossRock),
            lush
        ];
    }

    /// <summary>Each prop's colour, layer and the share of its footprint its shape covers.</summary>
    private static readonly Dictionary<string, (uint? Color, int Layer, float Scale)> Looks = new()
    {
        ["zone:oak"] = (0x3B7A34u, Trees, 0.88f),
        ["zone:pine"] = (0x2D6439u, Trees, 0.9f),
        ["zone:pine_tall"] = (0x2D6439u, Trees, 0.9f),
        ["zone:pine_short"] = (0x2D6439u, Trees, 0.9f),
        ["zone:cactus"] = (0x5B8A3Bu, Trees, 0.9f),
        ["zone:dead_tree"] = (0x6E5139u, Trees, 0.7f),
        ["zone:charred_tree"] = (0x312C2Bu, Trees, 0.7f),
        ["zone:shrub"] = (0x427A33u, Low, 0.8f),
        ["zone:desert_shrub"] = (0x8A8142u, Low, 0.8f),
        ["zone:ash_shrub"] = (0x5D5652u, Low, 0.8f),
        ["zone:moss_boulder"] = (0x7F8B72u, Low, 0.85f),
        ["zone:sandstone_boulder"] = (0xC4834Fu, Low, 0.85f),
        ["zone:ash_boulder"] = (0x6C6662u, Low, 0.85f),
        ["zone:obsidian"] = (0x3B3247u, Low, 0.75f),
        ["zone:obsidian_spire"] = (0x3B3247u, Rocks, 0.7f),
        ["zone:fallen_log"] = (0x6E4B2Du, Low, 0.9f),
        ["zone:stump"] = (0x6E5139u, Low, 0.25f),
        ["zone:sand_spire_short"] = (0xE8B07Au, Trees, 0.75f),
        ["zone:sand_spire"] = (0xE8B07Au, Trees, 0.75f),
        ["zone:sand_spire_tall"] = (0xE8B07Au, Trees, 0.75f),
        ["zone:crop_wheat"] = (0xE3C064u, Low, 1f),
        ["zone:crop_flax"] = (0x6F98C8u, Low, 1f),
        ["zone:hedge"] = (0x3E7A2Eu, Low, 0.95f),
        ["zone:fence"] = (0x8A6A44u, Low, 0.6f),
        ["zone:haystack"] = (0xE3C064u, Rocks, 0.85f),
        ["zone:scarecrow"] = (0x8A6A44u, Low, 0.4f),
        ["zone:windmill"] = (0xB5A88Cu, Trees, 0.6f),
        ["zone:hive_tree"] = (0xE58FBCu, Trees, 0.85f),
        ["zone:blossom_tree"] = (0xE58FBCu, Trees, 0.88f),
        ["zone:bee_skep"] = (0xD9B45Au, Low, 0.85f),
        ["zone:elderheart"] = (0x2A5A26u, Trees, 0.9f),
        ["zone:dark_oak"] = (0x2A5A26u, Trees, 0.88f),
        ["zone:fenwatch"] = (0x6E5E44u, Trees, 0.9f),
        ["zone:willow"] = (0x6E8A3Eu, Trees, 0.88f),
        ["zone:bog_snag"] = (0x5E5650u, Trees, 0.7f),
        ["zone:lily_pads"] = (0x4E7A34u, Low, 0.8f),
        ["zone:sunstep_temple"] = (0x9A9478u, Trees, 0.85f),
        ["zone:jungle_tree"] = (0x2E7A2Au, Trees, 0.9f),
        ["zone:palm"] = (0x4E9A2Eu, Trees, 0.7f),
        ["zone:ruin_pillar"] = (0x9A9478u, Rocks, 0.8f),
        ["zone:elephant_ear"] = (0x3E8A2Au, Low, 0.8f),
        ["zone:frostfang"] = (0x7EB6DCu, Trees, 0.85f),
        ["zone:snow_pine"] = (0x2A5E46u, Trees, 0.85f),
        ["zone:snow_pine_tall"] = (0x2A5E46u, Trees, 0.85f),
        ["zone:snow_pine_short"] = (0x2A5E46u, Trees, 0.85f),
        ["zone:frost_snag"] = (0x8A847Au, Trees, 0.7f),
        ["zone:snow_boulder"] = (0x9AA2AEu, Rocks, 0.8f),
        ["zone:ice_shard"] = (0x7EB6DCu, Rocks, 0.8f),
        ["zone:ice_spire"] = (0x7EB6DCu, Rocks, 0.85f),
        ["zone:heartgeode"] = (0x8A6AD8u, Trees, 0.85f),
        ["zone:amethyst_column"] = (0x8A6AD8u, Trees, 0.8f),
        ["zone:stalagmite"] = (0x6E6880u, Trees, 0.75f),
        ["zone:stalagmite_tall"] = (0x6E6880u, Trees, 0.8f),
        ["zone:cave_boulder"] = (0x5E586Eu, Rocks, 0.8f),
        ["zone:glimmer_spire"] = (0x5AB8D8u, Rocks, 0.85f),
        ["zone:crystal_cluster"] = (0x8A6AD8u, Rocks, 0.8f),
        ["zone:anchorstone"] = (0x6CBA48u, Trees, 0.85f),
        ["zone:wind_pine"] = (0x2E6A3Au, Trees, 0.85f),
        ["zone:sky_boulder"] = (0xB0A898u, Rocks, 0.8f),
        ["zone:sky_islet"] = (0x8C8476u, Rocks, 0.7f),
        ["zone:riven_spire"] = (0x8E6ACCu, Trees, 0.85f),
        ["zone:hollow_tree"] = (0x8A8290u, Trees, 0.85f),
        ["zone:hollow_boulder"] = (0x3E3846u, Rocks, 0.8f),
        ["zone:hollow_shard"] = (0x3E3846u, Rocks, 0.7f),
        ["zone:oak_round"] = (0x4A9238u, Trees, 0.88f),
        ["zone:oak_tall"] = (0x3B7A34u, Trees, 0.88f),
        ["zone:dark_oak_round"] = (0x2A5A26u, Trees, 0.88f),
        ["zone:dark_oak_tall"] = (0x245222u, Trees, 0.88f),
        ["zone:blossom_tree_white"] = (0xE8D4DEu, Trees, 0.88f),
        ["zone:cactus_candelabra"] = (0x5B8A3Bu, Trees, 0.9f),
        ["zone:dead_tree_forked"] = (0x6E5139u, Trees, 0.7f),
        ["zone:charred_tree_forked"] = (0x312C2Bu, Trees, 0.7f),
        ["zone:bog_snag_forked"] = (0x5E5650u, Trees, 0.7f),
        ["zone:frost_snag_forked"] = (0x8A847Au, Trees, 0.7f),
        ["zone:willow_leaning"] = (0x7A9442u, Trees, 0.88f),
        ["zone:wind_pine_forked"] = (0x2E6A3Au, Trees, 0.85f),
        ["zone:hollow_tree_bent"] = (0x8A8290u, Trees, 0.85f),
        ["zone:kapok"] = (0x5E9A2Eu, Trees, 0.9f),
        ["zone:strangler_fig"] = (0x1E4A1Cu, Trees, 0.9f),
        ["zone:banana"] = (0x5EA83Au, Trees, 0.8f),
        ["zone:twin_palm"] = (0x4E9A2Eu, Trees, 0.7f)
    };

    /// <summary>A prop's shapes: a structure's low boxes in rock colour, or one round shape in the prop's own look;
    /// none for plants without a look or too small to read.</summary>
    private static IEnumerable<Shape> ShapesOf(ZoneProp prop, Vector3 rock)
    {
        // Role decides between square structural boxes and one round shape; Looks only refines the
        // round case.
        var def = prop.Def;
        var centre = new Vector2(prop.Position.X, prop.Position.Z);

        switch (def.Role)
        {
            case ZonePropRole.Rock:
            case ZonePropRole.Snow:
            case ZonePropRole.Ice:
            case ZonePropRole.Cave:
            case ZonePropRole.Ruin:
            case ZonePropRole.Tower:
                // Each of the prop's own boxes that starts near the ground; parts high above it are left out.
                foreach (var box in prop.WorldBoxes())
                {
                    // Keeps boxes whose bottom lies less than 2.5 m above the prop's base, so
                    // parts standing on the ground show and parts raised above it are dropped.
                    if (box.Min.Y - prop.Position.Y < 2.5f)
                    {
                        yield return new Shape(new Vector2(box.Min.X, box.Min.Z), new Vector2(box.Max.X, box.Max.Z), Round: false, rock, Rocks);
                    }
                }
                yield break;
        }

        // An odd Quarter swaps the footprint's x and z extents, as a quarter turn does.
        var size = prop.Quarter % 2 == 0 ? new Vector2(def.Size.X, def.Size.Z) : new Vector2(def.Size.Z, def.Size.X);

        // An unlisted plant draws nothing, an unlisted tree takes the oak look, and any other
        // unlisted role gets a rock-coloured shape in the Rocks layer.
        if (!Looks.TryGetValue(def.Id, out var look))
        {
            if (def.Role == ZonePropRole.Plant)
            {
                yield break;
            }

            look = def.Role != ZonePropRole.Tree
                ? ((uint?)null, Rocks, 0.85f)
                : (0x3B7A34u, Trees, 0.88f);
        }

        // Applies to listed plants too: a plant narrower than 1.5 m on both axes is dropped.
        if (def.Role == ZonePropRole.Plant && MathF.Max(size.X, size.Y) < SmallestPlant)
        {
            yield break;
        }

        // Shape size is the footprint times Scale, centred on the prop: a 4 m footprint at 0.88
        // spans 3.52 m.
        var half = size * look.Scale / 2f;
        var min = centre - half;
        var max = centre + half;

        // A null look colour means rock; a listed colour is read as 0xRRGGBB.
        yield return new Shape(min, max, Round: true, look.Color is { } color ? Hex(color) : rock, look.Layer);
    }

    /// <summary>Paints one shape's pixels: its ground shadow, or its own colour lit from the upper left with a
    /// darker rim.</summary>
    private static void Paint(Vector3[] colors, int width, int height, Vector2 origin, float metres, Shape shape, bool shadow)
    {
        // World metres to pixel coordinates, using the same mapping as PixelOf.
        var min = (shape.Min - origin) / metres;
        var max = (shape.Max - origin) / metres;
        var centre = (min + max) / 2f;
        // At least half a pixel each way, so a shape smaller than a pixel still covers about one.
        var half = Vector2.Max((max - min) / 2f, new Vector2(0.5f));

        // One pixel of margin past the shape for the antialiased edge, clipped to the image; a
        // shape wholly outside gives an empty range.
        var x0 = Math.Max(0, (int)MathF.Floor(min.X) - 1);
        var y0 = Math.Max(0, (int)MathF.Floor(min.Y) - 1);
        var x1 = Math.Min(width - 1, (int)MathF.Ceiling(max.X) + 1);
        var y1 = Math.Min(height - 1, (int)MathF.Ceiling(max.Y) + 1);

        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                // Samples at the pixel centre.
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // Scaled so the shape's edge lies at length 1, which is what the ellipse test and
                // the tilt expect.
                var rel = (p - centre) / half;
                // Distance inside the shape's edge, in pixels: an ellipse for a round shape, a box for a square one.
                var inside = shape.Round
                    ? (1f - rel.Length()) * MathF.Min(half.X, half.Y)
                    : MathF.Min(half.X - MathF.Abs(p.X - centre.X), half.Y - MathF.Abs(p.Y - centre.Y));

                // The share of the pixel the shape covers, antialiased over the last pixel of its edge.
                var covered = Math.Clamp(inside + 0.5f, 0f, 1f);
                // Pixels in the margin that the shape never reaches are left untouched.
                if (covered <= 0f)
                {
                    continue;
                }

                ref var pixel = ref colors[x + (width * y)];
                // A shadow only multiplies the existing colour, so overlapping shadows darken
                // further.
                if (shadow)
                {
                    // Full coverage leaves 0.68 of the colour; a pixel half covered at the edge
                    // keeps 0.84.
                    pixel *= 1f - ((1f - ShadowShade) * covered);
                    continue;
                }

                // Lit a little from the upper left, against the shadow's cast, with the outermost pixel darker.
                var tilt = Math.Clamp(-(rel.X + rel.Y) * 0.7071f, -1f, 1f);
                // tilt is +1 toward the upper-left corner and -1 toward the lower right; pixels
                // less than a pixel inside the edge also take RimShade.
                var shaded = shape.Colour * (1f + (Highlight * tilt)) * (inside < 1f ? RimShade : 1f);

                // Blends by coverage, so an edge pixel at distance 0 gets half the shape colour
                // over half the ground.
                pixel = Vector3.Lerp(pixel, shaded, covered);
            }
        }
    }

    /// <summary>
    /// Converts a material's colour into the 0 to 1 RGB that the blending uses.
    /// </summary>
    private static Vector3 Colour(MaterialRegistry materials, MaterialId id)
    {
        var rgba = materials[id].ColorRgba;
        // Red is read from the low byte and the high alpha byte is ignored, the same layout Pack
        // writes.
        return new Vector3(rgba & 0xFFu, (rgba >> 8) & 0xFFu, (rgba >> 16) & 0xFFu) / 255f;
    }

    /// <summary>
    /// The opposite byte order to Colour: the literals in Looks and Night carry red in the high
    /// byte.
    /// </summary>
    private static Vector3 Hex(uint rgb) => new Vector3((rgb >> 16) & 0xFFu, (rgb >> 8) & 0xFFu, rgb & 0xFFu) / 255f;

    private static uint Pack(Vector3 rgb)
    {
        // Rounds to the nearest step and clamps, so shading above 1 saturates at 255 rather than
        // wrapping.
        uint Channel(float value) => (uint)Math.Clamp(MathF.Round(value * 255f), 0f, 255f);
        // Alpha is always 255, with red in the low byte, which is R, G, B, A byte order on a
        // little-endian machine.
        return 0xFF00_0000u | (Channel(rgb.Z) << 16) | (Channel(rgb.Y) << 8) | Channel(rgb.X);
    }
}
