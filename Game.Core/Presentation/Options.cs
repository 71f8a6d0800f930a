/*
 * Immutable records that carry the player's video, control and audio choices from the menu to the
 * client. VideoSettings also lists the offered choices, with 0 meaning Full render distance and
 * Unlimited frame rate. ControlSettings.KeyOf returns the saved scancode and falls back to
 * KeyBindings.Default when none is saved or the saved one is blank. AudioSettings holds one
 * percent value per mixer channel.
 */
using System.Text.Json.Serialization;

namespace Game.Core.Presentation;

/// <summary>Video settings handed from the menu to the client and used next time the window is (re)created.</summary>
public sealed record VideoSettings(
    WindowMode Mode = WindowMode.Windowed,
    int Width = 1280,
    int Height = 720,
    bool VSync = true,
    int RenderDistance = 0,
    int FpsLimit = 0)
{
    /// <summary>Render distance in metres, least to most; 0 = Full.</summary>
    public static readonly int[] RenderDistances = [96, 160, 256, 0];

    /// <summary>Redraw cap in fps, least to most; 0 = Unlimited.</summary>
    public static readonly int[] FpsLimits = [30, 60, 120, 144, 240, 0];

    /// <summary>
    /// The offered window sizes, smallest first; the first entry matches the default Width and
    /// Height.
    /// </summary>
    public static readonly (int Width, int Height)[] Resolutions = [(1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160)];
}

/// <summary>Control settings: a scancode per action (absent or blank scancodes fall back to
/// <see cref="KeyBindings.Default"/>) and the free-look mouse.</summary>
public sealed record ControlSettings(
    IReadOnlyDictionary<InputAction, string>? Keys = null,
    float MouseSensitivity = 1f,
    bool InvertY = false)
{
    /// <summary>The scancode bound to <paramref name="action"/>: the saved one, or its default.</summary>
    public string KeyOf(InputAction action) =>
        Keys is not null && Keys.TryGetValue(action, out string? key) && !string.IsNullOrWhiteSpace(key)
            ? key : KeyBindings.Default[action];
}

/// <summary>Audio settings: one percent knob per mixer channel.</summary>
public sealed record AudioSettings(
    int Master = 80,
    int Music = 60,
    int Effects = 80,
    int Interface = 70);
