/*
 * Moves one character by one fixed tick against box solids, taking the previous CharacterState and
 * a MoveInput and returning the next state. Step works in stages: it reads the ground under the
 * centre, shapes the horizontal velocity from input, dodge and ledge slide, and runs the jump and
 * gravity rules. It then moves horizontally in substeps with PushOut and finally settles the
 * height against ceilings and supports. The per-thread lists are shared scratch space for every
 * query, so each query fills them and reads them before the next one starts. FixedTick.Seconds is
 * the tick length used throughout, and 0.09f is Radius squared.
 */
using System.Numerics;
using Game.Core.Simulation;

namespace Game.Core.Physics;

/// <summary>Fixed-step, collide-and-slide character controller: an upright 0.6 m wide cylinder, with step-ups, ledge slides, coyote time and a buffered jump.</summary>
public static class CharacterMotor
{
 public const float Radius = 0.3f;
 public const float Height = 1.8f;
 public const float EyeHeight = 1.6f;
 public const float WalkSpeed = 4.5f;
 public const float JumpSpeed = 6.2f;
 public const float Gravity = 20f;
 public const float StepHeight = 0.3f;

 /// <summary>A lunge longer than this in one tick is cut down to this length.</summary>
 public const float MaxLungeStep = 0.34f;

 /// <summary>How far below the feet the ground under the centre may lie before a grounded character slides off the ledge.</summary>
 public const float ClimbHeight = 0.375f;
 public const float SlideSpeed = 3f;
 private const float Probe = 0.125f;
 private const float Skin = 0.001f;
 private const int PushPasses = 3;

 [ThreadStatic] private static List<Aabb>? t_solids;
 [ThreadStatic] private static List<(float DistanceSq, int Index)>? t_order;

 /// <summary>
 /// The box starts at the feet and rises to Height, with a square footprint of Radius on each side.
 /// </summary>
 public static Aabb Bounds(Vector3 feet) => new(feet - new Vector3(Radius, 0f, Radius), feet + new Vector3(Radius, Height, Radius));
 public static Vector3 Eye(Vector3 feet) => feet + new Vector3(0f, EyeHeight, 0f);

 public static CharacterState Step(in CharacterState state, in MoveInput input, CollisionWorld world) => Step(state, input, world, MotorTuning.Current, MotorTuning.Current.WalkSpeed);
 /// <summary>
 /// This overload uses MotorTuning.Instant together with the speed passed in.
 /// </summary>
 public static CharacterState Step(in CharacterState state, in MoveInput input, CollisionWorld world, float speed) => Step(state, input, world, MotorTuning.Instant, speed);

