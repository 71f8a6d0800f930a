/*
 * Shapes a zone's height grid and scenery props in stages that share the builder's height grid _h,
 * the surface marks _surface, the prop list _props and the random stream Next(). RaiseMillHill
 * lifts the last node, plants the mill and reroutes the edge that ends there into a spiral up the
 * hill. PlotFields finds level rectangles round nodes and Till carves furrows into each one, after
 * which SowPlots dresses them with crops, fences, scarecrows and haystacks. DigPonds picks pond
 * spots on the least uneven ground and PlantShores rings them with props. TerraceLevel, Wind and
 * CorridorRise set node levels and corridor climbs, and RaiseTerraces lifts the ground under
 * clearings and corridors to snapped ledges.
 */
using System.Numerics;

namespace Game.Core.Zones;

public static partial class ZoneGenerator {
	private sealed partial class Builder {

		/// <summary>
		/// The last node is taken as the hilltop, and some edge must end at it. The node list is
		/// changed in place to hold the raised height, while the edges come back as a new list in
		/// which only that edge's curve differs.
		/// </summary>
		private List<Edge> RaiseMillHill(List<Node> nodes, List<Edge> edges, IReadOnlyList<Vector2> features) {
			Node hilltop = nodes[^1];
			Vector2 centre = hilltop.Position;
			float crown = 9f + Next();
			float top = hilltop.Height + _biome.HillMetres + Next();
			const float brow = 8f;                           // beyond this the ground has fallen to its foot
			float foot = crown + brow;
			// Hilltop was read before this replacement, so centre and the old Height belong to the
			// unraised node.
			nodes[^1] = hilltop with { Height = top };
			_occupied.Add((centre, foot));
			_binding = (centre, foot + 1.5f);
			// The ground rises to the top over the crown and falls away over the brow.
			ForColumns(centre, centre, foot + 1f, new Crown { builder = this, centre = centre, top = top, crown = crown }.Raise);

			// The lane that would have come through the hilltop is turned aside above it, to the shoulder where
			// its next heading costs the least turn.
			int toHill = edges.FindIndex(e => e.To == nodes.Count - 1);
			Vector2[] old = edges[toHill].Curve;
			// The old lane is cut at its first point within foot + brow of the centre. The curve
			// has to come that close, because FindIndex otherwise gives -1 and the index below
			// fails.
			int stopped = Array.FindIndex(old, p => Vector2.DistanceSquared(p, centre) < (foot + brow) * (foot + brow));
			Vector2 arrive = old[stopped];
			float bearing = MathF.Atan2(arrive.Y - centre.Y, arrive.X - centre.X);
			// The lane turns to whichever side PatternTurn rates no worse, and +1 wins a tie.
			// Headed then lies half a radian round from the arrival bearing on that side.
			float turnBy = PatternTurn(1) <= PatternTurn(-1) ? 1f : -1f;
			float headed = bearing + turnBy * 0.5f;
			Vector2 leave = centre + foot * Direction(headed);
			// It curves away from the arrival before it bears over the shoulder.
			List<Vector2> overShoulder = [];
			// This is the control point of a quadratic Bézier from arrive to leave. It sits 3.5 m
			// sideways of the heading at leave, on the side opposite the turn.
			Vector2 turn = leave - turnBy * new Vector2(-MathF.Sin(headed), MathF.Cos(headed)) * 3.5f;
			// For example, a 10 m chord gives ceil(10 × 1.2 / 0.5) = 24 points. Because f stops
			// short of 1, leave itself is not added; the spiral's first point is exactly leave.
			for (int p = (int)MathF.Ceiling(Vector2.Distance(arrive, leave) * 1.2f / 0.5f), j = 0; j < p; j++) {
				float f = (float)j / p, g = 1 - f;
				overShoulder.Add(g * g * arrive + 2 * g * f * turn + f * f * leave);
			}
			// ...and spirals in from the foot towards the crown.
			float at = crown - 1f;
			// The radius shrinks linearly from foot to at while the bearing sweeps 2 radians in
			// the turn's direction. With crown 10 (foot 18, at 9) that is (18 + 9) / 0.5 = 54
			// points. The last point stops one step short of dismount, where the next run begins.
			for (int steps = (int)MathF.Ceiling((foot + at) / 0.5f), j = 0; j < steps; j++) {
				float f = (float)j / steps;
				overShoulder.Add(centre + (foot + (at - foot) * f) * Direction(headed + turnBy * 2 * f));
			}
			// Then straight to the peak under the mill.
			Vector2 dismount = centre + at * Direction(headed + turnBy * 2);
			for (int steps = (int)MathF.Ceiling(at / 0.5f), j = 0; j < steps; j++)
				overShoulder.Add(Vector2.Lerp(dismount, centre, j / (float)steps));
			overShoulder.Add(centre);
			// OpenSide points from the spiral's end into the peak. Entry is whichever of the four
			// Outward directions lines up best with it, and the mill stands 5.5 m from the centre
			// that way, at the raised top height.
			Vector2 openSide = Vector2.Normalize(centre - dismount);
			byte entry = (byte)Enumerable.Range(0, 4).MaxBy(r => Vector2.Dot(Outward((byte)r), openSide));
			_mill = (centre + Outward(entry) * 5.5f, top, entry);
			List<Edge> rewired = [.. edges];
			// The slice old[..stopped] excludes arrive, and overShoulder starts with it, so that
			// point appears once.
			rewired[toHill] = rewired[toHill] with { Curve = [.. old[..stopped], .. overShoulder] };
			return rewired;
		}

