/*
 * Turns the player's feet and movement into what the camera adds on top of them: a smoothed pivot,
 * a landing dip, decaying trauma that drives the shake, a field-of-view kick from speed, and a
 * boom length that snaps in and eases out. Follow is the once-per-frame driver. It stores the
 * frame's delta, advances the clocks that Shake, Dip and Boom read, and detects the air-to-ground
 * change that starts a dip. Call Follow before Boom in a frame so Boom lets the boom out by this
 * frame's delta.
 */
using System;
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Presentation;

/// First person with no model to look out of: the rig follows the feet, the look
/// angles are the player's own, and everything added here is spring, dip and trauma that
/// decays. Presentation and never simulation - no test needs this class, and a fixture that
/// does is holding the wrong line.
public sealed class CameraRig
{
    /// A step past this is a teleport, not a step up: snap.
    public const float SnapMetres = 8f;

    /// Trauma paid back per second. Readable, not damping.
    public const float TraumaPerSecond = 1.5f;

    /// A hit - you, or your bond.
    public const float HitTrauma = 0.5f;

    /// The shake at full trauma: ~ +-3 degrees of yaw and of pitch and +-2 degrees of roll.
    /// Authored, not defaulted.
    public const float ShakeYaw = 0.05235988f;
    public const float ShakePitch = 0.05235988f;
    public const float ShakeRoll = 0.034906585f;

    /// The shake's travel at full trauma, in metres: a few centimetres, never more.
    public const float ShakeMetres = 0.05f;

    /// FOV's own closing time, independent of the body follow's. The kick is a sensation of
    /// speed, not damping.
    public const float FovHalfLife = 0.05f;

    /// Impact dip: a fall this fast or faster (m/s) starts one, anything else is the ordinary
    /// step of stairs and the body follow.
    public const float DipFromSpeed = 6f;

    /// How long the dip takes to reach its depth, and the fall height that counts as a hard
    /// landing. Both authored.
    public const float DipSeconds = 0.08f;
    public const float HardLandingMetres = 3f;

    /// <summary>
    /// Null until the first Follow, which sets the pivot straight to the feet.
    /// </summary>
    private Vector3? _pivot;
    private float _trauma;
    private float _time;
    /// <summary>
    /// Infinite until the first Follow, so a Boom call before then moves straight to the clear
    /// length instead of easing out.
    /// </summary>
    private float _delta = float.PositiveInfinity;
    private float _fovKick;
    /// <summary>
    /// Negative means no boom has been computed yet, so the first Boom call takes the clear length
    /// as it is.
    /// </summary>
    private float _boom = -1f;
    /// <summary>
    /// The last downward speed seen while airborne, in m/s; it is zero when the body was rising.
    /// </summary>
    private float _fallSpeed;
    private float _dipMetres;
    /// <summary>
    /// Infinite means no dip has started, and Dip then reads 0; Land resets it to 0 to start one.
    /// </summary>
    private float _dipTime = float.PositiveInfinity;
    /// <summary>
    /// Starts true so that a body already grounded on the first frame does not count as landing.
    /// </summary>
    private bool _grounded = true;

    /// Where the rig's pivot is now: the feet if it has followed nothing yet.
    public Vector3 Pivot(Vector3 feet) => _pivot ?? feet;

    /// The decaying scalar every shake is a function of; 0 in silence.
    public float Trauma => _trauma;

    /// The addition to the configured FOV, in radians: sprinting and dodging widen it.
    public float FovKick => _fovKick;

    /// The landing dip, in metres, to take off the eye's height; 0 when there is none.
    public float Dip
    {
        get
        {
            // With t the time since landing, the factor t/T·e^(1−t/T) is 0 at t=0, exactly 1 at
            // t=DipSeconds, and about 0.74 at twice DipSeconds, so the full depth arrives at
            // DipSeconds.
            if (!float.IsFinite(_dipTime))
            {
                return 0f;
            }
            // An impulse that reaches the full dip after DipSeconds and eases back to rest.
            return _dipMetres * (_dipTime / DipSeconds) * MathF.Exp(1f - _dipTime / DipSeconds);
        }
    }

