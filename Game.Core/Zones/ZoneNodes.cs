/*
 * Holds the two resource-node rules: Split divides a node's remaining stacks among the players
 * sharing it, and Place builds a zone's node list from its authored markers. Split walks the
 * stacks in order and carries a rotating turn from one stack to the next, so odd remainders spread
 * across sharers. Place reads only the zone's map, props, markers and seed plus the tier's pool,
 * so every peer that runs it gets the same list.
 */
namespace Game.Core.Zones;

using Content;
using Island;
using Physics;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A renewable <b>resource node</b> on a <see cref="Zone"/> — a <see cref="ZoneProp"/>-like spot that is the
/// <i>local</i> face of the supply economy: a herb patch, an orchard tree, a salvage pile.
/// </summary>
public readonly record struct ZoneNode(string Object, System.Numerics.Vector3 Position);

/// <summary>
/// <see cref="ZoneNode"/> placement and the share-the-find rule.
/// </summary>
public static class ZoneNodes
{
  public const int BaseHealth = 60;

  /// <summary>Real time a peer is held off a node after taking a share.</summary>
  public const float ShareSeconds = 30f;

  /// <summary>
  /// Splits each stack as evenly as its count allows, handing the odd remainder out round-robin and rotating
  /// which sharer takes it next — so neither player is systematically favoured. The pieces recombine exactly:
  /// nothing is created or destroyed.
  /// </summary>
  /// <param name="stacks">The node's remaining stacks.</param>
  /// <param name="sharers">At least 1.</param>
  public static ItemStack[][] Split(IReadOnlyList<ItemStack> stacks, int sharers)
  {
    // A null list throws, and so do fewer than one sharer, so the division and modulo below never
    // see zero.
    System.ArgumentNullException.ThrowIfNull(stacks);
    System.ArgumentOutOfRangeException.ThrowIfLessThan(sharers, 1);
    // Every sharer gets a list even if it ends up empty, so the result always has exactly sharers
    // arrays in sharer order.
    var hands = new List<ItemStack>[sharers];
    for (var i = 0; i < sharers; i++) hands[i] = [];
    var turn = 0;
    foreach (var stack in stacks)
    {
      // Example with two sharers and turn 0: a stack of 5 gives each 2 and rem 1, so sharer 0 gets
      // 3 and sharer 1 gets 2.
      var each = stack.Count / sharers;
      var rem = stack.Count % sharers;
      for (var h = 0; h < sharers; h++)
      {
        // Indexing forward from where the last remainder landed hands the odd remainder out round-robin
        // across stacks — so neither sharer collects them all.
        var n = each + (((h - turn + sharers) % sharers) < rem ? 1 : 0);
        // A sharer whose share comes to zero gets no entry, so a stack smaller than the sharer
        // count never yields zero-count pieces.
        if (n > 0)
        {
          hands[h].Add(stack with { Count = n });
        }
      }
      // Continuing the example, turn becomes 1, so a following stack of 3 (each 1, rem 1) gives
      // its extra to sharer 1: 1 and 2.
      turn = (turn + rem) % sharers;
    }
    return [.. hands.Select(static s => s.ToArray())];
  }

  /// <summary>
  /// Places a zone's tier nodes from authored <b>interest</b>: every <see cref="Zone.PointsOfInterest"/> and
  /// <see cref="Zone.SpawnPoints"/> marker is a node home, and which node there is follows from the marker's
  /// authored order — the tier's <c>nodes</c> pool taken in rotation. A home jitters to the first nearby patch of
  /// ground that is inside the map, near the home's height, and clear of ground props — no authored state,
  /// computed identically on every peer; a home with none stays unplaced rather than being stood on stone.
  /// </summary>
  /// <remarks>
  /// This is the renewable economy's <b>spawn</b>: a ripe node's presence is this list, so harvest removes it,
  /// and the roll that regrows one re-adds it to <i>its home</i> in the authored pool.
  /// </remarks>
  public static IReadOnlyList<ZoneNode> Place(Zone zone, ZoneTierDef? tier)
  {
    System.ArgumentNullException.ThrowIfNull(zone);
    // A null tier, or a null or empty pool, places nothing.
    if (tier?.Nodes is not { Count: > 0 }) return [];
    // ALL authored ground prop boxes, not just the free-standing ones: a node's collider box is footprint-
    // sized while its visual can be larger (a tree: 2×2×2 box, ~2.9-tall model), so a node seated just under
    // a rooftop got a crown poking through the roof — a render-level artifact the box-only filter missed.
    var boxes = zone.Props.SelectMany(static p => p.WorldBoxes()).ToList();
    var placed = new List<ZoneNode>();
    var index = 0;
    foreach (var home in zone.PointsOfInterest.Concat(zone.SpawnPoints))
    {
      // The starting angle comes from the home's index and the zone seed, so homes probe in
      // different directions yet the result repeats exactly.
      var start = Hash.Unit(index, 71, 0, zone.Seed) * MathF.Tau;
      // Tries up to 12 points on a ring of radius Distance, 30 degrees apart; the first that
      // passes every check is kept.
      for (var step = 0; step < 12; step++)
      {
        var a = start + (step * MathF.Tau / 12);
        var candidate = home.Position + new System.Numerics.Vector3(MathF.Cos(a), 0f, MathF.Sin(a)) * Distance;
        // World position times 8, floored and shifted by the map origin, gives the voxel column
        // indices into the map.
        var x = (int)MathF.Floor(candidate.X * 8f) - zone.Map.OriginVoxelX;
        var z = (int)MathF.Floor(candidate.Z * 8f) - zone.Map.OriginVoxelZ;
        // Columns outside the map are skipped, and so is the outermost ring of columns.
        if (x < 1 || z < 1 || x >= zone.Map.SizeX - 1 || z >= zone.Map.SizeZ - 1) continue;
        // A candidate this far out can lie outside the hull: a node can only sit where the column's real top
        // is ground.
        if (!Zone.IsGround(zone.SurfaceAt(x, z))) continue;
        candidate.Y = IslandGeometry.SurfaceHeight(zone.Map, candidate.X, candidate.Z);
        // Local, never absolute: the node stays within a unit of its home's authored height.
        if (MathF.Abs(candidate.Y - home.Position.Y) > 1f) continue;
        // The clearance volume reaches 1.2 out on each side horizontally and 2 up from the surface
        // point.
        var min = candidate - new System.Numerics.Vector3(1.2f, 0f, 1.2f);
        var max = candidate + new System.Numerics.Vector3(1.2f, 2f, 1.2f);
        // Strict comparisons mean a prop box that only touches the clearance volume does not block
        // the spot.
        if (boxes.Any(b => b.Min.X < max.X && b.Max.X > min.X && b.Min.Y < max.Y && b.Max.Y > min.Y && b.Min.Z < max.Z && b.Max.Z > min.Z)) continue;
        // index counts every home, placed or not, so a home's node kind depends only on its
        // authored position; the casts keep the modulo non-negative even when index plus seed is
        // negative.
        var which = (uint)(index + zone.Seed) % (uint)tier.Nodes!.Count;
        placed.Add(new ZoneNode(tier.Nodes![(int)which], candidate));
        break;
      }
      index++;
    }
    return placed;
  }

  /// <summary>
  /// Ring radius, in world units, at which Place probes around each home.
  /// </summary>
  private const float Distance = 4.5f;
}
