/*
 * Defines the per-body result of remote sampling, and a smoother for a walking body's height that
 * keeps its eased height and vertical speed between calls.
 */
using System;
using Game.Core.Physics;

namespace Game.Core.Simulation;

/// <summary>
/// One remote body at the render tick: its entity id, its interpolated state,
/// and whether its buffer had run dry.
/// </summary>
public readonly record struct RemoteSample(int EntityId, CharacterState State, bool Dry);

/// <summary>
/// Smooths a walking body's height: while walking, the height eases toward each
/// new value as a critically damped spring, with the offset capped at 0.3 so the
/// feet keep following the real surface. Entering or leaving a walk snaps.
/// </summary>
public sealed class StepSmoother
{
    /// <summary>The offset's exponential time constant, in seconds.</summary>
    public const float SmoothSeconds = 0.05f;

    private float _y;
    private float _speed;
    private bool _walking;

    /// <param name="y">The vertical the snapshot proposes.</param>
    /// <param name="walking">Whether the body is walking.</param>
    public float Apply(float y, bool walking, float deltaSeconds)
    {
        // The first walking call also snaps, since _walking is still false, so easing starts on
        // the second consecutive walking call.
        if (!walking || !_walking)
        {
            // Entering or leaving a walk adopts the height outright.
            _y = y;
            _speed = 0;
            _walking = walking;
            return y;
        }

        const float angularFrequency = 2f / SmoothSeconds;
        float x = angularFrequency * deltaSeconds;
        // Approximates e^-x for the damped step. At 60 frames per second, x is 40/60, about 0.67,
        // and scale is about 0.51.
        float scale = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        float error = _y - y;
        float change = (_speed + angularFrequency * error) * deltaSeconds;
        _speed = (_speed - angularFrequency * change) * scale;
        _y = y + Math.Clamp((error + change) * scale, -0.3f, 0.3f);
        return _y;
    }
}
