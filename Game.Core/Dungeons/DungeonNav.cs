/*
 * Builds a half-metre node grid over the whole dungeon and answers, per room and mob radius, which
 * way a mob should head. The constructor flattens every piece and door box that reaches the
 * walking band into an XZ rectangle. Open marks a room's nodes and closes those within the mob's
 * clearance of any rectangle, Way runs a breadth-first search outward from the goal node, and
 * Toward walks down those distances for as long as a straight line stays open. Both grids are
 * cached on the instance, so repeated calls for the same room, clearance and goal only pay for the
 * line checks.
 */
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Dungeons;

/// <summary>Grid pathing through a dungeon's rooms for mobs of a given radius, keeping them
/// clear of the walls, doors and props they could walk into.</summary>
public sealed class DungeonNav
{
    /// <summary>
    /// Spacing between grid nodes in metres; clearances are counted in tenths of a metre, which is
    /// Step / 5.
    /// </summary>
    public const float Step = 0.5f;
    public const float MinClearance = 0.4f;
    public const float MaxClearance = 1.2f;

    private readonly Dungeon _dungeon;
    private readonly int _width, _depth;
    private readonly Vector2 _min;
    private readonly List<(Vector2 Min, Vector2 Max)> _solids = [];

    /// <summary>
    /// One open mask per (room, clearance) pair, never evicted; with clearances limited to 4..12
    /// there are at most nine masks per room.
    /// </summary>
    private readonly Dictionary<(int Room, int Clearance), bool[]> _open = [];

    // The cache's working set is every (room, goal, clearance) a run visits — kilobytes apiece,
    // and the fuller a run gets the more of them there are, so cap it.
    private readonly Dictionary<(int Room, int Clearance, int Goal), ushort[]> _ways = [];

    public DungeonNav(Dungeon dungeon)
    {
        _dungeon = dungeon ?? throw new ArgumentNullException(nameof(dungeon));
        // The dungeon is centred on the origin, so this is the grid's lowest corner: 10 cells of 4
        // m give -20 on that axis. The vector's Y holds world Z.
        _min = new Vector2(dungeon.CellsX, dungeon.CellsZ) * -DungeonPieceCatalog.Cell / 2;
        // One node per half metre plus one, so both far edges get a node: 10 cells of 4 m give 80
        // steps and 81 nodes.
        _width = (int)(dungeon.CellsX * DungeonPieceCatalog.Cell / Step) + 1;
        _depth = (int)(dungeon.CellsZ * DungeonPieceCatalog.Cell / Step) + 1;

        // A box blocks the way if it reaches into the band a mob walks through: above
        // MinClearance and starting below two metres.
        foreach (Aabb box in dungeon.Pieces.SelectMany(p => p.WorldBoxes()).Concat(dungeon.Doors.SelectMany(d => d.Boxes())))
            if (box.Max.Y > MinClearance && box.Min.Y < 2)
                _solids.Add((new Vector2(box.Min.X, box.Min.Z), new Vector2(box.Max.X, box.Max.Z)));
    }

    /// <summary>Where to head, from <paramref name="from"/> toward <paramref name="to"/>, never
    /// crowding the walls by more than <paramref name="radius"/>. Around a corner the answer is
    /// the open cell the route turns toward; off open ground it is the nearest open cell.</summary>
    public Vector3 Toward(int room, float radius, Vector3 from, Vector3 to)
        => Toward(room, Clearance(radius), from, to) ?? Toward(room, Clearance(MinClearance), from, to) ?? to;

    /// <summary>
    /// Returns null when nothing open lies within reach of either end, or when the start cannot
    /// reach the goal, so the public overload can retry at the narrowest clearance.
    /// </summary>
    private Vector3? Toward(int room, int clearance, Vector3 from, Vector3 to)
    {
        bool[] open = Open(room, clearance);
        int start = Nearest(open, from), goal = Nearest(open, to);
        if (start < 0 || goal < 0) return null;

        Vector2 f = new(from.X, from.Z);

        // Off open ground: re-seat on the nearest open cell first, if that still reaches the goal.
        if (!open[Node(from)] && Vector2.Distance(f, Point(start)) > Step)
            return Way(room, clearance, goal, open)[start] != ushort.MaxValue ? At(start, to.Y) : null;

        // Free straight ahead: head for the point itself, not the mid-cell it is stood on.
        Vector2 target = open[Node(to)] ? new(to.X, to.Z) : Point(goal);
        if (Free(open, f, target)) return new Vector3(target.X, to.Y, target.Y);

        ushort[] way = Way(room, clearance, goal, open);
        if (way[start] == ushort.MaxValue) return null; // off this route's node — say so, so it can be re-seated
        // next is the furthest node along the route that is still in straight sight; it begins at
        // the mob's own node.
        int next = start, node = start;
        while (way[node] > 0)
        {
            // Way holds breadth-first distances, so some open neighbour is always exactly one
            // less; MinBy keeps the first such neighbour in Neighbours order.
            node = Neighbours(node).Where(n => open[n]).MinBy(n => way[n]);
            // Stop once the line to the next node is blocked, but only after next is over a step
            // away, so a mob pressed against its own node still moves on.
            if (!Free(open, f, Point(node)) && Vector2.Distance(f, Point(next)) > Step) break;
            next = node;
        }
        return At(next, to.Y);
    }
    /// <summary>
    /// Uses only the mob's own clearance, with no fallback; a point outside the grid is judged by
    /// the nearest edge node.
    /// </summary>
    public bool IsOpen(int room, float radius, Vector3 point) => Open(room, Clearance(radius))[Node(point)];

