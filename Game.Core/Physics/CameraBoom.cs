/*
 * Pulls a follow camera in along its arm so a ball of Radius around it stays out of world solids.
 * It gathers the solids near the arm, then casts one ray against each solid grown by Radius,
 * keeping the nearest hit.
 */
using System.Numerics;

namespace Game.Core.Physics;

public static class CameraBoom
{
 public const float Radius = 0.2f;

 /// <summary>
 /// One list per thread, reused on every call so the camera code does not allocate.
 /// </summary>
 [ThreadStatic] private static List<Aabb>? t_solids;

 /// <summary>The nearest point along pivot->camera that keeps a Radius ball clear of the solids.</summary>
 public static Vector3 Clear(CollisionWorld world, Vector3 pivot, Vector3 camera)
 {
  ArgumentNullException.ThrowIfNull(world);
  Vector3 arm = camera - pivot;
  float length = arm.Length();
  // A zero-length arm has no direction to cast along, so the camera sits on the pivot.
  if (length < 0.0001f) return pivot;
  List<Aabb> solids = t_solids ??= [];
  Vector3 r = new(Radius);
  world.Collect(new Aabb(Vector3.Min(pivot, camera) - r, Vector3.Max(pivot, camera) + r), solids, false);
  var ray = new Ray(pivot, arm);
  // The limit starts at the full arm, so only hits before the camera count, and each hit lowers it
  // so the nearest one wins.
  float hit = length;
  foreach (Aabb solid in solids)
  {
   // Growing each solid by Radius lets a plain ray stand in for sweeping the ball.
   if (Raycast.Box(in ray, new Aabb(solid.Min - r, solid.Max + r), hit) is { } h) hit = h;
  }
  return pivot + ray.Direction * hit;
 }
}
