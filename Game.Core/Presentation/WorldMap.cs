/*
 * Turns the zone rules into a fixed map layout once, then answers view and state questions against
 * it. Layout walks the rings from the inside out, so each stage can be ordered by where the stages
 * leading into it already sit. Spread then settles each ring's biome groups into angles. The
 * finished nodes and edges feed Territory, which traces each biome's ground with Contour over a
 * smoothed distance field. The instance methods read the stored nodes, edges, territories and
 * rings, and per-node state arrays are indexed in the same order as Nodes; the wording helpers
 * consult only the rules and the dungeon catalogue.
 */
using System.Numerics;
using Game.Core.Dungeons;
using Game.Core.Zones;

namespace Game.Core.Presentation;

/// <summary>
/// The world map of zone progression: a hub (town) at the centre with the playable stages laid out
/// beyond it on concentric rings by rank. Each biome's stages on a ring are fanned around the
/// direction the biome points (<see cref="ZoneBiome.MapAngle"/>), spread apart where two biomes'
/// corridors would overlap, and each biome's territory is traced as a contour around its stages and
/// the ways between them.
///
/// Everything is derived from the stage metadata, so a world that grows with content regrows here.
/// <see cref="Layout"/> takes the resolved rules rather than loose registries.
/// </summary>
public sealed record WorldMap(IReadOnlyList<MapRegion> Regions, IReadOnlyList<MapNode> Nodes, IReadOnlyList<MapEdge> Edges,
    IReadOnlyList<MapRing> Rings, UiRect Bounds, float LabelAngle) {
    /// <summary>The fixed node id of the hub, which is not a zone stage — the town at the centre of the map.</summary>
    public const int Hub = -1;
    /// <summary>The hub's radius — the town at the centre of the map.</summary>
    public const float HubRadius = 48f;
    /// <summary>Room kept between two neighbouring biomes' corridors on a ring, measured along the arc.</summary>
    public const float BiomeGap = 64;
    /// <summary>Margin kept around the map when fitting it to the view.</summary>
    public const float FitMargin = 24;

    /// <summary>Distance between a ring and the previous one.</summary>
    public const float RingStep = 64;
    /// <summary>Radius a node is laid out at, and drawn at.</summary>
    public const float NodeRadius = 16;
    /// <summary>Spacing between stages of one biome on the same ring, measured along the arc.</summary>
    public const float NodeStep = 44;
    /// <summary>Room kept around every node — the reach of a territory's contour around its stages and ways.</summary>
    public const float Padding = 28;

    /// <summary>Grid cell of the contour field, in units.</summary>
    private const float ContourCell = 5;
    /// <summary>Width of the smooth blend that lets two nearby pieces of a territory melt into one coast.</summary>
    private const float Melt = 16;

    /// <summary>Distance of the ring of a given rank from the hub.</summary>
    public static float RadiusOf(int rank) => HubRadius + (rank - 0.5f) * RingStep;

    /// <summary>Lay out the map for <paramref name="rules"/>; <paramref name="angleOf"/> gives where each
    /// biome sits around the map (degrees anticlockwise from east, <c>null</c> reads each biome's
    /// <see cref="ZoneBiome.MapAngle"/>). Tests pass their own so the layout is self-contained.</summary>
    public static WorldMap Layout(ZoneRules rules, Func<ZoneTier, float>? angleOf = null) {
        ArgumentNullException.ThrowIfNull(rules);
        // Without an override, each biome's bearing comes from its own MapAngle; the function is
        // read once per biome below and kept in degrees.
        angleOf ??= b => ZoneBiome.Of(b).MapAngle;
        var all = rules.Stages;

        // Where a biome points is the biome's own share of the world (ZoneBiome.MapAngle).
        var biomes = all.Select(s => s.Biome).Distinct().ToList();
        // biomes keeps the order in which biomes first appear among the stages, and that order is
        // each region's index in Nodes and Regions.
        var degrees = biomes.ToDictionary(b => b, angleOf);
        float Radians(ZoneTier b) => degrees[b] * MathF.PI / 180;
        var direction = biomes.ToDictionary(b => b, Radians);
        // outer is the highest rank any stage has, or 0 with no stages, in which case the ring
        // loop and the ring list below are empty.
        var outer = all.Count == 0 ? 0 : all.Max(rules.RankOf);

        // angle fills ring by ring, and only stages with a rank from 1 to outer get an entry,
        // which the node lookup below relies on.
        var angle = new Dictionary<ZoneStage, float>();
        // Average offset, from `towards`, of the already placed stages leading into this one — only those
        // within a quarter turn of it count, and 0 when there are none.
        float Towards(ZoneStage stage, float towards) => rules.Entries(stage).Where(angle.ContainsKey)
            .Select(e => Wrap(angle[e] - towards)).Where(a => MathF.Abs(a) <= MathF.PI / 2).DefaultIfEmpty(0).Average();

        // Rings go from the inside outward because Towards only sees stages already in angle, so a
        // stage is sorted by its entries on inner rings, and entries on its own or outer rings are
        // ignored.
        for (var rank = 1; rank <= outer; rank++) {
            // For rank 1 the radius is 48 + 0.5 × 64 = 80, and each further rank adds 64, so the
            // first ring sits half a step past the hub's edge.
            var radius = RadiusOf(rank);
            // Each biome's stages on this ring, ordered by where the stages leading into them sit,
            // so a way doesn't cross its neighbour's.
            var members = new List<List<ZoneStage>>();
            foreach (var biome in biomes) {
                var group = all.Where(s => s.Biome == biome && rules.RankOf(s) == rank)
                    .OrderBy(s => Towards(s, direction[biome])).ThenBy(s => s.Level).ToList();
                if (group.Count > 0) members.Add(group);
            }
            // (bearing of the group, arc length its stages span)
            var ground = new List<(float Bearing, float Span)>();
            // A group's span is the arc from its first to its last stage, so a lone stage spans 0
            // and three stages span 88.
            ground.AddRange(members.Select(g => (direction[g[0].Biome], (g.Count - 1) * NodeStep)));
            var fanned = Spread([.. ground], radius);
            // Stages are centred on their group's angle, NodeStep apart along the arc: on the
            // radius-80 ring, three stages sit at −1, 0 and +1 times 44/80 = 0.55 radians.
            for (var i = 0; i < members.Count; i++)
                for (var k = 0; k < members[i].Count; k++)
                    angle[members[i][k]] = fanned[i] + (k - (members[i].Count - 1) / 2f) * NodeStep / radius;
        }

        // A node's Region is its biome's index in biomes, and its position in this list matches
        // its stage's position in rules.Stages.
        var nodes = all.Select(s => new MapNode(s, Polar(RadiusOf(rules.RankOf(s)), angle[s]), biomes.IndexOf(s.Biome)))
            .ToList();
        var index = new Dictionary<ZoneStage, int>();
        for (var i = 0; i < nodes.Count; i++) index[nodes[i].Stage] = i;

        // Every way in from the hub, then every way outward, in the order the rules give them.
        var edges = rules.Starts.Where(index.ContainsKey).Select(s => new MapEdge(Hub, index[s])).ToList();
        // Starts and exits that name no laid-out stage are skipped, so every edge end is either
        // Hub or a valid node index.
        for (var i = 0; i < nodes.Count; i++)
            foreach (var exit in rules.Exits(nodes[i].Stage))
                if (index.TryGetValue(exit, out var to)) edges.Add(new MapEdge(i, to));

        // Which side each territory's name sits on (see LabelSideOf), from the overall lean of the biomes.
        var lean = biomes.Aggregate(Vector2.Zero, (sum, biome) => sum + Polar(1, direction[biome]));
        // lean is the sum of unit vectors along every bearing, and it is zero when bearings
        // cancel, as with two biomes at 0° and 180°. All nodes count as shown here, and
        // TerritoryOf later reuses the side chosen now.
        var regions = biomes.Select((biome, i) => Territory(biome, LabelSideOf(direction[biome], lean), nodes, edges, i, _ => true)).ToList();

        // Ring r carries its rank's combat level, or 1 when the rules have no data for that rank.
        var rings = Enumerable.Range(1, outer).Select(r => new MapRing(r, RadiusOf(r), rules.RankData(r)?.CombatLevel ?? 1))
            .ToList();

        // The bounds come from the territories, which reach past the nodes.
        var top = new Vector2(-HubRadius);
        // The bounds start as the hub's square, ±48 on each axis, so even a map with no territory
        // keeps the hub inside.
        var bottom = new Vector2(HubRadius);
        foreach (var outline in regions.SelectMany(r => r.Outlines).SelectMany(o => o)) {
            top = Vector2.Min(top, outline);
            bottom = Vector2.Max(bottom, outline);
        }
        return new(regions, nodes, edges, rings, new UiRect(top, bottom), Widest(biomes.Select(b => degrees[b])));
    }

    /// <summary>Lay a ring's <paramref name="groups"/> out along the circle. Each group wants to point
    /// along its bearing, but where two groups' spans would come closer than <see cref="BiomeGap"/>
    /// along the arc they are pushed apart, the push shared by the whole run involved. Returns the
    /// angle each group is laid out at, indexed by position in <paramref name="groups"/>.</summary>
    private static float[] Spread(IReadOnlyList<(float Bearing, float Span)> groups, float radius) {
        var count = groups.Count;
        var result = new float[count];
        if (count == 0) return result;

        // Groups are worked around the circle starting after the widest gap between two bearings.
        var order = Enumerable.Range(0, count).OrderBy(i => Normal(groups[i].Bearing)).ToList();
        // gap ends up as the sorted position just after the widest angular hole. For i = 0 the
        // step wraps from the last bearing round a full turn, so a lone group gets a step of one
        // full turn.
        var gap = 0; var widest = -1f;
        for (var i = 0; i < count; i++) {
            var step = Normal(groups[order[i]].Bearing) - Normal(groups[order[(i + count - 1) % count]].Bearing)
                + (i == 0 ? MathF.Tau : 0);
            if (step > widest) { gap = i; widest = step; }
        }

        // angles and width are indexed by position in this rotated order, not by group index.
        // angles holds arc length (radians × radius), so positions, spans and BiomeGap compare in
        // the same units.
        var angles = new float[count]; var width = new float[count];
        for (var k = 0; k < count; k++) {
            var (bearing, span) = groups[order[(gap + k) % count]];
            var left = Normal(bearing);
            // Adding full turns keeps positions non-decreasing round the circle. Equal bearings
            // stay equal, which leaves such groups to the merge below.
            for (; k > 0 && left < angles[k - 1] / radius; left += MathF.Tau) ;   // never before the one before it
            angles[k] = left * radius; width[k] = span;
        }

        // Arc length taken by the groups from..to, with the gaps between them.
        float Gap(int from, int to) {
            // Gap(from, to) runs from the start of group from to the end of group to: their widths
            // plus one BiomeGap between each pair of neighbours.
            var sum = 0f;
            for (var k = from; k <= to; k++) sum += width[k] + (k > from ? BiomeGap : 0);
            return sum;
        }

        // Runs of groups that would overlap are merged and centred on the average of where they want to be.
        var chain = new List<(int First, float Offset)>();
        for (var i = 0; i < count; i++) {
            // Each group starts as a run of its own, whose Offset is the arc position of its first
            // stage.
            chain.Add((i, angles[i] - width[i] / 2));
            // A run is merged into the one before while that run's end plus BiomeGap passes this
            // run's start. Merging can cascade backwards, since the grown run may now overlap its
            // own predecessor.
            while (chain.Count > 1 && chain[^2].Offset + Gap(chain[^2].First, chain[^1].First - 1) + BiomeGap > chain[^1].Offset) {
                var drag = chain[^2].First; float cover = 0, swept = 0;
                // cover sums each member's wanted start minus the room taken by the members before
                // it, and the average is the run start that moves the members least overall. Two
                // groups of span 0 both wanting arc 0 give cover 0 + (0 − 64) = −64, so the run
                // starts at −32.
                for (var k = drag; k <= i; k++) { cover += angles[k] - width[k] / 2 - swept; swept += width[k] + BiomeGap; }
                chain.RemoveAt(chain.Count - 1); chain[^1] = (drag, cover / (i - drag + 1));
            }
        }
        for (var c = 0; c < chain.Count; c++) {
            var offset = chain[c].Offset; var k = chain[c].First;
            for (var limit = c + 1 < chain.Count ? chain[c + 1].First : count; k < limit; k++) {
                // Members of a run follow one another from its offset; with radius 80 the example
                // above lands at −32/80 = −0.4 and +32/80 = +0.4 radians. Results go back through
                // order, so they are indexed like groups.
                result[order[(gap + k) % count]] = (offset + width[k] / 2) / radius;
                offset += width[k] + BiomeGap;
            }
        }
        return result;
    }

    /// <summary>The territory of <paramref name="region"/> counting only the nodes <paramref name="shown"/>
    /// accepts, with the name kept on the same side as when everything is known.</summary>
    public MapRegion TerritoryOf(int region, Func<int, bool> shown)
        => Territory(Regions[region].Biome, Regions[region].LabelSide, Nodes, Edges, region, shown);

    /// <summary>The point at <paramref name="radius"/> along <paramref name="angle"/> — radians
    /// anticlockwise from east, with y growing downward so anticlockwise reads as up the screen.</summary>
    public static Vector2 Polar(float radius, float angle) => new(radius * MathF.Cos(angle), -radius * MathF.Sin(angle));

    private static float Wrap(float angle) {
        // IEEERemainder gives a value in [−π, π], and −π is moved to +π, so the result lies in
        // (−π, π]; for example, 3π/2 becomes −π/2.
        angle = MathF.IEEERemainder(angle, MathF.Tau);
        return angle <= -MathF.PI ? angle + MathF.Tau : angle;
    }

    private static float Normal(float angle) {
        // % keeps the sign of its input, so negatives are lifted by a full turn, giving [0, 2π);
        // for example, −π/2 becomes 3π/2.
        angle %= MathF.Tau;
        return angle < 0 ? angle + MathF.Tau : angle;
    }

    /// <summary>Which side a territory's name sits on, given the direction the biome points and the
    /// sum of every biome's direction (<paramref name="lean"/>): a side perpendicular to the bearing,
    /// away from where the biomes lean; where there is no clear lean, picked from the bearing itself.</summary>
    private static Vector2 LabelSideOf(float direction, Vector2 lean) {
        var point = Polar(1, direction);
        var side = new Vector2(-point.Y, point.X);   // left of the bearing
        // skew measures how far the left side agrees with the lean; a zero lean gives 0, which
        // falls through to the bearing rule.
        var skew = lean == Vector2.Zero ? 0 : Vector2.Dot(side, Vector2.Normalize(lean));
        // With a clear lean (|skew| > 0.05), the side is flipped when it points along the lean.
        // Otherwise a mostly vertical bearing (|X| < 0.5) ends with the side towards positive X,
        // and any other bearing ends with it towards negative Y, which is up the screen.
        if (MathF.Abs(skew) > 0.05f ? skew > 0 : MathF.Abs(point.X) < 0.5f ? side.X < 0 : side.Y > 0) side = -side;
        return side;
    }

    /// <summary>The biome's ground: a contour at <see cref="Padding"/> around the shown stages of the
    /// region and the ways between them, with the name's anchor at the outline's furthest point
    /// towards <paramref name="side"/> along the middle of the territory.</summary>
    private static MapRegion Territory(ZoneTier biome, Vector2 side, IReadOnlyList<MapNode> nodes, IReadOnlyList<MapEdge> edges, int region, Func<int, bool> shown) {
        // Hub edges never count, since the hub belongs to no region; a stage must be in this
        // region and accepted by shown.
        bool Known(int k) => k != Hub && nodes[k].Region == region && shown(k);
        var segments = edges.Where(e => Known(e.From) && Known(e.To))
            .Select(e => (nodes[e.From].Centre, nodes[e.To].Centre)).ToList();
        // Every shown stage counts too, so a stage with no shown way still has ground.
        segments.AddRange(Enumerable.Range(0, nodes.Count).Where(Known).Select(k => (nodes[k].Centre, nodes[k].Centre)));
        // Contour can return several loops when a region's stages lie too far apart to melt
        // together.
        var outlines = Contour(segments, Padding);

        // With nothing shown there is no outline, and the label anchor falls back to the origin.
        if (outlines.Count == 0) return new(biome, outlines, Vector2.Zero, side);

        // The name sits where the line through the middle of the territory's extent across <side>
        // leaves the outline furthest towards <side>; the furthest point overall if no edge crosses it.
        var along = new Vector2(side.Y, -side.X);   // <side> rotated by a quarter turn
        var all = outlines.SelectMany(o => o).ToList();
        var near = all.Min(p => Vector2.Dot(p, along));
        var far = all.Max(p => Vector2.Dot(p, along));
        // centre is the midpoint of the outline's extent measured along the axis at right angles
        // to side.
        var centre = (near + far) / 2;
        // label starts at the outline's furthest point towards side, and it stays there when no
        // outline edge meets the centre line.
        var label = all.MaxBy(p => Vector2.Dot(p, side));
        var best = float.MinValue;
        foreach (var loop in outlines)
            for (var i = 0; i < loop.Count; i++) {
                var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                var distance = Vector2.Dot(a, along) - centre;
                var next = Vector2.Dot(b, along) - centre;
                // An edge counts only when its ends lie on opposite sides of the centre line or
                // one end touches it. An edge whose ends have equal values is skipped, which also
                // keeps the division below from being by zero.
                if (distance * next > 0 || distance == next) continue;
                // The crossing is linear: with distance 3 and next −1, the point is three quarters
                // of the way from a to b.
                var at = a + (b - a) * (distance / (distance - next));
                if (Vector2.Dot(at, side) > best) (label, best) = (at, Vector2.Dot(at, side));
            }
        return new(biome, outlines, label, side);
    }

    /// <summary>The iso-line at <paramref name="reach"/> of the smoothed distance field to
    /// <paramref name="pieces"/>: marching squares at <see cref="ContourCell"/> resolution, each
    /// crossing linked to the next and walked round into closed polygons.</summary>
    private static List<IReadOnlyList<Vector2>> Contour(List<(Vector2 A, Vector2 B)> pieces, float reach) {
        var result = new List<IReadOnlyList<Vector2>>();
        if (pieces.Count == 0) return result;
        var top = new Vector2(float.MaxValue); var bottom = new Vector2(float.MinValue);
        foreach (var (a, b) in pieces) { top = Vector2.Min(top, Vector2.Min(a, b)); bottom = Vector2.Max(bottom, Vector2.Max(a, b)); }
        // The grid reaches reach + 10 past the pieces' box, so outlines close inside it rather
        // than being cut at its border.
        top -= new Vector2(reach + 10);
        bottom += new Vector2(reach + 10);

        // There is one more sample than cells on each axis: a 100-unit span gives 20 cells and 21
        // samples per row.
        var nx = (int)MathF.Ceiling((bottom.X - top.X) / ContourCell) + 1;
        var ny = (int)MathF.Ceiling((bottom.Y - top.Y) / ContourCell) + 1;
        // Samples are stored row by row at y * nx + x; Crossing recovers the grid position from an
        // index the same way.
        var field = new float[nx * ny];

        // Each shared edge is crossed by two cells, so crossings are keyed by their grid edge.
        long Edge(int ix, int iy, int axis) => ((long)iy * nx + ix) * 2 + axis;
        // Edge keys use axis 0 for the edge from sample (ix, iy) to its right neighbour and axis 1
        // for the edge to the sample below. Crossing finds the zero between two samples of
        // opposite sign: 2 and −6 give r = 2/8, a quarter of the way.
        Vector2 Crossing(int from, int to) {
            var r = field[from] / (field[from] - field[to]);
            var p = top + new Vector2(from % nx, from / nx) * ContourCell;
            var q = top + new Vector2(to % nx, to / nx) * ContourCell;
            return p + (q - p) * r;
        }

        // Field first — each piece only fills the cells within its search radius.
        Array.Fill(field, float.MaxValue);
        // Only samples within reach + 32 of a piece take its distance. Samples out of range keep
        // float.MaxValue, which SmoothMin leaves to the real distance, and any sample never
        // reached ends far outside every outline. Every sample within reach still receives a true
        // distance.
        var searchRadius = reach + 32;
        foreach (var (p, q) in pieces) {
            // lo and hi are the piece's box grown by the search radius, converted to sample units
            // and clamped to the grid.
            var lo = Vector2.Max((Vector2.Min(p, q) - new Vector2(searchRadius) - top) / ContourCell, Vector2.Zero);
            var hi = Vector2.Min((Vector2.Max(p, q) + new Vector2(searchRadius) - top) / ContourCell, new Vector2(nx - 1, ny - 1));
            // SmoothMin instead of a plain minimum lets the distances of nearby pieces dip below
            // either one, so close stages merge into one coast rather than pinching between them.
            for (var y = (int)lo.Y; y <= (int)hi.Y; y++)
                for (var x = (int)lo.X; x <= (int)hi.X; x++)
                    field[y * nx + x] = SmoothMin(field[y * nx + x],
                        Distance(top + new Vector2(x, y) * ContourCell, p, q), Melt);
        }
        // After this step, positive samples lie within reach of the pieces, so they are covered,
        // and the zero level is the outline.
        for (var i = 0; i < field.Length; i++) field[i] = reach - field[i];

        // Marching squares: for each cell, link each crossing on an edge leaving a covered corner to
        // the crossing the line continues to.
        var next = new Dictionary<long, long>();
        var crossings = new Dictionary<long, Vector2>();
        // These are scratch arrays reused for every cell, so the loop allocates nothing per cell;
        // corners and sides below are only other names for them.
        var cornerScratch = new int[4];
        var sideScratch = new long[4];
        var crossed = new int[4];
        for (var y = 0; y + 1 < ny; y++)
            for (var x = 0; x + 1 < nx; x++) {
                var corners = cornerScratch;
                // Corners go round the cell as (x, y), (x+1, y), (x+1, y+1), (x, y+1), and side i
                // joins corner i to corner i + 1.
                corners[0] = y * nx + x;
                corners[1] = y * nx + x + 1;
                corners[2] = (y + 1) * nx + x + 1;
                corners[3] = (y + 1) * nx + x;
                var sides = sideScratch;
                sides[0] = Edge(x, y, 0);
                sides[1] = Edge(x + 1, y, 1);
                sides[2] = Edge(x, y + 1, 0);
                sides[3] = Edge(x, y, 1);
                var count = 0;
                for (var i = 0; i < 4; i++)
                    if ((field[corners[i]] > 0) != (field[corners[(i + 1) % 4]] > 0)) {
                        crossed[count++] = i;
                        // Each crossing is computed once per grid edge and shared by both cells on
                        // it, so neighbouring cells link through the same key and loops close.
                        if (!crossings.ContainsKey(sides[i]))
                            crossings[sides[i]] = Crossing(corners[i], corners[(i + 1) % 4]);
                    }
                // A cell has 0, 2 or 4 crossed sides, since corner signs change an even number of
                // times going round it.
                if (count == 0) continue;
                // For a saddle cell, the sum of the four samples stands in for the value at its
                // centre.
                var inside = field[corners[0]] + field[corners[1]] + field[corners[2]] + field[corners[3]] > 0;
                for (var i = 0; i < count; i++) {
                    // A link starts only from a side whose first corner is covered. The
                    // neighbouring cell runs that shared edge the other way, so each crossing gets
                    // its successor from exactly one cell and every outline keeps one winding.
                    if (!(field[corners[crossed[i]]] > 0)) continue;
                    // Two crossings pair with each other; a saddle cell pairs by whether its centre is covered.
                    next[sides[crossed[i]]] = sides[count == 2 ? crossed[1 - i] : inside ? (i + 1) % 4 : (i + 3) % 4];
                }
            }

        var done = new HashSet<long>();
        // Each key in next is walked round to where it started, and done stops the same loop being
        // traced again from another of its keys.
        foreach (var start in next.Keys) {
            if (done.Contains(start)) continue;
            var loop = new List<Vector2>();
            long edge = start;
            do {
                done.Add(edge);
                // Coinciding points are dropped.
                if (loop.Count == 0 || Vector2.DistanceSquared(loop[^1], crossings[edge]) > 1e-4f) loop.Add(crossings[edge]);
                edge = next[edge];
            } while (edge != start);
            // The signed area must exceed one cell's area (25), so both loops of the other winding
            // and tiny slivers are dropped.
            if (loop.Count >= 3 && Area(loop) > ContourCell * ContourCell)
                result.Add(loop);
        }
        return result;
    }

    /// <summary>Distance from <paramref name="point"/> to the segment a–b, clamped to its ends.</summary>
    private static float Distance(Vector2 point, Vector2 a, Vector2 b) {
        var ab = b - a;
        var length = ab.LengthSquared();
        // t is where the point projects onto the segment, clamped to 0–1. A zero-length segment
        // uses t = 0 and gives the distance to a, so a lone stage makes a round blob.
        var t = length == 0 ? 0 : Math.Clamp(Vector2.Dot(point - a, ab) / length, 0, 1);
        return Vector2.Distance(point, a + ab * t);
    }

    /// <summary>Polynomial smooth minimum of two fields: a <paramref name="width"/>-wide blend around
    /// their crossing that behaves exactly like <see cref="MathF.Min(float, float)"/> further away.</summary>
    private static float SmoothMin(float a, float b, float width) {
        // Equal inputs dip the most: 10 and 10 with width 16 give 10 − 16/4 = 6. Inputs 16 or more
        // apart give the plain minimum.
        var h = MathF.Max(width - MathF.Abs(a - b), 0) / width;
        return MathF.Min(a, b) - h * h * width / 4;
    }

    /// <summary>The signed area of a closed polygon — sign is winding direction.</summary>
    private static float Area(List<Vector2> loop) {
        var area = 0f;
        for (var i = 0; i < loop.Count; i++)
            area += loop[i].X * loop[(i + 1) % loop.Count].Y - loop[(i + 1) % loop.Count].X * loop[i].Y;
        return area / 2;
    }

    /// <summary>The middle of the largest gap between any two adjacent biomes' bearings, in degrees —
    /// where ring labels have the most room; 90 when there are no biomes.</summary>
    private static float Widest(IEnumerable<float> degrees) {
        // Degrees are brought into [0, 360) before sorting, so −90 and 270 count as the same
        // bearing.
        var keys = degrees.Select(d => ((d % 360) + 360) % 360).Order().ToList();
        if (keys.Count == 0) return 90;
        float widest = -1, at = 90;
        for (var i = 0; i < keys.Count; i++) {
            var from = keys[(i + keys.Count - 1) % keys.Count];   // previous, wrapping
            // For the first key the previous one is the last, so its gap wraps past 360. Bearings
            // 0, 90 and 180 give gaps of 180, 90 and 90; the first wins, and the result is (180 +
            // 90) % 360 = 270. A lone biome at 45 gives a full-circle gap and 225.
            var gap = keys[i] - from + (i == 0 ? 360 : 0);
            if (gap > widest) (at, widest) = ((from + gap / 2) % 360, gap);
        }
        return at;
    }

    // ——— State ———

    /// <summary>The world position of a node — the hub at the centre, otherwise where
    /// <see cref="MapNode.Centre"/> placed it.</summary>
    public Vector2 CentreOf(int node) => node == Hub ? Vector2.Zero : Nodes[node].Centre;

    /// <summary>The route of a way as world-space points. A way from the hub, or one whose straight line
    /// stays well clear of the hub, is a straight line; otherwise it arcs around the hub from one end's
    /// radius to the other's, bowed inward in the middle but never inside <see cref="HubRadius"/>.</summary>
    public Vector2[] PathOf(MapEdge edge) {
        // Smooth is the smoothstep 3x² − 2x³, held at 1 from x = 1; its argument here is never
        // negative.
        float Smooth(float x) => x >= 1 ? 1 : x * x * (3 - 2 * x);
        // Distance from the origin to the segment start–end.
        float DistanceToOrigin(Vector2 start, Vector2 end)
        {
            var ab = end - start;
            // t is the parameter of the segment point nearest the origin, clamped to the
            // segment; a near-zero segment uses its start.
            var t = ab.LengthSquared() < 1e-6f ? 0 : Math.Clamp(-Vector2.Dot(start, ab) / ab.LengthSquared(), 0, 1);
            return (start + ab * t).Length();
        }

        var p = CentreOf(edge.From); var q = CentreOf(edge.To);
        var fromRadius = p.Length(); var toRadius = q.Length();
        // A way bends only when its straight line comes within three quarters of the nearer end's
        // radius of the centre. Ends at radius 80 on opposite sides would pass through the centre,
        // so their way arcs.
        if (edge.From == Hub || DistanceToOrigin(p, q) >= 0.75f * MathF.Min(fromRadius, toRadius))
            return [p, q];
        else {
            // Angles use −y because screen y grows downward, matching Polar, and Wrap makes the
            // path take the shorter way round.
            var a = MathF.Atan2(-p.Y, p.X);
            var turn = Wrap(MathF.Atan2(-q.Y, q.X) - a);
            // How far round, in radians, each end eases into the bow.
            var reachFrom = NodeStep / fromRadius;
            var reachTo = NodeStep / toRadius;
            // The path gets about one point per 8 units of arc at the larger radius, and never
            // fewer than 8 segments: a quarter turn at radius 80 gives ceil(1.571 × 80 / 8) = 16.
            var n = Math.Max(8, (int)MathF.Ceiling(MathF.Abs(turn) * MathF.Max(fromRadius, toRadius) / 8));
            var path = new Vector2[n + 1];
            for (int i = 0; i <= n; i++) {
                var t = (float)i / n;
                // easing is 0 at both ends and reaches 1 once the path is past both ease zones, so
                // the ends meet their nodes at the nodes' own radii.
                var easing = Smooth(MathF.Abs(turn) * t / reachFrom) * Smooth(MathF.Abs(turn) * (1 - t) / reachTo);
                // The radius moves linearly from one end's to the other's, dips by up to 32 in the
                // middle, and is held at HubRadius or more.
                path[i] = Polar(MathF.Max(HubRadius, fromRadius + (toRadius - fromRadius) * t - 32 * easing), a + turn * t);
            }
            // Endpoints exactly at the node positions, free of the trigonometry's drift.
            (path[0], path[^1]) = (p, q);
            return path;
        }
    }

    /// <summary>Union of the hub and every shown node's padded rectangle — where the camera may fit, so it
    /// can show everything known and nothing blank.</summary>
    public UiRect KnownBounds(IReadOnlyList<MapNodeState> states) {
        ArgumentNullException.ThrowIfNull(states);
        // The hub's square is always included, and states is read by node index, so it needs an
        // entry for every node.
        var top = new Vector2(-HubRadius);
        var bottom = new Vector2(HubRadius);
        for (var i = 0; i < Nodes.Count; i++)
            if (states[i] != MapNodeState.Hidden) {
                // Each shown node adds its centre ±Padding rather than its territory, so the
                // result can be smaller than Bounds.
                top = Vector2.Min(top, Nodes[i].Centre - new Vector2(Padding));
                bottom = Vector2.Max(bottom, Nodes[i].Centre + new Vector2(Padding));
            }
        return new UiRect(top, bottom);
    }

    /// <summary>The zoom range open for a viewport — from fitting the whole map to a close end that keeps
    /// a node from filling the screen. The close end yields to the far one on a very small viewport, so
    /// the range stays usable.</summary>
    public (float Far, float Close) ZoomRange(Vector2 viewport) {
        var far = MapView.Scale(Bounds.Size, viewport);
        // The close end is the viewport's smaller side over 320, so a 1280 × 720 viewport gives
        // 2.25; it is raised to far when far is larger.
        return (far, MathF.Max(far, MathF.Min(viewport.X, viewport.Y) / 320));
    }

    /// <summary>Where to print a ring's label: on the ring at <see cref="LabelAngle"/>, or nudged round it
    /// in 2° steps alternating sides until the point lies inside <paramref name="viewport"/> shrunk by
    /// <paramref name="margin"/> and clear of every rectangle in <paramref name="avoid"/> (labels already
    /// placed) — or <c>null</c> where no such point is found.</summary>
    public Vector2? RingLabelAt(MapRing ring, MapView view, UiRect viewport, Vector2 margin, params ReadOnlySpan<UiRect> avoid) {
        var reserved = LabelAngle * MathF.PI / 180;
        // topLeft and bottomRight are the corners of the viewport after the margin is taken
        // off.
        var topLeft = viewport.Min + margin;
        var bottomRight = viewport.Max - margin;
        // k runs 0, 2, …, 180 degrees, trying +k then −k, so 181 angles cover the whole ring,
        // starting nearest LabelAngle.
        for (var k = 0; k <= 180; k += 2)   // alternating sides
            foreach (var dir in k == 0 ? new[] { 1f } : new[] { 1, -1f }) {
                var point = view.ToScreen(Polar(ring.Radius, reserved + dir * k * MathF.PI / 180), viewport);
                // Each avoided rectangle is grown by the margin. The span is copied to an array
                // because a lambda cannot capture a ref struct.
                if (point.X >= topLeft.X && point.Y >= topLeft.Y && point.X <= bottomRight.X && point.Y <= bottomRight.Y
                    && !avoid.ToArray().Any(a => point.X > a.Min.X - margin.X && point.X < a.Max.X + margin.X
                        && point.Y > a.Min.Y - margin.Y && point.Y < a.Max.Y + margin.Y))
                    return point;
            }
        return null;
    }

    /// <summary>Decide a node's state from what's known — a pure function, so the
    /// rules sit in one place and are testable without rendering.</summary>
    public static MapNodeState StateOf(StageLock lockOf, bool visible, bool here)
        => here ? MapNodeState.Here
            : !visible ? MapNodeState.Hidden
            : lockOf switch {
                StageLock.None => MapNodeState.Open,
                StageLock.CombatLevel => MapNodeState.Locked,
                StageLock.Unknown => MapNodeState.Hidden,   // no such level
                _ => MapNodeState.Unknown,
            };

    /// <summary>Every node's state, given the rules and the unlock/combat-level reality.
    /// <paramref name="here"/> marks where the player is now; a null <paramref name="unlocked"/> shows
    /// everything open.</summary>
    public MapNodeState[] StatesOf(ZoneRules rules, IReadOnlyCollection<string>? unlocked, int combatLevel, ZoneStage? here)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Being here outranks everything, then being hidden. Of the locks, only None and
        // CombatLevel become Open and Locked, while others such as Portal and Boss read as
        // Unknown. A null unlocked makes every stage visible and lock-free, and the array is
        // ordered like Nodes.
        return Nodes.Select(node => StateOf(unlocked == null ? StageLock.None : rules.LockOf(node.Stage, unlocked, combatLevel),
            unlocked == null || rules.IsVisible(node.Stage, unlocked), node.Stage == here)).ToArray();
    }

    /// <summary>The edges that are shown — an edge to a hidden node doesn't exist, so the map
    /// reveals itself as you walk.</summary>
    public IEnumerable<MapEdge> EdgesShown(IReadOnlyList<MapNodeState> states)
    {
        ArgumentNullException.ThrowIfNull(states);
        // An edge from the hub needs only its target not to be hidden.
        return Edges.Where(e => (e.From == Hub || states[e.From] != MapNodeState.Hidden)
            && states[e.To] != MapNodeState.Hidden);
    }

    // ——— Player-facing wording ———

    /// <summary>How a locked stage says why it's locked: which lock it is and what the map knows about
    /// it — the portal leading there, the boss to beat, or the combat level needed.</summary>
    public static string? WhyLocked(ZoneRules rules, ZoneStage stage, StageLock lockOf, IReadOnlyCollection<string>? unlocked = null) {
        ArgumentNullException.ThrowIfNull(rules);
        // A stage missing from the rules has no entries, so it gets the generic wordings below.
        IReadOnlyList<ZoneStage> entries = rules.Contains(stage) ? rules.Entries(stage) : [];
        // Portal names the first entry the player has unlocked, or else the first entry, which is
        // always the choice when unlocked is null. Boss names the biome of the first boss-level
        // entry only when that entry's Level is above 0.
        return lockOf switch {
            StageLock.None => null,
            StageLock.Portal => entries.Count == 0 ? "Reach a portal leading there"
                : $"Reach a portal in {rules.NameOf(entries.FirstOrDefault(e => unlocked != null && rules.IsUnlocked(e, unlocked), entries[0]))}",
            StageLock.Boss => entries.FirstOrDefault(rules.IsBossLevel) is ZoneStage b && b.Level > 0
                ? $"Beat the dungeon boss of {ZoneBiome.Of(b.Biome).Name}"
                : "Beat the dungeon boss leading there",
            StageLock.CombatLevel => $"Needs combat level {rules.CombatLevelFor(stage)}",
            _ => "No such level",   // StageLock.Unknown
        };
    }

    /// <summary>What sort of dungeon a level is, as the map names it, from its size and whether it is a
    /// boss level.</summary>
    public static string DungeonKind(Dungeons.DungeonSize size, bool bossLevel)
        => $"{SizeWord(size, bossLevel)} dungeon";

    /// <summary>What sort of dungeon <paramref name="stage"/> is, read from the rules.</summary>
    public static string DungeonKind(ZoneRules rules, ZoneStage stage) {
        ArgumentNullException.ThrowIfNull(rules);
        // For example, a Medium boss level reads as Medium dungeon; the boss flag matters only for
        // sizes other than Small and Medium.
        return DungeonKind(rules.DungeonSizeOf(stage), rules.IsBossLevel(stage));
    }

    /// <summary>Which dungeon a level sends the player to — the theme's name from the catalogue and the
    /// level's size (<see cref="ZoneRules.DungeonSizeOf"/>, <see cref="Dungeons.DungeonAddress.ThemeOf"/>).</summary>
    public static string DungeonLine(ZoneRules rules, Dungeons.DungeonRules dungeons, ZoneStage stage) {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(dungeons);
        var theme = Dungeons.DungeonAddress.ThemeOf(stage.Biome);
        // A theme missing from the catalogue is named unknown.
        var name = dungeons.Themes.FirstOrDefault(t => t.Theme == theme)?.Name ?? "unknown";
        // The size word is lowercased here, so a boss level ends in (boss) after the theme's name.
        return $"Dungeon: {name} ({SizeWord(rules.DungeonSizeOf(stage), rules.IsBossLevel(stage)).ToLowerInvariant()})";
    }

    /// <summary>
    /// Small and Medium ignore the boss flag, and every other size reads Boss on a boss level and
    /// Large otherwise.
    /// </summary>
    private static string SizeWord(Dungeons.DungeonSize size, bool bossLevel) => size switch {
        Dungeons.DungeonSize.Small => "Small",
        Dungeons.DungeonSize.Medium => "Medium",
        _ => bossLevel ? "Boss" : "Large",
    };
}