		/// <summary>
		/// Each node after the first gets up to three plots, placed one after another. The
		/// occupancy tables are rebuilt on every attempt because each placed plot marks more cells.
		/// Low and high are snapshots of _h taken before any tilling, so later plots are judged on
		/// the untilled ground.
		/// </summary>
		private List<Plot> PlotFields(List<Node> nodes) {
			// Of the rectangles of whole furrows that fit round a clearing, the largest by what it buries whose
			// ground is nowhere more than a metre and a quarter uneven is the one that goes in.
			int cells = (int)_size;
			bool[] ring = new bool[cells * cells];           // already taken, or so near a plot that its fence would be across it
			// Blend marks each plot with a one-cell bank. Candidates must keep two cells clear of
			// it, while ring only demands one.
			bool[] blend = new bool[cells * cells];
			float[] low = new float[cells * cells], high = new float[cells * cells];
			Parallel.For(0, cells, z => {
				for (int x = 0; x < cells; x++) {
					int index = z * cells + x, column = 8 * (z * _n + x);
					low[index] = _h[column];
					high[index] = _h[column];
					ring[index] = _surface[column] != (byte)ZoneSurface.Ground;
					blend[index] = _surface[column] != (byte)ZoneSurface.Ground;
				}
			});
			List<Plot> plots = [];
			for (int i = 1; i < nodes.Count; i++) {
				Node node = nodes[i];
				// Node positions are centred on the zone, but grid cells count from its corner, so
				// half the size is added.
				Vector2 c = node.Position + new Vector2(_size / 2);
				for (int attempt = 0; attempt < 3; attempt++) {
					int[] free = PrefixCounts(ring);
					int[] inside = PrefixCounts(blend);
					// Which fits, in whole furrows, and whether it is the largest by what it buries
					(float Burial, int X, int Y, int W, int H, bool Along, float Low, float High)? best = null;
					foreach ((int Width, int Height) in PlotSizes)
						foreach (bool along in (bool[])[true, false]) {
							int w = along ? Width : Height, h = along ? Height : Width;
							int margin = (int)node.Radius;
							for (int Y = (int)(c.Y - h / 2f) - margin; Y <= c.Y - h / 2f + margin; Y++)
								for (int X = (int)(c.X - w / 2f) - margin; X <= c.X - w / 2f + margin; X++) {
									// Only placements whose own centre stays within the node's
									// radius of the clearing centre are tried.
									if (Vector2.Distance(new Vector2(X + w / 2f, Y + h / 2f), c) > node.Radius)
										continue;
									// The score is the area weighted by a per-placement hashed
									// factor, which ranks equal-sized fits by the hash. It is
									// tested before the costlier checks, so any placement that
									// could not win is skipped early.
									float burial = w * h * (CrustMetres + WindSlope * Hash.Unit(X, Y, w * 64 + h, _seed + 147));
									if (best != null && best.Value.Burial >= burial)
										continue;
									// Vacant rejects any box that leaves the grid, so once this
									// check passes the height loop below reads only cells inside
									// the grid.
									if (!Vacant(free, X - 1, Y - 1, X + w + 1, Y + h + 1))
										continue;
									if (!Vacant(inside, X - 2, Y - 2, X + w + 2, Y + h + 2))
										continue;
									float lo = float.MaxValue;
									float hi = float.MinValue;
									// The height spread is measured over the plot and a one-cell
									// border round it.
									for (int zz = Y - 1; zz < Y + h + 1; zz++)
										for (int xx = X - 1; xx < X + w + 1; xx++) {
											lo = MathF.Min(lo, low[xx + cells * zz]);
											hi = MathF.Max(hi, high[xx + cells * zz]);
										}
									if (hi - lo > 1.25f)
										continue;
									best = (burial, X, Y, w, h, along, lo, hi);
								}
						}
					if (best == null)
						break;
					(_, int x, int y, int width, int height, bool alongX, float low2, float high2) = best.Value;
					Vector2 at = new Vector2(x, y) - new Vector2(_size / 2);
					plots.Add(new Plot(at, at + new Vector2(width, height), alongX,
						(int)MathF.Round((low2 + high2) / 2 * 8 / 2) * 2, node.Position));
					Till(plots[^1]);
					int fence = 2;
					// The two-cell fence band is marked taken so that no later plot is laid across
					// it.
					MarkTaken(ring, x - fence, y - fence, x + width + fence, y + height + fence);
					MarkTaken(blend, x - 1, y - 1, x + width + 1, y + height + 1);
				}
			}
			return plots;

			// Counts of the taken cells above and left of each corner, so that any box is tested at once.
			int[] PrefixCounts(bool[] taken) {
				int stride = cells + 1;
				// Entry (z+1, x+1) holds the count over rows 0..z and columns 0..x. It is built by
				// inclusion and exclusion from its three earlier neighbours, and row and column
				// zero stay at zero.
				int[] sums = new int[stride * stride];
				for (int z = 0; z < cells; z++)
					for (int x = 0; x < cells; x++)
						sums[(z + 1) * stride + x + 1] = (taken[z * cells + x] ? 1 : 0) + sums[z * stride + x + 1]
							+ sums[(z + 1) * stride + x] - sums[z * stride + x];
				return sums;
			}

			// The box covers columns x0 to x1 and rows y0 to y1, upper bounds exclusive. Four
			// lookups give its count, and a box reaching off the grid is never vacant.
			bool Vacant(int[] sums, int x0, int y0, int x1, int y1) {
				if (x0 < 0 || y0 < 0 || x1 > cells || y1 > cells)
					return false;
				int stride = cells + 1;
				return sums[y1 * stride + x1] - sums[y0 * stride + x1] - sums[y1 * stride + x0] + sums[y0 * stride + x0] == 0;
			}

			// The box is clipped to the grid here, rather than rejected as in Vacant.
			void MarkTaken(bool[] taken, int x0, int y0, int x1, int y1) {
				for (int z = Math.Max(0, y0); z < Math.Min(cells, y1); z++)
					for (int x = Math.Max(0, x0); x < Math.Min(cells, x1); x++)
						taken[z * cells + x] = true;
			}
		}

