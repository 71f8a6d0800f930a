/*
 * Lays out a segmented heads-up bar. Cells splits a rect into equal cells with gaps between them,
 * and Filled reuses those cells to cover a fraction as whole cells from the left plus at most one
 * partial cell. Fraction turns a value and a maximum into the clamped [0, 1] input that Filled
 * expects.
 */
using System;
using System.Collections.Generic;

namespace Game.Core.Presentation;

/// The divided bars (exceptions to the drawing primitive): fixed cells with an
/// authored cell-space between them, and a fill that states a fraction of whole cells with at
/// most one cell partial, from the left. Render-derived resources and vital signs - the design
/// reads them exactly, so the frame says exactly.
public static class CellBar
{
    /// A fraction in [0, 1]; a non-positive maximum or a NaN value is empty, never filled.
    public static float Fraction(float value, float max) => max <= 0f || float.IsNaN(value / max)
        ? 0f
        : Math.Clamp(value / max, 0f, 1f);

    /// The rects of the cells, left to right: equal widths, the whole rect used, the gap
    /// between, nothing before the first or after the last (a kind exception; gap
    /// counts stay authored).
    public static UiRect[] Cells(UiRect rect, int cells, float gap)
    {
        // Zero or negative cell counts throw, so the width division below always has a positive
        // divisor.
        ArgumentOutOfRangeException.ThrowIfLessThan(cells, 1);
        // A negative width is treated as zero, which makes every cell zero-width instead of
        // inverted.
        float width = MathF.Max(0f, rect.Size.X);
        // A gap may never push the cells off their rect.
        if (cells > 1)
        {
            // The gap is capped so the gaps alone can fill the width, which keeps cellWidth from
            // going negative.
            gap = MathF.Min(gap, width / (cells - 1));
        }
        // For example, a width of 100 with 5 cells and a gap of 4 gives cells (100−16)/5 = 16.8
        // wide, starting every 20.8.
        float cellWidth = (width - (cells - 1) * gap) / cells;
        var result = new UiRect[cells];
        for (int i = 0; i < cells; i++)
        {
            float x = rect.Min.X + i * (cellWidth + gap);
            result[i] = new UiRect(
                new System.Numerics.Vector2(x, rect.Min.Y),
                new System.Numerics.Vector2(x + cellWidth, rect.Max.Y));
        }
        return result;
    }

    /// The filled rects for this fraction: whole cells from the left, at most one partial -
    /// a partial starts at its cell's left edge and states nothing past its share.
    public static UiRect[] Filled(UiRect rect, int cells, float gap, float fraction)
    {
        UiRect[] all = Cells(rect, cells, gap);
        // The fill is counted in cells: 0.45 of 5 cells is 2.25, which is two whole cells and a
        // quarter of the third.
        float filled = float.IsNaN(fraction) ? 0f : Math.Clamp(fraction, 0f, 1f) * cells;
        var result = new List<UiRect>(cells);
        // The loop stops at the first cell the fill does not reach, so an empty fraction returns
        // no rects.
        for (int i = 0; i < cells && filled > i; i++)
        {
            UiRect cell = all[i];
            // Only the last reached cell can get less than 1; that partial cell keeps its left
            // edge and is cut short on the right.
            float part = MathF.Min(1f, filled - i);
            result.Add(part >= 1f
                ? cell
                : new UiRect(cell.Min, new System.Numerics.Vector2(cell.Min.X + part * cell.Size.X, cell.Max.Y)));
        }
        return result.ToArray();
    }
}
