/*
 * Turns a zone's terrain into per-tile quad meshes grouped by level and chunk. For each level,
 * Build lists every tile of every chunk as a job and meshes the jobs in parallel, giving each
 * worker its own mesher and scratch buffer. It then files the non-empty results into chunk buckets
 * in job order. ZoneMeshSet checks the shape of the result and sums quad counts over it.
 */
namespace Game.Core.Zones;

/// <summary>The quads meshed for one tile of a zone, at its position.</summary>
public sealed record ZoneTileMesh(int X, int Y, int Z, ulong[] Quads);

/// <summary>The whole zone, chopped into chunks one level at a time.</summary>
public sealed class ZoneMeshSet
{
    public ZoneMeshSet(int chunksPerSide, ZoneTileMesh[][][] chunks)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        // Exactly ZoneTerrain.Levels levels, each holding chunksPerSide squared chunk arrays. For
        // example, 4 chunks per side means 16 arrays per level.
        if (chunks.Length != ZoneTerrain.Levels || chunks.Any(level => level.Length != chunksPerSide * chunksPerSide))
            throw new ArgumentException($"A mesh set holds {ZoneTerrain.Levels} levels of {chunksPerSide}² chunks.",
                nameof(chunks));

        ChunksPerSide = chunksPerSide;
        Chunks = chunks;
    }

    public int ChunksPerSide { get; }

    /// <summary>Indexed by level, then chunk.</summary>
    public ZoneTileMesh[][][] Chunks { get; }

    /// <summary>
    /// Quad counts are summed as long so a large level cannot overflow an int total.
    /// </summary>
    public long Quads(int level) => Chunks[level].Sum(chunk => chunk.Sum(tile => (long)tile.Quads.Length));
    public long Quads(int level, int chunk) => Chunks[level][chunk].Sum(tile => (long)tile.Quads.Length);

    /// <summary>Mesh every tile of a zone, level by level, in parallel across tiles.</summary>
    public static ZoneMeshSet Build(
        Zone zone, Terrain.MaterialRegistry materials, Func<IZoneTileMesher> createMesher)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(createMesher);

        var palette = zone.Biome.Palette(materials);
        var chunks = ZoneTerrain.ChunksPerSide(zone);
        var byLevel = new ZoneTileMesh[ZoneTerrain.Levels][][];
        var levels = ZoneTerrain.Build(zone);

        for (var z = 0; z < ZoneTerrain.Levels; z++)
        {
            var level = levels[z];
            var jobs = new List<(int Chunk, int X, int Y, int Z)>();
            for (var cy = 0; cy < chunks; cy++)
            for (var cx = 0; cx < chunks; cx++)
            foreach (var (x, y, depth) in ZoneTerrain.Tiles(level, cx, cy))
                jobs.Add((cx + chunks * cy, x, y, depth));

            var meshes = new ZoneTileMesh[jobs.Count];
            // FillPadded overwrites the buffer for every tile, so each worker needs its own buffer
            // and mesher. Each result goes to meshes[i] by job index, so workers share no writes
            // and need no lock.
            Parallel.For(
                0, jobs.Count,
                () => (Mesher: createMesher(), Work: new ushort[39304]),
                (i, _, worker) =>
                {
                    var (chunk, x, y, depth) = jobs[i];
                    ZoneTerrain.FillPadded(level, palette, chunk % chunks, chunk / chunks, x, y, depth, worker.Work);
                    var quads = worker.Mesher.Mesh(worker.Work);
                    // A tile that yields no quads is stored as null and left out of every bucket.
                    meshes[i] = quads.Length == 0 ? null : new ZoneTileMesh(x, y, depth, quads);
                    return worker;
                },
                _ => { });

            // Buckets are filled in job order, one at a time, so each chunk keeps its tiles in the
            // order Tiles yielded them, whatever order the workers finished in.
            var buckets = new List<ZoneTileMesh>[chunks * chunks];
            for (var i = 0; i < buckets.Length; i++)
                buckets[i] = [];
            for (var i = 0; i < jobs.Count; i++)
            {
                if (meshes[i] is { } mesh)
                    buckets[jobs[i].Chunk].Add(mesh);
            }

            byLevel[z] = buckets.Select(list => list.ToArray()).ToArray();
        }

        return new ZoneMeshSet(chunks, byLevel);
    }
}
