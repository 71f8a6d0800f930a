/*
 * Plans a dungeon floor on an unbounded cell grid, then turns the plan into world-space pieces,
 * spawns and a heightfield. Generate makes a fresh Builder for each attempt. Build draws the room
 * counts, puts the entrance at the origin and hands off to one layout planner (Cavern, Catacomb,
 * Forge or Ring). The planner places rooms with Abut or Attach and links them with Dig, and all of
 * these write into the shared _area, _rooms, _corridors, _doorways and _channel tables. Every
 * random choice comes from Next, so the order of the calls fixes the result. Finish sets the grid
 * offsets that Centre and Local need, so those two are only meaningful inside Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Game.Core.Terrain;
using Game.Core.Zones;

namespace Game.Core.Dungeons;

/// <summary>
/// Builds a dungeon floor from a theme, a difficulty, a seed and a size.
/// Deterministic: the same inputs always give the same floor.
/// </summary>
public static class DungeonGenerator
{
	/// <summary>The version of the layout algorithm.</summary>
	public const int Version = 3;

	/// <summary>How many layouts are tried before giving up.</summary>
	private const int Attempts = 64;

	/// <summary>Generates a floor, retrying with fresh draws until a layout fits.</summary>
	public static Dungeon Generate(DungeonRules rules, DungeonTheme theme, int difficulty, int seed, DungeonSize size = DungeonSize.Large)
	{
		// Only rules is checked here; the address overload checks zones and relies on this line
		// for rules.
		ArgumentNullException.ThrowIfNull(rules);
		DungeonThemeDef def = rules.Theme(theme);
		DungeonDifficulty level = rules.Difficulty(difficulty);
		DungeonSizeDef sz = rules.Size(size);
		// The attempt number feeds the Builder's hash seed, so each retry draws a fresh stream.
		// The sequence of attempts, and with it the accepted floor, stays fixed for the same
		// inputs.
		for (int attempt = 0; attempt < Attempts; attempt++)
		{
			// A Builder is single-use: a failed one is left half-filled and dropped, never reset.
			Dungeon? dungeon = new Builder(def, seed, attempt).Build(level, sz);
			if (dungeon != null) return dungeon;
		}

		throw new InvalidOperationException($"No layout fitted for {theme} ({size}), seed {seed}.");
	}

	/// <summary>The floor at an address, sized for its stage.</summary>
	public static Dungeon Generate(DungeonRules rules, ZoneRules zones, DungeonAddress address)
	{
		ArgumentNullException.ThrowIfNull(zones);
		return Generate(rules, address.Theme, address.Difficulty, address.Seed, zones.DungeonSizeOf(address.Stage));
	}

	/// <summary>
	/// Direction indices are 0 = +X, 1 = −Z, 2 = −X and 3 = +Z. So (d + 2) &amp; 3 is the opposite
	/// direction and (d + 1) &amp; 3 is a quarter turn, and much of the builder depends on this
	/// order.
	/// </summary>
	private static readonly (int, int)[] Directions = [(1, 0), (0, -1), (-1, 0), (0, 1)];

	/// <summary>The cell's neighbour one step in the given direction.</summary>
	private static DungeonCell Step(DungeonCell cell, int direction) => new(cell.X + Directions[direction].Item1, cell.Z + Directions[direction].Item2);

	/// <summary>A wall between two areas: on <see cref="Cell"/>'s side, facing <see cref="Direction"/>.</summary>
	private readonly record struct Edge(DungeonCell Cell, int Direction)
	{
		/// <summary>The area's neighbour across it.</summary>
		public DungeonCell Outside => Step(Cell, Direction);

		/// <summary>The same wall, seen from the far side.</summary>
		public Edge Flipped => new(Outside, (Direction + 2) & 3);
	}

	/// <summary>
	/// Cells are keyed in planner coordinates with the entrance at (0,0)–(2,2); nothing moves to
	/// the floor's own grid until Finish.
	/// </summary>
	private sealed class Builder(DungeonThemeDef theme, int seed, int attempt)
	{
		private const float CellSize = 4f;

		/// <summary>
		/// Maps each occupied cell to its owner: a room's index in _rooms, or CorridorArea(i) for
		/// corridor i. A cell missing from the map is void, and that is what every overlap and
		/// clearance test checks.
		/// </summary>
		private readonly Dictionary<DungeonCell, int> _area = [];
		/// <summary>
		/// Index 0 is always the entrance. Groups is the number of enemy groups that Finish places
		/// in the room.
		/// </summary>
		private readonly List<(DungeonRoomKind Kind, List<DungeonCell> Cells, int Groups)> _rooms = [];
		private readonly List<(int From, int To, List<DungeonCell> Cells)> _corridors = [];
		/// <summary>
		/// Each doorway is stored on its own room's side: Edge.Cell is that room's cell and
		/// Direction points out of it. Abutting rooms get one mirrored entry each. A corridor's two
		/// doors belong to its end rooms, and the corridor side has no entry.
		/// </summary>
		private readonly List<(int Room, Edge Edge)> _doorways = [];
		/// <summary>
		/// These lava and bridge cells never carry a door, and no corridor starts or ends on them.
		/// </summary>
		private readonly Dictionary<DungeonCell, (DungeonPieceKind Kind, byte Axis)> _channel = [];
		private readonly int _hashSeed = (int)Hash.Hash3(seed, (byte)theme.Theme, attempt, 3334);
		private int _draws;
		private int _offsetX;
		private int _offsetZ;
		private int _cellsX;
		private int _cellsZ;

		/// <summary>
		/// Each call consumes one draw index, so inserting or reordering a call shifts every later
		/// draw.
		/// </summary>
		private float Next() => Hash.Unit(_draws++, 13, 0, _hashSeed);
		/// <summary>
		/// The Min keeps a draw of exactly 1 in range; Next(1) is always 0.
		/// </summary>
		private int Next(int count) => Math.Min((int)(Next() * count), count - 1);

		public Dungeon? Build(DungeonDifficulty difficulty, DungeonSizeDef size)
		{
			// For example, MinRooms 6 and MaxRooms 8 give three choices, so main is 6, 7 or 8;
			// this count covers main and side rooms together.
			int main = size.MinRooms + Next(size.MaxRooms - size.MinRooms + 1);
			// The cap leaves at least MinMain rooms for the spine; for example, main 7 with
			// MinMain 5 allows at most 2 side rooms.
			int side = Math.Min(Next(size.MaxSide + 1), main - size.MinMain);
			// The forge floor takes every side room it can.
			if (theme.Theme == DungeonTheme.EmberForge && size.Size != DungeonSize.Small) side = Math.Min(size.MaxSide, main - size.MinMain);
			int spine = main - side;
			int hall = size.MaxHall - size.MinHall + 1;
			int Span() => size.MinHall + Next(hall);

			// Rectangle lists cells row by row, so the entrance's Cells[4] is its centre (1, 1),
			// which PortalFree and Finish read.
			AddRoom(DungeonRoomKind.Entrance, Rectangle(0, 0, 3, 3));
			// A planner returns false as soon as one room cannot be placed; Build then returns
			// null and Generate retries.
			bool planned = size.Size == DungeonSize.Small
				? Cavern(spine, side, () => Blob(Span(), Span(), 0.15f))
				: theme.Theme switch
				{
					DungeonTheme.EmberForge => Forge(spine, side, size.Size == DungeonSize.Large, () => Blob(Span(), Span(), 0.15f)),
					DungeonTheme.ObsidianVault => Ring(spine, side, () => Blob(Span(), Span(), 0.15f)),
					_ => Catacomb(spine, side, () => Rectangle(0, 0, Span(), Span())),
				};

			// A floor whose portal would back onto another room is rejected.
			return planned && PortalFree() ? Finish(difficulty, size.Size) : null;
		}

		/// <summary>Blobs strung end to end, the boss hall last, then side rooms abutting the main ones.</summary>
		private bool Cavern(int main, int side, Func<List<DungeonCell>> hall)
		{
			// Every main room abuts the one before and must span at least twenty cells.
			for (int i = 0; i < main; i++) if (!Abut(_rooms.Count - 1, DungeonRoomKind.Main, () => Blob(6 + Next(3), 6 + Next(3), 0.55f), groups: 2 + Next(2)) || _rooms[^1].Cells.Count < 20) return false;
			// The boss hall follows the last main room, so its index is main + 1 and it stays out
			// of the host list below.
			if (!Abut(_rooms.Count - 1, DungeonRoomKind.Boss, hall)) return false;

			return Sides(side, [.. Enumerable.Range(1, main)], host => Abut(host, DungeonRoomKind.Side, () => Blob(3, 3 + Next(2), 0.55f)));
		}

		/// <summary>
		/// Rectangular halls, each abutting the one before or, failing that, joined to it by a corridor; the side
		/// rooms abut a main hall where any can, and are joined by a corridor otherwise.
		/// </summary>
		private bool Catacomb(int main, int side, Func<List<DungeonCell>> hall)
		{
			// Abut first tries its own 24 shapes; Attach draws new shapes for a corridor link only
			// if all of those fail.
			bool Against(int from, DungeonRoomKind kind, Func<List<DungeonCell>> shape) => Abut(from, kind, shape) || Attach(from, kind, shape);

			for (int i = 0; i < main; i++) if (!Against(_rooms.Count - 1, DungeonRoomKind.Main, () => Rectangle(0, 0, 3 + Next(3), 3 + Next(3)))) return false;
			if (!Against(_rooms.Count - 1, DungeonRoomKind.Boss, hall)) return false;

			// Sides tries each way on every host before moving to the next way, so every abutting
			// spot is tried before any corridor.
			return Sides(side, [.. Enumerable.Range(1, main)],
				host => Abut(host, DungeonRoomKind.Side, Small),
				host => Attach(host, DungeonRoomKind.Side, Small));
		}

		private List<DungeonCell> Small() => Rectangle(0, 0, 2 + Next(2), 2 + Next(2));

		/// <summary>
		/// A forge floor: a long hall split by a lava channel with a bridge or two across it, the further halls
		/// beyond it and the side rooms off its flanks.
		/// </summary>
		private bool Forge(int main, int side, bool large, Func<List<DungeonCell>> hall)
		{
			int direction = Next(4);
			int deep = large ? 7 : 5;
			int wide = large ? 8 + Next(3) : 7 + Next(2);
			// Even directions run along X, so depth is the X extent and width the Z extent; odd
			// directions swap them.
			bool alongX = (direction & 1) == 0;
			int w = alongX ? deep : wide, d = alongX ? wide : deep;
			// A cell is dropped only if it lies on both an outer column and an outer row, so just
			// the four corners are cut.
			List<DungeonCell> shape = [.. Rectangle(0, 0, w, d).Where(c => c.X != 0 && c.X != w - 1 || c.Z != 0 && c.Z != d - 1)];
			// The forge hall abuts the entrance on the drawn side.
			if (!Abut(0, DungeonRoomKind.Main, () => shape, direction, 2)) return false;

			(int minX, int minZ, _, _) = Bounds(_rooms[1].Cells);
			// The line sits deep/2 cells in along the travel axis and spans the full width, for
			// example minX + 3 when the depth is 7. The middle column loses no corners, so count
			// equals the width.
			List<DungeonCell> line = [.. _rooms[1].Cells.Where(c => alongX ? c.X == minX + deep / 2 : c.Z == minZ + deep / 2)];
			// The hall's middle line is the channel, bridged once or twice.
			int count = line.Count;
			// A single bridge lands in 1..count−2, never at an end. Two bridges take one half
			// each: for count 8 the first falls in 1..3 and the second in 4..6, so they never
			// coincide.
			int[] cuts = Next(2) == 0 ? [1 + Next(count - 2)] : [1 + Next(count / 2 - 1), count - 2 - Next(count / 2 - 1)];
			byte axis = (byte)(alongX ? 1 : 0);
			for (int i = 0; i < count; i++) _channel[line[i]] = (cuts.Contains(i) ? DungeonPieceKind.Bridge : DungeonPieceKind.LavaChannel, axis);

			// Each further hall is joined by a corridor to the one before, the first straight on from the forge hall.
			int from = 1;
			for (int i = 1; i < main; i++)
			{
				if (!Attach(from, DungeonRoomKind.Main, () => Blob(3 + Next(3), 3 + Next(3), Ragged), direction: from == 1 ? direction : -1)) return false;
				from = _rooms.Count - 1;
			}
			// The boss hall goes straight on only when there is a single main hall; otherwise its
			// side is drawn freely.
			if (!Attach(from, DungeonRoomKind.Boss, hall, direction: from == 1 ? direction : -1)) return false;

			int first = Next(2);
			for (int i = 0; i < side; i++)
			{
				// Side rooms alternate between the two flanks perpendicular to the hall, starting
				// on the one that first picks. For example, direction 0 with first 0 gives along 1
				// (−Z) and then 3 (+Z); a room that fails on one flank tries the other.
				int along = direction + 1 + 2 * ((first + i) & 1);
				if (!Attach(1, DungeonRoomKind.Side, () => Blob(3, 3 + Next(2), Ragged), along & 3)
					&& !Attach(1, DungeonRoomKind.Side, () => Blob(3, 3 + Next(2), Ragged), (along + 2) & 3))
					return false;
			}
			return true;
		}

		/// <summary>
		/// A ring of halls round a centre out from the entrance, each joined by a corridor to the next and the
		/// entrance to the first, the boss hall off the far side.
		/// </summary>
		private bool Ring(int main, int side, Func<List<DungeonCell>> hall)
		{
			int turn = Next(4);
			(int dx, int dz) = Directions[turn];
			(int nx, int nz) = Directions[(turn + 1) & 3];
			// The ring's centre lies out from the entrance on the drawn side; the halls sit round it, jittered.
			float ring = main > 1 ? 4.3f / MathF.Sin(MathF.PI / main) : 0f;
			// ring puts neighbouring halls about 8.6 cells apart, since the chord is
			// 2·ring·sin(π/main); four halls give ring ≈ 6.08. The centre lies 7.5 + ring cells
			// out from the entrance's middle cell.
			float cx = 1 + dx * (7.5f + ring), cz = 1 + dz * (7.5f + ring);
			for (int i = 0; i < main; i++)
			{
				// The offset is subtracted from the centre, so angle 0 points back toward the
				// entrance. Angles jitter by up to ±0.15 radians and the radius by ±0.6 cells.
				float angle = 2 * MathF.PI * i / main + (Next() - 0.5f) * 0.3f;
				float reach = ring + (Next() - 0.5f) * 1.2f;
				float mx = cx - (MathF.Cos(angle) * dx + MathF.Sin(angle) * nx) * reach;
				float mz = cz - (MathF.Cos(angle) * dz + MathF.Sin(angle) * nz) * reach;
				List<DungeonCell> shape = Blob(4 + Next(2), 4 + Next(2), Ragged);
				(_, _, int w, int d) = Bounds(shape);
				List<DungeonCell> placed = Shift(shape, (int)MathF.Round(mx - w / 2f), (int)MathF.Round(mz - d / 2f));
				// Ring halls are never slid or redrawn: one cell within a step of an existing
				// area, diagonals included, fails the whole attempt.
				if (placed.Any(c => Near(c).Any(_area.ContainsKey))) return false;
				AddRoom(DungeonRoomKind.Main, placed);
			}
			if (!Dig(0, 1)) return false;
			// Hall i links to hall i + 1 and the last links back to hall 1, closing the ring; a
			// single hall needs no loop.
			for (int i = 1; i <= main && main > 1; i++) if (!Dig(i, 1 + (i % main))) return false;

			// With evenly spaced angles, hall 1 + main/2 sits about half a turn round, on the far
			// side from the entrance.
			int anchor = 1 + main / 2;
			(float fx, float fz) = Middle(_rooms[anchor].Cells);
			// The direction best aligned with the anchor's offset from the ring centre points out
			// of the ring, so the boss hall is tried there first.
			int d0 = Enumerable.Range(0, 4).MaxBy(k => Directions[k].Item1 * (fx - cx) + Directions[k].Item2 * (fz - cz));
			if (!Attach(anchor, DungeonRoomKind.Boss, hall, d0) && !Attach(anchor, DungeonRoomKind.Boss, hall)) return false;
			return Sides(side, [.. Enumerable.Range(1, main)], host => Attach(host, DungeonRoomKind.Side, () => Blob(3, 3, Ragged)));
		}

		/// <summary>Every side room must be placed, or the floor is not drawn at all.</summary>
		private bool Sides(int count, IReadOnlyList<int> hosts, params Func<int, bool>[] ways)
		{
			for (int i = 0; i < count; i++)
			{
				// Hosts are walked cyclically from a drawn start; with hosts [1, 2, 3] and first 1
				// the order is 2, 3, 1.
				int first = Next(hosts.Count);
				if (!ways.Any(place => Enumerable.Range(0, hosts.Count).Any(k => place(hosts[(first + k) % hosts.Count])))) return false;
			}
			return true;
		}

		/// <summary>
		/// From the entrance centre, two steps away from its first door cross its back row and
		/// reach the cell beyond its back wall; that cell must be void. This only runs after a
		/// planner succeeded, and every planner links room 0 first, so a doorway exists.
		/// </summary>
		private bool PortalFree() => !_area.ContainsKey(Step(Step(_rooms[0].Cells[4], (_doorways.First(d => d.Room == 0).Edge.Direction + 2) & 3), (_doorways.First(d => d.Room == 0).Edge.Direction + 2) & 3));

		private static List<DungeonCell> Rectangle(int x, int z, int w, int d)
		{
			List<DungeonCell> cells = new(w * d);
			for (int dz = 0; dz < d; dz++)
				for (int dx = 0; dx < w; dx++)
					cells.Add(new(x + dx, z + dz));
			return cells;
		}

		private static List<DungeonCell> Shift(List<DungeonCell> cells, int x, int z) => [.. cells.Select(c => new DungeonCell(c.X + x, c.Z + z))];

		/// <summary>The vault's blobs are rounder than the other themes'.</summary>
		private float Ragged => theme.Theme == DungeonTheme.ObsidianVault ? 0.2f : 0.55f;

		/// <summary>
		/// A ragged ellipse of the given footprint, its notches filled and its spurs trimmed twice over, cut down
		/// to the part connected to its middle.
		/// </summary>
		private List<DungeonCell> Blob(int w, int d, float ragged)
		{
			HashSet<DungeonCell> inside = new();
			for (int dz = 0; dz < d; dz++)
				for (int dx = 0; dx < w; dx++)
				{
					// Each cell centre maps to −1..1 per axis; for example, w = 6 and dx = 0 give
					// ux = (0.5 − 3)/3 ≈ −0.83.
					float ux = (dx + 0.5f - w / 2f) / (w / 2f), uz = (dz + 0.5f - d / 2f) / (d / 2f);
					// One draw per cell moves the threshold within 0.95 ± ragged, so a larger
					// ragged gives a rougher edge.
					if (ux * ux + uz * uz < 0.95f + ragged * (Next() - 0.5f) * 2)
						inside.Add(new(dx, dz));
				}
			// The middle is exempt from trimming and seeds the flood, so the result always
			// contains it, even if the ellipse test left it out.
			DungeonCell middle = new(w / 2, d / 2);
			int Around(DungeonCell c) => Enumerable.Range(0, 4).Count(k => inside.Contains(Step(c, k)));

			for (int pass = 0; pass < 2; pass++)
			{
				// Empty cells with three or four filled neighbours are collected first and then
				// filled together.
				List<DungeonCell> pinched = Rectangle(0, 0, w, d).Where(c => !inside.Contains(c) && Around(c) >= 3).ToList();
				inside.UnionWith(pinched);
				inside.RemoveWhere(c => c != middle && Around(c) <= 1);
			}

			// Removing each cell from inside as it is reached marks it visited and discards every
			// part not connected to the middle.
			List<DungeonCell> reached = [middle];
			for (int i = 0; i < reached.Count; i++)
				for (int k = 0; k < 4; k++)
				{
					DungeonCell next = Step(reached[i], k);
					if (inside.Remove(next) && next != middle) reached.Add(next);
				}
			int minX = reached.Min(c => c.X), minZ = reached.Min(c => c.Z);
			// The result starts at (0,0) and is sorted row by row, so Bounds on a shape gives its
			// largest X and Z, one less than its width and depth.
			return [.. reached.Select(c => new DungeonCell(c.X - minX, c.Z - minZ)).OrderBy(c => c.Z).ThenBy(c => c.X)];
		}

		private void AddRoom(DungeonRoomKind kind, List<DungeonCell> cells, int groups = 0)
		{
			// A room's cells are claimed under its position in _rooms; Attach undoes a placement
			// by removing the last room.
			foreach (DungeonCell cell in cells) _area[cell] = _rooms.Count;
			// Unless told otherwise: two spawn groups in a room of fourteen cells or more, one in a smaller one.
			_rooms.Add((kind, cells, groups > 0 ? groups : cells.Count >= 14 ? 2 : 1));
		}

		/// <summary>Whether the cell borders a cell of the given area.</summary>
		private bool Touches(DungeonCell cell, int area) => Enumerable.Range(0, 4).Any(k => _area.TryGetValue(Step(cell, k), out int owner) && owner == area);

		/// <summary>
		/// A room placed flush against its host, the door in the middle of their shared wall, on the drawn side
		/// where it can be.
		/// </summary>
		private bool Abut(int from, DungeonRoomKind kind, Func<List<DungeonCell>> shape, int direction = -1, int groups = 0)
		{
			(int fx0, int fz0, int fx, int fz) = Bounds(_rooms[from].Cells);
			for (int tries = 0; tries < 24; tries++)
			{
				List<DungeonCell> cells = shape();
				(_, _, int w, int h) = Bounds(cells);
				int d = direction >= 0 ? direction : Next(4);
				(int dx, int dz) = Directions[d];
				// w and h are maxima, not sizes. On ±X the shape starts just past the host's edge.
				// Across the axis the offset keeps at least two cells of overlap: a host at X 0..4
				// with w 3 allows offsets −2..3.
				int ox = dx > 0 ? fx + 1 : dx < 0 ? fx0 - w - 1 : fx0 - w + 1 + Next(Math.Max(1, fx - fx0 + w - 1));
				int oz = dz > 0 ? fz + 1 : dz < 0 ? fz0 - h - 1 : fz0 - h + 1 + Next(Math.Max(1, fz - fz0 + h - 1));
				List<DungeonCell> placed = Shift(cells, ox, oz);
				// An occupied starting spot drops the try rather than pushing the room outward.
				if (placed.Any(_area.ContainsKey)) continue;
				// Slide back toward the host until the next step would overlap.
				for (int slide = 0; slide < 64; slide++)
				{
					// Stepping back toward the host lets an uneven shape settle into its hollows,
					// keeping the last free position within 64 steps.
					List<DungeonCell> edged = Shift(placed, -dx, -dz);
					if (edged.Any(_area.ContainsKey)) break;
					placed = edged;
				}
				// Only the room abutting the entrance may border it.
				if (from != 0 && placed.Any(c => Touches(c, 0))) continue;

				// Flipping each new-room edge yields the host-side edges facing into it; channel
				// cells cannot carry a door.
				List<Edge> seams = [.. placed.SelectMany(c => Enumerable.Range(0, 4).Select(k => new Edge(c, k).Flipped))
					.Where(e => _area.TryGetValue(e.Cell, out int owner) && owner == from && !_channel.ContainsKey(e.Cell))];
				// Two or more shared segments are needed, so the rooms meet along a real wall.
				if (seams.Count < 2) continue;

				List<Edge> facing = [.. seams.Where(e => e.Direction == d)];
				if (facing.Count == 0) facing = seams;
				double mx = facing.Average(e => e.Cell.X), mz = facing.Average(e => e.Cell.Z);
				// The door is the seam nearest, by Manhattan distance, to the seams' mean
				// position, with ties going to enumeration order.
				Edge edge = facing.MinBy(e => Math.Abs(e.Cell.X - mx) + Math.Abs(e.Cell.Z - mz));

				int to = _rooms.Count;
				AddRoom(kind, placed, groups);
				_doorways.Add((from, edge));
				_doorways.Add((to, edge.Flipped));
				return true;
			}
			return false;
		}

		/// <summary>
		/// A room set a gap away from its host and joined to it by a corridor, or not placed at all if no
		/// corridor can be dug.
		/// </summary>
		private bool Attach(int from, DungeonRoomKind kind, Func<List<DungeonCell>> shape, int direction = -1, int groups = 0)
		{
			(int fx0, int fz0, int fx, int fz) = Bounds(_rooms[from].Cells);
			for (int tries = 0; tries < 24; tries++)
			{
				List<DungeonCell> cells = shape();
				(_, _, int w, int h) = Bounds(cells);
				int d = direction >= 0 ? direction : Next(4);
				// gap is 2 or 3 void cells; along shifts a cross-axis placement by −2..2 from
				// centred.
				int gap = 2 + Next(2);
				int along = Next(5) - 2;
				(int dx, int dz) = Directions[d];
				// For +X with the host at X 0..4 and gap 2, the room starts at X 7, leaving
				// columns 5 and 6 for the corridor.
				int ox = dx > 0 ? fx + 1 + gap : dx < 0 ? fx0 - gap - w - 1 : (fx0 + fx - w) / 2 + along;
				int oz = dz > 0 ? fz + 1 + gap : dz < 0 ? fz0 - gap - h - 1 : (fz0 + fz - h) / 2 + along;
				List<DungeonCell> placed = Shift(cells, ox, oz);
				// Each cell needs a void 3×3 neighbourhood, so the room keeps at least one void
				// cell from every other area.
				if (placed.Any(c => Near(c).Any(_area.ContainsKey))) continue;

				int to = _rooms.Count;
				AddRoom(kind, placed, groups);
				// The room is registered first so Dig can find it as the target, and Open stops
				// the corridor at its border.
				if (Dig(from, to)) return true;
				// No way through: the room is taken back.
				foreach (DungeonCell cell in placed) _area.Remove(cell);
				_rooms.RemoveAt(to);
			}
			return false;
		}

		private static IEnumerable<DungeonCell> Near(DungeonCell c) { for (int z = -1; z <= 1; z++) for (int x = -1; x <= 1; x++) yield return new(c.X + x, c.Z + z); }

		private static (int MinX, int MinZ, int MaxX, int MaxZ) Bounds(List<DungeonCell> cells) => (cells.Min(c => c.X), cells.Min(c => c.Z), cells.Max(c => c.X), cells.Max(c => c.Z));

		/// <summary>
		/// A corridor dug from one room to another: a breadth-first flood out of the first, at most twelve cells
		/// long, ending at the first cell that borders the second.
		/// </summary>
		private bool Dig(int from, int to)
		{
			// A corridor may run beside the entrance only if the entrance is one of its ends.
			bool entrance = from == 0 || to == 0;
			(float fromX, float fromZ) = Middle(_rooms[from].Cells);
			bool Open(DungeonCell c) => !_area.ContainsKey(c) && (entrance || !Touches(c, 0));
			bool Reach(Edge e) => !_channel.ContainsKey(e.Cell) && Open(e.Outside);
			bool Mouth(Edge e) => _area.TryGetValue(e.Cell, out int owner) && owner == to && !_channel.ContainsKey(e.Cell);

			// Sorting by Away puts edges in line with the room's middle row or column first, and
			// the remaining keys fix the order. The first start to claim an outside cell keeps it,
			// so ties favour central doors.
			IOrderedEnumerable<Edge> start = Edges(from).Where(e => Reach(e)).OrderBy(e => Away(e.Cell, fromX, fromZ)).ThenBy(e => e.Cell.Z).ThenBy(e => e.Cell.X).ThenBy(e => e.Direction);

			// A start cell maps to null, which ends the path walk below.
			Dictionary<DungeonCell, DungeonCell?> prev = [];
			Dictionary<DungeonCell, Edge> entry = [];
			Queue<(DungeonCell Cell, int Cost)> queue = new();
			foreach (Edge e in start)
				if (prev.TryAdd(e.Outside, null))
				{
					entry[e.Outside] = e;
					queue.Enqueue((e.Outside, 1));
				}

			(float toX, float toZ) = Middle(_rooms[to].Cells);
			while (queue.Count > 0)
			{
				(DungeonCell cell, int cost) = queue.Dequeue();
				// Flipping this cell's edges gives the target's edges that face it; the one most
				// in line with the target's middle becomes the far door.
				List<Edge> mouths = [.. Enumerable.Range(0, 4).Select(d => new Edge(cell, d).Flipped)
					.Where(Mouth).OrderBy(e => Away(e.Cell, toX, toZ)).ThenBy(e => e.Direction)];
				if (mouths.Count > 0)
				{
					List<DungeonCell> dug = [];
					// Walking prev back and reversing makes dug run from the source door to the
					// target door.
					for (DungeonCell? back = cell; back is DungeonCell c; back = prev[c]) dug.Add(c);
					dug.Reverse();
					// Cells are claimed only after a path is found, so the search itself writes
					// nothing.
					foreach (DungeonCell c in dug) _area[c] = CorridorArea(_corridors.Count);
					_corridors.Add((from, to, dug));
					_doorways.Add((from, entry[dug[0]]));
					_doorways.Add((to, mouths[0]));
					return true;
				}
				// The flood gives up twelve cells out.
				if (cost == 12) continue;
				// The flood is breadth-first, so the first cell to reach the target lies on a
				// shortest path of at most twelve cells.
				foreach (DungeonCell next in Enumerable.Range(0, 4).Select(d => Step(cell, d)).Where(Open))
					if (prev.TryAdd(next, cell)) queue.Enqueue((next, cost + 1));
			}
			return false;
		}

		/// <summary>
		/// 1000 sits above any room index, so area &gt;= CorridorArea(0) marks a corridor cell.
		/// </summary>
		private static int CorridorArea(int corridor) => 1000 + corridor;

		private static (float X, float Z) Middle(List<DungeonCell> cells)
		{
			(int minX, int minZ, int maxX, int maxZ) = Bounds(cells);
			// This is the bounding-box middle and may be half-integer: cells at X 2..5 give 3.5.
			return ((minX + maxX) / 2f, (minZ + maxZ) / 2f);
		}

		/// <summary>The smaller of a cell's offsets from a point along either axis.</summary>
		private static float Away(DungeonCell cell, float x, float z) => MathF.Min(MathF.Abs(cell.X - x), MathF.Abs(cell.Z - z));

		/// <summary>
		/// Only edges onto void count, so a corridor never starts through another area.
		/// </summary>
		private IEnumerable<Edge> Edges(int room) => _rooms[room].Cells.SelectMany(cell => Enumerable.Range(0, 4).Select(d => new { cell, d }).Where(a => !_area.ContainsKey(Step(a.cell, a.d))).Select(a => new Edge(a.cell, a.d)));

		// A cell's centre in world space, the grid centred on the origin.
		private Vector3 Centre(DungeonCell cell, float y = 0) => new((cell.X - _offsetX + 0.5f - _cellsX / 2f) * CellSize, y, (cell.Z - _offsetZ + 0.5f - _cellsZ / 2f) * CellSize);
		private static Vector3 Outward(int direction) => new(Directions[direction].Item1, 0, Directions[direction].Item2);
		private Vector3 Middle(Edge edge) => Centre(edge.Cell) + Outward(edge.Direction) * (CellSize / 2);
		/// <summary>
		/// These are the quarter turns for wall pieces: +Z is 0, +X 1, −Z 2 and −X 3.
		/// </summary>
		private static byte WallQuarter(int direction) => direction switch { 3 => 0, 0 => 1, 1 => 2, _ => 3 };

		private Dungeon Finish(DungeonDifficulty difficulty, DungeonSize size)
		{
			// Translated from the planner's world coordinates onto the floor's own grid, one cell of margin for its walls.
			_offsetX = _area.Keys.Min(c => c.X) - 1;
			_offsetZ = _area.Keys.Min(c => c.Z) - 1;
			// Cells at X 0..9 give offset −1 and 12 columns (local 0..11), with columns 0 and 11
			// as margin.
			_cellsX = _area.Keys.Max(c => c.X) - _offsetX + 2;
			_cellsZ = _area.Keys.Max(c => c.Z) - _offsetZ + 2;
			// Row-by-row order makes the piece order independent of dictionary enumeration.
			List<DungeonCell> order = [.. _area.Keys.OrderBy(c => c.Z).ThenBy(c => c.X)];
			// Every planner places one boss room before it can succeed, so the index is found.
			int boss = _rooms.FindIndex(r => r.Kind == DungeonRoomKind.Boss);
			// The dais: the arena cells whose every neighbour lies in the arena too.
			HashSet<DungeonCell> dais = [.. _rooms[boss].Cells.Where(c => Near(c).All(n => _area.TryGetValue(n, out int a) && a == boss))];
			// This keys each doorway edge to its owning room, so the wall loop and Bridge can tell
			// which side of a wall owns a door.
			Dictionary<Edge, int> doorways = [];
			foreach ((int TowardRoom, Edge Edge) door in _doorways) doorways[door.Edge] = door.TowardRoom;
			List<DungeonDoor> doors = [.. _doorways.Where(d => _rooms[d.Room].Kind != DungeonRoomKind.Entrance).Select(d => new DungeonDoor(d.Room, Middle(d.Edge), WallQuarter(d.Edge.Direction)))];

			List<DungeonPiece> pieces = [];
			// Posts are kept as grid vertices in a set, so a corner shared by several walls gets
			// one post.
			HashSet<DungeonCell> posts = [];
			foreach (DungeonCell cell in order)
			{
				bool platform = dais.Contains(cell);
				int area = _area[cell];
				bool passage = area >= CorridorArea(0);
				// Channel cells get only their lava or bridge piece. In the forge every corridor
				// cell becomes a bridge piece; elsewhere corridors get floor.
				if (_channel.TryGetValue(cell, out (DungeonPieceKind Kind, byte Axis) channel)) pieces.Add(new(channel.Kind, Centre(cell), channel.Axis));
				else if (passage && theme.Theme == DungeonTheme.EmberForge) pieces.Add(Bridge(cell, area, doorways));
				else
				{
					// The floor variant and its turn hash the cell itself rather than calling
					// Next, so they don't depend on draw order; a unit value times 4 gives quarter
					// 0..3.
					DungeonPieceKind kind = platform ? DungeonPieceKind.Dais : Hash.Unit(cell.X, cell.Z, 1, _hashSeed) < 0.3f ? DungeonPieceKind.FloorAlt : DungeonPieceKind.Floor;
					pieces.Add(new(kind, Centre(cell), (byte)(Hash.Unit(cell.X, cell.Z, 2, _hashSeed) * 4)));
				}

				for (int d = 0; d < 4; d++)
				{
					Edge edge = new(cell, d);
					// −1 means void and is below every area index, so a wall onto void is always
					// drawn from this side.
					int outside = _area.TryGetValue(edge.Outside, out int a) ? a : -1;
					if (outside == area) continue;
					posts.Add(Vertex(cell, d));
					posts.Add(Vertex(cell, (d + 3) & 3));
					bool towardRoom = doorways.ContainsKey(edge), towardPassage = doorways.ContainsKey(edge.Flipped);
					// Only one side draws each wall. With no doorway, the side with the larger
					// area index draws it; a room against corridor 1001 is drawn from the corridor
					// cell. A doorway owned by one side only is drawn as a Doorway from that side.
					// When both rooms own it, as with abutting rooms, the lower index draws it.
					if (towardRoom || towardPassage ? !towardRoom || towardPassage && outside < area : outside > area) continue;
					DungeonPieceKind wallKind = towardRoom ? DungeonPieceKind.Doorway : Hash.Unit(cell.X, cell.Z, 10 + d, _hashSeed) < 0.22f ? DungeonPieceKind.WallGlow : DungeonPieceKind.Wall;
					// Half the plain walls are turned a half turn; doorways keep their
					// orientation.
					int halfTurn = wallKind == DungeonPieceKind.Doorway || Hash.Unit(cell.X, cell.Z, 14 + d, _hashSeed) < 0.5f ? 0 : 2;
					pieces.Add(new(wallKind, Middle(edge), (byte)((WallQuarter(d) + halfTurn) & 3)));
				}
			}

			// Sorting fixes the post order.
			foreach (DungeonCell vertex in posts.OrderBy(v => v.Z).ThenBy(v => v.X)) pieces.Add(new(DungeonPieceKind.Post, Corner(vertex), 0));

			// The wall behind the entrance, opposite its door, becomes the portal.
			Edge door0 = _doorways.First(d => d.Room == 0).Edge;
			DungeonCell threshold = _rooms[0].Cells[4];
			int back = (door0.Direction + 2) & 3;
			// One step back from the centre reaches the entrance's back row, and this edge is its
			// back wall.
			Edge portalEdge = new(Step(threshold, back), back);
			int portal = pieces.FindIndex(p => p.Kind is DungeonPieceKind.Wall or DungeonPieceKind.WallGlow && Vector3.DistanceSquared(p.Position, Middle(portalEdge)) < 0.01f);
			if (portal >= 0)
			{
				DungeonPiece p = pieces[portal];
				p = p with { Kind = DungeonPieceKind.Portal, Quarter = WallQuarter(back) };
				pieces[portal] = p;
			}

			// The player starts half a cell back from the entrance's middle.
			Vector3 outward = Outward(door0.Direction);
			// The start is half a cell from the centre toward the back wall, opposite the door.
			Vector3 arrival = Centre(threshold) - outward * (CellSize / 2);
			(float bx, float bz) = Middle(_rooms[boss].Cells);
			// The boss stands at the arena's middle, raised where there is a dais.
			Vector3 bossSpawn = Centre(new(0, 0)) + new Vector3(bx, 0, bz) * CellSize;
			// Centre is linear in the cell, so the line above maps the arena's fractional bounding
			// middle to world space. The spawn rises only if the arena has any dais cell.
			bossSpawn.Y = dais.Count > 0 ? DungeonPieceCatalog.DaisMetres : 0f;

			// The door reflected through the boss spawn gives a point behind the boss. The Y it
			// picks up adds the same amount to every distance, so it doesn't change which cell is
			// chosen.
			Vector3 bossDoor = Middle(_doorways.First(d => d.Room == boss).Edge);
			// The cell behind the boss, opposite the arena's door.
			DungeonCell hindmost = _rooms[boss].Cells.MinBy(c => Vector3.DistanceSquared(Centre(c), 2 * bossSpawn - bossDoor));
			// No enemy group stands at the entrance, behind the boss, in a doorway or on the lava.
			HashSet<DungeonCell> clear = [threshold, hindmost, Step(threshold, back), .. _doorways.Select(d => d.Edge.Cell), .. _channel.Keys];

			// Each group stands as far as it can from the room's doors and the groups placed before it, jittered a little.
			List<DungeonSpawnGroup> groups = [];
			for (int room = 0; room < _rooms.Count; room++)
			{
				(DungeonRoomKind kind, _, int groupCount) = _rooms[room];
				// The entrance and the boss arena get no groups.
				if (kind == DungeonRoomKind.Entrance || kind == DungeonRoomKind.Boss) continue;

				Vector3[] gates = [.. _doorways.Where(d => d.Room == room).Select(d => Middle(d.Edge))];
				List<Vector3> taken = [];
				for (int i = 0; i < groupCount; i++)
				{
					// Each group takes the cell farthest from the nearest door or earlier group in
					// the room, with up to 0.5 of hashed jitter. If every cell is clear-listed,
					// the first cell is used.
					DungeonCell pick = _rooms[room].Cells.Where(c => !clear.Contains(c)).DefaultIfEmpty(_rooms[room].Cells[0])
						.MaxBy(c => gates.Concat(taken).Min(p => Vector3.Distance(Centre(c), p)) + 0.5f * Hash.Unit(c.X, c.Z, 20, _hashSeed));
					// Marking the pick keeps later groups and Furnish's pieces off it.
					clear.Add(pick);
					taken.Add(Centre(pick));
					groups.Add(new(room, Group(pick, difficulty.EnemiesPerGroup, groups.Count)));
				}
			}

			for (int room = 0; room < _rooms.Count; room++) Furnish(room, dais, clear, pieces);

			int[] cells = new int[_cellsX * _cellsZ];
			Array.Fill(cells, -1);
			foreach ((DungeonCell cell, int area) in _area)
			{
				DungeonCell at = Local(cell);
				// The flat grid is indexed x + cellsX·z. Void stays −1 and corridor i becomes
				// rooms.Count + i: with nine rooms, area 1002 becomes 11.
				cells[at.X + _cellsX * at.Z] = area >= CorridorArea(0) ? _rooms.Count + area - CorridorArea(0) : area;
			}
			return new(theme.Theme, seed, difficulty, size, _cellsX, _cellsZ, cells, Map(dais),
				[.. _rooms.Select(r => new DungeonRoom(r.Kind, [.. r.Cells.Select(Local)]))],
				[.. _corridors.Select(c => new DungeonCorridor(c.From, c.To, [.. c.Cells.Select(Local)]))],
				doors, groups, arrival, MathF.Atan2(-outward.X, -outward.Z), bossSpawn, Centre(hindmost), pieces);
		}

		private DungeonPiece Bridge(DungeonCell cell, int area, Dictionary<Edge, int> doorways)
		{
			// A way is a side leading into the same corridor or to a room door that faces this
			// cell.
			List<int> ways = [.. Enumerable.Range(0, 4).Where(d => _area.TryGetValue(Step(cell, d), out int a) && a == area || doorways.ContainsKey(new Edge(cell, d).Flipped))];
			// Straight where the two ways lie opposite each other, a turn otherwise.
			bool straight = ways.Count == 2 && ways[1] - ways[0] == 2;
			// The unturned straight piece joins −Z and +Z and the turn joins +Z and +X; quarter
			// turns are tried until both ends land on ways, and a cell with one way fits none and
			// throws.
			int[] own = straight ? [1, 3] : [3, 0];
			for (byte turn = 0; turn < 4; turn++)
			{
				Matrix4x4 rotation = Matrix4x4.CreateRotationY(turn * MathF.PI / 2);
				if (own.All(m => ways.Any(w => Vector3.Distance(Vector3.TransformNormal(Outward(m), rotation), Outward(w)) < 0.01f)))
					return new(straight ? DungeonPieceKind.Bridge : DungeonPieceKind.BridgeTurn, Centre(cell), turn);
			}
			throw new InvalidOperationException("A passage cell with the ways " + string.Join(", ", ways) + ".");
		}

		private DungeonCell Local(DungeonCell cell) => new(cell.X - _offsetX, cell.Z - _offsetZ);

		/// <summary>
		/// Vertices d and (d + 3) &amp; 3 are the ends of the wall facing d; d = 0 gives (X+1, Z)
		/// and (X+1, Z+1), the +X wall.
		/// </summary>
		private static DungeonCell Vertex(DungeonCell cell, int direction) => direction switch { 0 => new(cell.X + 1, cell.Z), 1 => cell, 2 => new(cell.X, cell.Z + 1), _ => new(cell.X + 1, cell.Z + 1) };
		/// <summary>The world position of a grid vertex, where four cells meet.</summary>
		private Vector3 Corner(DungeonCell vertex) => Centre(vertex) - new Vector3(CellSize / 2, 0, CellSize / 2);

		/// <summary>
		/// Enemies cycle through the theme's list from a hashed start. A group stands in a ring of
		/// radius 0.9 round the cell centre, or at the centre when it has one member.
		/// </summary>
		private DungeonSpawn[] Group(DungeonCell cell, int count, int group)
		{
			DungeonSpawn[] spawns = new DungeonSpawn[count];
			int start = (int)(Hash.Unit(cell.X, cell.Z, 21, _hashSeed) * theme.Enemies.Count);
			for (int i = 0; i < count; i++)
			{
				// Angles are evenly spaced, and each is nudged by up to 0.3 of a step.
				float angle = (i + Hash.Unit(group, i, 22, _hashSeed) * 0.3f) * 2 * MathF.PI / Math.Max(1, count);
				Vector3 point = count == 1 ? Vector3.Zero : new Vector3(MathF.Sin(angle), 0, MathF.Cos(angle)) * 0.9f;
				spawns[i] = new(theme.Enemies[(start + i) % theme.Enemies.Count], Centre(cell) + point);
			}
			return spawns;
		}

		private void Furnish(int room, HashSet<DungeonCell> dais, HashSet<DungeonCell> clear, List<DungeonPiece> pieces)
		{
			(DungeonRoomKind kind, List<DungeonCell> cells, _) = _rooms[room];
			(int minX, int minZ, _, _) = Bounds(cells);
			HashSet<DungeonCell> barren = [];
			// Only rooms of 14 cells or more get pillars.
			if (cells.Count >= 14)
				foreach (DungeonCell cell in cells)
				{
					// This is the 2×2 block around this cell's low corner, where Corner(cell)
					// places the pillar.
					DungeonCell[] block = [cell, new(cell.X - 1, cell.Z), new(cell.X, cell.Z - 1), new(cell.X - 1, cell.Z - 1)];
					// All four block cells must belong to the room. In the arena a pillar stands
					// where the block holds exactly one dais cell, such as the dais's outer
					// corners. Elsewhere pillars sit at odd offsets on both axes from the room's
					// minimum, a lattice two cells apart, away from clear cells.
					if (!block.Any(c => !_area.TryGetValue(c, out int a) || a != room)
						&& (kind == DungeonRoomKind.Boss ? block.Count(dais.Contains) == 1 : (cell.X - minX & 1) == 1 && (cell.Z - minZ & 1) == 1 && !block.Any(clear.Contains)))
					{
						// In the crypt, half the pillars outside the arena are basins, the floor round them kept bare.
						bool basin = theme.Theme == DungeonTheme.SunkenCrypt && kind != DungeonRoomKind.Boss && Hash.Unit(cell.X, cell.Z, 40, _hashSeed) < 0.5f;
						pieces.Add(new(basin ? DungeonPieceKind.Basin : DungeonPieceKind.Pillar, Corner(cell), 0));
						// The four cells around a basin get no props or lights.
						if (basin) barren.UnionWith(block);
					}
				}

			foreach (DungeonCell cell in cells)
			{
				if (clear.Contains(cell) || barren.Contains(cell)) continue;
				// Any side not in this room is a wall here, doorways included.
				List<int> walls = [.. Enumerable.Range(0, 4).Where(d => !_area.TryGetValue(Step(cell, d), out int a) || a != room)];
				if (walls.Count == 0) continue;

				float chance = Hash.Unit(cell.X, cell.Z, 30, _hashSeed);
				// Two adjacent walls mark a corner cell; it gets a light 80% of the time and never
				// a prop.
				if (walls.Count >= 2 && walls.Any(d => walls.Contains((d + 1) & 3)))
				{
					if (chance > 0.8f) continue;
					// The light sits 0.75 toward both walls from the cell centre.
					int corner = walls.First(d => walls.Contains((d + 1) & 3));
					pieces.Add(new(DungeonPieceKind.Light, Centre(cell) + (Outward(corner) + Outward((corner + 1) & 3)) * 0.75f, 0));
				}
				else if (chance <= 0.4f)
				{
					// Non-corner cells drawing 0.4 or less get a prop against their first wall, a
					// large one below 0.2.
					int wall = walls[0];
					DungeonPieceKind propKind = chance < 0.2f ? DungeonPieceKind.PropLarge : DungeonPieceKind.PropSmall;
					// Set against the wall, a little clear of it.
					float length = DungeonPieceCatalog.Of(propKind).Size.Z;
					// With L as the catalog's Z size, the centre sits 1.5 − L/2 − 0.125 out, so
					// the back face stops 1.375 out, short of the wall line at 2. L = 1 gives
					// 0.875.
					pieces.Add(new(propKind, Centre(cell) + Outward(wall) * (1.5f - length / 2 - 0.125f), WallQuarter(wall)));
				}
			}
		}

		/// <summary>
		/// The heightfield: 32 samples a side per cell, the dais raised, everything off the floor sunk deep.
		/// </summary>
		private HeightMap Map(HashSet<DungeonCell> dais)
		{
			// There are 32 samples per 4-unit cell, and everything starts at −65 until floor cells
			// overwrite it.
			HeightMap map = new(_cellsX * 32, _cellsZ * 32, -65);
			foreach (DungeonCell cell in _area.Keys)
			{
				DungeonCell at = Local(cell);
				// Dais cells get height 2 and other room or corridor cells 0; margin cells keep
				// the fill.
				int height = dais.Contains(cell) ? 2 : 0;
				for (int z = 0; z < 32; z++)
					for (int x = 0; x < 32; x++)
						map.SetHeight(at.X * 32 + x, at.Z * 32 + z, height);
			}
			return map;
		}
	}
}
