/*
 * Holds the durations and distances of window and toast motion, along with two pure curves.
 * EaseOut maps the time since a start to a progress from 0 to 1, and Count moves a displayed
 * number toward its target each frame. Neither keeps state: callers pass the elapsed time or the
 * frame's delta on each call.
 */
namespace Game.Core.Presentation;

/// <summary>
/// The interface's motion, as curves the renderer applies. Everything here is pure arithmetic of
/// "seconds since it began".
/// </summary>
public static class UiMotion
{
    /// <summary>How long a window takes to open.</summary>
    public const double OpenSeconds = 0.16;

    /// <summary>How long a toast takes to arrive: long enough that it reads as "arrived", short enough
    /// to stay out of the way.</summary>
    public const double ToastInSeconds = 0.22;

    /// <summary>How long a toast takes to leave.</summary>
    public const double ToastOutSeconds = 0.35;

    /// <summary>A window starts this many reference pixels below its place and climbs the last stretch
    /// as it opens - far smaller than a toast's travel.</summary>
    public const float OpenRise = 12f;

    /// <summary>The distance a toast slides while arriving or leaving, named so the renderer's lerp reads
    /// as a constant rather than a number picked at a call site.</summary>
    public const float ToastSlide = 48f;

    /// <summary>Cubic ease-out from a start instant: most of the travel happens early and the end is a
    /// settle. <paramref name="since"/> is seconds since the surface was told to open; clamped so a
    /// surface asked about before it opened (or long after) holds steady instead of going negative or
    /// overshooting.</summary>
    public static float EaseOut(double since, double seconds)
    {
        // Halfway through (t = 0.5), f is 0.5 and the progress is 0.875.
        float t = (float)Math.Clamp(since / seconds, 0.0, 1.0);
        float f = 1f - t;
        return 1f - f * f * f;  // = 1 - (1 - t)^3
    }

    /// <summary>A shown value eases toward its target, so a change reads as a motion rather than a
    /// jump. Exponential rather than lerp: a fixed fraction per second is the same decay at any frame
    /// rate. It snaps to target once within half a unit, so a settled value stops changing.</summary>
    public static double Count(double shown, double target, double seconds)
    {
        const double rate = 12d;
        // The rate is 12 per second, so over a 0.1 s step the gap keeps exp(-1.2), about 30%, and
        // a value moving from 0 toward 100 shows about 69.9. The same total time taken in smaller
        // steps lands on the same value.
        double next = target + (shown - target) * Math.Exp(-rate * seconds);
        // Without the snap the value would approach the target forever and never equal it.
        return Math.Abs(next - target) < 0.5 ? target : next;
    }
}