		private void Till(Plot plot) {
			// The furrows are ridges an eighth of a metre above the plot's level, two to the metre; the ground
			// round the plot is eased back to it.
			float level = plot.Trough / 8f;
			ForColumns(plot.Min, plot.Max, 2f, (index, p) => {
				// Shoulder is the distance from the column to the plot rectangle, and it is zero
				// inside the rectangle.
				float shoulder = Vector2.Max(Vector2.Max(plot.Min - p, p - plot.Max), Vector2.Zero).Length();
				if (shoulder > 0) {
					// Outside the plot, the column is drawn toward level by Smooth((shoulder - 1)
					// / 1). The ease is therefore measured from a metre out, within the 2 m reach
					// given to ForColumns.
					_h[index] = level + (_h[index] - level) * Smooth((shoulder - 1f) / 1f);
					return;
				}
				float along = plot.AlongX ? p.Y - plot.Min.Y : p.X - plot.Min.X;
				// Half-metre bands alternate across the furrow direction. For example, along 0.7 m
				// gives floor(1.4) = 1, which is odd, so a ridge; along 0.3 m gives 0, a trough.
				// Surface mark 2 makes these cells count as taken in PlotFields.
				_h[index] = level + ((int)MathF.Floor(along * 2f) % 2 == 1 ? 0.125f : 0f);
				_surface[index] = (byte)ZoneSurface.Special;
			});
		}