 public static CharacterState Step(in CharacterState state, in MoveInput input, CollisionWorld world, MotorTuning tuning, float speed)
 {
  ArgumentNullException.ThrowIfNull(world);
  ArgumentNullException.ThrowIfNull(tuning);
  List<Aabb> solids = t_solids ??= [];
  List<(float DistanceSq, int Index)> order = t_order ??= [];
  float footY = state.Position.Y;
  var centre = new Vector2(state.Position.X, state.Position.Z);
  // Floor is negative infinity when airborne, or when nothing lies under the centre point within
  // ClimbHeight, and either case counts as far below.
  float floor = state.Grounded ? GroundUnder(centre, footY, world, solids) : float.NegativeInfinity;
  Vector2 slide = state.Grounded && floor < footY - ClimbHeight ? SlideAway(centre, footY, world, solids) : Vector2.Zero;
  float sine = MathF.Sin(input.Yaw);
  float cosine = MathF.Cos(input.Yaw);
  // At yaw 0, Forward=1 gives (0,-1) and Right=1 gives (1,0), so forward is −Z. Normalizing makes
  // the axis size irrelevant apart from its sign.
  var wishDir = new Vector2(input.Forward * -sine + input.Right * cosine, input.Forward * -cosine + input.Right * -sine);
  if (wishDir != Vector2.Zero) wishDir = Vector2.Normalize(wishDir);
  Vector2 wish = wishDir * (input.Sprint && input.Forward > 0 ? speed * tuning.SprintFactor : speed);
  var horizontal = new Vector2(state.Velocity.X, state.Velocity.Z);
  // Stopping or reversing uses StopSeconds, and anything else uses AccelSeconds.
  float time = wish == Vector2.Zero || Vector2.Dot(wish, horizontal) < 0f ? tuning.StopSeconds : tuning.AccelSeconds;
  // The largest change per tick is speed/time per second, scaled by AirControl in the air. For
  // example, speed 4.5 with time 0.15 allows 1 m/s of change per tick.
  horizontal = time <= 0f || speed <= 0f ? wish : MoveTowards(horizontal, wish, speed / time * (state.Grounded ? 1f : tuning.AirControl) * FixedTick.Seconds);

  int dodgeTicks = Math.Max(0, state.DodgeTicks - 1);
  bool dodge = dodgeTicks == 0 && input.Dodge && tuning.DodgeTicks > 0 && state.Grounded && slide == Vector2.Zero && speed > 0f;
  // Dodge ticks cover the dash followed by the cooldown, capped at 255 so they fit in the byte
  // state.
  if (dodge) dodgeTicks = Math.Min(tuning.DodgeTicks + tuning.DodgeCooldownTicks, 255);
  bool dashing = dodgeTicks > tuning.DodgeCooldownTicks;
  if (dashing)
  {
   Vector2 carry = new Vector2(state.Velocity.X, state.Velocity.Z);
   // A new dodge goes along the input direction, or along facing when there is no input. A dodge
   // already under way keeps the direction of the carried velocity.
   horizontal = (dodge ? wishDir != Vector2.Zero ? wishDir : new Vector2(-sine, -cosine) : carry.LengthSquared() > 1e-6f ? Vector2.Normalize(carry) : Vector2.Zero) * tuning.DodgeSpeed;
  }
  if (slide != Vector2.Zero) horizontal = slide * SlideSpeed;

  bool grounded = state.Grounded;
  float vertical = state.Velocity.Y;
  int airTicks = state.AirTicks;
  // Counts the ticks jump has been held. The value 255 latches after a jump until release, so
  // holding the button never jumps again.
  int jumpTicks = !input.Jump ? 0 : state.JumpTicks == 255 ? 255 : state.JumpTicks + 1;
  // Coyote time lets a jump through for a few ticks after leaving the ground, and the buffer
  // limits how long a press stays valid.
  if ((grounded || airTicks <= tuning.CoyoteTicks) && jumpTicks <= tuning.JumpBufferTicks && input.Jump && slide == Vector2.Zero && !dashing)
  {
   vertical = tuning.JumpSpeed;
   grounded = false;
   // Setting air ticks to 255 closes the coyote window, so a second jump cannot fire in the air.
   airTicks = 255;
   jumpTicks = 255;
  }
  else if (!grounded)
  {
   float gravity = tuning.Gravity;
   // The modifiers apply in order: a held jump near the apex gets ApexFactor, falling gets
   // FallFactor, and rising after release gets ReleaseFactor for a short hop.
   if (input.Jump && MathF.Abs(vertical) < tuning.ApexSpeed) gravity *= tuning.ApexFactor;
   else if (vertical < 0f) gravity *= tuning.FallFactor;
   else if (vertical > 0f && !input.Jump) gravity *= tuning.ReleaseFactor;
   vertical = MathF.Max(vertical - gravity * FixedTick.Seconds, -tuning.TerminalSpeed);
  }

  // A grounded body lifts its collision bottom so low edges are stepped over rather than blocking.
  float rise = grounded ? MathF.Min(StepHeight, MathF.Max(0f, floor + ClimbHeight - footY)) : 0f;
  // On flat ground, floor equals the feet, so rise is min(0.3, 0.375) = 0.3. Solids topping out
  // 0.3 or less above the feet are then left to the support snap instead of blocking.
  float bottom = footY + rise + Skin;
  float top = footY + Height;
  float lungeLength = input.Lunge.Length();
  Vector2 lunge = lungeLength > MaxLungeStep ? input.Lunge * (MaxLungeStep / lungeLength) : input.Lunge;
  Vector2 move = horizontal * FixedTick.Seconds + lunge;
  // Splits the move so no substep exceeds 0.15. For example, a move of 0.4 becomes 3 substeps of
  // about 0.133, each far shorter than the 0.6 footprint.
  int steps = Math.Max(1, (int)MathF.Ceiling(move.Length() / 0.15f));
  Vector2 stepMove = move / steps;
  (Vector2 min, Vector2 max) = world.Extent;
  Vector2 moved = centre;
  for (int n = 0; n < steps; n++)
  {
   moved = PushOut(moved + stepMove, bottom, top, world, solids, order);
   // Keeps the whole footprint inside the world extent.
   moved = Vector2.Clamp(moved, min + new Vector2(Radius), max - new Vector2(Radius));
  }
  Vector2 actual = (moved - centre) / FixedTick.Seconds;
  // After hitting a wall, the velocity becomes the movement actually made, so speed into the wall
  // does not build up. A lunge is left out of this because its offset is not velocity.
  if (lunge == Vector2.Zero && actual.LengthSquared() < horizontal.LengthSquared()) horizontal = actual;
  // On the last dash tick, the speed drops back to normal speed.
  if (dashing && dodgeTicks == tuning.DodgeCooldownTicks + 1 && horizontal.Length() > speed) horizontal = Vector2.Normalize(horizontal) * speed;

  float newY = footY + vertical * FixedTick.Seconds;
  if (vertical > 0f)
  {
   // The ceiling is checked only while rising. The head stops under the lowest solid above it, and
   // upward speed is cleared.
   float ceiling = LowestCeiling(moved, footY + Height, newY + Height, world, solids);
   if (ceiling < float.PositiveInfinity)
   {
    newY = ceiling - Height;
    vertical = 0f;
   }
  }
  // The support window reaches StepHeight below the new feet and StepHeight above the higher of
  // the old and new feet.
  float support = HighestSupport(moved, newY - StepHeight - Skin, MathF.Max(newY, footY) + StepHeight, world, solids);
  if (vertical <= 0f && newY <= support)
  {
   newY = support;
   vertical = 0f;
   grounded = true;
  }
  else if (state.Grounded && vertical <= 0f && newY - support <= StepHeight)
  {
   newY = support;
   grounded = true;
  }
  else grounded = false;
  // The tick counter caps at 255 so the byte cast cannot wrap.
  airTicks = grounded ? 0 : Math.Min(airTicks + 1, 255);
  return new CharacterState(new Vector3(moved.X, newY, moved.Y), new Vector3(horizontal.X, vertical, horizontal.Y), grounded, input.Yaw, (byte)airTicks, (byte)jumpTicks, (byte)dodgeTicks);
 }

