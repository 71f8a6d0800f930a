/*
 * Tests panel rectangles in canvas pixels against one another and against the display bounds.
 */
using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>An axis-aligned rectangle in canvas pixels, y pointing down the way the screen is read.</summary>
public readonly record struct UiRect(Vector2 Min, Vector2 Max)
{
    /// <summary>The width and height.</summary>
    public Vector2 Size => Max - Min;

    /// <summary>Whether the two cover any of the same pixels. Touching an edge is not an overlap.</summary>
    public bool Overlaps(UiRect other)
    {
        // The comparisons are strict, so spans 0 to 10 and 10 to 20 on x share an edge and do not
        // overlap.
        return Min.X < other.Max.X && other.Min.X < Max.X && Min.Y < other.Max.Y && other.Min.Y < Max.Y;
    }

    /// <summary>Whether the rectangle lies wholly on a display of that size.</summary>
    public bool Inside(Vector2 display)
    {
        // Edges may lie exactly on the display border and still count as inside.
        return Min.X >= 0 && Min.Y >= 0 && Max.X <= display.X && Max.Y <= display.Y;
    }
}
