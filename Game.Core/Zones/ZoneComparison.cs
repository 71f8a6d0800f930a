/*
 * Compares two builds of one zone part by part and returns a short label for the first mismatch,
 * or null when every checked part agrees. The mesh overload runs the zone overload first, so a
 * description difference is reported before any chunk is walked.
 */
using System;
using System.Linq;

namespace Game.Core.Zones;

// Determinism checks: the same zone built twice must come out the same.

public static class ZoneComparison
{
    /// <summary>
    /// Everything two independently built zones must agree on - the description, then the
    /// meshes it produces. Returns what differs first, or null when identical.
    /// </summary>
    public static string Difference(Zone a, ZoneMeshSet aMeshes, Zone b, ZoneMeshSet bMeshes)
    {
        ArgumentNullException.ThrowIfNull(aMeshes);
        ArgumentNullException.ThrowIfNull(bMeshes);
        if (Difference(a, b) is { } description) return description;
        if (aMeshes.ChunksPerSide != bMeshes.ChunksPerSide) return "chunks per side";
        // Levels and chunks are walked by a's array shape. Each tile must match in X, Y and Z, and
        // its quads must match element by element.
        for (int level = 0; level < aMeshes.Chunks.Length; level++)
            for (int chunk = 0; chunk < aMeshes.Chunks[level].Length; chunk++)
            {
                var x = aMeshes.Chunks[level][chunk];
                var y = bMeshes.Chunks[level][chunk];
                if (x.Length != y.Length) return $"tile count of level {level} chunk {chunk}";
                for (int p = 0; p < x.Length; p++)
                    if (x[p].X != y[p].X || x[p].Y != y[p].Y || x[p].Z != y[p].Z || !x[p].Quads.AsSpan().SequenceEqual(y[p].Quads))
                        return $"tile {p} of level {level} chunk {chunk}";
            }
        return null;
    }

    public static string Difference(Zone a, Zone b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Scalar checks run first, and the per-column loop below only runs once both maps have the
        // same size.
        if (a.Tier != b.Tier || a.Seed != b.Seed) return $"tier/seed {a.Tier}/{a.Seed} vs {b.Tier}/{b.Seed}";
        if (a.Map.SizeX != b.Map.SizeX || a.Map.SizeZ != b.Map.SizeZ || a.Map.BaseY != b.Map.BaseY) return "map size or base row";
        // The scan runs z outer and x inner, so the reported column is the first mismatch in that
        // order.
        for (int z = 0; z < a.Map.SizeZ; z++)
            for (int x = 0; x < a.Map.SizeX; x++)
                if (a.Map.GetHeight(x, z) != b.Map.GetHeight(x, z)) return $"height of column ({x}, {z})";
        if (!a.Surface.AsSpan().SequenceEqual(b.Surface)) return "surface";
        if (!a.Points.SequenceEqual(b.Points)) return "points";
        if (a.Paths.Count != b.Paths.Count) return "trail count";
        // Trails are paired by index, so the same trails in a different order count as a
        // difference.
        for (int i = 0; i < a.Paths.Count; i++)
            if (a.Paths[i].From != b.Paths[i].From || a.Paths[i].To != b.Paths[i].To
                || !a.Paths[i].Points.AsSpan().SequenceEqual(b.Paths[i].Points)) return $"trail {i}";
        if (!a.Props.SequenceEqual(b.Props)) return "props";
        return null;
    }
}