		/// <summary>
		/// Every random choice here is a Hash.Unit of the plot index and a fixed salt, and none
		/// draws from Next(), so the choices do not depend on earlier stages' draws.
		/// </summary>
		private void SowPlots(List<Plot> plots, int[] heights) {
			// A field is a crop of wheat or flax, fenced or hedged on the sides away from its glade, with a
			// scarecrow in some and a haystack beside some of the wheat.
			for (int k = 0; k < plots.Count; k++) {
				Plot plot = plots[k];
				Vector2 size = plot.Max - plot.Min;
				Vector2 middle = (plot.Min + plot.Max) / 2;
				Vector2 along = plot.AlongX ? Vector2.UnitX : Vector2.UnitY;
				Vector2 across = plot.AlongX ? Vector2.UnitY : Vector2.UnitX;
				int width = (int)Vector2.Dot(size, along);
				int depth = (int)Vector2.Dot(size, across);
				Vector2[] edge = [Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY];
				// Open is the side whose normal points most toward the glade. That side never gets
				// a fence, and it is where a haystack goes.
				Vector2 open = edge.MaxBy(s => Vector2.Dot(s, plot.Glade - middle));
				float land = plot.Trough / 8f;
				bool wheat = Hash.Unit(k, 151, 0, _seed) < 0.5f;
				Vector2? scarecrow = null;                    // where the scarecrow stands
				if (Hash.Unit(k, 152, 0, _seed) < 0.5f) {
					// The scarecrow stands at the middle of the width, three quarters of a metre
					// past halfway across. The 0.9 m test below leaves out the crop nearest to it.
					scarecrow = plot.Min + along * (width / 2) + across * (depth / 2 + 0.75f);
					// Its rotation is whichever of the four Outward directions points most nearly
					// away from the glade.
					byte entry = (byte)Enumerable.Range(0, 4).MaxBy(q => Vector2.Dot(Outward((byte)q), -open));
					_props.Add(new ZoneProp(ZonePropCatalog.IndexOf("zone:scarecrow"),
						new Vector3(scarecrow.Value.X, land + 0.125f, scarecrow.Value.Y), entry));
				}
				int kind = ZonePropCatalog.IndexOf(wheat ? "zone:crop_wheat" : "zone:crop_flax");
				for (int z = 0; z < depth; z++)
					for (int x = 0; x < width; x++) {
						// There is one crop per whole cell, half a metre in along and three
						// quarters in across. Each is raised an eighth of a metre, to ridge
						// height.
						Vector2 at = plot.Min + along * (x + 0.5f) + across * (z + 0.75f);
						if (scarecrow != null && Vector2.Distance(at, scarecrow.Value) < 0.9f)
							continue;
						_props.Add(new ZoneProp(kind, new Vector3(at.X, land + 0.125f, at.Y),
							(byte)(Hash.Unit(k * 64 + z, x, 153, _seed) * 4)));
					}
				// Fences or hedges run the length of the sides that are not open to the glade, half a metre out.
				for (int e = 0; e < edge.Length; e++) {
					Vector2 edgeOut = edge[e];
					float roll = Hash.Unit(k, e, 154, _seed);
					// Each closed side gets a run with chance 0.75. A roll below WindSlope makes
					// that run a hedge instead of a fence.
					if (edgeOut == open || roll >= 0.75f)
						continue;
					ZonePropDef fence = ZonePropCatalog.All[ZonePropCatalog.IndexOf(
						roll < WindSlope ? "zone:hedge" : "zone:fence")];
					// Swapping an axis vector's components gives the axis that runs along that
					// side.
					Vector2 lengthWise = new(edgeOut.Y, edgeOut.X);
					float runs = MathF.Abs(Vector2.Dot(size, edgeOut)) / 2 + 0.5f;
					// Pieces are whole fence lengths centred on the side. For example, a 6 m side
					// with 2 m pieces gives three, at -2, 0 and 2 m, and any remainder is left
					// open equally at both ends.
					int pieces = (int)(MathF.Abs(Vector2.Dot(size, lengthWise)) / fence.Size.X);
					for (int g = 0; g < pieces; g++) {
						Vector2 at = middle + edgeOut * runs + lengthWise * ((g - (pieces - 1) / 2f) * fence.Size.X);
						_props.Add(new ZoneProp(ZonePropCatalog.IndexOf(fence.Id),
							new Vector3(at.X, land, at.Y), (byte)(edgeOut.X != 0 ? 1 : 0)));
						Take(at, Footprint(fence));
					}
				}
				// Only wheat gets a haystack, and only when this hash falls below CrustMetres.
				if (!wheat || Hash.Unit(k, 155, 0, _seed) >= CrustMetres)
					continue;
				ZonePropDef stack = ZonePropCatalog.All[ZonePropCatalog.IndexOf("zone:haystack")];
				Vector2 alongSide = new(open.Y, open.X);
				// The stack stands 2.5 m beyond the glade side and 1.5 m in from either end of it.
				float outward = MathF.Abs(Vector2.Dot(size, open)) / 2 + 1f + 1.5f;
				float sideways = MathF.Abs(Vector2.Dot(size, alongSide)) / 2 - 1.5f;
				// Either corner on the glade side, whichever fits first.
				foreach (float side in (float[])[1f, -1f]) {
					Vector2 at = middle + open * outward + alongSide * (side * sideways);
					if (!Free(at, 1.25f, 1.25f, 4.5f, false) || !Clear(at, 1.25f))
						continue;
					if (!Roomy(at, Footprint(stack)))
						continue;
					(int under, int top) = GroundUnder(heights, at, 1f);
					// Ground under the stack may vary by at most three units of the integer height
					// grid, which is divided by eight to give metres.
					if (top - under > 3)
						continue;
					_props.Add(new ZoneProp(ZonePropCatalog.IndexOf(stack.Id),
						new Vector3(at.X, under / 8f, at.Y), (byte)(Hash.Unit(k, 156, 0, _seed) * 4)));
					Take(at, Footprint(stack));
					break;
				}
			}
		}

