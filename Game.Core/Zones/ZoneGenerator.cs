/*
 * Shapes the zone's ground over a square grid of _n by _n columns, with each column at index x +
 * _n * z. _h holds heights in metres, _surface holds material bytes, and _open scores each column,
 * where low values are open ground and values rising toward WallReach are wall. VillageGround
 * fills _open from the village layout and roughens it. RaiseWalls turns _open into rock chunks, or
 * into shores and seabed on isles. Profile grades each trail, ClaimTrail and ClaimPlaza record the
 * nearest claim per column, and ApplyClaims levels those columns. Quantize then gives eighth-metre
 * heights, which Map and PlaceArches read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Game.Core.Terrain;

namespace Game.Core.Zones;

public static partial class ZoneGenerator
{
    private sealed partial class Builder
    {
        private void RaiseWalls()
        {
            // Rock tops are built on the height at their chunk's cell. Reading those heights from
            // this snapshot stops one row's new rock from feeding another row running in parallel.
            float[] floor = (float[])_h.Clone();
            // Each parallel row writes only its own columns of _h and _surface.
            Parallel.For(0, _n, z =>
            {
                float wz = ColumnMetres(z);
                for (int x = 0; x < _n; x++)
                {
                    int i = x + (_n * z);
                    float wx = ColumnMetres(x);
                    // Taken before any write in this pass. Later choices use it, so only columns
                    // still at Moss get growth materials.
                    bool unset = _surface[i] == (byte)TerrainMaterial.Moss;
                    float lush = ZoneGenerator.Fbm(wx, wz, 18f, 2, _seed + 51);
                    if (_biome.Isles)
                    {
                        Isle(i, wx, wz, unset, lush);
                        continue;
                    }

                    Vector2 block = Block(wx, wz);
                    // The open value is read at the column's block, not at the column itself.
                    // Blocks below -1 skip rock entirely and go straight to the forest and growth
                    // branch.
                    float open = _open[Index(block)];
                    if (open >= -1f)
                    {
                        (Vector2 cell, uint k, float graded, int bx, int bz) = RockChunk(wx, wz);

                        // graded is the open value at the chunk's jittered cell, so every column
                        // in a chunk shares the same test and the same base rise.
                        if (graded > 0f && graded < RidgeMetres)
                        {
                            // The rise never drops below 2 plus a hash keyed by the chunk. This
                            // gives each chunk its own minimum height.
                            float rise = MathF.Max(Forest(graded, cell.X, cell.Y) + Ridge(graded, cell.X, cell.Y), 2f + Hash.Unit((int)k, 8, 0, _seed));
                            // chip is hashed per half-metre block and centred by subtracting 0.5,
                            // so neighbouring blocks in one chunk differ slightly.
                            float chip = 0.7f * (Hash.Unit(bx, bz, 46, _seed) - 0.5f);
                            // cling lowers the rise by WindSlope plus a hashed amount per chunk,
                            // scaled by 1 minus Smooth of the block's open value over 1.5.
                            float cling = (WindSlope + (0.8f * Hash.Unit((int)k, 10, 0, _seed))) * (1f - ZoneGenerator.Smooth(open / 1.5f));
                            // Snaps to quarter metres with a floor of 1.75. For example, rise 3.1
                            // plus chip 0.2 minus cling 0.6 gives 2.7; times 4 that is 10.8, which
                            // rounds to 11, so the rise becomes 2.75.
                            rise = MathF.Max(1.75f, MathF.Round((rise + chip - cling) * 4f) / 4f);
                            _h[i] = floor[Index(cell)] + rise;
                            // A column already painted Rock keeps its material even though its
                            // height was just raised.
                            if (_surface[i] == (byte)TerrainMaterial.Rock) continue;

                            float fold = Hash.Unit((int)k, 9, 0, _seed);
                            // The threshold is 1 for the Meadow, Fields and Blossom tiers, 0.12
                            // where the biome has mesas, and 0.45 otherwise.
                            float bare = _tier is ZoneTier.Meadow or ZoneTier.Fields or ZoneTier.Blossom
                                ? 1f
                                : _biome.MesaMetres > 0f ? 0.12f : 0.45f;
                            // With bare at 0.45 and a rise of 3 or more: fold 0.3 gives Gloss, 0.5
                            // Stone, 0.7 Shale, 0.75 Canvas and 0.9 Strata.
                            _surface[i] = rise < 3f || fold < bare
                                ? (byte)TerrainMaterial.Gloss
                                : fold < 0.62f
                                    ? (byte)TerrainMaterial.Stone
                                    : fold < 0.72f
                                        ? (byte)TerrainMaterial.Shale
                                        : fold < 0.78f
                                            ? (byte)TerrainMaterial.Canvas
                                            : (byte)TerrainMaterial.Strata;
                            continue;
                        }

                        // About 55% of chunks at or below zero are picked by a chunk-keyed hash,
                        // so the Satin patches follow chunk outlines.
                        if (graded <= 0f && unset && Hash.Unit((int)k, 7, 0, _seed) < 0.55f)
                        {
                            _surface[i] = (byte)TerrainMaterial.Satin;
                            continue;
                        }
                    }

                    // Reached by columns outside the rock band. Forest adds height from the
                    // column's own open value.
                    _h[i] += Forest(_open[i], wx, wz);
                    // The else-if order sets priority: deep woods floor first, then floor patches,
                    // then marsh, then flowers.
                    if (unset && _biome.Woods >= 0.5f && _open[i] > 1.5f + (2.0f * Noise.Value2D(wx / 4f, wz / 4f, _seed + 52)))
                        _surface[i] = (byte)TerrainMaterial.Floor;
                    else if (unset && _biome.FloorPatches > 0f && Fbm(wx, wz, 9f, 2, _seed + 54) < _biome.FloorPatches)
                        _surface[i] = (byte)TerrainMaterial.Floor;
                    else if (unset && _biome.Marsh > 0f && _open[i] < 0f && lush > _biome.Marsh)
                    {
                        _surface[i] = (byte)TerrainMaterial.Fine;
                        // Sinks marsh by 0.125 m, exactly one eighth-metre step after Quantize.
                        _h[i] -= 0.125f;
                    }
                    else if (unset && lush > (_open[i] > 0f ? 0.48f : 0.56f))
                        _surface[i] = (byte)TerrainMaterial.Flower;
                }
            });
        }

        /// <summary>
        /// Splits island zones into raised land and stepped seabed. A block is land when its open
        /// value falls below a noisy threshold, or when it lies within 6.5 m of the gate. Sea
        /// columns are set to -5 plus half-metre steps and painted Fine. Land keeps its height, and
        /// only unset columns get a material.
        /// </summary>
        private void Isle(int i, float wx, float wz, bool unset, float lush)
        {
            Vector2 block = Block(wx, wz);
            float land = _open[Index(block)];
            bool platform = land < 1.5f + (TrailShoulderMetres * ZoneGenerator.Fbm(block.X, block.Y, 14f, 2, _seed + 71));
            if (!platform && _gate is Vector2 g && Vector2.DistanceSquared(block, g) < 6.5f * 6.5f)
                platform = true;
            if (!platform)
            {
                _h[i] = -5f + (0.5f * MathF.Round(6f * ZoneGenerator.Smooth((ZoneGenerator.Fbm(block.X, block.Y, VillageBlendMetres, 2, _seed + 72) - 0.3f) / 0.45f)));
                _surface[i] = (byte)TerrainMaterial.Fine;
                return;
            }

            if (unset) _surface[i] = land > 0f ? (byte)TerrainMaterial.Gloss : lush > 0.56f ? (byte)TerrainMaterial.Flower : (byte)TerrainMaterial.Moss;
        }

        /// <summary>
        /// Darkens the open ground under each tree's foliage to forest floor.
        /// </summary>
        private void ShadeUnderTrees()
        {
            foreach (ZoneProp p in _props)
            {
                if (p.Def.Role != ZonePropRole.Tree) continue;
                var centre = new Vector2(p.Position.X, p.Position.Z);
                // The foliage radius is 0.45 of the smaller horizontal size; for example, a tree 4
                // by 6 gives 1.8 m.
                float foliage = MathF.Min(p.Def.Size.X, p.Def.Size.Z) * 0.45f;
                ForColumns(centre, centre, foliage, (index, p) =>
                {
                    // ForColumns visits a square, so this distance test trims it to a disc whose
                    // edge noise makes ragged.
                    if (Vector2.Distance(p, centre) > foliage * (0.75f + (TerraceFalloff * Noise.Value2D(p.X * 2f, p.Y * 2f, _seed + 61)))) return;
                    // Only unpainted (0) or Flower columns become Floor; every other material is
                    // left alone.
                    if (_surface[index] is (byte)ZoneSurface.Ground or (byte)TerrainMaterial.Flower) _surface[index] = (byte)TerrainMaterial.Floor;
                });
            }
        }

        /// <summary>
        /// Roughens the open distance of every column short of the wall reach with noise; claimed trail
        /// columns are kept open.
        /// </summary>
        private void Fray()
        {
            Parallel.For(0, _n, z =>
            {
                float wz = ColumnMetres(z);
                for (int x = 0; x < _n; x++)
                {
                    int i = x + (_n * z);
                    // Columns already at or beyond WallReach are left untouched.
                    if (_open[i] >= WallReach) continue;
                    float wx = ColumnMetres(x);
                    // The noise has two layers: a broad Fbm term centred on 0.55 and scaled by 4,
                    // and a finer term centred on 0.5 and scaled by 0.8.
                    float fray = (4f * (ZoneGenerator.Fbm(wx, wz, 17f, 2, _seed + 31) - 0.55f)) + (0.8f * (Noise.Value2D(wx / 3.5f, wz / 3.5f, _seed + 32) - 0.5f));
                    // Columns with a claim of 2 or less are forced to -1 or lower. This reads
                    // _claim, so only claims recorded before Fray keep their columns open.
                    _open[i] = _claim[i] <= 2f ? MathF.Min(_open[i], -1f) : MathF.Min(WallReach, _open[i] + fray);
                }
            });
        }

        /// <summary>
        /// Levels the village square to one height on the finest terrain step and blends the ground
        /// around it back to its own height.
        /// </summary>
        private void Flatten()
        {
            int scale = ZoneTerrain.Scales[^1];
            // Rounds the floor height at the origin to the finest scale, counted in eighths. For
            // example, with scale 4 and a floor of 10.3: 82.4 / 4 is 20.6, which rounds to 21, and
            // 21 * 4 / 8 gives 10.5.
            float level = MathF.Round(Floor(0f, 0f) * 8f / scale) * scale / 8f;
            float half = VillageGenerator.FlatHalfMetres;
            Parallel.For(0, _n, z =>
            {
                // dx and dz measure how far a column lies outside the square of half-width 68 m.
                // Columns inside the square measure 0 on that axis.
                float dz = MathF.Max(0f, MathF.Abs(ColumnMetres(z)) - half);
                for (int x = 0; x < _n; x++)
                {
                    float dx = MathF.Max(0f, MathF.Abs(ColumnMetres(x)) - half);
                    int i = x + (_n * z);
                    // Each column is blended toward level by Smooth of its distance from the
                    // square over VillageBlendMetres.
                    _h[i] = level + ((_h[i] - level) * ZoneGenerator.Smooth(MathF.Sqrt((dx * dx) + (dz * dz)) / VillageBlendMetres));
                }
            });
        }

        /// <summary>
        /// Takes the open distance of every column from the village layout, then frays it.
        /// </summary>
        private void VillageGround()
        {
            Parallel.For(0, _n, z =>
            {
                // Open values are capped at WallReach, which Fray also treats as the limit.
                for (int x = 0; x < _n; x++) _open[x + (_n * z)] = MathF.Min(WallReach, VillageGenerator.OutsideOpen(ColumnMetres(x), ColumnMetres(z)));
            });
            Fray();
        }

        /// <summary>
        /// The heights along one trail: the ground's heights smoothed, clamped between the grades leaving
        /// either end, then limited to the trail's grade from point to point.
        /// </summary>
        private ZonePath Profile(List<Node> nodes, Edge edge)
        {
            Vector2[] curve = edge.Curve;
            int count = curve.Length;

            float[] height = curve.Select(HeightAt).ToArray();

            float[] arcLength = new float[count];
            // arcLength is the running arc length along the curve; arcLength[0] is 0 and arcLength[^1] is the
            // trail's length.
            for (int i = 1; i < count; i++) arcLength[i] = arcLength[i - 1] + Vector2.Distance(curve[i - 1], curve[i]);
            float rising = nodes[edge.From].Height;
            float falling = nodes[edge.To].Height;
            // The grade is the end-height difference over the length beyond VillageBlendMetres (at
            // least 1 m), with a 5% margin, clamped to between 0.45 and 1. For example, 12 m over
            // 20 m gives 0.6, and 0.63 after the margin.
            float overall = MathF.Min(1f, MathF.Max(0.45f, MathF.Abs(rising - falling) / MathF.Max(1f, arcLength[^1] - VillageBlendMetres) * 1.05f));
            var profile = new float[count];
            for (int i = 0; i < count; i++)
            {
                float sum = 0f;
                int points = 0;
                // A moving average over up to 17 points, with the window cut short near either
                // end.
                for (int j = Math.Max(0, i - 8); j <= Math.Min(count - 1, i + 8); j++)
                {
                    sum += height[j];
                    points++;
                }

                float smooth = sum / points;
                // Within 6 m of each end, the allowed band shrinks to that node's height, so
                // trails meet glades level.
                float fromRise = MathF.Max(0f, arcLength[i] - 6f);
                float toFall = MathF.Max(0f, arcLength[^1] - 6f - arcLength[i]);
                float low = MathF.Max(rising - (overall * fromRise), falling - (overall * toFall));
                float high = MathF.Min(rising + (overall * fromRise), falling + (overall * toFall));
                // The band is what both ends can reach at the grade. When the ends are too far
                // apart for the grade, low exceeds high, and the Min and Max swap keeps Clamp's
                // bounds valid.
                profile[i] = Math.Clamp(smooth, MathF.Min(low, high), MathF.Max(low, high));
            }

            // A forward pass caps each step's change at grade times step length, measured from the
            // already-capped previous point.
            for (int i = 1; i < count; i++)
            {
                float limit = overall * (arcLength[i] - arcLength[i - 1]);
                profile[i] = Math.Clamp(profile[i], profile[i - 1] - limit, profile[i - 1] + limit);
            }

            return new ZonePath(edge.From, edge.To, curve.Select((c, i) => new Vector3(c.X, profile[i], c.Y)).ToArray());
        }

        /// <summary>
        /// _claim keeps the smallest distance to any claimed feature, and _claimHeight keeps that
        /// feature's height. The offset of metres minus 2 gives claim 0 within 3 m for the default
        /// of 5, and claim 2 at the rim, where ApplyClaims stops fully levelling.
        /// </summary>
        private void ClaimPlaza(Vector2 centre, float height, float metres = 5f)
        {
            float reach = metres + TrailShoulderMetres;
            ForColumns(centre, centre, reach, (index, p) =>
            {
                float distance = MathF.Max(0f, Vector2.Distance(p, centre) - (metres - 2f));
                if (distance < _claim[index])
                {
                    _claim[index] = distance;
                    _claimHeight[index] = height;
                }
            });
        }

        private void ClaimTrail(ZonePath trail)
        {
            Vector3[] points = trail.Points;
            for (int i = 1; i < points.Length; i++)
            {
                var a = new Vector2(points[i - 1].X, points[i - 1].Z);
                var b = new Vector2(points[i].X, points[i].Z);
                float ha = points[i - 1].Y;
                float hb = points[i].Y;
                Vector2 ab = b - a;
                // The floor on lengthSq avoids dividing by zero when two points coincide.
                float lengthSq = MathF.Max(ab.LengthSquared(), 1e-6f);
                // A reach of 4.5 matches the cutoff in ApplyClaims, beyond which claims are
                // ignored.
                ForColumns(a, b, 4.5f, (index, p) =>
                {
                    float t = Math.Clamp(Vector2.Dot(p - a, ab) / lengthSq, 0f, 1f);
                    float distance = Vector2.Distance(p, a + (t * ab));
                    if (distance < _claim[index])
                    {
                        _claim[index] = distance;
                        // The height is interpolated linearly along the segment at the projection
                        // t.
                        _claimHeight[index] = ha + ((hb - ha) * t);
                    }
                });
            }
        }

        /// <summary>
        /// Visits every column in the box around a and b, widened by reach. The box is square, so
        /// callers filter by true distance themselves.
        /// </summary>
        private void ForColumns(Vector2 a, Vector2 b, float reach, Action<int, Vector2> visit)
        {
            int x0 = Column(MathF.Min(a.X, b.X) - reach);
            int x1 = Column(MathF.Max(a.X, b.X) + reach);
            int z0 = Column(MathF.Min(a.Y, b.Y) - reach);
            int z1 = Column(MathF.Max(a.Y, b.Y) + reach);
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++) visit(x + (_n * z), new Vector2(ColumnMetres(x), ColumnMetres(z)));
            }
        }

        private void ApplyClaims()
        {
            for (int i = 0; i < _h.Length; i++)
            {
                float claim = _claim[i];
                if (claim > 4.5f) continue;
                float level = _claimHeight[i];
                // Claims of 2 or less are set exactly to the claimed height. Claims from 2 to 4.5
                // blend back toward the ground over TrailShoulderMetres.
                _h[i] = claim <= 2f ? level : level + ((_h[i] - level) * ZoneGenerator.Smooth((claim - 2f) / TrailShoulderMetres));
                int x = i % _n;
                int z = i / _n;
                float wear = Noise.Value2D(x / 9f, z / 9f, _seed + 91);
                // Rock forms the worn core, widened by noise, plus scattered 4-by-4-column blocks
                // up to 1.8 m out, with odds 0.18 * (1.8 - claim); for example, a claim of 1 gives
                // 0.144.
                if (claim <= 0.65f + (CrustMetres * wear) || (claim <= 1.8f && Hash.Unit(x >> 2, z >> 2, 92, _seed) < 0.18f * (1.8f - claim)))
                    _surface[i] = (byte)TerrainMaterial.Rock;
                else if (claim <= 2f && _surface[i] == (byte)TerrainMaterial.Fine)
                    _surface[i] = (byte)TerrainMaterial.Moss;
            }
        }

        private int[] Quantize()
        {
            int[] heights = new int[_h.Length];
            // Heights are stored in eighths of a metre; for example, 2.3 m becomes 18.4, which
            // rounds to 18.
            for (int i = 0; i < heights.Length; i++) heights[i] = (int)MathF.Round(_h[i] * 8f);
            return heights;
        }

        /// <summary>
        /// Returns quarters 0 to 3 in ascending order of how closely the best-aligned trail leaving
        /// the glade faces them. The first quarter therefore faces away from trails. Each direction
        /// is sampled 16 points in, or at the curve's far end if shorter. With no edges, every
        /// score is -1 and the stable sort keeps the order 0, 1, 2, 3.
        /// </summary>
        private static byte[] Sides(List<Node> nodes, List<Edge> edges, int index)
        {
            Node glade = nodes[index];
            List<Vector2> leaving = edges
                .Where(e => e.From == index || e.To == index)
                .Select(e => Vector2.Normalize((e.From == index ? e.Curve[Math.Min(16, e.Curve.Length - 1)] : e.Curve[Math.Max(0, e.Curve.Length - 17)]) - glade.Position))
                .ToList();
            return Enumerable.Range(0, 4)
                .Select(q => (byte)q)
                .OrderBy(q => leaving.Count != 0 ? leaving.Max(l => Vector2.Dot(l, Outward(q))) : -1f)
                .ToArray();
        }

        private static Vector2 Outward(byte quarter) => -QuarterDirection(quarter, new Vector2(0f, -1f));

        private static Site GateSite(Node landmark, byte quarter)
        {
            Vector2 outward = Outward(quarter);
            // The gate stands 1 m outside the landmark's radius, and the second point lies 4 m
            // back inward.
            Vector2 at = landmark.Position + (outward * (landmark.Radius + 1f));
            return new Site(at, at - (outward * 4f), quarter);
        }

        private static Site PortalSite(Node glade, byte quarter)
        {
            Vector2 outward = Outward(quarter);
            // The portal stands 2 m inside the glade's radius, with its second point 3.5 m further
            // in.
            Vector2 at = glade.Position + (outward * (glade.Radius - 2f));
            return new Site(at, at - (outward * 3.5f), quarter);
        }

        private HeightMap Map(int[] heights)
        {
            int lowest = int.MaxValue;
            foreach (int height in heights) lowest = Math.Min(lowest, height);
            // The base is 8 eighths, one metre, below the lowest column. Village zones get 256
            // start columns.
            var map = new HeightMap(_n, _n, lowest - 8) { StartColumns = _village ? 256 : 0 };
            for (int z = 0; z < _n; z++)
            {
                for (int x = 0; x < _n; x++) map.SetHeight(x, z, heights[x + (_n * z)]);
            }

            return map;
        }

        /// <summary>
        /// Divides the ground into half-metre blocks and offsets each block centre by noise minus
        /// 0.5 on each axis. Chunk then maps the offset point to a cell and key, so chunk edges
        /// wander. The result also carries the open value at the cell and the block indices.
        /// </summary>
        private (Vector2, uint, float, int, int) RockChunk(float x, float z)
        {
            int bx = (int)MathF.Floor(x * 2f);
            int bz = (int)MathF.Floor(z * 2f);
            float cx = (bx + 0.5f) / 2f;
            float cz = (bz + 0.5f) / 2f;
            float jx = Noise.Value2D(cx * 0.9f, cz * 0.9f, _seed + 44) - 0.5f;
            float jz = Noise.Value2D(cx * 0.9f, cz * 0.9f, _seed + 45) - 0.5f;
            (Vector2 cell, uint key) = Chunk(cx + jx, cz + jz);
            return (cell, key, _open[Index(cell)], bx, bz);
        }

        private void PlaceArches(List<ZonePath> trails, List<Node> nodes, int[] heights)
        {
            // The tier sets the number of arches: none for soft tiers, 4 for Canyon and 2
            // otherwise.
            int left = _tier switch
            {
                ZoneTier.Meadow or ZoneTier.Fields or ZoneTier.Blossom => 0,
                ZoneTier.Canyon => 4,
                _ => 2,
            };
            int arch = ZonePropCatalog.IndexOf(_biome.Arch);
            // Longest trails are tried first, and at most one arch is placed per trail, because
            // the loop breaks after placing one.
            foreach (ZonePath trail in trails.OrderByDescending(t => t.Points.Length))
            {
                if (left == 0) return;
                Vector3[] points = trail.Points;
                if (points.Length < 40) continue;
                // Only the middle 30% to 70% of each trail is searched. The heading and the rise
                // are taken over a chord of 6 points either side.
                for (int i = (int)(points.Length * 0.3f); i < points.Length * 0.7f; i++)
                {
                    Vector3 back = points[Math.Max(0, i - 6)];
                    Vector3 ahead = points[Math.Min(points.Length - 1, i + 6)];
                    Vector2 heading = Vector2.Normalize(new Vector2(ahead.X - back.X, ahead.Z - back.Z));
                    if (MathF.Abs(ahead.Y - back.Y) > 1f) continue;
                    // 0.2617994 radians is 15 degrees, so the heading must lie within 15 degrees
                    // of the Z or X axis.
                    bool alongZ = MathF.Abs(heading.Y) >= MathF.Cos(0.2617994f);
                    if (!(MathF.Abs(heading.X) >= MathF.Cos(0.2617994f) || alongZ)) continue;
                    var at = new Vector2(points[i].X, points[i].Z);
                    if (!FarFrom(nodes, at, 6f) || !Clear(at, 6f)) continue;
                    float y = heights[Index(at)] / 8f;
                    if (!LegsGrounded(heights, at, alongZ ? Vector2.UnitX : Vector2.UnitY, alongZ ? Vector2.UnitY : Vector2.UnitX, y)) continue;
                    _props.Add(new ZoneProp(arch, new Vector3(at.X, y, at.Y), (byte)(alongZ ? 0 : 1)));
                    // The placed arch is recorded as occupied, so later arches and props keep 6 m
                    // from it.
                    _occupied.Add((at, 6f));
                    left--;
                    break;
                }
            }
        }

        private bool LegsGrounded(int[] heights, Vector2 centre, Vector2 across, Vector2 along, float y)
        {
            // For each side, 3 points along and 3 points across at offsets of -1.25, 0 and 1.25
            // times 0.8 are sampled. The arch fails if any sample lies more than 1.75 m below y.
            float spread = (ZonePropCatalog.ArchSize.X + 5f) / 4f;
            foreach (float side in new[] { -1f, 1f })
            {
                for (float a = -1f; a <= 1f; a++)
                {
                    for (float s = -1.25f; s <= 1.25f; s += 1.25f)
                    {
                        if (heights[Index(centre + (across * ((side * spread) + (s * 0.8f))) + (along * a * 1.4f))] / 8f < y - 1.75f) return false;
                    }
                }
            }

            return true;
        }

        private static Vector2 Direction(float angle) => new Vector2(MathF.Cos(angle), MathF.Sin(angle));
    }
}