    /// Paid back over time, so the shake decays even in silence; held within [0, 1].
    public void AddTrauma(float amount) => _trauma = Math.Clamp(_trauma + amount, 0f, 1f);

    /// Close the gap from each pivot axis by CameraTuning's rates, advance the pay-back of
    /// trauma and the impact dips, close the FOV kick towards the right target for the moment.
    /// Time, .NET and IO are read in no part of this - the frame's delta is what
    /// arrives.
    public void Follow(Vector3 feet, in CharacterState state, float deltaSeconds)
    {
        var tuning = CameraTuning.Current;
        var motor = MotorTuning.Current;
        _delta = deltaSeconds;
        _time += deltaSeconds;
        _dipTime += deltaSeconds;
        // At 1.5 per second, full trauma drains to zero in about 0.67 s.
        _trauma = MathF.Max(0f, _trauma - TraumaPerSecond * deltaSeconds);
        // The pivot glides only when one exists and the feet are within SnapMetres (8 m);
        // otherwise it jumps to the feet.
        if (_pivot is { } pivot && !(Vector3.DistanceSquared(pivot, feet) > SnapMetres * SnapMetres))
        {
            // A closing, not a copy: the body moves between head-capture steps and the eye
            // should glide through the gap at render rate, not snap to the physics rate.
            float horizontal = Closing(deltaSeconds, tuning.FollowHalfLife);
            // In the air the vertical axis uses its own half-life, so jumps and falls can be
            // followed at a different rate from the ground.
            float vertical = Closing(deltaSeconds, state.Grounded ? tuning.FollowHalfLife : tuning.AirHalfLife);
            _pivot = new Vector3(
                pivot.X + (feet.X - pivot.X) * horizontal,
                pivot.Y + (feet.Y - pivot.Y) * vertical,
                pivot.Z + (feet.Z - pivot.Z) * horizontal);
        }
        else
        {
            _pivot = feet;
        }
        // The fall is the speed at the frame the body was last seen airborne; that is the
        // number that lands.
        if (!state.Grounded)
        {
            // Only the downward part of the velocity counts, so a rising body stores 0.
            _fallSpeed = MathF.Max(0f, -state.Velocity.Y);
        }
        else if (!_grounded)
        {
            // Runs once, on the first grounded frame after air, with the speed from the last
            // airborne frame.
            Land(_fallSpeed, tuning, motor);
        }
        _grounded = state.Grounded;
        float horizontalSpeed = new Vector2(state.Velocity.X, state.Velocity.Z).Length();
        // Sprint runs from 0 at walk speed to 1 at sprint speed; for example, walk 4 m/s with
        // factor 1.5 gives a span of 2, so a speed of 5 m/s reads as 0.5.
        float sprintSpeed = motor.WalkSpeed * (motor.SprintFactor - 1f);
        float sprint = sprintSpeed <= 0f ? 0f : Math.Clamp((horizontalSpeed - motor.WalkSpeed) / sprintSpeed, 0f, 1f);
        // The dash fraction picks up where sprint ends and reaches 1 at DodgeSpeed; a non-positive
        // span turns it off.
        float dashSpeed = motor.DodgeSpeed - motor.WalkSpeed * motor.SprintFactor;
        float dash = dashSpeed <= 0f
            ? 0f
            : Math.Clamp((horizontalSpeed - motor.WalkSpeed * motor.SprintFactor) / dashSpeed, 0f, 1f);
        // In degrees: at full sprint alone this is SprintFovDegrees, and at full dash it climbs to
        // DodgeFovDegrees.
        float kick = sprint * tuning.SprintFovDegrees + dash * (tuning.DodgeFovDegrees - tuning.SprintFovDegrees);
        // Converts to radians and closes half the gap every FovHalfLife; for example, a 0.05 s
        // frame moves the kick halfway to its target.
        _fovKick += (kick * MathF.PI / 180f - _fovKick) * Closing(deltaSeconds, FovHalfLife);
    }

