/*
 * Shapes the zone's land on the shared Builder. DigRiverbed lowers the height grid _h along a
 * meandering bed. CircleCrater moves the route's last leg onto a crater rim and records _crater
 * and _binding, which DigLava and RaiseBindingStones read later, so it must run before them to
 * have effect. The prop passes append to _props and check three shared records: _occupied discs
 * through Clear, _taken footprints bucketed into 4-metre cells through Roomy and Take, and the
 * per-column _claim, _open and _surface values through Free. A prop placed earlier blocks later
 * ones, so call order decides which pass wins contested ground.
 */
using System.Numerics;

namespace Game.Core.Zones;

public static partial class ZoneGenerator
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Lay a meandering bed along the route's legs, pushed clear of every node, and dig it into the
        /// heightfield. Dug columns that lie in open ground are dug a little deeper.
        /// </summary>
        private List<BedSample> DigRiverbed(List<Node> nodes, List<Edge> edges)
        {
            // Each curve after the first drops its first point, which repeats the previous curve's
            // last point, so the joined line has no doubled vertex.
            var line = new List<Vector2>();
            foreach (var edge in edges.Take(Chain.Length - 1))
                line.AddRange(line.Count == 0 ? edge.Curve : edge.Curve[1..]);
            // The last entry of Arc is used as the line's total length, so samples run from 0 to
            // that length.
            var arc = Arc(line);
            var total = arc[^1];

            // Two seeded phases in radians offset the two meander sine waves, so each seed bends
            // the bed differently.
            var braid = Hash.Unit(0, 0, 101, _seed) * MathF.PI * 2f;
            var whirl = Hash.Unit(1, 0, 101, _seed) * MathF.PI * 2f;
            var j = 0;
            var bed = new List<BedSample>();
            // Samples are taken every 0.5 along the line, and the end itself is included when it
            // falls exactly on a step.
            for (var s = 0f; s <= total; s += 0.5f)
            {
                // The heading is a central difference of points 3 either side of s, and all three
                // At calls share the cursor j by reference.
                var ahead = At(s + 3f, line, arc, ref j);
                var behind = At(s - 3f, line, arc, ref j);
                var forward = Vector2.Normalize(ahead - behind);
                // The forward vector turned a quarter turn anticlockwise gives the sideways
                // direction used for meander and width.
                var across = new Vector2(-forward.Y, forward.X);
                // The half-width is 1.5 plus 1.5 times seeded noise, tapered by Smooth over the
                // first and last 10 of the line so the bed narrows at both ends.
                var half = (1.5f + 1.5f * Noise.Value2D(s / 17f, 0.5f, _seed + 102))
                    * Smooth(s / 10f) * Smooth((total - s) / 10f);
                // The larger wave has amplitude 4.5 and period 14·2π ≈ 88, and the smaller has
                // amplitude 1.5 and period 5.5·2π ≈ 35, so the sideways offset never exceeds 6.
                var meander = MathF.Sin(s / 14f + braid) * 4.5f + MathF.Sin(s / 5.5f + whirl) * 1.5f;
                var at = At(s, line, arc, ref j) + across * meander;

                // Push the bed out of every node's clearing.
                foreach (var node in nodes)
                {
                    // The centre is held at 5 plus the half-width plus 1.5 from each node, for
                    // example 8.5 when half is 2. A sample lying on a node centre is pushed along
                    // across, because it has no direction of its own.
                    var reach = 5f + half + 1.5f;
                    var push = at - node.Position;
                    if (push.Length() < reach)
                        at = node.Position + (push.LengthSquared() > 1e-4f ? Vector2.Normalize(push) : across) * reach;
                }

                bed.Add(new(at, across, half));
            }

            // Marks the columns lowered in the segment pass, so the open-ground pass below deepens
            // each of them once.
            var dug = new bool[_n * _n];
            for (var i = 1; i < bed.Count; i++)
            {
                var a = bed[i - 1].At;
                var b = bed[i].At;
                var ab = b - a;
                // A segment uses the wider of its two samples. Segments narrower than 0.3, near
                // the tapered ends, are not dug. The squared length is floored so coinciding
                // samples do not divide by zero.
                var half = MathF.Max(bed[i - 1].Half, bed[i].Half);
                var lengthSq = MathF.Max(ab.LengthSquared(), 1e-6f);
                if (half < 0.3f) continue;
                // The visited band is wider than the bed, for example 2·1.15 + 0.5 = 2.8 for half
                // 2, so TrailDistance decides the exact edge.
                ForColumns(a, b, half * 1.15f + 0.5f, (index, at) =>
                {
                    // Projects the column onto the segment, clamped to 0..1, so a + ab·u is the
                    // nearest point on the segment.
                    var u = Math.Clamp(Vector2.Dot(at - a, ab) / lengthSq, 0f, 1f);
                    if (dug[index] || TrailDistance(a + ab * u - at, half) >= 1f) return;
                    dug[index] = true;
                    // The depth is TrailDigMetres scaled by Smooth of how far the column's claim
                    // exceeds 2, measured in TrailShoulderMetres.
                    _h[index] -= TrailDigMetres * Smooth((_claim[index] - 2f) / TrailShoulderMetres);
                    // Special columns are lowered too but keep their surface.
                    if (_surface[index] != (byte)Surface.Special) _surface[index] = (byte)Surface.RiverBed;
                });
            }

            // Dug columns in open ground go a little deeper.
            for (var index = 0; index < dug.Length; index++)
            {
                // Only dug columns whose _open is -0.75 or lower are deepened, by a further 0.1875
                // under the same claim factor.
                if (!dug[index] || _open[index] > -0.75f) continue;
                _h[index] -= 0.1875f * Smooth((_claim[index] - 2f) / TrailShoulderMetres);
                if (_surface[index] != (byte)Surface.Special) _surface[index] = (byte)Surface.RiverBed;
            }
            return bed;
        }

        /// <summary>
        /// Strew rocks along the bed's banks at every eighth sample, where the ground is open, unclaimed and
        /// clear of every other prop.
        /// </summary>
        private void StrewRiverbed(List<BedSample> bed, int[] heights)
        {
            // Returning here also keeps the modulo by _biome.Rocks.Length below from dividing by
            // zero.
            if (_biome.Rocks.Length == 0) return;
            for (var i = 0; i < bed.Count; i += 8)
            {
                var sample = bed[i];
                // Narrow samples (half below 1) are skipped, and so are samples whose hash exceeds
                // WindSlope.
                if (sample.Half < 1f || Hash.Unit(i, 0, 105, _seed) > WindSlope) continue;
                var along = Hash.Unit(i, 1, 105, _seed);
                var side = Hash.Unit(i, 2, 105, _seed) < 0.5f ? -1f : 1f;
                // With along below 0.7 the rock sits on the bank line at exactly half across.
                // Otherwise it sits inside the bed at (along − 0.7)·3 of half, for example
                // 0.6·half when along is 0.9.
                var at = sample.At + sample.Across * side * (along < 0.7f
                    ? sample.Half : sample.Half * (along - 0.7f) * 3f);

                // i / 8 counts the visited samples, so rock ids cycle through the palette in
                // order.
                var def = ZonePropCatalog.All[ZonePropCatalog.IndexOf(_biome.Rocks[i / 8 % _biome.Rocks.Length])];
                var radius = MathF.Max(def.Size.X, def.Size.Z) / 2f;
                // The rock needs _open at or below minus its radius and a claim above 2 + radius +
                // 0.5.
                if (_open[Index(at)] > -radius) continue;
                if (_claim[Index(at)] <= 2f + radius + 0.5f) continue;
                if (!Clear(at, radius) || !Roomy(at, Footprint(def))) continue;

                // ground is divided by 8 to give the prop's height. The facing byte is a seeded
                // hash times 4, truncated.
                var (ground, _) = GroundUnder(heights, at, Math.Min(radius * 0.8f, 1f));
                _props.Add(new(ZonePropCatalog.IndexOf(def.Id), new(at.X, ground / 8f,
                    at.Y), (byte)(Hash.Unit(i, 3, 105, _seed) * 4f)));
                // Records the footprint so Roomy rejects later props that overlap it.
                Take(at, Footprint(def));
            }
        }

        /// <summary>
        /// Raise spires around every node: seven to nine round the last node, one or two elsewhere, each on
        /// open, unclaimed ground outside the node's inner ring.
        /// </summary>
        private void RaiseSpires(List<Node> nodes, int[] heights)
        {
            if (_biome.Spires.Length == 0) return;
            for (var n = 0; n < nodes.Count; n++)
            {
                var node = nodes[n];
                var last = n == nodes.Count - 1;
                // The last node gets 7 + (int)(3·hash) spires, and any other node gets 1 +
                // (int)(2·hash). At most 48 attempts are made per node.
                var count = last
                    ? 7 + (int)(3f * Hash.Unit(n, 0, 111, _seed))
                    : 1 + (int)(2f * Hash.Unit(n, 0, 111, _seed));
                var reach = node.Kind == ZonePointKind.EnemyGroup ? 10f : 8f;
                for (int attempt = 0, placed = 0; attempt < 48 && placed < count; attempt++)
                {
                    // Round the last node the first three spires use palette 2, the next three
                    // palette 1, and the rest palette 0. Elsewhere a hash of 0.625 or more picks
                    // palette 1. The index is capped at the palette's end.
                    var palette = last
                        ? Math.Max(0, 2 - placed / 3)
                        : (int)(1.6f * Hash.Unit(n, attempt, 112, _seed));
                    var def = ZonePropCatalog.All[ZonePropCatalog.IndexOf(
                        _biome.Spires[Math.Min(palette, _biome.Spires.Length - 1)])];
                    var radius = MathF.Max(def.Size.X, def.Size.Z) / 2f;
                    // Spires sit from reach + radius out to within 1 of the node's edge. For
                    // example, node radius 20, reach 8 and spire radius 1.5 give 9.5 to 17.5.
                    var distance = reach + radius
                        + MathF.Max(0f, node.Radius - reach - 2f * radius - 1f)
                        * Hash.Unit(n, attempt, 113, _seed);
                    var at = node.Position
                        + distance * Direction(Hash.Unit(n, attempt, 114, _seed) * MathF.PI * 2f);
                    if (_open[Index(at)] > -radius - 0.5f) continue;
                    if (!Free(at, radius * 0.8f, radius * 0.8f, 4.5f) || !Clear(at, radius + 0.5f)
                        || !Roomy(at, Footprint(def) + 1.5f)) continue;
                    var (ground, highest) = GroundUnder(heights, at, radius * 0.7f);
                    // The site is rejected when highest exceeds ground by more than 8.
                    if (highest - ground > 8) continue;
                    _props.Add(new(ZonePropCatalog.IndexOf(def.Id), new(at.X,
                        ground / 8f, at.Y),
                        (byte)(Hash.Unit(n, attempt, 115, _seed) * 4f)));
                    Take(at, Footprint(def));
                    placed++;
                }
            }
        }

        /// <summary>
        /// Returns the angle in radians from Atan2, in −π..π.
        /// </summary>
        private static float Angle(Vector2 v) => MathF.Atan2(v.Y, v.X);

        /// <summary>
        /// Ring the last node with a crater lake. The route into it now stops at the rim and follows the rim
        /// round to the side facing <paramref name="toward"/>, or to the far side when there is none, where the
        /// last node is moved.
        /// </summary>
        private List<Edge> CircleCrater(List<Node> nodes, List<Edge> edges, Vector2? toward)
        {
            var last = nodes[^1];
            var centre = last.Position;
            // For example, Roominess 1 and Next() = 0.5 give a lake of 7.5 and a ring of 11.5.
            var lake = Roominess * (6.5f + 2f * Next());
            var ring = lake * 1.1f + 3.25f;
            _crater = new Crater(centre, lake, ring, last.Radius, last.Height);
            // The ring disc keeps other props off the crater. _binding sets the circle
            // RaiseBindingStones builds on.
            _occupied.Add((centre, ring));
            _binding = (centre, ring + 2f + TrailShoulderMetres + 1f);

            var index = edges.FindIndex(e => e.To == nodes.Count - 1);
            var curve = edges[index].Curve;
            // The cut is the first curve point within ring + 5 of the centre, and the route is
            // rebuilt from there.
            var cut = Array.FindIndex(curve, p => Vector2.Distance(p, centre) < ring + 5f);
            var entry = curve[cut];
            var from = Angle(entry - centre);
            var to = toward is { } target ? Angle(target - centre) : from + MathF.PI;
            // IEEERemainder wraps the turn into −π..π, so sweep is the shorter signed way round.
            // For example, from 0 to 3π/2 gives −π/2.
            var sweep = MathF.IEEERemainder(to - from, MathF.PI * 2f);
            // The route lands on the rim up to 0.35 radians ahead in the sweep's direction.
            var lead = MathF.CopySign(MathF.Min(0.35f, MathF.Abs(sweep)), sweep);
            var landing = from + lead;
            var onRing = centre + ring * Direction(landing);
            // The 1e-6 makes a zero sweep count as positive, because Sign(0) would zero the
            // tangent.
            var tangent = MathF.Sign(sweep + 1e-6f) * new Vector2(-MathF.Sin(landing), MathF.Cos(landing));

            // A quadratic curve from the entry point onto the rim, then along the rim.
            var tail = new List<Vector2>();
            // The control point lies 3.5 behind the landing along the rim's direction, so the
            // curve meets the rim running along it.
            var control = onRing - tangent * 3.5f;
            // There is about one point per 0.42 of chord. t stops short of 1, because the rim
            // loop's first point is the landing itself.
            var steps = (int)MathF.Ceiling(Vector2.Distance(entry, onRing) * 1.2f / 0.5f);
            for (var step = 0; step < steps; step++)
            {
                var t = (float)step / steps;
                var u = 1f - t;
                tail.Add(u * u * entry + 2f * u * t * control + t * t * onRing);
            }
            var rest = sweep - lead;
            // Rim points are spaced about 0.5 apart along the arc. The loop stops before the end,
            // which is then added exactly as exit.
            var rimSteps = (int)MathF.Ceiling(MathF.Abs(rest) * ring / 0.5f);
            for (var step = 0; step < rimSteps; step++)
                tail.Add(centre + ring * Direction(landing + rest * step / rimSteps));
            var exit = centre + ring * Direction(to);
            tail.Add(exit);

            // The nodes list is changed in place. The edges are copied, and only the cut edge is
            // replaced.
            nodes[^1] = last with { Position = exit };
            var result = new List<Edge>(edges);
            result[index] = edges[index] with { Curve = [.. curve[..cut], .. tail] };
            return result;
        }

        /// <summary>Dig the crater, when there is one, and then the streams.</summary>
        private List<Stream> DigLava(List<Node> nodes, List<ZonePath> trails, Site? gate)
        {
            // The crater is dug before the streams, so the streams see the sunken lake.
            if (_crater is { } crater) DigCrater(crater, gate);
            return DigStreams(nodes, trails);
        }

        /// <summary>Signed distance from a point to the crater's wobbled lake outline; negative inside.</summary>
        private float OutsideLake(Crater crater, Vector2 p)
        {
            var angle = Angle(p - crater.Centre);
            // Three-lobe and five-lobe sines with seeded phases, of amplitude CrustMetres and
            // WindSlope, scale the lake radius through LakeWobble.
            var wobble = CrustMetres * MathF.Sin(3f * angle + MathF.PI * 2f * Hash.Unit(1, 0, 111, _seed))
                + WindSlope * MathF.Sin(5f * angle + MathF.PI * 2f * Hash.Unit(2, 0, 111, _seed));
            return Vector2.Distance(p, crater.Centre) - crater.Lake * (1f + LakeWobble * wobble);
        }

        /// <summary>
        /// Sink the lava lake below a levelled shore with a crust rim, then lift the rock chunks around the
        /// glade, fading out away from it and near the gate.
        /// </summary>
        private void DigCrater(Crater crater, Site? gate)
        {
            // The shore is the floor rounded to the nearest eighth, and the lava sits 0.375 below
            // it.
            var shore = MathF.Round(crater.Floor * 8f) / 8f;
            var lava = shore - 0.375f;
            ForColumns(crater.Centre, crater.Centre, crater.Lake * 1.1f + 2f, (index, p) =>
            {
                // The lake test is made at Block of the point. Columns inside become flat lava and
                // skip the shore blend.
                if (OutsideLake(crater, Block(p.X, p.Y)) < 0f)
                {
                    _h[index] = lava;
                    _surface[index] = (byte)Surface.RiverBed;
                    return;
                }
                var outside = OutsideLake(crater, p);
                if (outside >= 2f) return;
                // Within 2 of the outline the height is pulled toward the shore. The blend's
                // Smooth argument goes from 0 at 0.75 outside to 1 at 2.
                _h[index] = shore + (_h[index] - shore) * Smooth((outside - 0.75f) / 1.25f);
                if (outside < CrustMetres && _surface[index] != (byte)Surface.Special)
                    _surface[index] = (byte)Surface.Crust;
            });
            ForColumns(crater.Centre, crater.Centre, crater.Glade + 14f, (index, p) =>
            {
                // Only surfaces from Scree to Boulders in enum order are lifted.
                if (_surface[index] is < (byte)Surface.Scree or > (byte)Surface.Boulders) return;
                var (chunk, id, lift, _, _) = RockChunk(p.X, p.Y);
                var beyond = Vector2.Distance(chunk, crater.Centre) - crater.Glade;
                if (lift <= 0f || beyond > VillageBlendMetres) return;
                // The fade uses the chunk's centre and id, so all of a chunk's columns rise by one
                // amount, shrinking past 4 beyond the glade and near the gate.
                var blend = (1f - Smooth((beyond - 4f) / 8f))
                    * (gate is { } site ? Smooth((Vector2.Distance(chunk, site.Centre) - 6f) / 4f) : 1f);
                var roll = Hash.Unit((int)id, 15, 0, _seed);
                // The lift is rounded to quarters. For example, roll 0.5 and blend 1 give 1.5 + 1
                // = 2.5.
                _h[index] += MathF.Round((1.5f + 4f * roll * roll) * blend * 4f) / 4f;
            });
        }

        /// <summary>
        /// Place a bridge at each stream crossing and claim its span plus a metre, so nothing else is placed
        /// on it.
        /// </summary>
        private void PlaceBridges(List<Stream> streams)
        {
            foreach (var stream in streams)
            {
                _props.Add(new(ZonePropCatalog.IndexOf(_biome.Bridge), new(stream.Crossing.X,
                    stream.Deck, stream.Crossing.Y),
                    stream.AlongZ ? (byte)0 : (byte)1));
                _occupied.Add((stream.Crossing,
                    ZonePropCatalog.BridgeSize.Z / 2f + 1f));
            }
        }

        /// <summary>
        /// Around half the enemy nodes, stand one spike field head and cluster five to eight more pieces
        /// around it.
        /// </summary>
        private void RaiseSpikeFields(List<Node> nodes, int[] heights)
        {
            // Returns false with nothing changed when the piece does not fit. On success it adds
            // the prop and takes its footprint.
            bool Stand(Builder self, string id, Vector2 at, int salt)
            {
                var def = ZonePropCatalog.All[ZonePropCatalog.IndexOf(id)];
                var radius = MathF.Max(def.Size.X, def.Size.Z) / 2f;
                if (!self.Free(at, radius, radius, 5.5f)
                    || !self.Clear(at, radius) || !self.Roomy(at, Footprint(def))) return false;
                var (ground, highest) = self.GroundUnder(heights, at, MathF.Min(radius * 0.8f, 1f));
                if (highest - ground > 6) return false;
                self._props.Add(new(ZonePropCatalog.IndexOf(id), new(at.X,
                    ground / 8f, at.Y),
                    (byte)(Hash.Unit(salt, 135, 0, self._seed) * 4f)));
                self.Take(at, Footprint(def));
                return true;
            }
            if (_biome.SpikeFields.Length == 0) return;
            // Followers use the ids after the head, or the head itself when it is the only id.
            var rest = _biome.SpikeFields.Length > 1 ? _biome.SpikeFields[1..] : _biome.SpikeFields;
            // The first node is skipped. Each enemy node has a seeded even chance of a field.
            for (var n = 1; n < nodes.Count; n++)
            {
                var node = nodes[n];
                if (node.Kind is not (ZonePointKind.EnemyGroup or ZonePointKind.EnemySpot)
                    || Hash.Unit(n, 131, 0, _seed) >= 0.5f) continue;

                // Tries up to EnemyGroups head sites and stops after the first head that stands,
                // however many followers fit.
                for (var member = 0; member < EnemyGroups; member++)
                {
                    var angle = Hash.Unit(n, member, 132, _seed) * MathF.PI * 2f;
                    // The head stands at 9 plus a seeded share of max(0, radius − 12) from the
                    // node.
                    var at = node.Position + (9f + MathF.Max(0f, node.Radius - 5f - 7f)
                        * Hash.Unit(n, member, 133, _seed)) * Direction(angle);
                    if (!Stand(this, _biome.SpikeFields[0], at, n * 64)) continue;

                    // 5 to 8 followers sit 1.6 to 3.4 from the head, and each success lowers
                    // count.
                    var count = 5 + (int)(4f * Hash.Unit(n, 134, 0, _seed));
                    var tries = 4 * count;
                    for (var k = 1; k < tries && count > 0; k++)
                    {
                        var a = Hash.Unit(n, k, 136, _seed) * MathF.PI * 2f;
                        var far = 1.6f + 1.8f * Hash.Unit(n, k, 137, _seed);
                        if (Stand(this, rest[k % rest.Length], at + far * Direction(a), n * 64 + k)) count--;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Raise a binding stone on each of six rays around the crater rim, or the last node when there is no
        /// crater, trying alternating angles on three arcs outward.
        /// </summary>
        private void RaiseBindingStones(List<Node> nodes, int[] heights, Vector2[] doors)
        {
            // Returns early when the biome's landmark has stones.
            if (_biome.LandmarkHasStones) return;
            var def = ZonePropCatalog.All[ZonePropCatalog.IndexOf("zone:binding_stone")];
            var half = def.Size.X / 2f;
            var phase = Hash.Unit(1, 0, 161, _seed) * MathF.PI * 2f;
            // Without a crater the stones ring the last node at 6.5.
            var (centre, radius) = _binding
                ?? (nodes[^1].Position, 6.5f);
            for (var ray = 0; ray < 6; ray++)
            for (var slot = 0; slot < 15; slot++)
            {
                // The five angle offsets per arc are 0, +1, −1, +2 and −2 times LakeWobble. Arcs
                // lie at radius, radius + 1 and radius + 2.
                var i = slot % 5;
                var angle = phase + ray * MathF.PI * 2f / 6f
                    + (i + 1) / 2 * (i % 2 == 0 ? -1f : 1f) * LakeWobble;
                var at = centre + (radius + slot / 5) * Direction(angle);
                if (_open[Index(at)] > -half || OnApproach(nodes, doors, at) || !Free(at, half, half, TrailShoulderMetres)
                    || !Clear(at, half) || !Roomy(at, Footprint(def) + 0.5f)) continue;
                var (ground, highest) = GroundUnder(heights, at, half);
                if (highest - ground > 4) continue;
                var facing = (byte)Enumerable.Range(0, 4)
                    .MaxBy(f => BaySeed(_seed, 0, ray, f, 0, slot, 162));
                _props.Add(new(ZonePropCatalog.IndexOf(def.Id), new(at.X,
                    ground / 8f, at.Y), facing));
                Take(at, Footprint(def));
                // One stone per ray: the first slot that fits ends the search.
                break;
            }
        }

        /// <summary>Whether a disc clears every occupied disc.</summary>
        private bool Clear(Vector2 c, float radius) =>
            !_occupied.Any(o => Vector2.Distance(o.Item1, c) < o.Item2 + radius);

        /// <summary>The radius a prop keeps from other props.</summary>
        private static float Footprint(ZonePropDef def) =>
            def.Role != default
                ? MathF.Max(def.Size.X, def.Size.Z) * 0.42f
                : MathF.Min(def.Size.X, def.Size.Z) * 0.3f;

        /// <summary>Whether a disc keeps clear of every taken footprint in the surrounding cells.</summary>
        private bool Roomy(Vector2 c, float radius)
        {
            // Searches the 5 × 5 cells around c, which covers every taken centre within 8 of it.
            var (x, z) = TakenCell(c);
            for (var dz = -2; dz <= 2; dz++)
            for (var dx = -2; dx <= 2; dx++)
            {
                if (!_taken.TryGetValue((x + dx, z + dz), out var taken)) continue;
                foreach (var (at, size) in taken)
                    if (Vector2.Distance(at, c) < size + radius) return false;
            }
            return true;
        }

        private void Take(Vector2 c, float radius)
        {
            // Footprints are bucketed by their centre's cell, and a cell's list is made on first
            // use.
            var cell = TakenCell(c);
            if (!_taken.TryGetValue(cell, out var taken))
                _taken[cell] = taken = [];
            taken.Add((c, radius));
        }

        /// <summary>
        /// Floor sends negative coordinates to the lower cell, so −0.5 maps to −1.
        /// </summary>
        private static (int, int) TakenCell(Vector2 c) =>
            ((int)MathF.Floor(c.X / 4f), (int)MathF.Floor(c.Y / 4f));

        /// <summary>
        /// True when every node is at least distance away, and always true for an empty list.
        /// </summary>
        private static bool FarFrom(List<Node> nodes, Vector2 c, float distance) =>
            nodes.All(n => Vector2.Distance(n.Position, c) >= distance);

        /// <summary>
        /// Whether a rectangle stays off the border and on columns claimed beyond <paramref name="claim"/>,
        /// and off the riverbed unless <paramref name="overSpecial"/>.
        /// </summary>
        private bool Free(Vector2 centre, float halfX, float halfZ, float claim = 4.5f, bool overSpecial = false)
        {
            var x0 = Column(centre.X - halfX);
            var x1 = Column(centre.X + halfX);
            var z0 = Column(centre.Y - halfZ);
            var z1 = Column(centre.Y + halfZ);
            // The rectangle must stay 3 columns inside each border.
            if (x0 <= 2 || z0 <= 2 || x1 >= _n - 3 || z1 >= _n - 3) return false;
            for (var z = z0; z <= z1; z++)
            for (var x = x0; x <= x1; x++)
            {
                var index = x + _n * z;
                // Each column needs a claim above claim and, unless overSpecial, a surface other
                // than RiverBed.
                if (_claim[index] <= claim || !overSpecial && _surface[index] == (byte)Surface.RiverBed)
                    return false;
            }
            return true;
        }

        /// <summary>Rotate a local offset by whole quarter turns about the vertical.</summary>
        private static Vector2 QuarterDirection(int quarter, Vector2 local)
        {
            // With System.Numerics' Y rotation a quarter of 1 maps (1, 0) to about (0, −1).
            var v = Vector3.Transform(new Vector3(local.X, 0f, local.Y), Matrix4x4.CreateRotationY(quarter * MathF.PI / 2f));
            return new(v.X, v.Z);
        }
    }
}
