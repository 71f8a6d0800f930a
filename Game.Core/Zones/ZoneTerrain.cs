/*
 * Turns a zone's height map into averaged levels of detail, then gives each level skirt heights no
 * higher than the lowest surface beneath any of its cells. For one chunk of a level, Tiles lists
 * the 32-voxel tiles worth meshing and FillPadded paints each tile with a one-voxel rim from the
 * palette. Build must run first: Skirt, Tiles and FillPadded all read skirts that only Build
 * assigns.
 */
namespace Game.Core.Zones;

/// <summary>The decoded heightmap of a zone, coarsened for distant chunks.</summary>
public static class ZoneTerrain
{
    /// <summary>A chunk's length in metres.</summary>
    public const int ChunkMetres = 16;

    /// <summary>A chunk's length in fine columns.</summary>
    public const int ChunkColumns = 128;

    /// <summary>A tile's length in voxels along each axis.</summary>
    private const int TileVoxels = 32;

    /// <summary>The scales of the levels of detail, finest first.</summary>
    public static readonly IReadOnlyList<int> Scales = [1, 2, 4];

    /// <summary>How many LODs a zone's terrain has: <see cref="Scales"/>'s length.</summary>
    public static int Levels => Scales.Count;

    /// <summary>
    /// The zone's levels of detail, finest first: scale n is the mean of its n × n fine columns, and every level
    /// carries the <see cref="Level.Skirt"/> table of the lowest surface, fine or of any level, under each of its
    /// cells, so coarse geometry never floats over a crater.
    /// </summary>
    /// <exception cref="ArgumentException">The map is not a whole number of chunks across.</exception>
    public static Level[] Build(Zone zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var map = zone.Map;
        if (map.SizeX != map.SizeZ || map.SizeX % ChunkColumns != 0)
            throw new ArgumentException("Zone maps are square and a whole number of chunks.", nameof(zone));

        var fine = map.SizeX;
        var levels = Scales.Select(scale => Downsample(zone, scale)).ToArray();
        // Holds, per fine column, the lowest height in fine units across the fine map and every
        // level. A scale-2 height of 5 counts as 10.
        var lowest = new int[fine * fine];
        // Each parallel row writes only its own slice of lowest, so no locking is needed.
        Parallel.For(0, fine, z =>
        {
            for (var x = 0; x < fine; x++)
            {
                var low = map.GetHeight(x, z);
                // Dividing by the scale maps a fine column to the coarse cell that covers it.
                foreach (var level in levels) low = Math.Min(low, level.Height(x / level.Scale, z / level.Scale) * level.Scale);
                lowest[x + fine * z] = low;
            }
        });

        foreach (var level in levels)
        {
            var scale = level.Scale;
            var size = level.Size;
            var skirts = new int[size * size];
            for (var z = 0; z < size; z++)
                for (var x = 0; x < size; x++)
                {
                    var low = int.MaxValue;
                    for (var dz = 0; dz < scale; dz++)
                        for (var dx = 0; dx < scale; dx++)
                            low = Math.Min(low, lowest[x * scale + dx + fine * (z * scale + dz)]);
                    // Floor division keeps a skirt from rising above the low point: 7 at scale 4
                    // gives 1, and -5 gives -2. The result is never below the level's floor.
                    skirts[x + size * z] = Math.Max(level.BaseY, FloorDiv(low, scale));
                }
            level.Skirts = skirts;
        }
        return levels;
    }

    private static Level Downsample(Zone zone, int scale)
    {
        var map = zone.Map;
        var fine = map.SizeX;
        var size = fine / scale;
        // The floor is floor-divided so that negative floors round downward too.
        var baseY = FloorDiv(map.BaseY, scale);
        var heights = new int[size * size];
        var surface = new byte[size * size];
        Parallel.For(0, size, z =>
        {
            for (var x = 0; x < size; x++)
            {
                long sum = 0;
                for (var dz = 0; dz < scale; dz++)
                    for (var dx = 0; dx < scale; dx++)
                        sum += map.GetHeight(x * scale + dx, z * scale + dz);
                // The mean fine height is divided again by the scale to give coarse voxels. At
                // scale 2, heights 10, 11, 12 and 13 give 11.5, then 5.75, which rounds to 6.
                // MathF.Round sends halves to the even neighbour. Each column keeps at least one
                // voxel above the floor.
                heights[x + size * z] = Math.Max(baseY + 1, (int)MathF.Round((float)sum / (scale * scale) / scale));
                // Each cell takes the surface at its centre fine column, offset by half the scale,
                // which is no offset at scale 1.
                surface[x + size * z] = zone.Surface[x * scale + scale / 2 + fine * (z * scale + scale / 2)];
            }
        });
        return new Level(scale, size, baseY, heights, surface);
    }

    /// <summary>The chunks along one side: each chunk is <see cref="ChunkColumns"/> fine columns wide whatever the level.</summary>
    public static int ChunksPerSide(Zone zone) => zone.Map.SizeX / ChunkColumns;

    public sealed class Level
    {
        /// <summary>
        /// Stays empty until Build assigns it, so Skirt reads before then fail.
        /// </summary>
        internal int[] Skirts { get; set; } = [];

        internal Level(int scale, int size, int baseY, int[] heights, byte[] surface)
        {
            (Scale, Size, BaseY, Heights, Surface) = (scale, size, baseY, heights, surface);
        }

        public int Scale { get; }

        public int Size { get; }

        public int BaseY { get; }

        public int[] Heights { get; }

        public byte[] Surface { get; }