		/// <summary>
		/// The result is negative inside the pond. The radius is scaled by 0.8 + 0.45 × noise over
		/// shoulder-sized cells, so the shore wobbles instead of being a circle.
		/// </summary>
		private float OutsidePond(Pond pond, Vector2 p) => Vector2.Distance(p, pond.Centre)
			- pond.Radius * (0.8f + 0.45f * Noise.Value2D(p.X / TrailShoulderMetres, p.Y / TrailShoulderMetres, _seed + 72));

		// Ample for the lay of the shore and for land left above the water.
		private static float PondReach(float radius) => radius * 1.25f + 2;

		private List<Pond> DigPonds(List<Node> nodes) {
			// The outer nodes are the ones to dig from; of the spots tried round each, the one whose ground is
			// least uneven is the one the water goes in.
			List<Pond> ponds = [];
			if (_biome.Ponds == 0)
				return ponds;
			// Candidates are nodes after the first with positive Lifespan, shortest first, and a
			// node whose sixteen tries all fail adds nothing. Every try draws from Next() even
			// when rejected, so rejections shift later draws.
			foreach (int n in Enumerable.Range(1, nodes.Count - 1).Where(i => nodes[i].Lifespan > 0)
					.OrderBy(i => nodes[i].Lifespan).ToList()) {
				if (ponds.Count == _biome.Ponds)
					break;
				(Pond Pond, float Mismatch)? found = null;
				for (int attempt = 0; attempt < 16; attempt++) {
					float radius = (2.4f + Next()) * _biome.PondScale;
					float bearing = Next() * MathF.PI * 2;
					float distance = 6f + (nodes[n].Radius + 2f) * Next();
					Vector2 centre = nodes[n].Position + distance * Direction(bearing);
					if (ponds.Any(o => Vector2.DistanceSquared(o.Centre, centre) < (o.Radius + radius + PondCoastSlackA) * (o.Radius + radius + PondCoastSlackB)))
						continue;
					Pond spot = new(centre, radius, 0);
					float reach = PondReach(radius);
					float lo = float.MaxValue, hi = float.MinValue;
					bool fits = true;
					// Once the inside heights differ at all, any column whose centre lies inside
					// the shore but whose block does not fails the whole spot. On level ground
					// such a column is let through.
					ForColumns(centre, centre, reach, (i, p) => {
						float level = _h[i];
						float rim = OutsidePond(spot, p);
						// No water lies on the levelled core of a trail or plaza.
						if (rim < 0 && _claim[i] <= 2f)
							fits = false;
						// The test is on the cell's own block, which is where the water is laid; block and
						// column centre only agree in the column's middle.
						if (rim < 0 && (lo = MathF.Min(lo, level)) < (hi = MathF.Max(hi, level))
								&& OutsidePond(spot, Block(p.X, p.Y)) >= 0)
							fits = false;
					});
					if (!fits)
						continue;
					// Only a strictly smaller spread replaces the spot already found.
					if (found != null && hi - lo >= found.Value.Mismatch)
						continue;
					// For example, lo 2.0 and hi 2.3 give a mid-height of 2.15 m, which is 17.2
					// eighths, rounded to 17. The water sits at 2.125 m less TerraceFalloff.
					spot = spot with { Water = MathF.Round((lo + hi) / 2 * 8) / 8 - TerraceFalloff };
					found = (spot, hi - lo);
				}
				if (found == null)
					continue;
				(Pond pond, _) = found.Value;
				ponds.Add(pond);
			}
			return ponds;
		}