 private static Vector2 MoveTowards(Vector2 from, Vector2 to, float maxStep)
 {
  var delta = to - from;
  float distance = delta.Length();
  // Goes straight to the target when it is within reach. Otherwise it moves maxStep along the line
  // toward it.
  return distance <= maxStep ? to : from + delta * (maxStep / distance);
 }

 /// <summary>Pushes the footprint out of every overlapping solid, nearest first, for a few passes until it settles.</summary>
 private static Vector2 PushOut(Vector2 centre, float bottom, float top, CollisionWorld world, List<Aabb> solids, List<(float DistanceSq, int Index)> order)
 {
  // Each pass re-collects solids around the moved centre, resolves the nearest first, and stops
  // early once a pass changes nothing.
  for (int pass = 0; pass < PushPasses; pass++)
  {
   world.Collect(Region(centre, bottom, top), solids, true);
   order.Clear();
   for (int i = 0; i < solids.Count; i++) order.Add((DistanceSq(centre, solids[i]), i));
   order.Sort();
   Vector2 before = centre;
   foreach ((_, int index) in order) centre = PushOutOf(centre, solids[index]);
   if (centre == before) break;
  }
  return centre;
 }

 private static Vector2 PushOutOf(Vector2 centre, in Aabb solid)
 {
  var min = new Vector2(solid.Min.X, solid.Min.Z);
  var max = new Vector2(solid.Max.X, solid.Max.Z);
  Vector2 nearest = Vector2.Clamp(centre, min, max);
  Vector2 away = centre - nearest;
  float distanceSq = away.LengthSquared();
  // Acts only when the closest point of the solid lies within Radius of the centre.
  if (distanceSq >= 0.09f) return centre;
  // From outside, the centre is set exactly Radius away from the closest point, along the same
  // line.
  if (distanceSq > 0f) return nearest + away * (Radius / MathF.Sqrt(distanceSq));
  // A centre inside the solid leaves through the nearest side. Ties go to left, then right, back,
  // front.
  float left = centre.X - min.X, right = max.X - centre.X;
  float back = centre.Y - min.Y, front = max.Y - centre.Y;
  float least = MathF.Min(MathF.Min(left, right), MathF.Min(back, front));
  if (least == left) return new Vector2(min.X - Radius, centre.Y);
  if (least == right) return new Vector2(max.X + Radius, centre.Y);
  if (least == back) return new Vector2(centre.X, min.Y - Radius);
  return new Vector2(centre.X, max.Y + Radius);
 }

