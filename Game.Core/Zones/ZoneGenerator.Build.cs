/*
 * The main part of the zone generator. Build makes a Builder for one tier, seed, layout and size,
 * and Run takes it through the stages in a fixed order: the floor, the layout of glades (nodes) and
 * corridors (edges) with its terraces, its pond glades levelled and its landmark (mill hill, mesa or
 * crater), the trails graded and claimed, the open outline sealed and frayed, the rock walls raised,
 * the claims levelled, then the riverbed, ponds, fields and streams dug. Quantize fixes the heights,
 * and only then are props set down, the named pieces first and the biome's scenery last, so every
 * prop stands on the ground the zone keeps. Every random choice comes from Next() or a hash of the
 * seed, so the same inputs give the same zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Game.Core.Island;
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>
/// Lays out and shapes a zone: its ground, surfaces, markers, trails and props.
/// </summary>
public static partial class ZoneGenerator
{
    /// <summary>
    /// A zone of <paramref name="tier"/>, laid out from <paramref name="seed"/>: the same inputs
    /// always give the same zone. A village is the open square of <see cref="VillageGenerator"/>.
    /// </summary>
    public static Zone Build(ZoneTier tier, int seed, ZoneLayout layout, int sizeMetres, bool village) =>
        new Builder(tier, seed, layout, sizeMetres, village).Run();

    /// <summary>Smoothstep of <paramref name="t"/> clamped to 0..1.</summary>
    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - (2f * t));
    }

    /// <summary>
    /// Fractal value noise in 0..1: <paramref name="octaves"/> layers, the first with features
    /// <paramref name="scale"/> metres across, each next one twice as fine and half as strong.
    /// </summary>
    private static float Fbm(float x, float z, float scale, int octaves, int seed)
    {
        float sum = 0f, weight = 1f, total = 0f, frequency = 1f / scale;
        for (int o = 0; o < octaves; o++)
        {
            sum += weight * Noise.Value2D(x * frequency, z * frequency, seed + (977 * o));
            total += weight;
            weight *= 0.5f;
            frequency *= 2f;
        }

        return sum / total;
    }

    private sealed partial class Builder
    {
        /// <summary>How far (m) a claim blends back into the ground, and the scale of shore and trail noise.</summary>
        private const float TrailShoulderMetres = 2.5f;
        /// <summary>How much the crater lake's outline wobbles, and the angle step (rad) between stone slots.</summary>
        private const float LakeWobble = 0.1f;
        /// <summary>The rise allowed per metre of a winding corridor; also a low share for rare choices.</summary>
        private const float WindSlope = 0.25f;
        /// <summary>The width (m) of a crust or worn band; also a middling share for choices.</summary>
        private const float CrustMetres = 0.5f;
        /// <summary>How far (m) levelled ground blends back to the land around it.</summary>
        private const float VillageBlendMetres = 8f;
        /// <summary>The drop per metre off a terrace, and the step (m) of small outward walks.</summary>
        private const float TerraceFalloff = 0.25f;
        private const float TerraceKeepMetres = 4f;
        private const int LipColumns = 2;
        /// <summary>The open value (m past the open outline) where the ground counts as deep wall.</summary>
        private const float WallReach = 12f;
        /// <summary>How deep (m) into the wall rock chunks rise; past it the land is forest.</summary>
        private const float RidgeMetres = 6f;
        /// <summary>How deep (m) a riverbed is dug into unclaimed ground.</summary>
        private const float TrailDigMetres = 0.75f;
        /// <summary>How many sites a spike field tries for its head.</summary>
        private const int EnemyGroups = 3;
        /// <summary>Scales the crater lake.</summary>
        private const float Roominess = 1f;
        /// <summary>The side (m) of a rock chunk.</summary>
        private const float ChunkMetres = 2f;
        /// <summary>Extra room (m) kept between two ponds' edges.</summary>
        private const float PondCoastSlackA = 3f, PondCoastSlackB = 3f;

        /// <summary>Field sizes (m) in whole furrows, tried for every plot.</summary>
        private static readonly (int Width, int Height)[] PlotSizes = [(10, 6), (8, 6), (8, 4), (6, 4)];

        /// <summary>The kinds of the main route's nodes, from the entry to the landmark.</summary>
        private static readonly ZonePointKind[] Chain =
            [ZonePointKind.Entry, ZonePointKind.Clearing, ZonePointKind.EnemyGroup, ZonePointKind.Clearing, ZonePointKind.Landmark];

        private readonly int _seed;
        /// <summary>Columns along each side: eight per metre.</summary>
        private readonly int _n;
        /// <summary>The side in metres.</summary>
        private readonly float _size;
        private readonly ZoneTier _tier;
        private readonly ZoneBiome _biome;
        private readonly ZoneLayout _layout;
        private readonly bool _village;
        /// <summary>Per column: height (m), surface code, open value, claim distance and claimed height.</summary>
        private readonly float[] _h, _open, _claim, _claimHeight;
        private readonly byte[] _surface;
        private readonly List<ZoneProp> _props = [];
        /// <summary>Discs no later prop may overlap.</summary>
        private readonly List<(Vector2, float)> _occupied = [];
        /// <summary>Prop footprints, bucketed by 4 m cell.</summary>
        private readonly Dictionary<(int, int), List<(Vector2, float)>> _taken = [];
        /// <summary>The circle binding stones ring, set by the landmark stage.</summary>
        private (Vector2, float)? _binding;
        private Crater? _crater;
        /// <summary>Where the hilltop prop stands, its height and its quarter.</summary>
        private (Vector2, float, byte)? _mill;
        /// <summary>The dungeon gate's centre.</summary>
        private Vector2? _gate;
        /// <summary>How many values Next() has drawn.</summary>
        private int _draws;

        public Builder(ZoneTier tier, int seed, ZoneLayout layout, int sizeMetres, bool village)
        {
            (_tier, _seed, _layout, _size, _village) = (tier, seed, layout, sizeMetres, village);
            _biome = ZoneBiome.Of(tier);
            _n = sizeMetres * 8;
            _h = new float[_n * _n];
            _open = new float[_n * _n];
            _claim = new float[_n * _n];
            _claimHeight = new float[_n * _n];
            _surface = new byte[_n * _n];
            Array.Fill(_open, WallReach);
            Array.Fill(_claim, float.MaxValue);
        }

        /// <summary>A glade or clearing the corridors join.</summary>
        internal readonly record struct Node(Vector2 Position, float Radius, float Height, ZonePointKind Kind, int Level, int Lifespan);

        /// <summary>A corridor between two nodes, by index, along its half-metre curve.</summary>
        internal readonly record struct Edge(int From, int To, Vector2[] Curve, float Width);

        /// <summary>
        /// The codes of <see cref="ZoneSurface"/> under the names the ground shaping uses. Moss is
        /// the unset ground.
        /// </summary>
        private enum TerrainMaterial : byte
        {
            Moss = (byte)ZoneSurface.Ground,
            Rock = (byte)ZoneSurface.Trail,
            Fine = (byte)ZoneSurface.Gravel,
            Flower = (byte)ZoneSurface.Lush,
            Floor = (byte)ZoneSurface.ForestFloor,
            Satin = (byte)ZoneSurface.MossRock,
            Gloss = (byte)ZoneSurface.Rock,
            Stone = (byte)ZoneSurface.RockDark,
            Shale = (byte)ZoneSurface.RockLight,
            Canvas = (byte)ZoneSurface.MossRock,
            Strata = (byte)ZoneSurface.Bank,
        }

        /// <summary>The codes of <see cref="ZoneSurface"/> under the names the landforms use.</summary>
        private enum Surface : byte
        {
            RiverBed = (byte)ZoneSurface.Special,
            Special = (byte)ZoneSurface.Special,
            Crust = (byte)ZoneSurface.Crust,
            Scree = (byte)ZoneSurface.Rock,
            Boulders = (byte)ZoneSurface.Bank,
        }

        internal sealed partial class RingCheck { public List<Node> nodes; }
        internal sealed partial class BridgePlan { public List<Node> nodes; }
        internal sealed partial class Doorways { public List<Node> nodes; }
        internal sealed partial class FloorFill { public List<Node> nodes; }
        internal sealed partial class Mesa { public List<Node> nodes; }
        internal sealed partial class Crown { public List<Node> nodes; }
        internal sealed partial class PondPick { public List<Node> nodes; }
        internal sealed partial class PondFill { public Pond pond; }
        internal sealed partial class PondFit { public Pond spot; }

        /// <summary>Runs every stage in order and returns the zone.</summary>
        internal Zone Run()
        {
            var fill = new FloorFill { builder = this, nodes = [] };
            Parallel.For(0, _n, fill.FillRow);
            if (_village) return Village();

            (List<Node> nodes, List<Edge> edges, List<int> hosts) = Plan();
            if (_biome.Terraces > 0)
            {
                // Corridors wind until their length allows the climb, then the ground is stepped.
                for (int e = 0; e < edges.Count; e++)
                {
                    Node from = nodes[edges[e].From], to = nodes[edges[e].To];
                    edges[e] = edges[e] with { Curve = Wind(edges[e].Curve, from, to.Position, to.Radius, edges[e].Width, MathF.Abs(Rise(to) - Rise(from))) ?? edges[e].Curve };
                }

                RaiseTerraces(nodes, edges);
            }

            for (int i = 0; i < nodes.Count; i++) nodes[i] = nodes[i] with { Height = HeightAt(nodes[i].Position) };
            // The glades ponds are dug from are levelled to their floor, so DigPonds finds level ground in them.
            foreach (Node node in nodes.Where(n => _biome.Ponds > 0 && n.Lifespan > 0))
            {
                ForColumns(node.Position, node.Position, node.Radius + TrailShoulderMetres, (i, p) =>
                    _h[i] = node.Height + ((_h[i] - node.Height) * Smooth((Vector2.Distance(p, node.Position) - node.Radius) / TrailShoulderMetres)));
            }

            // The crater's landmark moves round the rim to the side facing the zone's middle, so it stays on the map.
            if (_tier == ZoneTier.Volcanic) edges = CircleCrater(nodes, edges, Vector2.Zero);
            else if (_biome.MesaMetres > 0f) edges = RaiseMesa(nodes, edges, []);
            else if (_biome.Hilltop is not null) edges = RaiseMillHill(nodes, edges, []);

            // Portals face in from the sides of their glades that trails leave least.
            var used = new Dictionary<int, int>();
            List<Site> portals = [];
            foreach (int host in hosts)
            {
                used[host] = used.GetValueOrDefault(host) + 1;
                portals.Add(PortalSite(nodes[host], Sides(nodes, edges, host)[used[host] - 1]));
            }

            Site? gate = null;
            if (_layout.Dungeon)
            {
                byte quarter = _crater is { } crater
                    ? (byte)Enumerable.Range(0, 4).MaxBy(q => Vector2.Dot(Outward((byte)q), nodes[^1].Position - crater.Centre))
                    : Sides(nodes, edges, nodes.Count - 1)[0];
                gate = GateSite(nodes[^1], quarter);
                _gate = gate.Value.Centre;
            }

            List<Site> sites = gate is { } g ? [.. portals, g] : portals;
            List<ZonePath> trails = [.. edges.Select(e => Profile(nodes, e))];
            foreach (ZonePath trail in trails) ClaimTrail(trail);
            foreach (Node node in nodes) ClaimPlaza(node.Position, node.Height);
            foreach (Site site in sites)
            {
                ClaimPlaza(site.Centre, HeightAt(site.Front));
                ClaimPlaza(site.Front, HeightAt(site.Front));
            }

            // Trails and plazas are levelled and fields tilled before the walls rise, so the walls
            // keep to what is left.
            Seal(nodes, edges);
            ApplyClaims();
            List<Plot> plots = _biome.Furrow is null ? [] : PlotFields(nodes);
            RaiseWalls();

            List<BedSample> bed = _biome.Riverbed ? DigRiverbed(nodes, edges) : [];
            List<Pond> ponds = DigPonds(nodes);
            var pick = new PondPick { builder = this, nodes = nodes };
            foreach (Pond pond in ponds)
                ForColumns(pond.Centre, pond.Centre, PondReach(pond.Radius), new PondFill { pick = pick, pond = pond, shore = pond.Water + TerraceFalloff }.Fill);
            List<Stream> streams = _crater is not null || _biome.Streams > 0 ? DigLava(nodes, trails, gate) : [];
            int[] heights = Quantize();

            // What players walk to is set down first, so nothing later stands on it.
            _occupied.Add((nodes[0].Position, 4f));
            foreach (Site site in portals) Stand(_biome.Portal, site, heights);
            if (gate is { } door) Stand(_biome.DungeonEntrance, door, heights);
            if (_mill is { } mill)
            {
                (Vector2 at, float top, byte entry) = mill;
                _props.Add(new ZoneProp(ZonePropCatalog.IndexOf(_biome.Hilltop), new Vector3(at.X, top, at.Y), entry));
                Take(at, Footprint(_props[^1].Def));
            }

            PlaceBridges(streams);
            PlaceArches(trails, nodes, heights);
            SowPlots(plots, heights);
            PlantShores(ponds, heights);
            StrewRiverbed(bed, heights);
            RaiseSpires(nodes, heights);
            RaiseSpikeFields(nodes, heights);
            RaiseBindingStones(nodes, heights, gate is { } d ? [d.Centre] : []);
            StrewScenery(heights);
            ShadeUnderTrees();

            var map = Map(heights);
            // One marker per node, in node order, so the trails' ends index the markers.
            return new Zone(_tier, _seed, map, _surface, [.. nodes.Select(n => Point(map, n.Kind, n.Position))], trails, _props);
        }

        /// <summary>
        /// The last node is lifted onto a mesa MesaMetres over its floor, its glade the top, and the edge
        /// that ends there is cut short of it onto a ramp: it closes in to the ramp's radius as it sweeps
        /// 1.6 rad round the mesa, to the side whose end faces fewer of <paramref name="features"/> (+1 on
        /// a tie), then runs straight in onto the top. A hilltop stands there as the mill does on its hill.
        /// </summary>
        private List<Edge> RaiseMesa(List<Node> nodes, List<Edge> edges, IReadOnlyList<Vector2> features)
        {
            Node last = nodes[^1];
            // The ramp winds round clear of the ledges.
            var mesa = new Mesa
            {
                builder = this, nodes = nodes, features = features, centre = last.Position, radius = last.Radius,
                ramp = last.Radius + 7f, floor = last.Height, top = last.Height + _biome.MesaMetres,
            };
            nodes[^1] = last with { Height = mesa.top };
            ForColumns(mesa.centre, mesa.centre, mesa.ramp, mesa.Raise);
            ForColumns(mesa.centre, mesa.centre, mesa.ramp, mesa.MarkRim);

            int toMesa = edges.FindIndex(mesa.EndsAtLandmark);
            Vector2[] old = edges[toMesa].Curve;
            int stopped = Array.FindIndex(old, mesa.OnRamp);
            mesa.arrive = Angle(old[stopped] - mesa.centre);
            float sweep = mesa.Clearance(1f) <= mesa.Clearance(-1f) ? 1f : -1f;
            float from = Vector2.Distance(old[stopped], mesa.centre);
            List<Vector2> ramp = [];
            for (int steps = (int)MathF.Ceiling(1.6f * from / 0.5f), j = 0; j < steps; j++)
            {
                float f = (float)j / steps;
                ramp.Add(mesa.centre + ((from + ((mesa.ramp - from) * f)) * Direction(mesa.arrive + (sweep * 1.6f * f))));
            }

            Vector2 brink = mesa.centre + (mesa.ramp * Direction(mesa.arrive + (sweep * 1.6f)));
            for (int steps = (int)MathF.Ceiling(mesa.ramp / 0.5f), j = 0; j <= steps; j++) ramp.Add(Vector2.Lerp(brink, mesa.centre, (float)j / steps));
            if (_biome.Hilltop is not null)
            {
                byte entry = (byte)Enumerable.Range(0, 4).MaxBy(q => Vector2.Dot(Outward((byte)q), mesa.centre - brink));
                _mill = (mesa.centre + (Outward(entry) * 5.5f), mesa.top, entry);
            }

            List<Edge> rewired = [.. edges];
            rewired[toMesa] = rewired[toMesa] with { Curve = [.. old[..stopped], .. ramp] };
            return rewired;
        }

        /// <summary>
        /// The biome's scenery, one try at a seeded spot in every 2 m cell: islets floating over the
        /// sea of an isle zone, the marsh crop on the marsh, blooms on the floor where the lush noise
        /// reaches BloomThreshold (in drifts, of the BloomCrop if named, where BloomDrifts), groves of the
        /// GroveCrop and trees on the woods (past the rock, or past the outline on isles), outcrops,
        /// overhangs and caves at the wall's edge with their backs to it, and rings of the RingCrop,
        /// shrubs, undergrowth, deadwood and plants over the rest of the floor. Each stands on unclaimed
        /// ground clear of every prop before it; an empty list places nothing.
        /// </summary>
        private void StrewScenery(int[] heights)
        {
            int cells = (int)(_size / ChunkMetres);
            for (int cz = 0; cz < cells; cz++)
            {
                for (int cx = 0; cx < cells; cx++)
                {
                    Vector2 at = (new Vector2(cx + Hash.Unit(cx, cz, 181, _seed), cz + Hash.Unit(cx, cz, 182, _seed)) * ChunkMetres) - new Vector2(_size / 2f);
                    int i = Index(at);
                    float open = _open[i];
                    bool sea = _biome.Isles && _h[i] < 0f, edge = !sea && open > -1f && open < 1f;
                    bool woods = !sea && open > (_biome.Isles ? 1f : RidgeMetres);
                    bool marsh = !sea && _biome.MarshCrop is not null && _surface[i] == (byte)TerrainMaterial.Fine;
                    bool bloom = !sea && !marsh && open < 0f && Fbm(at.X, at.Y, 18f, 2, _seed + 51) >= _biome.BloomThreshold;
                    // A share of the woods grows a grove, and of the open floor a ring, where the biome names their crop.
                    bool patch = Hash.Unit(cx, cz, 187, _seed) < WindSlope;
                    bool grove = woods && patch && _biome.GroveCrop is not null;
                    bool ring = !sea && !marsh && !bloom && open <= -1f && patch && _biome.RingCrop is not null;
                    string[] kinds = sea ? [_biome.Islet]
                        : marsh ? [_biome.MarshCrop]
                        : bloom ? (_biome.BloomDrifts && _biome.BloomCrop is not null ? [_biome.BloomCrop] : _biome.Blooms)
                        : grove ? [_biome.GroveCrop]
                        : woods ? _biome.Trees
                        : edge ? [.. _biome.Outcrops, _biome.Overhang, _biome.Cave]
                        : ring ? [_biome.RingCrop]
                        : open < 0f ? [.. _biome.Shrubs, .. _biome.Undergrowth, .. _biome.Deadwood, .. _biome.Plants]
                        : [];
                    // A drift or a grove is three to six of its kind strewn round the spot, a ring eight round it.
                    int members = ring ? 8 : (bloom && _biome.BloomDrifts) || grove ? 3 + (int)(Hash.Unit(cx, cz, 188, _seed) * 4f) : 1;
                    // A low share of cells is tried; trees grow as thick as the biome's woods, and islets, drifts and groves far sparser.
                    if (kinds.Length == 0 || Hash.Unit(cx, cz, 183, _seed) >= WindSlope * (sea ? WindSlope * WindSlope : woods ? _biome.Woods : 1f) * (members > 1 && !ring ? WindSlope : 1f)) continue;
                    ZonePropDef def = ZonePropCatalog.All[ZonePropCatalog.IndexOf(kinds[(int)(Hash.Unit(cx, cz, 184, _seed) * kinds.Length)])];
                    float half = MathF.Max(def.Size.X, def.Size.Z) / 2f;
                    // A ring stands whole on free ground.
                    if (ring && (!Free(at, 1.75f + half, 1.75f + half) || !Clear(at, 1.75f + half) || !Roomy(at, 1.75f + half))) continue;
                    for (int k = 0; k < members; k++)
                    {
                        Vector2 spot = members == 1 ? at
                            : ring ? at + (1.75f * Direction(MathF.Tau * k / members))
                            : at + (2f * MathF.Sqrt(Hash.Unit(cx, cz, 189, _seed + k)) * Direction(MathF.Tau * Hash.Unit(cx, cz, 190, _seed + k)));
                        if (!Free(spot, half, half) || !Clear(spot, half) || !Roomy(spot, Footprint(def))) continue;
                        (int ground, _) = GroundUnder(heights, spot, MathF.Min(half * 0.8f, 1f));
                        // An islet floats six to twelve metres over the sea floor.
                        float lift = sea ? RidgeMetres * (1f + Hash.Unit(cx, cz, 185, _seed)) : 0f;
                        byte quarter = edge
                            ? (byte)Enumerable.Range(0, 4).MaxBy(q => _open[Index(spot + (Outward((byte)q) * 4f))])
                            : (byte)(Hash.Unit(cx, cz, 186, _seed + k) * 4f);
                        _props.Add(new ZoneProp(ZonePropCatalog.IndexOf(def.Id), new Vector3(spot.X, (ground / 8f) + lift, spot.Y), quarter));
                        Take(spot, Footprint(def));
                    }
                }
            }
        }

        /// <summary>The village: its open outline, walls round it and the levelled square.</summary>
        private Zone Village()
        {
            VillageGround();
            RaiseWalls();
            Flatten();
            var map = Map(Quantize());
            return new Zone(_tier, _seed, map, _surface, [Point(map, ZonePointKind.Entry, Vector2.Zero)], null, _props);
        }

        /// <summary>
        /// The layout: the main route of <see cref="Chain"/> across the zone, spurs off its middle
        /// nodes (a glade per portal, then a waypoint, a camp and an enemy spot), and the landmark
        /// last. The first Chain.Length - 1 edges are the route's, in order. Also returns the nodes
        /// the portals open in.
        /// </summary>
        private (List<Node>, List<Edge>, List<int>) Plan()
        {
            float bound = (_size / 2f) - WallReach - 4f;
            float glade = _biome.GladeScale * (3f + (0.045f * _size));
            float width = _biome.CorridorScale * (3f + (0.02f * _size));
            Vector2 dir = Direction(Next() * MathF.PI * 2f);
            var side = new Vector2(-dir.Y, dir.X);
            var chain = new List<Node>();
            for (int k = 0; k < Chain.Length; k++)
            {
                // The route runs from one side of the zone to the other, its middle swaying.
                bool end = k == 0 || k == Chain.Length - 1;
                Vector2 at = (dir * (((float)k / (Chain.Length - 1)) - 0.5f) * 0.72f * _size) + (side * (Next() - 0.5f) * (end ? 0.1f : 0.3f) * _size);
                at = Vector2.Clamp(at, new Vector2(-bound), new Vector2(bound));
                float radius = k == 0 ? glade * 0.8f : k == Chain.Length - 1 ? glade * 1.3f * _biome.LandmarkScale : glade;
                chain.Add(new Node(at, radius, Floor(at.X, at.Y), Chain[k], 0, 0));
            }

            int portals = Math.Clamp(_layout.Portals, 0, ZoneLayout.MaxPortals);
            ZonePointKind[] kinds = [.. Enumerable.Repeat(ZonePointKind.Clearing, portals), ZonePointKind.Waypoint, ZonePointKind.Camp, ZonePointKind.EnemySpot];
            var spurs = new List<(Node Node, int Parent)>();
            var hosts = new List<int>();
            for (int s = 0; s < kinds.Length; s++)
            {
                float radius = glade * 0.75f;
                for (int attempt = 0; attempt < 24; attempt++)
                {
                    int parent = 1 + (int)(Next() * (Chain.Length - 2));
                    Vector2 at = chain[parent].Position + (Direction(Next() * MathF.PI * 2f) * (chain[parent].Radius + radius + 6f + (Next() * 0.12f * _size)));
                    if (MathF.Max(MathF.Abs(at.X), MathF.Abs(at.Y)) > bound
                        || chain.Concat(spurs.Select(p => p.Node)).Any(n => Vector2.Distance(n.Position, at) < n.Radius + radius + 4f)) continue;
                    if (s < portals) hosts.Add(Chain.Length - 1 + spurs.Count);
                    spurs.Add((new Node(at, radius, Floor(at.X, at.Y), kinds[s], 0, kinds[s] is ZonePointKind.Waypoint or ZonePointKind.Camp ? spurs.Count + 1 : 0), parent));
                    break;
                }
            }

            // Portals that found no glade of their own open on the route's middle clearings.
            for (int k = 0; hosts.Count < portals; k++) hosts.Add(1 + (k % (Chain.Length - 2)));

            List<Node> nodes = [.. chain.Take(Chain.Length - 1), .. spurs.Select(p => p.Node), chain[^1]];
            int last = nodes.Count - 1;
            var edges = new List<Edge>();
            for (int k = 1; k < Chain.Length; k++)
            {
                int to = k == Chain.Length - 1 ? last : k;
                edges.Add(new Edge(k - 1, to, Curve(nodes[k - 1].Position, nodes[to].Position), width));
            }

            for (int s = 0; s < spurs.Count; s++)
                edges.Add(new Edge(spurs[s].Parent, Chain.Length - 1 + s, Curve(nodes[spurs[s].Parent].Position, spurs[s].Node.Position), width * 0.8f));

            if (_biome.Terraces > 0)
            {
                // The route climbs towards the landmark; each spur settles near its parent.
                for (int k = 0; k < Chain.Length; k++)
                {
                    int i = k == Chain.Length - 1 ? last : k;
                    nodes[i] = nodes[i] with { Level = TerraceLevel(k, k == 0 ? 0 : nodes[k - 1].Level, true) };
                }

                for (int s = 0; s < spurs.Count; s++)
                    nodes[Chain.Length - 1 + s] = nodes[Chain.Length - 1 + s] with { Level = TerraceLevel(Chain.Length - 1 + s, nodes[spurs[s].Parent].Level, false) };
            }

            return (nodes, edges, hosts);
        }

        /// <summary>A gently bowed curve from a to b, in even half-metre steps.</summary>
        private Vector2[] Curve(Vector2 a, Vector2 b)
        {
            Vector2 bend = ((a + b) / 2f) + (new Vector2(a.Y - b.Y, b.X - a.X) * (0.4f * (Next() - 0.5f)));
            int steps = Math.Max(2, (int)MathF.Ceiling(Vector2.Distance(a, b) * 1.2f / 0.5f));
            var points = new Vector2[steps + 1];
            for (int j = 0; j <= steps; j++)
            {
                float f = (float)j / steps, g = 1f - f;
                points[j] = (g * g * a) + (2f * g * f * bend) + (f * f * b);
            }

            return Resample(points, Arc(points));
        }

        /// <summary>
        /// Opens the ground: every column's open value becomes its distance past the nearest glade
        /// or corridor (and the crater), and is then frayed.
        /// </summary>
        private void Seal(List<Node> nodes, List<Edge> edges)
        {
            var seal = new BoundarySeal { builder = this, shapes = [] };
            foreach (Node node in nodes) seal.AddCircle(node.Position, node.Radius);
            foreach (Edge edge in edges)
            {
                for (int i = 0; i < edge.Curve.Length - 1; i += 4)
                    seal.shapes.Add((edge.Curve[i], edge.Curve[Math.Min(i + 4, edge.Curve.Length - 1)], edge.Width / 2f));
            }

            if (_crater is { } crater) seal.AddCircle(crater.Centre, crater.Ring + TrailShoulderMetres);
            Parallel.For(0, _n, seal.SealRow);
            Fray();
        }

        /// <summary>Sets a portal or gate down at its site, facing in, and keeps its front clear.</summary>
        private void Stand(string id, Site site, int[] heights)
        {
            ZonePropDef def = ZonePropCatalog.All[ZonePropCatalog.IndexOf(id)];
            _props.Add(new ZoneProp(ZonePropCatalog.IndexOf(id), new Vector3(site.Centre.X, heights[Index(site.Centre)] / 8f, site.Centre.Y), site.Quarter));
            _occupied.Add((site.Centre, Footprint(def)));
            _occupied.Add((site.Front, 2f));
            Take(site.Centre, Footprint(def));
        }

        private static ZonePoint Point(HeightMap map, ZonePointKind kind, Vector2 at) =>
            new(kind, new Vector3(at.X, IslandGeometry.SurfaceHeight(map, at.X, at.Y), at.Y));

        /// <summary>The next value in [0, 1) of the builder's own stream.</summary>
        private float Next() => Hash.Unit(_draws++, 13, 0, _seed);

        /// <summary>How much turning to <paramref name="side"/> (+1 or -1) would cost; lower wins.</summary>
        private float PatternTurn(int side) => Hash.Unit(side, 171, 0, _seed);

        /// <summary>The column (0.._n - 1) under a coordinate in metres.</summary>
        private int Column(float metres) => Math.Clamp((int)MathF.Floor(metres * 8f) + (_n / 2), 0, _n - 1);

        /// <summary>The middle of a column, in metres.</summary>
        private float ColumnMetres(int column) => (column - (_n / 2) + 0.5f) / 8f;

        private int Index(Vector2 p) => Column(p.X) + (_n * Column(p.Y));

        /// <summary>The ground before anything is shaped: low rolling land.</summary>
        private float Floor(float x, float z) => 1f + (3f * Fbm(x, z, 40f, 3, _seed + 1));

        private float HeightAt(Vector2 p) => _h[Index(p)];

        /// <summary>How far forest land rises at an open value past the outline.</summary>
        private float Forest(float open, float x, float z) =>
            open <= 0f ? 0f : Smooth(open / WallReach) * (2f + (6f * Fbm(x, z, 13f, 2, _seed + 23)));

        /// <summary>How far a rock ridge rises within the wall band.</summary>
        private float Ridge(float graded, float x, float z) =>
            Smooth(graded / RidgeMetres) * (1f + (4f * Fbm(x, z, 6f, 2, _seed + 24)));

        /// <summary>The lowest and highest eighth-metre height within r of a point.</summary>
        private (int, int) GroundUnder(int[] heights, Vector2 at, float r)
        {
            int low = heights[Index(at)], high = low;
            ForColumns(at, at, r, (i, p) =>
            {
                if (Vector2.Distance(p, at) > r) return;
                low = Math.Min(low, heights[i]);
                high = Math.Max(high, heights[i]);
            });
            return (low, high);
        }

        /// <summary>How far an offset from a bed's line is, in bed half-widths.</summary>
        private static float TrailDistance(Vector2 offset, float half) => offset.Length() / MathF.Max(half, 1e-3f);

        /// <summary>The point at arc length s along a line, keeping the segment cursor j.</summary>
        private static Vector2 At(float s, List<Vector2> line, float[] arc, ref int j)
        {
            var walk = new TrailJob { line = line, arc = arc, total = arc[^1], j = j };
            Vector2 p = walk.PointAt(s);
            j = walk.j;
            return p;
        }

        /// <summary>Whether a point lies on the way from the landmark to one of its doors.</summary>
        private bool OnApproach(List<Node> nodes, Vector2[] doors, Vector2 at) =>
            new Doorways { nodes = nodes, doors = doors, half = TrailShoulderMetres }.OnApproach(at);

        /// <summary>The centre of the half-metre block a point lies in.</summary>
        private static Vector2 Block(float x, float z) =>
            new((MathF.Floor(x * 2f) + 0.5f) / 2f, (MathF.Floor(z * 2f) + 0.5f) / 2f);

        /// <summary>The centre of the rock chunk a point lies in, and the chunk's key.</summary>
        private static (Vector2, uint) Chunk(float x, float z)
        {
            int cx = (int)MathF.Floor(x / ChunkMetres), cz = (int)MathF.Floor(z / ChunkMetres);
            return (new Vector2((cx + 0.5f) * ChunkMetres, (cz + 0.5f) * ChunkMetres), Hash.Hash3(cx, cz, 57, 0));
        }

        /// <summary>A hash of seven integers.</summary>
        private static uint BaySeed(int seed, int a, int b, int c, int d, int e, int f) =>
            Hash.Hash3((int)Hash.Hash3(a, b, c, seed), d, e, f);

        /// <summary>
        /// Streams across the longest trails: each runs from wall to wall across its trail, swaying,
        /// and the trail crosses it on a deck a bridge stands on.
        /// </summary>
        private List<Stream> DigStreams(List<Node> nodes, List<ZonePath> trails)
        {
            var streams = new List<Stream>();
            var plan = new BridgePlan
            {
                builder = this, nodes = nodes, last = nodes.Count - 1,
                halfWidth = ZonePropCatalog.BridgeSize.X / 2f, halfLength = ZonePropCatalog.BridgeSize.Z / 2f,
            };
            foreach (ZonePath trail in trails.Where(t => t.Points.Length >= 40).OrderByDescending(t => t.Points.Length))
            {
                if (streams.Count == _biome.Streams) break;
                Vector3[] points = trail.Points;
                int i = points.Length / 2;
                var c = new Vector2(points[i].X, points[i].Z);
                Vector3 heading = points[i + 6] - points[i - 6];
                // The bridge runs along the trail, snapped to an axis, and the stream across it.
                bool alongZ = MathF.Abs(heading.Z) >= MathF.Abs(heading.X);
                if (plan.NearNode(c, 6f) || !Clear(c, 6f)) continue;
                var crossing = new Crossing { plan = plan, bend = 2f + (3f * Next()), phase = Next() * MathF.PI * 2f, width = 2f + (1.5f * Next()) };
                var span = new Span { c = c, axis = alongZ ? Vector2.UnitY : Vector2.UnitX, across = alongZ ? Vector2.UnitX : Vector2.UnitY, crossing = crossing, deck = points[i].Y };
                if (span.Landfall(-1f) is not { } from || span.Landfall(1f) is not { } to) continue;
                (span.from, span.to) = (from, to);
                ForColumns(c + (span.across * from), c + (span.across * to), plan.halfLength + crossing.bend + crossing.width, span.Lay);
                streams.Add(new Stream(c, alongZ, span.deck, crossing.width));
                _occupied.Add((c, 6f));
            }

            return streams;
        }
    }
}
