/*
 * Holds a box as two corner points and supplies the overlap test, shifting and merging used by the
 * collision code. The overlap test is strict, so boxes that only share a face never count as
 * touching.
 */
using System.Numerics;

namespace Game.Core.Physics;

/// <summary>An all-float axis-aligned box; the one currency between colliders, world solids, and the character controller.</summary>
public readonly record struct Aabb(Vector3 Min, Vector3 Max)
{
 public System.Numerics.Vector3 Min { get; init; } = Min;
 public System.Numerics.Vector3 Max { get; init; } = Max;

 public Aabb Translate(Vector3 offset) => new(Min + offset, Max + offset);

 /// <summary>True when the two boxes overlap with positive volume; faces touching count as separated.</summary>
 public bool Intersects(in Aabb other)
  => Min.X < other.Max.X && other.Min.X < Max.X &&
   Min.Y < other.Max.Y && other.Min.Y < Max.Y &&
   Min.Z < other.Max.Z && other.Min.Z < Max.Z;

 /// <summary>
 /// Gives the smallest box that contains both boxes, taking the lower corner and upper corner one
 /// axis at a time.
 /// </summary>
 public static Aabb Union(in Aabb a, in Aabb b) => new(Vector3.Min(a.Min, b.Min), Vector3.Max(a.Max, b.Max));
}