		private void PlantShores(List<Pond> ponds, int[] heights) {
			// Props in a ring, each just outside the water so that it sits on the land that banks it and not in
			// the water.
			if (_biome.Shore.Length == 0)
				return;
			for (int n = 0; n < ponds.Count; n++) {
				Pond pond = ponds[n];
				int rings = 2 + (int)(2 * Hash.Unit(n, 81, 0, _seed));
				for (int ring = 0; ring < rings; ring++) {
					float heading = Hash.Unit(n, ring, 82, _seed) * MathF.PI * 2;
					// Each ring is walked out from the centre until the first block clear of the water.
					for (int across = 0; across < 4; across++) {
						// There are four props per ring, each bearing scattered up to 0.45 rad
						// either side of the ring's heading.
						Vector2 dry = Direction(heading + 0.9f * (Hash.Unit(n, ring * 8 + across, 83, _seed) - 0.5f));
						float reach = 0;
						// The walk steps by TerraceFalloff and stops at PondReach. It tests the
						// block rather than the exact point, because water is laid per block.
						while (reach < PondReach(pond.Radius) && OutsidePond(pond, Block(
								pond.Centre.X + dry.X * reach, pond.Centre.Y + dry.Y * reach)) < 0)
							reach += TerraceFalloff;
						// The prop is set CrustMetres back from the first dry block, then pushed
						// out by a hash fraction. Its kind cycles through the biome's shore list.
						Vector2 at = pond.Centre + dry * (reach - CrustMetres + Hash.Unit(n, ring * 8 + across, 84, _seed));
						ZonePropDef def = ZonePropCatalog.All[ZonePropCatalog.IndexOf(
							_biome.Shore[(ring + across) % _biome.Shore.Length])];
						if (Roomy(at, Footprint(def))) {
							int land = GroundUnder(heights, at, TerraceFalloff).Item1;
							_props.Add(new ZoneProp(ZonePropCatalog.IndexOf(def.Id), new Vector3(at.X,
								land / 8f, at.Y), (byte)(Hash.Unit(n, ring * 8 + across, 85, _seed) * 4)));
							Take(at, Footprint(def));
						}
					}
				}
			}
		}

		/// <summary>The terrace level of a node: along the main chain it climbs towards the top, off it a spur settles one or two levels from its parent.</summary>
		private int TerraceLevel(int index, int from, bool main) {
			// For example, with 5 terraces and a 5-node chain, index 2 gives 10 / 4 = 2.5, which
			// MathF.Round takes to 2 because halves go to even. A jitter of (int)(3 × Next()) - 1
			// is then added.
			int max = _biome.Terraces;
			int target;
			if (main) {
				target = (int)MathF.Round((float)(max * index) / (Chain.Length - 1)) + (int)(3 * Next()) - 1;
				if (index == Chain.Length - 1)
					target = Math.Max(target, max - 1);
			} else {
				// A spur moves one or two levels up or down. If that leaves the range 0..max, it
				// goes the same distance the other way instead.
				int delta = Next() < 0.5f ? -1 - (int)(2 * Next()) : 1 + (int)(2 * Next());
				int wanted = from + delta;
				target = wanted >= 0 && wanted <= max ? wanted : from - delta;
			}
			// The result stays within two levels of from and inside 0..max. From must lie between
			// -2 and max + 2, since otherwise the clamp bounds cross and Math.Clamp throws.
			return Math.Clamp(target, Math.Max(0, from - 2), Math.Min(max, from + 2));
		}

