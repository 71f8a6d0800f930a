/*
 * Works out what the cursor ray points at, either a placed object or a ground cell where a
 * footprint may be anchored. Both picks begin at AimStart, which skips anything between the camera
 * and the player, and then ask TerrainFrom for the ground strike, measured from the ray's origin
 * and limited to MaxRayMetres. PickObject keeps the nearest box entry that lies in front of the
 * ground and then applies the wild and reach filters. PickPlacement snaps a footprint around the
 * struck cell and accepts it only if it lies within 8 m of the player's feet.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Game.Core.Content;
using Game.Core.Physics;
using Game.Core.Terrain;

namespace Game.Core.Island;

/// <summary>
/// Deciding what — and where — the cursor points at.
///
/// Everything the player can point at is a placed object's shell
/// (<see cref="IslandGeometry.Boxes"/>) or the terrain itself. The nearer strike wins,
/// which is how the ground in front of a box hides it.
/// </summary>
public static class Targeting
{
    /// <summary>
    /// The furthest the cursor reaches, in metres along the ray.
    /// </summary>
    public const float MaxRayMetres = 30f;

    /// <summary>
    /// Where along a cursor ray aiming starts: the eye's projection onto the ray, never
    /// before the ray's origin. Strikes nearer than this lie between the camera and the
    /// player and do not count.
    /// </summary>
    public static float AimStart(in Ray ray, Vector3 eye) =>
        MathF.Max(0, Vector3.Dot(eye - ray.Origin, ray.Direction));

    /// <summary>
    /// The placed object the cursor points at: the nearest shell the ray strikes past the
    /// aim start and before the ground. A wild object, or one out of reach, is no pick.
    /// </summary>
    public static bool PickObject(
        in Ray ray, Vector3 eye, IEnumerable<PlacedObject> objects,
        ContentRegistry content, HeightMap map, out uint objectId)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(map);

        // Both the terrain test and the box test reuse this start. With the eye 4 m along the ray,
        // strikes before 4 m are ignored, and an eye behind the origin gives 0.
        float start = AimStart(in ray, eye);

        // The ground: the nearest visible strike, if the cursor is pointed at it at all.
        float nearest = TerrainFrom(in ray, start, map, out TerrainHit terrain)
            ? terrain.Distance
            : MaxRayMetres;

        // The nearest shell struck in front of the ground wins.
        Aabb[]? blocked = null;
        bool blockedWild = false;
        objectId = 0;

        // Every object's boxes are rebuilt on each call, so the cost grows with the number of
        // objects times the boxes each one has.
        foreach (PlacedObject placed in objects)
        {
            Aabb[] boxes = IslandGeometry.Boxes(map, content, placed);

            foreach (Aabb box in boxes)
            {
                // Raycast.Box is bounded by the current nearest distance. After a box has won, a
                // later box must enter strictly nearer, so on a tie the earlier object keeps the
                // pick.
                if (Raycast.Box(in ray, in box, nearest) is not { } enter ||
                    enter < start ||
                    blocked is not null && enter >= nearest)
                {
                    // Otherwise this box wins, and nearest shrinks to its entry distance, so every
                    // later box is measured against it.
                    continue;
                }

                (nearest, blocked, objectId, blockedWild) = (enter, boxes, placed.Id, content[placed.Kind].Wild);
            }
        }

        // Only a non-wild object the player stands within reach of is picked.
        if (blocked is not null && !blockedWild && Reach.Within(eye, blocked))
        {
            // Reach is checked against all of the winning object's boxes, not only the one the ray
            // struck.
            return true;
        }

        // Clearing objectId here means a wild or out-of-reach winner never leaves its id in the
        // output on a false return.
        objectId = 0;
        return false;
    }

    /// <summary>
    /// The ground under the cursor, where an object could be placed.
    ///
    /// The footprint is centred on the cell the ray strikes and snapped. Rejects a
    /// placement whose footprint centre lies more than 8 m from the player's feet.
    /// </summary>
    public static bool PickPlacement(
        in Ray ray, HeightMap map, ObjectShape shape, Vector3 playerFeet,
        out int cellX, out int cellZ)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(shape);

        // A false return always leaves both cells at 0.
        cellX = 0;
        cellZ = 0;

        float start = AimStart(
            in ray,
            CharacterMotor.Eye(playerFeet));

        if (!TerrainFrom(in ray, start, map, out TerrainHit hit))
        {
            return false;
        }

        // The anchor is the struck cell less half the footprint, snapped.
        int x = PlacementRules.Snap(hit.CellX - shape.FootprintX / 2);
        // Integer division floors half the footprint before snapping. A struck cell of 10 with a
        // footprint of 3 gives 9, and with a footprint of 4 it gives 8.
        int z = PlacementRules.Snap(hit.CellZ - shape.FootprintZ / 2);

        // Snapping may move the footprint, so the 8 m reach is measured from where the
        // footprint stands, not the cursor.
        Vector2 centre = PlacementRules.FootprintCentre(shape, x, z);

        // The distance is taken on the X/Z plane only, so height is ignored, and a centre exactly
        // 8 m away is still accepted.
        if (Vector2.Distance(new Vector2(playerFeet.X, playerFeet.Z), centre) > PlacementRules.RangeMetres)
        {
            return false;
        }

        (cellX, cellZ) = (x, z);

        return true;
    }

    private static bool TerrainFrom(in Ray ray, float start, HeightMap map, out TerrainHit hit)
    {
        hit = default;

        // A start past the reach finds no ground, so PickObject then uses MaxRayMetres as its
        // bound.
        if (start > MaxRayMetres)
        {
            return false;
        }

        // Moving the origin up to the start keeps terrain that lies before it from being struck,
        // and a start of 0 reuses the ray unchanged.
        Ray clipped = start <= 0
            ? ray
            : new Ray(ray.Origin + (ray.Direction * start), ray.Direction);

        // Only the remaining length is searched, so the whole reach stays 30 m from the original
        // origin; a start of 4 leaves 26.
        if (!Raycast.Terrain(in clipped, map, MaxRayMetres - start, out TerrainHit struck))
        {
            return false;
        }

        // Adding start back makes the distance comparable to box entries. A strike at 6 m on the
        // clipped ray with a start of 4 becomes 10.
        hit = struck with { Distance = start + struck.Distance };

        return true;
    }
}
