/*
 * Converts between reference pixels and actual pixels at a display scale, so grid steps and rect
 * edges fall on whole actual pixels.
 */
using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>The reference grid's only unit: the voxel, four reference pixels wide. The UI paints at
/// <c>scale</c> actual pixels per reference pixel.</summary>
public static class UiGrid
{
    /// <summary>
    /// At scale 1.3 a voxel is 5.2 actual pixels, rounded to 5, so Unit gives about 3.846 reference
    /// pixels. At scale 0.1 the rounding gives 0, and the floor of one pixel applies.
    /// </summary>
    public const float Voxel = 4f;

    /// <summary>Whole actual pixels per voxel at the given scale, never fewer than one - so a voxel sits
    /// on no fractional actual pixel.</summary>
    public static float VoxelPixels(float scale) => MathF.Max(1f, MathF.Round(Voxel * scale, MidpointRounding.AwayFromZero));

    /// <summary>The grid's one step, in reference pixels: the voxel as the actual-pixel rounding leaves it.</summary>
    public static float Unit(float scale) => VoxelPixels(scale) / scale;

    /// <summary>Rounds a reference position to the nearest whole actual pixel at the given scale, so the
    /// layout stays crisp at fractional scales. Rounding is <c>AwayFromZero</c> so a centred rect's edges
    /// round consistently.</summary>
    public static float Snap(float value, float scale) =>
        MathF.Round(value * scale, MidpointRounding.AwayFromZero) / scale;

    /// <summary>
    /// Each edge snaps on its own, so the width can change by up to one actual pixel. At scale 1.5,
    /// 10.3 becomes 15.45, rounds to 15 and returns 10.
    /// </summary>
    public static UiRect Snap(UiRect rect, float scale) => new(
        new Vector2(Snap(rect.Min.X, scale), Snap(rect.Min.Y, scale)),
        new Vector2(Snap(rect.Max.X, scale), Snap(rect.Max.Y, scale)));
}