		/// <summary>Winds the curve from side to side until its length between the two mouths is enough for the rise at the wind slope; null if it cannot.</summary>
		private Vector2[]? Wind(Vector2[] curve, Node departure, Vector2 arrival, float radius, float width, float rise) {
			float[] arc = Arc(curve);
			int from = Array.FindIndex(curve, p => Vector2.Distance(p, departure.Position) >= departure.Radius);
			// Only the arc between the two mouths counts toward the climb.
			int to = Array.FindLastIndex(curve, p => Vector2.Distance(p, arrival) >= radius);
			if (from < 0 || to <= from)
				return null;
			float range = arc[to] - arc[from];
			// WindSlope acts as the rise allowed per metre of corridor. A curve that is already
			// long enough comes back unchanged.
			if (range * WindSlope >= rise)
				return curve;
			Vector2 along = Vector2.Normalize(arrival - departure.Position);
			Vector2 across = (Next() < 0.5f ? -1 : 1) * new Vector2(-along.Y, along.X);
			// As many loops as the climb allows of, from one to three.
			int loops = Math.Clamp((int)(range / 9f), 1, 3);
			// Amplitude grows by 0.5 from 1 up to width, and the first amplitude that lengthens
			// the curve enough is kept.
			for (float amplitude = 1f; amplitude <= width; amplitude += 0.5f) {
				Vector2[] wound = new Vector2[curve.Length];
				for (int i = 0; i < curve.Length; i++)
					wound[i] = curve[i] + across * (amplitude * MathF.Sin(loops * MathF.PI * Math.Clamp((arc[i] - arc[from]) / range, 0, 1)));
				float[] grown = Arc(wound);
				if ((grown[to] - grown[from]) * WindSlope < rise)
					continue;
				// Nothing of it too near the edge of the zone; and the sweep is resampled evenly.
				if (wound.Any(p => MathF.Max(MathF.Abs(p.X), MathF.Abs(p.Y)) > _size / 2 - width - VillageBlendMetres))
					return null;
				return Resample(wound, grown);
			}
			return null;
		}

		private static float[] Arc(IReadOnlyList<Vector2> curve) {
			float[] arc = new float[curve.Count];
			for (int i = 1; i < arc.Length; i++)
				arc[i] = arc[i - 1] + Vector2.Distance(curve[i - 1], curve[i]);
			return arc;
		}

		private static Vector2[] Resample(Vector2[] curve, float[] arc) {
			// The curve is cut into even pieces of about half a metre, never fewer than eight, and
			// it must have at least two points. The cursor only moves forward because along grows
			// with i.
			int pieces = Math.Max(8, (int)MathF.Ceiling(arc[^1] / 0.5f));
			int at = 0;
			Vector2[] even = new Vector2[pieces + 1];
			for (int i = 0; i < pieces; i++) {
				float along = arc[^1] * i / pieces;
				while (at < curve.Length - 2 && arc[at + 1] < along)
					at++;
				even[i] = Vector2.Lerp(curve[at], curve[at + 1],
					Math.Clamp((along - arc[at]) / MathF.Max(arc[at + 1] - arc[at], 1e-6f), 0, 1));
			}
			// The last point is copied exactly, so rounding cannot shift the end.
			even[^1] = curve[^1];
			return even;
		}

		private float Rise(Node node) => node.Level * _biome.TerraceMetres;

