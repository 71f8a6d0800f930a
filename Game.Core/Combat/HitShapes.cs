/*
 * The body a hit is tested against: an upright cylinder standing on the feet. Melee tests a swing
 * of a reach and an arc in the XZ plane; Sweep moves a sphere along a segment and gives the share
 * of the segment travelled at first contact.
 */
using System.Numerics;

namespace Game.Core.Combat;

/// <summary>An upright cylinder of <paramref name="Radius"/> and <paramref name="Height"/> above the feet.</summary>
public readonly record struct HitVolume(float Radius, float Height);

/// <summary>Hit tests against <see cref="HitVolume"/>s.</summary>
public static class HitShapes
{
    /// <summary>
    /// Whether a swing from <paramref name="feet"/> along <paramref name="aim"/> reaches the
    /// target's cylinder: its edge within <paramref name="reach"/>, and its bearing within half the
    /// arc of the aim's heading (padded by the angle the body covers).
    /// </summary>
    public static bool Melee(Vector3 feet, Vector3 aim, float reach, float arcDegrees, Vector3 targetFeet, HitVolume target)
    {
        var planar = new Vector2(targetFeet.X - feet.X, targetFeet.Z - feet.Z);
        var distance = planar.Length();
        if (distance > reach + target.Radius) return false;
        if (arcDegrees >= 360f || distance <= target.Radius) return true;
        var heading = new Vector2(aim.X, aim.Z);
        if (heading.LengthSquared() < 1e-8f) return false;
        var cos = Math.Clamp(Vector2.Dot(Vector2.Normalize(heading), planar / distance), -1f, 1f);
        var pad = MathF.Asin(Math.Min(1f, target.Radius / distance));
        return MathF.Acos(cos) <= arcDegrees * MathF.PI / 360f + pad;
    }

    /// <summary>
    /// Whether a sphere of <paramref name="radius"/> moved from <paramref name="from"/> to
    /// <paramref name="to"/> touches the target's cylinder; <paramref name="fraction"/> is the
    /// share of the way (0 to 1) at first contact.
    /// </summary>
    public static bool Sweep(Vector3 from, Vector3 to, float radius, Vector3 targetFeet, HitVolume target, out float fraction)
    {
        fraction = 0f;
        var (enter, exit) = (0f, 1f);
        // Horizontally: inside the circle of the summed radii.
        var start = new Vector2(from.X - targetFeet.X, from.Z - targetFeet.Z);
        var step = new Vector2(to.X - from.X, to.Z - from.Z);
        var reach = target.Radius + radius;
        float a = step.LengthSquared(), b = 2 * Vector2.Dot(start, step), c = start.LengthSquared() - reach * reach;
        if (a < 1e-12f)
        {
            if (c > 0) return false;
        }
        else
        {
            var d = b * b - 4 * a * c;
            if (d < 0) return false;
            var root = MathF.Sqrt(d);
            enter = Math.Max(enter, (-b - root) / (2 * a));
            exit = Math.Min(exit, (-b + root) / (2 * a));
        }
        // Vertically: between the feet and the top, widened by the radius.
        float low = targetFeet.Y - radius, high = targetFeet.Y + target.Height + radius, rise = to.Y - from.Y;
        if (MathF.Abs(rise) < 1e-12f)
        {
            if (from.Y < low || from.Y > high) return false;
        }
        else
        {
            float t0 = (low - from.Y) / rise, t1 = (high - from.Y) / rise;
            enter = Math.Max(enter, Math.Min(t0, t1));
            exit = Math.Min(exit, Math.Max(t0, t1));
        }
        if (enter > exit) return false;
        fraction = enter;
        return true;
    }
}
