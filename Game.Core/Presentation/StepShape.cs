/*
 * Builds a stepped outline as a list of horizontal rectangles. Fit works out how many steps a rect
 * can take, Bands lays out the rungs, and Framed makes a matching outer and inner pair for a
 * bordered surface. Clip trims any rung list to a vertical slice. Every method returns fresh
 * arrays and keeps no state.
 */
using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>Stepped rounded corners: a stack of rectangles, each one unit narrower than the last,
/// ramping the corner over a few steps instead of turning it as one.</summary>
public static class StepShape
{
    /// <summary>The smallest corner ramp.</summary>
    public const int Small = 1;

    /// <summary>The corner ramp for ordinary surfaces such as tooltips and toasts.</summary>
    public const int Tile = 2;

    /// <summary>The corner ramp for window chrome.</summary>
    public const int Window = 3;

    /// <summary>The step count a rect of this size can actually wear - the deepest ramp that leaves its
    /// middle rung non-empty, clamped at the caller's ask and never below zero.</summary>
    public static int Fit(UiRect rect, int steps, float unit)
    {
        float side = MathF.Min(rect.Size.X, rect.Size.Y);
        int fit = Math.Max(0, steps);
        // The ramp shrinks until the two ramps together leave at least one unit of side. With side
        // 20, unit 4 and steps 3, 24 > 16 drops the ramp to 2; 16 is not above 16, so 2 stays and
        // leaves a 4-unit middle. The 1e-4 slack keeps float rounding from dropping a step that
        // fits exactly.
        while (fit > 0 && 2 * fit * unit > side - unit + 1e-4f) { fit--; }
        return fit;
    }

    /// <summary>The rungs from top to bottom: inside <paramref name="rect"/> every corner is cut back one
    /// unit per rung, and the full-width middle band sits between the top and bottom rungs. A ramp that
    /// does not fit at all gives the rect itself as the one band.</summary>
    public static UiRect[] Bands(UiRect rect, int steps, float unit)
    {
        int ramp = Fit(rect, steps, unit);
        if (ramp == 0) { return new[] { rect }; }

        // Rung i from the top is mirrored at index 2*ramp - i from the bottom, with the middle
        // band at index ramp. For ramp 2 on a 40 by 20 rect at unit 4, the rungs span x 8..32,
        // 4..36, 0..40, 4..36 and 8..32.
        var bands = new UiRect[2 * ramp + 1];
        float left = rect.Min.X;
        float top = rect.Min.Y;
        float right = rect.Max.X;
        float bottom = rect.Max.Y;
        for (int i = 0; i < ramp; i++)
        {
            // The outermost rung (i = 0) is cut deepest, ramp units in from each side; each rung
            // nearer the middle is cut one unit less.
            float cut = (ramp - i) * unit;
            // Top rungs shrink as they go up; bottom rungs shrink as they go down. Adjacent edges stay
            // on a unit boundary so every band remains one finite rect.
            bands[i] = new UiRect(
                new Vector2(left + cut, top + i * unit),
                new Vector2(right - cut, top + (i + 1) * unit));
            bands[2 * ramp - i] = new UiRect(
                new Vector2(left + cut, bottom - (i + 1) * unit),
                new Vector2(right - cut, bottom - i * unit));
        }
        // The middle band fills the full width between the last top rung and the first bottom
        // rung, so together the rungs tile the rect's height with no gap or overlap.
        bands[ramp] = new UiRect(
            new Vector2(left, top + ramp * unit),
            new Vector2(right, bottom - ramp * unit));
        return bands;
    }

    /// <summary><paramref name="rect"/>'s corner ramp and the ramp of the same rect inset by
    /// <paramref name="frame"/>. The step count is fitted to the inset rect, so one count serves both.</summary>
    public static (UiRect[] Ramp, UiRect[] Framed) Framed(UiRect rect, int steps, float unit, float frame)
    {
        var framed = Inset(rect, frame);
        // The inset rect is the smaller one, so a count that fits it also fits the outer rect, and
        // Bands cuts it no further for either.
        int ramp = Fit(framed, steps, unit);
        return (Bands(rect, ramp, unit), Bands(framed, ramp, unit));
    }

    /// <summary>
    /// Every edge moves inward by by, so each side shrinks by twice that; a negative value grows
    /// the rect.
    /// </summary>
    public static UiRect Inset(UiRect rect, float by) =>
        new(rect.Min + new Vector2(by), rect.Max - new Vector2(by));

    /// <summary>The rungs of <paramref name="bands"/> clipped into the horizontal band
    /// <paramref name="minY"/>..<paramref name="maxY"/>. A rung that does not reach the band disappears;
    /// the others keep their order.</summary>
    public static UiRect[] Clip(IReadOnlyList<UiRect> bands, float minY, float maxY)
    {
        var clipped = new List<UiRect>(bands.Count);
        foreach (var band in bands)
        {
            float top = MathF.Max(band.Min.Y, minY);
            float bottom = MathF.Min(band.Max.Y, maxY);
            // The strict comparison drops rungs that only touch the slice edge. X extents are kept
            // unchanged.
            if (bottom > top)
            {
                clipped.Add(new UiRect(new Vector2(band.Min.X, top), new Vector2(band.Max.X, bottom)));
            }
        }
        return clipped.ToArray();
    }
}
