/*
 * Where a figure can walk in a zone. Beyond floods out from the entry over cells of 2 by 2
 * columns: a step to a neighbouring cell is taken when its top is within a jump of this one and
 * it is not guarded ground (the Special surface of a biome whose Special is lava, cloud or void).
 * Fence stands a wall on every unreachable cell beside a reachable one; Guards stands one on every
 * guarded column. Both reach from the map's base to FenceMetres above the highest ground beside
 * them, with one box per run of cells along x, grouped by row.
 */
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Zones;

/// <summary>Reachability and the invisible walls that follow from it.</summary>
public static class ZoneReachability
{
    /// <summary>Columns per side of a reachability cell.</summary>
    public const int CellColumns = 2;

    /// <summary>How far a wall stands above the ground beside it.</summary>
    public const float FenceMetres = 4f;

    /// <summary>True for each cell the entry cannot reach, indexed [x, z] in cells of 2 by 2 columns.</summary>
    public static bool[,] Beyond(Zone zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var map = zone.Map;
        int cellsX = (map.SizeX + CellColumns - 1) / CellColumns, cellsZ = (map.SizeZ + CellColumns - 1) / CellColumns;
        var top = new float[cellsX, cellsZ];
        var blocked = new bool[cellsX, cellsZ];
        for (var z = 0; z < map.SizeZ; z++)
        {
            for (var x = 0; x < map.SizeX; x++)
            {
                int cx = x / CellColumns, cz = z / CellColumns;
                // A cell's first column sets its top, so ground below the zero layer is not read as zero.
                top[cx, cz] = x % CellColumns == 0 && z % CellColumns == 0 ? map.GetHeight(x, z) / 8f : Math.Max(top[cx, cz], map.GetHeight(x, z) / 8f);
                blocked[cx, cz] |= Guarded(zone, x, z);
            }
        }

        var beyond = new bool[cellsX, cellsZ];
        for (var cx = 0; cx < cellsX; cx++)
            for (var cz = 0; cz < cellsZ; cz++)
                beyond[cx, cz] = true;
        var entry = zone.Entry.Position;
        int ex = ((int)MathF.Floor(entry.X * 8) - map.OriginVoxelX) / CellColumns;
        int ez = ((int)MathF.Floor(entry.Z * 8) - map.OriginVoxelZ) / CellColumns;
        if ((uint)ex >= (uint)cellsX || (uint)ez >= (uint)cellsZ) return beyond;

        var climb = Physics.MotorTuning.Current.JumpHeight;
        var open = new Queue<(int X, int Z)>();
        beyond[ex, ez] = false;
        open.Enqueue((ex, ez));
        while (open.TryDequeue(out var cell))
        {
            foreach (var (dx, dz) in (ReadOnlySpan<(int, int)>)[(1, 0), (-1, 0), (0, 1), (0, -1)])
            {
                int nx = cell.X + dx, nz = cell.Z + dz;
                if ((uint)nx >= (uint)cellsX || (uint)nz >= (uint)cellsZ || !beyond[nx, nz] || blocked[nx, nz]) continue;
                if (top[nx, nz] - top[cell.X, cell.Z] > climb) continue;
                beyond[nx, nz] = false;
                open.Enqueue((nx, nz));
            }
        }
        return beyond;
    }

    /// <summary>Walls on the unreachable cells that border reachable ones, one array per row of cells.</summary>
    public static IReadOnlyList<Aabb[]> Fence(Zone zone)
    {
        var beyond = Beyond(zone);
        int cellsX = beyond.GetLength(0), cellsZ = beyond.GetLength(1);
        bool Reached(int x, int z) => (uint)x < (uint)cellsX && (uint)z < (uint)cellsZ && !beyond[x, z];
        return Walls(zone, cellsX, cellsZ, CellColumns,
            (x, z) => beyond[x, z] && (Reached(x - 1, z) || Reached(x + 1, z) || Reached(x, z - 1) || Reached(x, z + 1)));
    }

    /// <summary>Walls on the guarded columns, one array per row of columns.</summary>
    public static IReadOnlyList<Aabb[]> Guards(Zone zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return Walls(zone, zone.Map.SizeX, zone.Map.SizeZ, 1, (x, z) => Guarded(zone, x, z));
    }

    /// <summary>Whether a column is guarded ground no figure may step on.</summary>
    private static bool Guarded(Zone zone, int x, int z) =>
        zone.Biome.SpecialGuarded && zone.SurfaceAt(x, z) == ZoneSurface.Special;

    /// <summary>One box per run of walled units along x, from the map's base to above the highest ground near it.</summary>
    private static IReadOnlyList<Aabb[]> Walls(Zone zone, int unitsX, int unitsZ, int columns, Func<int, int, bool> walled)
    {
        var map = zone.Map;
        var rows = new List<Aabb[]>();
        for (var z = 0; z < unitsZ; z++)
        {
            var boxes = new List<Aabb>();
            for (var x = 0; x < unitsX; x++)
            {
                if (!walled(x, z)) continue;
                var start = x;
                while (x + 1 < unitsX && walled(x + 1, z)) x++;
                // The highest ground of the run and one unit around it.
                var high = int.MinValue;
                for (var gz = Math.Max(0, (z - 1) * columns); gz < Math.Min(map.SizeZ, (z + 2) * columns); gz++)
                    for (var gx = Math.Max(0, (start - 1) * columns); gx < Math.Min(map.SizeX, (x + 2) * columns); gx++)
                        high = Math.Max(high, map.GetHeight(gx, gz));
                var min = new Vector3((map.OriginVoxelX + start * columns) / 8f, map.BaseY / 8f, (map.OriginVoxelZ + z * columns) / 8f);
                var max = new Vector3(
                    (map.OriginVoxelX + Math.Min(map.SizeX, (x + 1) * columns)) / 8f,
                    high / 8f + FenceMetres,
                    (map.OriginVoxelZ + Math.Min(map.SizeZ, (z + 1) * columns)) / 8f);
                boxes.Add(new Aabb(min, max));
            }
            if (boxes.Count > 0) rows.Add([.. boxes]);
        }
        return rows;
    }
}
