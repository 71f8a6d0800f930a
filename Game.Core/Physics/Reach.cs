/*
 * Measures how far a point is from axis-aligned boxes by clamping the point into each box, which
 * gives the nearest point on or inside it, and tells whether any box lies within three metres.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Game.Core.Physics;

/// <summary>The one question every action asks first: is the thing close enough to touch.</summary>
public static class Reach
{
    /// <summary>Arm's reach.</summary>
    public const float Metres = 3f;

    /// <summary>Metres between a point and a box, zero inside it.</summary>
    public static float Distance(Vector3 point, in Aabb box) =>
        Vector3.Distance(point, Vector3.Clamp(point, box.Min, box.Max));

    /// <summary>Within arm's reach of any part of what is about to be placed.</summary>
    public static bool Within(Vector3 eye, IReadOnlyList<Aabb> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        for (var i = 0; i < boxes.Count; i++)
        {
            // One box in reach is enough, and an empty list is never in reach.
            if (Distance(eye, boxes[i]) <= Metres) return true;
        }
        return false;
    }
}
