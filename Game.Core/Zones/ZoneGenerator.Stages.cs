/*
 * Helper objects for the zone Builder that carry captured parameters into per-cell callbacks and
 * write into the Builder's shared grids: heights _h, surface codes _surface, and the distance
 * fields _claim and _open. Trails mark cells that lie within a noisy half-width of a segment.
 * Bridges search outward for landfall along a swaying path, then flatten a deck and cut the path.
 * Mesas and crowns raise ground around a centre, ponds are fitted and then filled, and boundary
 * shapes pull _open down to a signed distance. CellSurvey condenses 8×8 blocks into masks and
 * height ranges, with prefix sums for rectangle tests.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Game.Core.Zones;

public static partial class ZoneGenerator
{
    private sealed partial class Builder
    {
        internal sealed partial class TrailJob
        {
            /// <summary>
            /// Maps an arc-length distance s to a point on the polyline. The segment cursor j is
            /// kept between calls, so nearby lookups move it only a few steps.
            /// </summary>
            internal Vector2 PointAt(float s)
            {
                s = Math.Clamp(s, 0f, total);
                while (j > 0 && arc[j] > s) j--;
                while (j < line.Count - 2 && arc[j + 1] < s) j++;
                // The fraction is the distance into segment j over the segment's length, with a
                // floor that avoids dividing by zero on zero-length segments. Example: arc[j] =
                // 10, arc[j + 1] = 14 and s = 11 give a fraction of 0.25.
                return Vector2.Lerp(line[j], line[j + 1],
                    Math.Clamp((s - arc[j]) / MathF.Max(arc[j + 1] - arc[j], 0.000001f), 0f, 1f));
            }
        }

        /// <summary>
        /// Marks cells in the shared dug flags on walk when they fall inside a ragged-edged trail
        /// segment from a to a + ab.
        /// </summary>
        internal sealed class TrailCut
        {
            public Vector2 a;
            public Vector2 ab;
            /// <summary>
            /// Squared length of ab, which turns the dot product in Dig into a position along the
            /// segment.
            /// </summary>
            public float lengthSq;
            public float half;
            public TrailJob walk;
            internal void Dig(int index, Vector2 p)
            {
                // A cell already marked by another segment is never tested again.
                if (walk.dug[index]) return;
                var q = Block(p.X, p.Y);
                // Clamping t measures distance to the nearest point of the segment rather than to
                // the infinite line.
                var t = Math.Clamp(Vector2.Dot(q - a, ab) / lengthSq, 0f, 1f);
                // The threshold is half × (0.85 + 0.3 × noise), so a sample of 0.5 gives exactly
                // half. Noise and distance both use the block position q, so cells that map to the
                // same block get the same result.
                if (Vector2.Distance(q, a + t * ab) <
                    half * (0.85f + 0.3f * Noise.Value2D(q.X / TrailShoulderMetres, q.Y / TrailShoulderMetres, walk.builder._seed + 103)))
                    walk.dug[index] = true;
            }
        }

        internal sealed partial class RingCheck
        {
            public Vector2 centre;
            public float ring;
            /// <summary>
            /// The landmark is the last node, so an edge ends there when its target is the final
            /// index.
            /// </summary>
            private bool EndsAtLandmark(Edge e) => e.To == nodes.Count - 1;
            internal bool InsideRing(Vector2 p) => Vector2.Distance(p, centre) < ring + 5f;
        }

        internal sealed partial class BridgePlan
        {
            public int last;
            public Builder builder;
            public float halfWidth;
            public float halfLength;
            /// <summary>
            /// Indices below Chain.Length - 1 count as on the chain, and so does last.
            /// </summary>
            internal bool OnChain(int i) => i < Chain.Length - 1 || i == last;
            /// <summary>
            /// A landmark measures from the crater centre when a crater exists; every other node
            /// measures from its own position. The test passes when q is within any node's radius
            /// plus margin.
            /// </summary>
            internal bool NearNode(Vector2 q, float margin) => nodes.Any(n =>
                Vector2.Distance((n.Kind == ZonePointKind.Landmark && builder._crater is { } crater ? crater.Centre : n.Position), q) < n.Radius + margin);
            private int Rank(ZonePath t) => OnChain(t.From) && OnChain(t.To) ? 0 : 1;
            /// <summary>
            /// The value depends only on the trail's endpoints and the seed, so it repeats across
            /// generations with the same seed.
            /// </summary>
            private float Jitter(ZonePath t) => Hash.Unit(t.From, t.To, 121, builder._seed);
        }

        internal sealed class NodeProximity
        {
            public Vector2 q;
            public float margin;
            public BridgePlan plan;
            /// <summary>
            /// Single-node form of BridgePlan.NearNode, reading the crater through the plan's
            /// builder.
            /// </summary>
            private bool Near(Node n) => Vector2.Distance((n.Kind == ZonePointKind.Landmark && plan.builder._crater is { } crater ? crater.Centre : n.Position), q) < n.Radius + margin;
        }

        internal sealed class Crossing
        {
            public float bend;
            public float phase;
            public float width;
            public BridgePlan plan;
            /// <summary>
            /// The sideways offset is zero for |s| up to 6, because the Smooth argument (|s| - 6)/6
            /// runs from 0 to 1 as |s| goes from 6 to 12. Beyond that it oscillates, and sin(phase
            /// + s/5) repeats every 10π, about 31.4 m.
            /// </summary>
            internal float Sway(float s) => bend * Smooth((MathF.Abs(s) - 6f) / 6f) * MathF.Sin(phase + s / 5f);
        }

        /// <summary>
        /// One bridge centred at c. The path runs along across, sways along axis, and from/to bound
        /// the across range that Lay writes.
        /// </summary>
        internal sealed class Span
        {
            public Vector2 c;
            public Vector2 across;
            public Vector2 axis;
            public float from;
            public float to;
            public float deck;
            public Crossing crossing;
            private bool NearStream(Stream s) => Vector2.Distance(s.Crossing, c) < 40f;
            /// <summary>
            /// Walks outward in 0.5 m steps up to 40 m, with side scaling the step so its sign
            /// picks the direction. Returns the signed distance of the first cell whose _open
            /// exceeds 2, or null if no such cell is reached.
            /// </summary>
            internal float? Landfall(float side)
            {
                for (var u = 0f; u <= 40f; u += 0.5f)
                {
                    var p = c + across * (side * u) + axis * crossing.Sway(side * u);
                    var i = crossing.plan.builder.Index(p);
                    if (crossing.plan.builder._open[i] > 2f) return side * u;
                    // Past the first 8 m, a cell with negative _open that is either claimed within
                    // 4.5 + half the width + 1 or near a node makes this side fail.
                    if (crossing.plan.builder._open[i] < 0f && u > 8f &&
                        (crossing.plan.builder._claim[i] <= 4.5f + crossing.width / 2f + 1f || crossing.plan.NearNode(p, crossing.width / 2f)))
                        return null;
                }
                return null;
            }
            internal void Lay(int index, Vector2 q)
            {
                var across2 = Vector2.Dot(q - c, across);
                var along = Vector2.Dot(q - c, axis);
                // Cells outside the from–to range are left untouched.
                if (across2 < from || across2 > to) return;
                // Inside the halfWidth × halfLength rectangle about c, height is set flat to deck
                // and the path rules below are skipped.
                if (MathF.Abs(across2) <= crossing.plan.halfWidth && MathF.Abs(along) <= crossing.plan.halfLength)
                {
                    crossing.plan.builder._h[index] = deck;
                    return;
                }
                var slope = (crossing.Sway(across2 + LakeWobble) - crossing.Sway(across2 - LakeWobble)) / 0.2f;
                // The offset from the sway curve is divided by sqrt(1 + slope²) to approximate
                // perpendicular distance. Subtracting half the width makes edge negative inside
                // the path.
                var edge = MathF.Abs(along - crossing.Sway(across2)) / MathF.Sqrt(1f + slope * slope) - crossing.width / 2f;
                // Cells beyond CrustMetres of the path, cells with non-negative _open, and cells
                // with surface 2 or 6–10 keep their height and surface.
                if (edge > CrustMetres || crossing.plan.builder._open[index] >= 0f ||
                    crossing.plan.builder._surface[index] is (byte)ZoneSurface.Special or (>= (byte)ZoneSurface.Rock and <= (byte)ZoneSurface.Bank)) return;
                if (edge <= 0f)
                {
                    // Inside the path, height snaps to the nearest 1/8 and drops by 0.375; for
                    // example, 3.06 rounds to 3.0 and becomes 2.625.
                    crossing.plan.builder._h[index] = MathF.Round(crossing.plan.builder._h[index] * 8f) / 8f - 0.375f;
                    crossing.plan.builder._surface[index] = (byte)ZoneSurface.Special;
                }
                else if (crossing.plan.builder._surface[index] != (byte)ZoneSurface.Trail)
                    crossing.plan.builder._surface[index] = crossing.plan.builder._biome.SpecialGuarded ? (byte)ZoneSurface.RockDark : (byte)ZoneSurface.ForestFloor;
            }
        }

        internal sealed partial class Doorways
        {
            public Vector2[] doors;
            public float half;
            public Vector2 centre;
            /// <summary>
            /// True when c lies within half + 1.5 of any straight segment from the last node to a
            /// door. t is clamped so the distance is measured to the segment, not the line.
            /// </summary>
            internal bool OnApproach(Vector2 c) => doors.Any(door =>
            {
                var from = nodes[^1].Position;
                var direction = door - from;
                return Vector2.Distance(c, from + direction * Math.Clamp(Vector2.Dot(c - from, direction) / direction.LengthSquared(), 0f, 1f)) < half + 1.5f;
            });
        }

        internal sealed class DoorCheck
        {
            public Vector2 c;
            public Doorways doorways;
            /// <summary>
            /// Per-door form of the OnApproach test.
            /// </summary>
            internal bool Reaches(Vector2 door)
            {
                var from = doorways.nodes[^1].Position;
                var direction = door - from;
                return Vector2.Distance(c, from + direction * Math.Clamp(Vector2.Dot(c - from, direction) / direction.LengthSquared(), 0f, 1f)) < doorways.half + 1.5f;
            }
        }

        internal sealed class QuarterFacing
        {
            public Vector2 c;
            public Doorways doorways;
            /// <summary>
            /// Positive when the quarter's direction points from c toward the doorway centre; it
            /// also grows with distance.
            /// </summary>
            internal float Facing(int q) => Vector2.Dot(QuarterDirection(q, -Vector2.UnitY), doorways.centre - c);
        }

        internal sealed partial class FloorFill
        {
            public Builder builder;
            public float landmarkFloor;
            /// <summary>
            /// Overwrites row z of the height grid with the base Floor value at each column's metre
            /// position.
            /// </summary>
            internal void FillRow(int z)
            {
                var oz = builder.ColumnMetres(z);
                for (var x = 0; x < builder._n; x++)
                    builder._h[x + builder._n * z] = builder.Floor(builder.ColumnMetres(x), oz);
            }
            /// <summary>
            /// The final node uses landmarkFloor instead of its own Height.
            /// </summary>
            internal float NodeFloor(int node) => node == nodes.Count - 1 ? landmarkFloor : nodes[node].Height;
            private ZonePath ProfileOf(Edge e) => builder.Profile(nodes, e);
        }

        /// <summary>
        /// Holds capsules (a segment A–B with a radius) and lowers each cell's _open to its signed
        /// distance from the nearest capsule surface.
        /// </summary>
        internal sealed class BoundarySeal
        {
            public List<(Vector2 A, Vector2 B, float Radius)> shapes;
            public Builder builder;
            /// <summary>
            /// A circle is stored as a capsule whose two ends coincide.
            /// </summary>
            internal void AddCircle(Vector2 centre, float radius) => shapes.Add((centre, centre, radius));
            internal void SealRow(int z)
            {
                var oz = builder.ColumnMetres(z);
                foreach (var (a, b, r) in shapes)
                {
                    var reach = r + WallReach;
                    // Only shapes whose box, padded by radius plus WallReach, covers row z are
                    // scanned, and only over the padded columns.
                    if (z < builder.Column(MathF.Min(a.Y, b.Y) - reach) || z > builder.Column(MathF.Max(a.Y, b.Y) + reach)) continue;
                    var d = b - a;
                    // For a circle d is zero, so the floor keeps the division finite, t becomes 0
                    // and the distance is to the centre.
                    var lengthSq = MathF.Max(d.LengthSquared(), 0.000001f);
                    for (int x0 = builder.Column(MathF.Min(a.X, b.X) - reach),
                             x1 = builder.Column(MathF.Max(a.X, b.X) + reach), x = x0; x <= x1; x++)
                    {
                        var p = new Vector2(builder.ColumnMetres(x), oz);
                        var t = Math.Clamp(Vector2.Dot(p - a, d) / lengthSq, 0f, 1f);
                        // Negative inside the shape; for example, r = 3 at 1 m from the segment
                        // gives -2.
                        var offset = Vector2.Distance(p, a + t * d) - r;
                        var i = x + builder._n * z;
                        // Keeping the minimum merges overlapping shapes, and sealing never raises
                        // _open.
                        if (offset < builder._open[i]) builder._open[i] = offset;
                    }
                }
            }
        }

        internal sealed partial class Mesa
        {
            public Vector2 centre;
            public float ramp;
            public IReadOnlyList<Vector2> features;
            public float arrive;
            public Builder builder;
            public float radius;
            public float top;
            public float floor;
            internal bool EndsAtLandmark(Edge e) => e.To == nodes.Count - 1;
            internal bool OnRamp(Vector2 p) => Vector2.Distance(p, centre) < ramp + 5f;
            /// <summary>
            /// Returns the largest cosine between the direction from the centre to any feature and
            /// the Direction of arrive + sweep × 1.6. Values near 1 mean a feature lies along that
            /// heading; with no features the result is 0.
            /// </summary>
            internal float Clearance(float sweep)
            {
                return features.Count == 0
                    ? 0f
                    : features.Max(f => Vector2.Dot(Vector2.Normalize(f - centre), Direction(arrive + sweep * 1.6f)));
            }
            internal void Raise(int index, Vector2 p)
            {
                // All decisions use the rock chunk's centre and key, so every cell of a chunk gets
                // the same result.
                var (q, key, _, _, _) = builder.RockChunk(p.X, p.Y);
                var d = Vector2.Distance(q, centre);
                if (d < radius) { builder._h[index] = top; return; }
                // Within 2.6 m outside the radius, chunks whose hash falls below 0.85 become
                // ledges.
                if (d < radius + 2.6f && Hash.Unit((int)key, EnemyGroups, 0, builder._seed) < 0.85f)
                {
                    // The ledge sits a hashed fraction of the way from floor to top, rounded to
                    // quarters. Example: floor 0, top 10 and a hash of 0.5 give 4.75.
                    var climb = floor + MathF.Round((top - floor) * (0.3f + 0.35f * Hash.Unit((int)key, 13, 0, builder._seed)) * 4f) / 4f;
                    // A ledge never lowers ground that is already higher.
                    if (climb <= builder._h[index]) return;
                    builder._h[index] = climb;
                    var roll = Hash.Unit((int)key, 9, 0, builder._seed);
                    // A third hash picks surface 6, 7, 8 or 9 by testing it against WindSlope,
                    // CrustMetres and 0.75 in turn.
                    builder._surface[index] = roll < WindSlope ? (byte)ZoneSurface.Rock : roll < CrustMetres ? (byte)ZoneSurface.RockDark : roll < 0.75f ? (byte)ZoneSurface.RockLight : (byte)ZoneSurface.MossRock;
                }
            }
            internal void MarkRim(int index, Vector2 a)
            {
                // The exact comparison works because Raise assigns top directly.
                if (builder._h[index] != top) return;
                // Neighbours six points away on each axis; any that sits more than 1 below top
                // marks this cell as rim, with surface 9.
                ReadOnlySpan<int> neighbours = stackalloc int[] { index - 6, index + 6, index - 6 * builder._n, index + 6 * builder._n };
                foreach (var o in neighbours)
                    if (builder._h[o] < top - 1f) { builder._surface[index] = (byte)ZoneSurface.MossRock; return; }
            }
        }

        internal sealed partial class Crown
        {
            public Vector2 centre;
            public Builder builder;
            public float top;
            public float crown;
            public float foot;
            public IReadOnlyList<Vector2> features;
            public float arrive;
            public Vector2 away;
            internal void Raise(int index, Vector2 p)
            {
                // Noise shifts the distance by 1.5 × (sample - 0.5), which roughens the crown's
                // outline.
                var dist = Vector2.Distance(p, centre) + 1.5f * (Noise.Value2D(p.X / 7f, p.Y / 7f, builder._seed + 141) - 0.5f);
                // The Smooth argument is 0 at the crown radius and 1 at 8 m beyond it, so the pull
                // toward top fades across that band.
                builder._h[index] += (top - builder._h[index]) * (1f - Smooth((dist - crown) / 8f));
            }
            private bool EndsAtLandmark(Edge e) => e.To == nodes.Count - 1;
            internal bool OnFoot(Vector2 p) => Vector2.Distance(p, centre) < foot + 4f;
            internal float Clearance(float sweep)
            {
                return features.Count == 0
                    ? 0f
                    : features.Max(f => Vector2.Dot(Vector2.Normalize(f - centre), Direction(arrive + sweep * 1.5f)));
            }
            /// <summary>
            /// Larger when quarter q's outward direction lines up with away.
            /// </summary>
            internal float Facing(int q) => Vector2.Dot(Outward((byte)q), away);
        }

        /// <summary>
        /// Summarises 8×8 blocks of grid points into per-cell flags and height ranges.
        /// </summary>
        internal sealed class CellSurvey
        {
            public Builder builder;
            public bool[] ring;
            public int cells;
            public bool[] blend;
            public float[] low;
            public float[] high;
            internal void SurveyRow(int cz)
            {
                for (var cx = 0; cx < cells; cx++)
                {
                    // Starts from the builder's clearance test at the cell centre, shifted by half
                    // of _size; the block scan can only narrow it.
                    var clear = builder.Clear(new Vector2(cx + 0.5f, cz + 0.5f) - new Vector2(builder._size / 2f), 0.75f);
                    var uncontended = true;
                    var low = float.MaxValue;
                    var high = float.MinValue;
                    for (var z = cz * 8; z < cz * 8 + 8; z++)
                        for (var x = cx * 8; x < cx * 8 + 8; x++)
                        {
                            var o = x + builder._n * z;
                            // Only surface codes 0 and 3 count as ground.
                            var ground = builder._surface[o] is (byte)ZoneSurface.Ground or (byte)ZoneSurface.Lush;
                            // uncontended needs every point to be ground with _claim above 2.
                            // clear also needs _claim above 3 and negative _open.
                            uncontended &= ground && builder._claim[o] > 2f;
                            clear &= ground && builder._claim[o] > 3f && builder._open[o] < 0f;
                            low = MathF.Min(low, builder._h[o]);
                            high = MathF.Max(high, builder._h[o]);
                        }
                    ring[cx + cells * cz] = clear;
                    blend[cx + cells * cz] = uncontended;
                    this.low[cx + cells * cz] = low;
                    this.high[cx + cells * cz] = high;
                }
            }
            /// <summary>
            /// Builds a prefix-sum table with an extra zero row and column, where entry (x, z)
            /// counts set cells with smaller x and z indices. Example: a 2×2 mask with every cell
            /// set stores 4 at the far corner.
            /// </summary>
            internal int[] Sums(bool[] mask)
            {
                var sums = new int[(cells + 1) * (cells + 1)];
                for (var z = 0; z < cells; z++)
                    for (var x = 0; x < cells; x++)
                        sums[x + 1 + (cells + 1) * (z + 1)] = (mask[x + cells * z] ? 1 : 0) +
                            sums[x + (cells + 1) * (z + 1)] + sums[x + 1 + (cells + 1) * z] - sums[x + (cells + 1) * z];
                return sums;
            }
            /// <summary>
            /// The half-open rectangle [x0, x1) × [z0, z1) is fully set when its
            /// inclusion–exclusion count equals its area. Rectangles reaching past the grid return
            /// false before any lookup.
            /// </summary>
            internal bool AllSet(int[] sums, int x0, int z0, int x1, int z1) =>
                x0 >= 0 && z0 >= 0 && x1 <= cells && z1 <= cells &&
                sums[x1 + (cells + 1) * z1] - sums[x0 + (cells + 1) * z1] - sums[x1 + (cells + 1) * z0] + sums[x0 + (cells + 1) * z0] == (x1 - x0) * (z1 - z0);
            /// <summary>
            /// Clips the range to the grid. A table from Sums does not see these changes until it
            /// is rebuilt.
            /// </summary>
            internal void ClearRange(bool[] mask, int x0, int z0, int x1, int z1)
            {
                for (var z = Math.Max(z0, 0); z < Math.Min(z1, cells); z++)
                    for (var x = Math.Max(x0, 0); x < Math.Min(x1, cells); x++)
                        mask[x + cells * z] = false;
            }
        }

        internal sealed partial class PondPick
        {
            public Builder builder;
            /// <summary>
            /// Only waypoints and camps can host a pond.
            /// </summary>
            internal bool IsSite(int i) => nodes[i].Kind is ZonePointKind.Waypoint or ZonePointKind.Camp;
            internal float Roll(int i) => Hash.Unit(i, 71, 0, builder._seed);
        }

        internal sealed partial class PondFill
        {
            public float shore;
            public PondPick pick;
            internal void Fill(int index, Vector2 p)
            {
                // The water test uses the block position, so water edges follow block boundaries.
                if (pick.builder.OutsidePond(pond, Block(p.X, p.Y)) < 0f)
                {
                    pick.builder._h[index] = pond.Water;
                    pick.builder._surface[index] = (byte)ZoneSurface.Special;
                    return;
                }
                var outside = pick.builder.OutsidePond(pond, p);
                // The Smooth argument is 0 at 0.75 and 1 at 2 outside the edge, easing heights
                // toward shore inside that band.
                if (outside < 2f)
                    pick.builder._h[index] = shore + (pick.builder._h[index] - shore) * Smooth((outside - 0.75f) / 1.25f);
            }
        }

        internal sealed partial class PondFit
        {
            public Vector2 centre;
            public float radius;
            public bool fits;
            public float reach;
            public float lo;
            public float hi;
            public PondFill fill;
            /// <summary>
            /// Two ponds crowd when their centres are closer than both PondReach values plus 6.
            /// </summary>
            private bool Crowds(Pond o) => Vector2.Distance(o.Centre, centre) < PondReach(o.Radius) + PondReach(radius) + 6f;
            internal void Test(int index, Vector2 p)
            {
                // Once fits is false, later cells are skipped, so lo and hi stop updating.
                if (!fits || Vector2.Distance(p, centre) > reach) return;
                // Points within 1 of spot's edge need _claim above 4.5; others need above 3. Every
                // point also needs _open at or below -1.5.
                var need = fill.pick.builder.OutsidePond(spot, p) < 1f ? 4.5f : 3f;
                if (fill.pick.builder._claim[index] <= need || fill.pick.builder._open[index] > -1.5f) fits = false;
                lo = MathF.Min(lo, fill.pick.builder._h[index]);
                hi = MathF.Max(hi, fill.pick.builder._h[index]);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        internal struct CellStep
        {
            public float tz;
            public int k;
            public float tx;
        }
    }
}
