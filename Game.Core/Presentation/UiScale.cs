/*
 * Computes a menu scale from the screen size, rounded to quarter steps and never below one half.
 */
namespace Game.Core.Presentation;

/// <summary>
/// how much larger a menu is drawn than the base measurements, fitted to the smaller of the
/// screen's two ratios to them.
/// </summary>
public static class UiScale
{
    public const float BaseWidth = 1280;
    public const float BaseHeight = 720;

    /// <summary>
    /// the viewport's fit rounded down to a quarter and floored at a half, times the factor and
    /// rounded to a quarter; one for a screen with no size.
    /// </summary>
    public static float For(int pixelWidth, int pixelHeight, float factor = 1f)
    {
        // a zero or negative size gives 1 instead of dividing into a useless fit.
        if (pixelWidth <= 0 || pixelHeight <= 0) return 1;

        // e.g. 800x600 gives min(0.625, 0.833) = 0.625, floored to 0.5.
        var fit = MathF.Min(pixelWidth / BaseWidth, pixelHeight / BaseHeight);
        var viewport = MathF.Max(0.5f, MathF.Floor(fit * 4) / 4);

        // e.g. 1920x1080 with factor 1.25: 1.5 × 1.25 = 1.875, times 4 is 7.5, which MathF.Round
        // takes to the even 8, giving 2.
        return MathF.Max(0.5f, MathF.Round(viewport * factor * 4) / 4);
    }
}
