/*
 * Defines the per-tick input the motor reads and the state it carries from one tick to the next.
 * Both are immutable records, so Step always returns a new state and never edits the old one.
 */
using System.Numerics;

namespace Game.Core.Physics;

/// <summary>One fixed step's input: move axes, jump, view yaw, sprint, dodge and a lunge offset.</summary>
public readonly record struct MoveInput(sbyte Forward, sbyte Right, bool Jump, float Yaw, bool Sprint = false, bool Dodge = false, Vector2 Lunge = default)
{
 public sbyte Forward { get; init; } = Forward;
 public sbyte Right { get; init; } = Right;
 public bool Jump { get; init; } = Jump;
 public float Yaw { get; init; } = Yaw;
 public bool Sprint { get; init; } = Sprint;
 public bool Dodge { get; init; } = Dodge;
 /// <summary>
 /// Added straight to the position each tick, cut to MaxLungeStep, and exempt from the wall
 /// velocity clamp.
 /// </summary>
 public Vector2 Lunge { get; init; } = Lunge;
}

/// <summary>Everything the motor remembers between ticks.</summary>
public readonly record struct CharacterState(Vector3 Position, Vector3 Velocity, bool Grounded, float Yaw, byte AirTicks = 0, byte JumpTicks = 0, byte DodgeTicks = 0)
{
 /// <summary>
 /// The position of the feet; the eye sits EyeHeight above it.
 /// </summary>
 public Vector3 Position { get; init; } = Position;
 public Vector3 Velocity { get; init; } = Velocity;
 public bool Grounded { get; init; } = Grounded;
 public float Yaw { get; init; } = Yaw;
 /// <summary>
 /// Ticks since the character was last grounded; 255 right after a jump.
 /// </summary>
 public byte AirTicks { get; init; } = AirTicks;
 public byte JumpTicks { get; init; } = JumpTicks;
 /// <summary>
 /// Counts down through the dash and then the cooldown, and a new dodge starts only at zero.
 /// </summary>
 public byte DodgeTicks { get; init; } = DodgeTicks;
}