    /// The boom length for this frame: drawn in at once to what is clear, and let back out
    /// towards it at the full length per BoomOutSeconds.
    public float Boom(float clear, float full)
    {
        float outSeconds = CameraTuning.Current.BoomOutSeconds;
        // It snaps in when there is no earlier value, when the clear length is shorter than the
        // current boom, or when BoomOutSeconds is not positive. Otherwise it grows at
        // full/BoomOutSeconds per second, capped at the clear length. For example, full 4 and 0.5
        // s give 8 m/s, about 0.13 m per 16 ms frame.
        _boom = _boom < 0f || clear <= _boom || outSeconds <= 0f ? clear : MathF.Min(clear, _boom + full / outSeconds * _delta);
        return _boom;
    }

    /// Yaw, pitch and roll additions and a positional offset for this instant. Decays for
    /// free, because every term is multiplied by the same squared trauma. Reduced motion
    /// quarters the amplitude.
    public (float Yaw, float Pitch, float Roll, Vector3 Offset) Shake(bool reduced)
    {
        // Squaring makes small trauma quiet: 0.5 trauma gives a quarter of the amplitude.
        float amplitude = _trauma * _trauma * CameraTuning.Current.ShakeScale * (reduced ? 0.25f : 1f);
        if (amplitude <= 0f)
        {
            // With no trauma, all three angles and the offset are zero.
            return default;
        }
        // Each axis reads its own noise channel, so the angles and offsets move independently.
        return (
            amplitude * ShakeYaw * Noise(0),
            amplitude * ShakePitch * Noise(1),
            amplitude * ShakeRoll * Noise(2),
            amplitude * ShakeMetres * new Vector3(Noise(3), Noise(4), Noise(5)));
    }

    /// Begin (or renew) the landing impulse for a recent fall, and pay trauma in when the fall
    /// was a hard one.
    private void Land(float fallSpeed, CameraTuning tuning, MotorTuning motor)
    {
        // A fall slower than DipFromSpeed leaves the dip and the trauma as they were.
        if (fallSpeed < DipFromSpeed)
        {
            return;
        }
        // Half the tuning's dip at the threshold, rising to the whole of it at the speed of a
        // hard landing (capped at terminal speed).
        float breakpoint = MathF.Min(motor.TerminalSpeed, MathF.Sqrt(2f * motor.Gravity * motor.FallFactor * HardLandingMetres));
        // With that breakpoint, a landing at 8.5 m/s gives (8.5−6)/4.95 ≈ 0.5, which makes the dip
        // about three quarters of LandingDipMetres.
        _dipMetres = tuning.LandingDipMetres * (0.5f + 0.5f * Math.Clamp((fallSpeed - DipFromSpeed) / (breakpoint - DipFromSpeed), 0f, 1f));
        // Restarting the clock renews a dip that is already running.
        _dipTime = 0f;
        if (fallSpeed >= breakpoint)
        {
            // Hard landings add 0.15 trauma at the breakpoint, rising to 0.4 at terminal speed;
            // the floor of 1 keeps the divisor nonzero when the breakpoint equals terminal speed.
            AddTrauma(0.15f + 0.25f * Math.Clamp((fallSpeed - breakpoint) / MathF.Max(motor.TerminalSpeed - breakpoint, 1f), 0f, 1f));
        }
    }

    /// The fraction of the remaining gap closed this frame for a half-life of this many
    /// seconds; 1 when there is none.
    private static float Closing(float seconds, float halfLife) => halfLife <= 0f ? 1f : 1f - MathF.Pow(2f, -seconds / halfLife);

    /// Roughly in [-1, 1], different per channel, and a function of time alone - never a new
    /// phase draw from a generator.
    private float Noise(int channel) => 0.6f * MathF.Sin(_time * 71f + channel * 2.1f) + 0.4f * MathF.Sin(_time * 113f + channel * 4.7f);
}