		/// <summary>
		/// The height along a corridor, eased from the rise of one end to the rise of the other between the mouths
		/// of the clearings it joins.
		/// </summary>
		private float[] CorridorRise(List<Node> nodes, Edge edge) {
			Vector2[] curve = edge.Curve;
			float[] arc = Arc(curve);
			Node d = nodes[edge.From], a = nodes[edge.To];
			// the mouths that are actually joined, so that what hangs over the clearings counts for nothing in it
			int start = Array.FindIndex(curve, p => Vector2.Distance(p, d.Position) >= d.Radius);
			int end = Array.FindLastIndex(curve, p => Vector2.Distance(p, a.Position) >= a.Radius);
			// If no point leaves the departure clearing, the ramp starts at the curve's first
			// point. If the mouths are out of order, it runs to the curve's end.
			float s0 = start < 0 ? 0 : arc[start], s1 = end <= start ? arc[^1] : arc[end];
			float ra = Rise(d), rb = Rise(a);
			return [.. arc.Select(s => {
				// Dividing by at least one metre keeps very short spans from blowing up. The
				// height is the average of a straight ramp and the Smooth ease.
				float f = Math.Clamp((s - s0) / MathF.Max(s1 - s0, 1f), 0, 1);
				return ra + (rb - ra) * (f + Smooth(f)) / 2;
			})];
		}

		private void RaiseTerraces(List<Node> nodes, List<Edge> edges) {
			// Each shape is a segment with a width and a rise at each end. A clearing is a
			// zero-length segment with its diameter in the width slot.
			List<(Vector2 A, Vector2 B, float Radius, float RiseA, float RiseB)> shapes = [];
			// Each clearing is a shape at its own rise, and each corridor a run of segments rising along it.
			foreach (Node node in nodes)
				shapes.Add((node.Position, node.Position, node.Radius * 2, Rise(node), Rise(node)));
			foreach (Edge edge in edges) {
				Vector2[] curve = edge.Curve;
				float[] rise = CorridorRise(nodes, edge);
				// Every fourth curve point closes a segment, so a corridor is laid as chords
				// spanning four points.
				for (int i = 4; i < curve.Length; i += 4)
					shapes.Add((curve[i - 4], curve[i], edge.Width, rise[i - 4], rise[i]));
			}
			int cells = (int)_size + 1;
			float half = _size / 2;
			// The lowest rise of any shape near each grid corner, and whether no shape is near it at all.
			float[] grid = new float[cells * cells], outside = new float[cells * cells];
			Parallel.For(0, cells, z => {
				for (int x = 0; x < cells; x++) {
					float lo = float.MaxValue;
					float o = 1;
					foreach ((Vector2 a, Vector2 b, float width, float ra, float rb) in shapes) {
						float reach = width / 2 + VillageBlendMetres;
						Vector2 p = new(x - half, z - half);
						float seg = Vector2.DistanceSquared(a, b);
						// F is where the nearest point on the segment lies. Within width/2 +
						// VillageBlendMetres, the shape offers its Smooth-eased rise, and where
						// shapes overlap the lowest offer wins.
						float f = seg == 0 ? 0 : Math.Clamp(Vector2.Dot(p - a, b - a) / seg, 0, 1);
						if (Vector2.DistanceSquared(p, a + f * (b - a)) > reach * reach)
							continue;
						lo = MathF.Min(lo, ra + (rb - ra) * Smooth(f));
						o = 0;
					}
					grid[z * cells + x] = lo;
					outside[z * cells + x] = o;
				}
			});
			// Heights snap to ledges of half a terrace. For example, with TerraceMetres 3, a
			// lowest corner rise of 4.2 gives 4.2 / 1.5 = 2.8, rounded to 3 steps, which is 4.5 m.
			float ledge = _biome.TerraceMetres / 2;
			int[] steps = new int[_n * _n];
			bool[] open = new bool[_n * _n];
			Parallel.For(0, _n, z => {
				for (int x = 0; x < _n; x++) {
					int k = z / 8 * cells + x / 8;
					float[] sample = [grid[k], grid[k + cells], grid[k + 1], grid[k + cells + 1]];
					// Flat requires all four corners to be near some shape, but open tests only
					// the top-left corner. An open cell that is not flat keeps step 0.
					bool flat = sample.All(s => s < float.MaxValue / 2);
					open[z * _n + x] = outside[k] < 1 / 65536f;
					if (!flat)
						continue;
					steps[z * _n + x] = (int)MathF.Round(sample.Min() / ledge);
				}
			});
			// Open cells are raised to their ledge but never lowered.
			Parallel.For(0, _n, z => {
				for (int x = 0; x < _n; x++)
					if (open[z * _n + x])
						_h[z * _n + x] = MathF.Max(_h[z * _n + x], steps[z * _n + x] * ledge);
			});
		}
	}
}
