/*
 * Tracks a trailing health-bar marker that jumps up at once, holds after a loss and then drains
 * toward the current value. Update must be called each frame with a rising time.
 */
namespace Game.Core.Presentation;

/// <summary>The white trail behind a health bar: it holds after a loss, then drains down to the current value.</summary>
public sealed class HealthTrail
{
    /// <summary>How long the trail holds after a loss before it starts draining.</summary>
    public const double HoldSeconds = 0.8;

    /// <summary>How fast the trail drains, in bar shares per second.</summary>
    public const float DrainPerSecond = 1.5f;

    double _holdUntil;
    double _last;
    /// <summary>
    /// A value of −1 means no update yet, so the first call just sets the trail to the share.
    /// </summary>
    float _trail = -1;
    float _share = -1;

    /// <param name="share">Current value, zero to one.</param>
    /// <returns>The white trail behind it.</returns>
    public float Update(float share, double now)
    {
        // Any new loss restarts the hold, even while the trail is draining.
        if (_share >= 0 && share < _share)
        {
            _holdUntil = now + HoldSeconds;
        }

        if (_trail < 0 || share >= _trail)
        {
            _trail = share;
        }
        else if (now > _holdUntil)
        {
            // Time before the hold ends is not counted. With trail 1, share 0.4 and the hold
            // ending at 0.8 s, an update at 1.0 s gives 1 − 1.5 × 0.2 = 0.7.
            _trail = Math.Max(share, _trail - DrainPerSecond * (float)(now - Math.Max(_last, _holdUntil)));
        }

        _share = share;
        _last = now;
        return _trail;
    }
}
