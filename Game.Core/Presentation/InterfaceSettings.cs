namespace Game.Core.Presentation;

/// <summary>
/// how the games own ui is drawn: scale and text size as multipliers, and the rarity marks and
/// reduced shake options.
/// </summary>
public sealed record InterfaceSettings(float UiScale = 1f, float TextScale = 1f,
    bool RarityMarks = false, bool ReducedShake = false)
{
    /// <summary>the presets the options screen cycles.</summary>
    public static readonly float[] UiScales = [0.75f, 1f, 1.25f, 1.5f];

    /// <summary>the text sizes the options screen cycles.</summary>
    public static readonly float[] TextScales = [1f, 1.15f, 1.3f];
}
