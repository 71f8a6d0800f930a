/*
 * Holds the movement constants as an immutable record. Each init-only property writes a private
 * field whose initializer is the default, so an object initializer or with-expression changes only
 * the values it names. Player is the all-default instance, Instant overrides the smoothing, arc
 * and dodge values, and Current selects which one is in use. A few members derive values from the
 * constants: a walk speed scaled by a percentage, the dodge speed, the jump height, and the dodge
 * and invulnerability windows tested against a character's dodge counter.
 */
namespace Game.Core.Physics;

/// <summary>The movement constants of record.</summary>
public sealed record MotorTuning()
{
    /// <summary>The default tuning.</summary>
    public static MotorTuning Player { get; } = new();

    /// <summary>
    /// A tuning with no smoothing: acceleration and deceleration are immediate,
    /// air control is full, the arc is a plain parabola with no terminal speed,
    /// and there is no coyote time and no dodge.
    /// </summary>
    public static MotorTuning Instant { get; } = new()
    {
        AccelSeconds = 0,
        StopSeconds = 0,
        AirControl = 1,
        JumpSpeed = CharacterMotor.JumpSpeed,
        Gravity = CharacterMotor.Gravity,
        FallFactor = 1f,
        ReleaseFactor = 1f,
        ApexFactor = 1f,
        TerminalSpeed = float.PositiveInfinity,
        CoyoteTicks = 0,
        JumpBufferTicks = 1,
        DodgeTicks = 0,
    };

    /// <summary>
    /// The tuning the characters run, server and client alike, so both simulate
    /// the same function on the same floats. A host assigns it once at startup;
    /// switching mid-gameplay desynchronises a client for as long as it believes
    /// the old one.
    /// </summary>
    public static MotorTuning Current { get; set; } = Player;

    /// <summary><b>Speed</b>, metres per second across the ground.</summary>
    public float WalkSpeed {
        // Each property here reads and writes its own readonly field; init accessors run only
        // while the object is being initialised, so a tuning never changes once built.
        get => _walkSpeed;
        init => _walkSpeed = value;
    }

    /// <summary>
    /// moveSpeed is a percentage bonus: 4.5 m/s with 20 gives 4.5 × 1.2 = 5.4 m/s, and −100 gives
    /// zero. The sum is computed in double and cast back to float.
    /// </summary>
    public float WalkSpeedOf(double moveSpeed) => (float)(WalkSpeed * (1 + moveSpeed / 100));

    /// <summary>The sprint factor at full speed.</summary>
    public float SprintFactor {
        get => _sprintFactor;
        init => _sprintFactor = value;
    }

    /// <summary>
    /// <b>Time</b>, seconds to reach a sustained input's full speed: start-up.
    /// </summary>
    public float AccelSeconds {
        get => _accelSeconds;
        init => _accelSeconds = value;
    }

    /// <summary><b>Time</b>, seconds to reach rest with no input held: stopping.</summary>
    public float StopSeconds {
        get => _stopSeconds;
        init => _stopSeconds = value;
    }

    /// <summary>
    /// Dimensionless <b>fraction</b> of the ground acceleration a character who
    /// left the ground still has to steer with. Air control is a fraction of
    /// <i>rate</i>, not of speed, so committing it does not slow a character.
    /// </summary>
    public float AirControl {
        get => _airControl;
        init => _airControl = value;
    }

    /// <summary><b>Speed</b>, metres per second take-off velocity.</summary>
    public float JumpSpeed {
        get => _jumpSpeed;
        init => _jumpSpeed = value;
    }

    /// <summary><b>Acceleration</b>, m/s² pull toward the ground.</summary>
    public float Gravity {
        get => _gravity;
        init => _gravity = value;
    }

    /// <summary>
    /// Dimensionless <b>multiplier</b> on gravity while falling, so the arc
    /// tapers rather than floats.
    /// </summary>
    public float FallFactor {
        get => _fallFactor;
        init => _fallFactor = value;
    }

    /// <summary>
    /// Dimensionless <b>multiplier</b> on gravity while rising <i>without</i>
    /// jump held, so letting go ends a hop.
    /// </summary>
    public float ReleaseFactor {
        get => _releaseFactor;
        init => _releaseFactor = value;
    }

    /// <summary>
    /// <b>Speed</b>, metres per second vertical speed at or under which
    /// <i>holding</i> jump unlocks the full hang: above this a jump rises at
    /// normal gravity, so the unlock reads as reward for having waited out the
    /// peak.
    /// </summary>
    public float ApexSpeed {
        get => _apexSpeed;
        init => _apexSpeed = value;
    }

    /// <summary>
    /// Dimensionless <b>multiplier</b> on gravity while holding jump near the
    /// peak.
    /// </summary>
    public float ApexFactor {
        get => _apexFactor;
        init => _apexFactor = value;
    }

