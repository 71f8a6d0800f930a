/*
 * Chooses which screen-space label rectangles to draw and how opaque each is. Labels beyond
 * MaxMetres are dropped first, and the rest are visited nearest first. Each label is kept only
 * when its rectangle overlaps none already kept, so a nearer label always wins over a farther one.
 * Kept labels are returned as input indices paired with an alpha.
 */
using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>Picks which name labels to show so that none overlap: nearest first, each kept only
/// if its rectangle is clear of those already kept, and fading with distance.</summary>
public static class CrowdLabels
{
    public const float MaxMetres = 40f;             // Labels farther than this are never shown.
    public const float ClearMetres = 12f;           // Labels up to this distance are fully opaque.
    public const float FarAlpha = 0.35f;            // Opacity at MaxMetres.

    public static IReadOnlyList<(int Index, float Alpha)> Choose(
        IReadOnlyList<(Vector2 Min, Vector2 Max, float Distance)> labels)
    {
        ArgumentNullException.ThrowIfNull(labels);

        List<(int Index, float Alpha)> chosen = [];
        foreach (int index in Enumerable.Range(0, labels.Count).Where(i => labels[i].Distance <= MaxMetres).OrderBy(i => labels[i].Distance))
        {
            (Vector2 min, Vector2 max, float labelDistance) = labels[index];
            // The overlap test is strict, so rectangles that only share an edge both stay.
            if (!chosen.Exists(c => labels[c.Index].Min.X < max.X && min.X < labels[c.Index].Max.X
                && labels[c.Index].Min.Y < max.Y && min.Y < labels[c.Index].Max.Y))
            {
                // At 26 m the falloff is (26 − 12) / 28 = 0.5, so the alpha is 1 − 0.5 × 0.65 =
                // 0.675.
                float falloff = Math.Clamp((labelDistance - ClearMetres) / (MaxMetres - ClearMetres), 0, 1);
                chosen.Add((index, 1 - falloff * (1 - FarAlpha)));
            }
        }
        return chosen;
    }
}