        /// <summary>
        /// Heights, skirts and surfaces all lie row by row, x fastest.
        /// </summary>
        public int Height(int x, int z) => Heights[x + Size * z];

        public int Skirt(int x, int z) => Skirts[x + Size * z];
    }

    /// <summary>
    /// One level's chunk tiling: the tiles of 32 voxels a side, from the floor up to the highest surface read one
    /// column past the tile on each side, bar those wholly below the lowest such surface other than the floor's own.
    /// </summary>
    public static List<(int X, int Y, int Z)> Tiles(Level level, int chunkX, int chunkZ)
    {
        ArgumentNullException.ThrowIfNull(level);
        // A chunk is 128, 64 or 32 cells wide at scales 1, 2 and 4. At scale 4 it is exactly one
        // tile.
        var columns = ChunkColumns / level.Scale;
        var x0 = chunkX * columns;
        var z0 = chunkZ * columns;
        var tiles = new List<(int X, int Y, int Z)>();
        for (var z = z0; z < z0 + columns; z += TileVoxels)
            for (var x = x0; x < x0 + columns; x += TileVoxels)
            {
                var lo = int.MaxValue;
                var hi = int.MinValue;
                // The scan covers 34 by 34 columns, one past the tile on each side, so faces at
                // the seam get their neighbours' heights.
                for (var dz = z - 1; dz <= z + TileVoxels; dz++)
                    for (var dx = x - 1; dx <= x + TileVoxels; dx++)
                    {
                        var h = PaddedHeight(level, x0, z0, columns, dx, dz);
                        lo = Math.Min(lo, h);
                        hi = Math.Max(hi, h);
                    }
                // A tile is kept if it starts at the floor or if its top reaches the lowest
                // scanned surface. With floor 0, lowest 70 and highest 100, the tiles at 0, 64 and
                // 96 are kept, and the one at 32 lies wholly buried and is skipped.
                for (var y = level.BaseY; y < hi; y += TileVoxels)
                    if (y - 1 < level.BaseY || y + TileVoxels >= lo)
                        tiles.Add((x, y, z));
            }
        return tiles;
    }

    /// <summary>
    /// A tile of 32 voxels a side with a one voxel rim all round, painted by the palette from the floor up to
    /// each column's surface: columns inside the chunk at their own height and surface, those past it at the skirt.
    /// </summary>
    public static void FillPadded(Level level, ZonePalette palette, int chunkX, int chunkZ,
        int x0, int y0, int z0, Span<ushort> destination)
    {
        ArgumentNullException.ThrowIfNull(level);
        const int side = TileVoxels + 2;
        const int plane = side * side;
        if (destination.Length != plane * side)
            throw new ArgumentException($"The padded copy holds {plane * side} voxels, not {destination.Length}.", nameof(destination));

        var columns = ChunkColumns / level.Scale;
        var cx0 = chunkX * columns;
        var cz0 = chunkZ * columns;
        var scale = level.Scale;
        // Clearing first leaves off-map columns and the air above each surface at zero.
        destination.Clear();
        for (var lz = 0; lz < side; lz++)
            for (var lx = 0; lx < side; lx++)
            {
                var gx = x0 + lx - 1;
                var gz = z0 + lz - 1;
                if ((uint)gx >= (uint)level.Size || (uint)gz >= (uint)level.Size) continue;
                var own = gx >= cx0 && gx < cx0 + columns && gz >= cz0 && gz < cz0 + columns;
                // Columns outside the chunk stand at their skirt, as crust, and never count as
                // steep.
                var height = own ? level.Height(gx, gz) : level.Skirt(gx, gz);
                var kind = own ? (ZoneSurface)level.Surface[gx + level.Size * gz] : ZoneSurface.Crust;
                var steep = own && Steep(level, gx, gz);
                var bottom = Math.Max(level.BaseY, y0 - 1);
                // The buffer runs x fastest, then y, then z, with the rim as offset 1. The palette
                // receives fine units, using the top fine row of each coarse voxel: y 3 at scale 4
                // becomes 15.
                for (int y = bottom, top = Math.Min(height, y0 + TileVoxels + 1); y < top; y++)
                    destination[lx + side * (y - y0 + 1 + side * lz)] = palette.At(y * scale + scale - 1, height * scale, kind, steep, gx * scale, gz * scale).Value;
            }
    }

    /// <summary>Whether a column is steep: any of its four neighbours more than two voxels above or below it.</summary>
    private static bool Steep(Level level, int x, int z)
    {
        var height = level.Height(x, z);
        var last = level.Size - 1;
        // Missing neighbours at the map's edge are ignored. The threshold of two is measured in
        // the level's own voxels.
        return (x > 0 && Math.Abs(level.Height(x - 1, z) - height) > 2) ||
            (x < last && Math.Abs(level.Height(x + 1, z) - height) > 2) ||
            (z > 0 && Math.Abs(level.Height(x, z - 1) - height) > 2) ||
            (z < last && Math.Abs(level.Height(x, z + 1) - height) > 2);
    }

    /// <summary>A column's height for tiling: its own inside the chunk, the skirt past it, the floor off the map.</summary>
    private static int PaddedHeight(Level level, int cx0, int cz0, int columns, int x, int z)
    {
        // Off the map, the column stands at the floor, so tiles at the map's edge still reach down
        // to it.
        if ((uint)x >= (uint)level.Size || (uint)z >= (uint)level.Size) return level.BaseY;
        return x >= cx0 && x < cx0 + columns && z >= cz0 && z < cz0 + columns ? level.Height(x, z) : level.Skirt(x, z);
    }

    /// <summary>Division rounding towards the floor.</summary>
    internal static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;
}