    /// <summary><b>Speed</b>, metres per second cap on a hard fall.</summary>
    public float TerminalSpeed {
        get => _terminalSpeed;
        init => _terminalSpeed = value;
    }

    /// <summary>
    /// <b>Time</b>, in ticks a walk-off keeps the jump available, so a jump
    /// pressed just after leaving a ledge still happens.
    /// </summary>
    public int CoyoteTicks {
        get => _coyoteTicks;
        init => _coyoteTicks = value;
    }

    /// <summary>
    /// <b>Time</b>, in ticks a jump press survives to fire on landing.
    /// </summary>
    public int JumpBufferTicks {
        get => _jumpBufferTicks;
        init => _jumpBufferTicks = value;
    }

    /// <summary><b>Distance</b>, metres a completed dodge travels.</summary>
    public float DodgeDistance {
        get => _dodgeDistance;
        init => _dodgeDistance = value;
    }

    /// <summary><b>Time</b>, in ticks a dodge runs for.</summary>
    public int DodgeTicks {
        get => _dodgeTicks;
        init => _dodgeTicks = value;
    }
    /// <summary>
    /// Marks the tail of the dodge counter after the burst; Dodging is true only while the counter
    /// stays above this value.
    /// </summary>
    public int DodgeCooldownTicks {
        get => _dodgeCooldownTicks;
        init => _dodgeCooldownTicks = value;
    }
    /// <summary>
    /// Counted from the burst's start: with the defaults the counter must exceed 11 + 27 − 8 = 30
    /// for Invulnerable to hold.
    /// </summary>
    public int DodgeInvulnerableTicks {
        get => _dodgeInvulnerableTicks;
        init => _dodgeInvulnerableTicks = value;
    }

    /// <summary>
    /// <b>Speed</b>, metres per second a dodge moves at to cover
    /// <see cref="DodgeDistance"/> in <see cref="DodgeTicks"/> at 30 ticks a
    /// second; zero when there is no dodge.
    /// </summary>
    public float DodgeSpeed => DodgeTicks <= 0 ? 0 : DodgeDistance * Simulation.FixedTick.Rate / DodgeTicks;

    /// <summary>
    /// Whether a character is mid-dodge: true while
    /// <see cref="CharacterState.DodgeTicks"/> is still above the cooldown tail;
    /// the tail after the burst is not a dodge.
    /// </summary>
    public bool Dodging(in CharacterState state) => state.DodgeTicks > DodgeCooldownTicks;

    /// <summary>
    /// Whether a character is invulnerable: during the first
    /// <see cref="DodgeInvulnerableTicks"/> of a dodge.
    /// </summary>
    public bool Invulnerable(in CharacterState state) =>
        state.DodgeTicks > DodgeTicks + DodgeCooldownTicks - DodgeInvulnerableTicks;

    /// <summary>The height the arc reaches: v²/2g.</summary>
    public float JumpHeight => JumpSpeed * JumpSpeed / (2 * Gravity);

    /// <summary>
    /// These are the defaults for Player and for any value an initializer leaves out; Instant, for
    /// instance, keeps this walk speed and sprint factor.
    /// </summary>
    private readonly float _walkSpeed = 4.5f;

    private readonly float _sprintFactor = 1.4f;

    private readonly float _accelSeconds = 0.1f;

    private readonly float _stopSeconds = 0.07f;

    private readonly float _airControl = 0.65f;

    /// <summary>
    /// With this and the gravity below, JumpHeight is 7.8² / (2 × 24.4) ≈ 1.25 m; Instant's 6.2 and
    /// 20 give about 0.96 m.
    /// </summary>
    private readonly float _jumpSpeed = 7.8f;

    private readonly float _gravity = 24.4f;

    private readonly float _fallFactor = 1.7f;

    private readonly float _releaseFactor = 2.5f;

    private readonly float _apexSpeed = 1;

    private readonly float _apexFactor = 0.6f;

    /// <summary>
    /// Instant uses positive infinity in place of this 24 m/s cap.
    /// </summary>
    private readonly float _terminalSpeed = 24;

    /// <summary>
    /// At 30 ticks a second, 3 coyote ticks last 0.1 s and 4 buffer ticks about 0.13 s.
    /// </summary>
    private readonly int _coyoteTicks = 3;

    private readonly int _jumpBufferTicks = 4;

    private readonly float _dodgeDistance = 4;

    /// <summary>
    /// An 11-tick dodge over 4 m gives DodgeSpeed = 4 × 30 / 11 ≈ 10.9 m/s; Instant's zero ticks
    /// give 0 instead of a division by zero.
    /// </summary>
    private readonly int _dodgeTicks = 11;

    private readonly int _dodgeCooldownTicks = 27;

    private readonly int _dodgeInvulnerableTicks = 8;
}
