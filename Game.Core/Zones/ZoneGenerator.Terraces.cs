/*
 * Shapes terrain into stepped terraces around outlined paths, and holds small records for sites,
 * plots, ponds, stream bed samples, craters and stream crossings. Each terrace job runs three
 * per-row passes over shared arrays. FillRow builds a coarse grid of blended target heights and
 * signed distances to the nearest path. StepRow samples that grid bilinearly at every column,
 * rounds the height to whole ledges, adds them to the builder's heights and records the step and
 * whether the column is inside a path. MarkLips reads neighbouring steps, so all FillRow rows must
 * finish before StepRow and all StepRow rows before MarkLips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Game.Core.Zones;

public static partial class ZoneGenerator
{
    private sealed partial class Builder
    {
        private readonly partial record struct Site(Vector2 Centre, Vector2 Front, byte Quarter);
        private readonly record struct Plot(Vector2 Min, Vector2 Max, bool AlongX, int Trough, Vector2 Glade);
        internal readonly record struct Pond(Vector2 Centre, float Radius, float Water);

        private readonly record struct BedSample(Vector2 At, Vector2 Across, float Half);
        private readonly record struct Crater(Vector2 Centre, float Lake, float Ring, float Glade, float Floor);
        private readonly record struct Stream(Vector2 Crossing, bool AlongZ, float Deck, float Width);

        private sealed class TerraceJob
        {
            /// <summary>
            /// Offset between grid cells and metres: cell i sits at metre i - half.
            /// </summary>
            public float half;
            public List<(Vector2 From, Vector2 To, float Radius, float StartHeight, float EndHeight)> shapes;
            public float[] grid;
            public int cells;
            public float[] outside;
            public Builder builder;
            public float ledge;
            public int[] steps;
            public bool[] open;

            internal void FillRow(int j)
            {
                for (int i = 0; i < cells; i++)
                {
                    Vector2 point = new Vector2(i - half, j - half);
                    float nearest = float.MaxValue;
                    float height = 0f;
                    float shelf = 0f;
                    foreach (var (from, to, radius, startHeight, endHeight) in shapes)
                    {
                        Vector2 span = to - from;
                        // Projects the cell onto the segment and clamps to [0,1]. The MathF.Max
                        // guard makes a zero-length segment give t = 0, so it acts as a circle.
                        // Example: from (0,0), to (10,0), point (4,3) gives t = 0.4 and a closest
                        // point of (4,0).
                        float t = Math.Clamp(Vector2.Dot(point - from, span) / MathF.Max(span.LengthSquared(), 1e-06f), 0f, 1f);
                        // Signed distance to the capsule's edge, negative inside it.
                        float distance = Vector2.Distance(point, from + t * span) - radius;
                        float level = startHeight + (endHeight - startHeight) * t;
                        // The nearest shape alone sets the height, and on a tie the earlier shape
                        // keeps it.
                        if (distance < nearest)
                        {
                            nearest = distance;
                            height = level;
                        }
                        // The shelf is the highest level any shape still reaches after dropping
                        // TerraceFalloff per metre beyond TerraceKeepMetres + 3. Because it starts
                        // at 0, it never goes negative.
                        shelf = MathF.Max(shelf, level - TerraceFalloff * MathF.Max(0f, distance - TerraceKeepMetres - 3f));
                    }
                    // Eases from the nearest shape's height toward the shelf as distance passes
                    // TerraceKeepMetres. The Max means the shelf can only raise a cell.
                    grid[i + cells * j] = height + (MathF.Max(height, shelf) - height) * Smooth((nearest - TerraceKeepMetres) / 3f);
                    outside[i + cells * j] = nearest;
                }
            }

            internal void StepRow(int z)
            {
                for (int x = 0; x < builder._n; x++)
                {
                    Vector2 point = Block(builder.ColumnMetres(x), builder.ColumnMetres(z));
                    float gridX = point.X + half;
                    float gridZ = point.Y + half;
                    // Clamping to cells - 2 keeps k + cells + 1 inside the grid. Points past the
                    // edge get tx or tz outside [0,1], so they are extrapolated from the edge
                    // cell.
                    int cellX = Math.Clamp((int)gridX, 0, cells - 2);
                    int cellZ = Math.Clamp((int)gridZ, 0, cells - 2);
                    int k = cellX + cells * cellZ;
                    float tx = gridX - cellX;
                    float tz = gridZ - cellZ;
                    float crust = CrustMetres * (Noise.Value2D(point.X / 3f, point.Y / 3f, builder._seed + 107) - 0.5f);
                    // Worked example: a sample of 7.4 with ledge 2 and crust 0.1 gives round(3.8)
                    // = 4, so 8 metres are added to the column.
                    int step = (int)MathF.Round(Sample(grid) / ledge + crust);
                    int index = x + builder._n * z;
                    builder._h[index] += ledge * step;
                    steps[index] = step;
                    // A negative interpolated distance means the column lies inside some path.
                    open[index] = Sample(outside) < 0f;

                    float Sample(float[] g) =>
                        (1f - tz) * (g[k] + (g[k + 1] - g[k]) * tx) + tz * (g[k + cells] + (g[k + cells + 1] - g[k + cells]) * tx);
                }
            }

            internal void MarkLips(int z)
            {
                for (int x = 0; x < builder._n; x++)
                {
                    int index = x + builder._n * z;
                    int step = steps[index];
                    if (open[index])
                    {
                        for (int d = 1; d <= LipColumns; d++)
                        {
                            // Compares up to LipColumns neighbours along each axis. The bounds
                            // tests stop the index from wrapping into the next row or leaving the
                            // array.
                            if ((x >= d && steps[index - d] < step)
                                || (x + d < builder._n && steps[index + d] < step)
                                || (z >= d && steps[index - d * builder._n] < step)
                                || (z + d < builder._n && steps[index + d * builder._n] < step))
                            {
                                builder._surface[index] = (byte)ZoneSurface.Rock;
                                break;
                            }
                        }
                    }
                }
            }
        }

        internal sealed partial class TrailJob
        {
            public float total;
            public int j;
            public float[] arc;
            public List<Vector2> line;
            public bool[] dug;
            public Builder builder;
        }
    }
}
