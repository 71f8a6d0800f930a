/*
 * Works out where a melee swing goes. Direction casts the camera ray against terrain and hit
 * volumes and aims from the eye at the first point hit, keeping the heading near the camera's.
 * Lunge turns an aim toward the nearest hostile in reach and gives a short horizontal step toward
 * it. Headings are taken in the XZ plane and the aim's height is kept, and neither method keeps
 * state.
 */
using System.Numerics;
using Game.Core.Physics;
using Game.Core.Terrain;

namespace Game.Core.Combat;

/// <summary>
/// Testable halves of the melee aim path: the direction an attack is fired along (the camera pick
/// against terrain and hit volumes) and the lunge toward a hostile already in reach.
/// </summary>
public static class CombatAim
{
    /// <summary>How far the aim pick reaches along the camera ray when nothing is hit first.</summary>
    public const float MaxDistance = 60f;

    /// <summary>The furthest a lunge may carry.</summary>
    public const float LungeMetres = 1f;

    /// <summary>A hostile must be within this reach (and the melee arc) to lunge toward it.</summary>
    public const float LungeReach = 3f;

    /// <summary>Distance kept from a target's cylinder at the end of a lunge.</summary>
    public const float LungeStandOff = 1.2f;

    public const int LungeSteps = 3;

    /// <summary>Largest horizontal angle the fired direction may turn away from the camera's heading (about eleven degrees).</summary>
    public const float MaxSkewRadians = 0.2f;

    /// <summary>
    /// The melee lunge: toward the nearest hostile within <see cref="LungeReach"/> and the arc, the aim
    /// turned to face it (its horizontal magnitude and height kept) and the horizontal offset to move,
    /// stopping <see cref="LungeStandOff"/> short of its cylinder and at most <see cref="LungeMetres"/>.
    /// <c>null</c> keeps the current aim.
    /// </summary>
    public static (Vector3 Aim, Vector2 Step)? Lunge(
        Vector3 feet,
        Vector3 aim,
        float arcDegrees,
        IEnumerable<(Vector3 Feet, HitVolume Volume)> targets
    )
    {
        ArgumentNullException.ThrowIfNull(targets);
        (Vector3 Feet, HitVolume Volume)? chosen = null;
        var nearest = float.MaxValue;
        foreach (var target in targets)
        {
            // Only horizontal distance counts, so a height gap between the feet does not affect
            // which target is nearest.
            var gap = Vector2.Distance(new Vector2(feet.X, feet.Z), new Vector2(target.Feet.X, target.Feet.Z));
            // The cheap distance test runs first, so Melee is checked only for targets that would
            // beat the current best; on a tie the earlier target stays chosen.
            if (gap >= nearest || !HitShapes.Melee(feet, aim, LungeReach, arcDegrees, target.Feet, target.Volume))
            {
                continue;
            }

            chosen = target;
            nearest = gap;
        }

        // A target standing on the same spot returns null, because the bearing below divides by
        // the gap.
        if (chosen is not { } target2 || nearest < 0.001f)
        {
            return null;
        }

        var bearing = new Vector2(target2.Feet.X - feet.X, target2.Feet.Z - feet.Z) / nearest;
        var magnitude = new Vector2(aim.X, aim.Z).Length();
        // The aim keeps its horizontal length and height. The step is the gap minus the radius
        // minus the stand-off, clamped to [0, LungeMetres]. A gap of 2.5 with radius 0.5 gives
        // 0.8, and a gap of 2.8 with radius 0.2 gives 1.4, clamped to 1. A gap of 1 comes out
        // negative and is clamped to 0, so the aim turns without moving.
        return (
            new Vector3(bearing.X * magnitude, aim.Y, bearing.Y * magnitude),
            bearing * Math.Clamp(nearest - target2.Volume.Radius - LungeStandOff, 0, LungeMetres)
        );
    }

    /// <summary>
    /// The direction to fire from <paramref name="eye"/>: the camera ray is cast against the terrain,
    /// then shortened to the first hit volume it sweeps through; the direction points from the eye to
    /// that point, or along the camera when the point is not ahead of the eye. Its horizontal heading
    /// is kept within <see cref="MaxSkewRadians"/> of the camera's.
    /// </summary>
    public static Vector3 Direction(
        in Ray camera,
        Vector3 eye,
        HeightMap map,
        IEnumerable<(Vector3 Feet, HitVolume Volume)> targets
    )
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(targets);

        var aim = MaxDistance;
        if (Raycast.Terrain(in camera, map, MaxDistance, out var terrain))
        {
            aim = terrain.Distance;
        }

        var point = camera.Origin + camera.Direction * aim;
        foreach (var target in targets)
        {
            var (feet, volume) = target;
            // Each sweep runs to the current end point, so its fraction is relative to the already
            // shortened segment, and multiplying aim lands on the nearest hit whatever the target
            // order.
            if (HitShapes.Sweep(camera.Origin, point, 0, feet, volume, out var fraction) && fraction * aim < aim)
            {
                aim *= fraction;
                point = camera.Origin + camera.Direction * aim;
            }
        }

        var toward = point - eye;
        // If the point projects less than 1 along the camera direction from the eye (behind it or
        // too close), the camera direction is used instead.
        var proposed = Vector3.Dot(toward, camera.Direction) < 1
            ? camera.Direction
            : Vector3.Normalize(toward);

        var sight = new Vector2(camera.Direction.X, camera.Direction.Z);
        var fire = new Vector2(proposed.X, proposed.Z);
        // Near-vertical directions have no usable horizontal heading, so they are returned without
        // the clamp.
        if (sight.LengthSquared() < 1e-8f || fire.LengthSquared() < 1e-8f)
        {
            return proposed;
        }

        var cross = sight.X * fire.Y - sight.Y * fire.X;
        var skew = MathF.Atan2(cross, Vector2.Dot(sight, fire));
        if (MathF.Abs(skew) <= MaxSkewRadians)
        {
            return proposed;
        }

        // The heading becomes the camera's, turned by MaxSkewRadians toward the proposed side,
        // with the proposed horizontal length and Y kept. With the camera along +X and a proposed
        // heading at 0.5 rad, the bearing becomes 0.2 rad.
        var bearing = MathF.Atan2(sight.Y, sight.X) + MathF.CopySign(MaxSkewRadians, skew);
        var magnitude = fire.Length();
        return new Vector3(MathF.Cos(bearing) * magnitude, proposed.Y, MathF.Sin(bearing) * magnitude);
    }
}