    /// <summary>
    /// The radius is clamped to 0.4..1.2 m and rounded up to tenths. The small subtraction stops
    /// float error from adding an extra tenth: 0.5 gives 5, while 0.55 gives 5.499 and rounds up to
    /// 6.
    /// </summary>
    private static int Clearance(float radius) => (int)MathF.Ceiling(
        Math.Clamp(radius, MinClearance, MaxClearance) / (Step / 5 /* 0.1 steps */) - 0.001f);

    private bool[] Open(int room, int clearance)
    {
        if (_open.TryGetValue((room, clearance), out bool[]? cached)) return cached;

        bool[] open = new bool[_width * _depth];
        // Start with every node whose dungeon cell belongs to this room, then close the ones near
        // solids.
        for (int i = 0; i < open.Length; i++) open[i] = _dungeon.AreaAt(_dungeon.CellAt(At(i, 0))) == room;

        // A mob's radius is `clearance` tenths of a metre, so any cell nearer a solid than that is closed.
        float span = clearance * (Step / 5);
        foreach ((Vector2 solidMin, Vector2 solidMax) in _solids)
        {
            // Each solid grows by span on every side, and Ceiling and Floor keep only nodes inside
            // the grown box: min X 2 with span 0.5 and corner -20 gives (2 - 0.5 + 20) / 0.5 = 43.
            int x0 = Math.Max(0, (int)MathF.Ceiling((solidMin.X - span - _min.X) / Step));
            int x1 = Math.Min(_width - 1, (int)MathF.Floor((solidMax.X + span - _min.X) / Step));
            int z0 = Math.Max(0, (int)MathF.Ceiling((solidMin.Y - span - _min.Y) / Step));
            int z1 = Math.Min(_depth - 1, (int)MathF.Floor((solidMax.Y + span - _min.Y) / Step));
            for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++) open[x + _width * z] = false;
        }
        return _open[(room, clearance)] = open;
    }

    private ushort[] Way(int room, int clearance, int goal, bool[] open)
    {
        if (_ways.TryGetValue((room, clearance, goal), out ushort[]? cached)) return cached;
        // The whole cache is dropped at once when full, rather than entry by entry.
        if (_ways.Count >= 64) _ways.Clear();
        var way = new ushort[open.Length];
        Array.Fill(way, ushort.MaxValue);
        way[goal] = 0;
        // The search spreads in four directions over open nodes only. Nodes it never reaches keep
        // ushort.MaxValue, which callers read as unreachable.
        var queue = new Queue<int>([goal]);
        while (queue.TryDequeue(out int node))
            foreach (int n in Neighbours(node))
                if (open[n] && way[n] == ushort.MaxValue) { way[n] = (ushort)(way[node] + 1); queue.Enqueue(n); }
        return _ways[(room, clearance, goal)] = way;
    }

    private IEnumerable<int> Neighbours(int node)
    {
        // Nodes are stored row by row: x is the column and z is the row.
        int x = node % _width, z = node / _width;
        if (x > 0) yield return node - 1;
        if (x < _width - 1) yield return node + 1;
        if (z > 0) yield return node - _width;
        if (z < _depth - 1) yield return node + _width;
    }

    private bool Free(bool[] open, Vector2 from, Vector2 to)
    {
        // The line is sampled every quarter metre, ends included, with at least two samples: 1 m
        // gives 4 steps and 5 samples.
        int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(from, to) / (Step / 2)));
        for (int i = 0; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
            if (!open[Node(new Vector3(p.X, 0, p.Y))]) return false;
        }
        return true;
    }

    private int Nearest(bool[] open, Vector3 point)
    {
        int node = Node(point), x = node % _width, z = node / _width;
        if (open[node]) return node;
        int best = -1;
        float bestD = float.PositiveInfinity;
        // An open node is searched for only within 8 nodes (4 m) each way, measured from the true
        // point rather than the node centre; -1 means none was found.
        for (int dz = Math.Max(0, z - 8); dz <= Math.Min(_depth - 1, z + 8); dz++)
            for (int dx = Math.Max(0, x - 8); dx <= Math.Min(_width - 1, x + 8); dx++)
            {
                int n = dx + _width * dz;
                float d = Vector2.DistanceSquared(Point(n), new Vector2(point.X, point.Z));
                if (open[n] && d < bestD) { best = n; bestD = d; }
            }
        return best;
    }

    private int Node(Vector3 point)
    {
        // Rounds to the nearest node and clamps, so a point off the grid maps to the nearest edge
        // node.
        int x = Math.Clamp((int)MathF.Round((point.X - _min.X) / Step), 0, _width - 1);
        int z = Math.Clamp((int)MathF.Round((point.Z - _min.Y) / Step), 0, _depth - 1);
        return x + _width * z;
    }

    /// <summary>
    /// The node's position in world XZ, with the vector's Y standing for Z.
    /// </summary>
    private Vector2 Point(int node) => _min + new Vector2(node % _width, node / _width) * Step;
    private Vector3 At(int node, float y) { Vector2 p = Point(node); return new(p.X, y, p.Y); }
}