 private static float LowestCeiling(Vector2 centre, float oldHead, float newHead, CollisionWorld world, List<Aabb> solids)
 {
  world.Collect(Region(centre, oldHead - Skin, newHead), solids, true);
  float lowest = float.PositiveInfinity;
  foreach (Aabb solid in solids)
  {
   // Only solids whose bottom is at or above the old head count, so walls beside the body are
   // ignored.
   if (solid.Min.Y >= oldHead - Skin && DistanceSq(centre, solid) < 0.09f) lowest = MathF.Min(lowest, solid.Min.Y);
  }
  return lowest;
 }

 private static float GroundUnder(Vector2 centre, float feet, CollisionWorld world, List<Aabb> solids)
 {
  // Probes a thin column under the centre point, reaching ClimbHeight below the feet.
  world.Collect(new Aabb(new Vector3(centre.X - Skin, feet - ClimbHeight, centre.Y - Skin), new Vector3(centre.X + Skin, feet + Skin, centre.Y + Skin)), solids, true);
  float highest = float.NegativeInfinity;
  foreach (Aabb solid in solids)
  {
   // A solid counts only if it contains the centre point itself, not just some part of the
   // footprint.
   if (solid.Max.Y <= feet + Skin && DistanceSq(centre, solid) == 0f) highest = MathF.Max(highest, solid.Max.Y);
  }
  return highest;
 }

 private static Vector2 SlideAway(Vector2 centre, float feet, CollisionWorld world, List<Aabb> solids)
 {
  // Looks 0.425 around the centre, and 0.180625 is that distance squared.
  world.Collect(new Aabb(new Vector3(centre.X - 0.425f, feet - Skin, centre.Y - 0.425f), new Vector3(centre.X + 0.425f, feet + Height, centre.Y + 0.425f)), solids, true);
  Vector2 push = Vector2.Zero;
  bool blocked = false;
  foreach (Aabb solid in solids)
  {
   float distanceSq = DistanceSq(centre, solid);
   // Tall solids near the body mark it as blocked. Low solids that cover part of the footprint but
   // not the centre add a push away from themselves.
   if (solid.Max.Y > feet + Skin) blocked |= distanceSq < 0.180625f;
   else if (distanceSq > 0f && distanceSq < 0.09f)
    push += Vector2.Normalize(centre - Vector2.Clamp(centre, new Vector2(solid.Min.X, solid.Min.Z), new Vector2(solid.Max.X, solid.Max.Z)));
  }
  // A slide is produced only when nothing near blocks it and some low solid pushes.
  return !blocked && push != Vector2.Zero ? Vector2.Normalize(push) : Vector2.Zero;
 }

 private static float HighestSupport(Vector2 centre, float minTop, float maxTop, CollisionWorld world, List<Aabb> solids)
 {
  world.Collect(Region(centre, minTop, maxTop), solids, true);
  float highest = float.NegativeInfinity;
  foreach (Aabb solid in solids)
  {
   // Takes the highest top within the window whose footprint falls inside the circle.
   if (solid.Max.Y <= maxTop && DistanceSq(centre, solid) < 0.09f) highest = MathF.Max(highest, solid.Max.Y);
  }
  return highest;
 }

 private static Aabb Region(Vector2 centre, float bottom, float top)
  => new(new Vector3(centre.X - Radius, bottom, centre.Y - Radius), new Vector3(centre.X + Radius, top, centre.Y + Radius));

 private static float DistanceSq(Vector2 centre, in Aabb solid)
  => Vector2.DistanceSquared(centre, Vector2.Clamp(centre, new Vector2(solid.Min.X, solid.Min.Z), new Vector2(solid.Max.X, solid.Max.Z)));
}
