/*
 * Maps points both ways between map and screen around the viewport middle, and derives new
 * immutable views by panning, pointer-anchored zoom, bounds clamping or fitting.
 */
using System;
using System.Numerics;

namespace Game.Core.Presentation;

public readonly record struct MapView(Vector2 Centre, float Zoom)
{
    public Vector2 ToScreen(Vector2 point, UiRect viewport) => Middle(viewport) + (point - Centre) * Zoom;
    public Vector2 ToMap(Vector2 screen, UiRect viewport) => Centre + (screen - Middle(viewport)) / Zoom;
    public MapView Panned(Vector2 by) => this with { Centre = Centre - by / Zoom };

    public MapView ZoomedAt(Vector2 at, UiRect viewport, float factor, float min, float max)
    {
        var zoom = Math.Clamp(Zoom * factor, min, float.Max(min, max));
        // Solving ToScreen for the centre keeps the map point under the pointer fixed on screen at
        // the new zoom.
        return new MapView(ToMap(at, viewport) - (at - Middle(viewport)) / zoom, zoom);
    }

    public MapView Within(UiRect bounds) => this with { Centre = Vector2.Clamp(Centre, bounds.Min, bounds.Max) };

    public static MapView Fit(UiRect bounds, UiRect viewport, float min, float max) =>
        new((bounds.Min + bounds.Max) / 2, Math.Clamp(Scale(bounds.Size, viewport.Size), min, float.Max(min, max)));

    /// <summary>
    /// Leaves 48 units of margin per axis; for example, size 100x50 in viewport 248x148 gives
    /// min(200/100, 100/50) = 2.
    /// </summary>
    public static float Scale(Vector2 size, Vector2 viewport) => float.Max(0.001f,
        float.Min((viewport.X - 48) / float.Max(1, size.X), (viewport.Y - 48) / float.Max(1, size.Y)));

    static Vector2 Middle(UiRect viewport) => (viewport.Min + viewport.Max) / 2;
}
