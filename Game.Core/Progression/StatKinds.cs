namespace Game.Core.Progression;

using System.Text.Json.Serialization;

/// <summary>A stat's amount — the gear <c>Stat</c> tuple carrying the JSON letters <c>S</c> (id) and
/// <c>V</c> (value).</summary>
public readonly record struct StatAmount(
    [property: JsonPropertyName("S")] StatKind Kind,
    [property: JsonPropertyName("V")] double Value);

/// <summary>Derived kind tables.</summary>
public static class StatKinds
{
    /// <summary>The element count — five kinds apiece: dealt damage bonus and damage reduction.</summary>
    public const int ElementStats = 5;

    /// <summary>Every element's id, in the element order (steel, fire, frost, nature, arcane).</summary>
    public static IReadOnlyList<string> ElementIds { get; } =
        ["steel", "fire", "frost", "nature", "arcane"];

    /// <summary>The dealt-damage bonus kind of an element — <c>Bonus</c> plus the ordinal; null off
    /// the range, so a hand-edited element id rolls no bonus instead of a wrongly-signed one.</summary>
    public static StatKind? BonusOf(int element) =>
        (uint)element < ElementStats ? StatKind.PhysicalBonus + (byte)element : null;

    /// <summary>The damage reduction kind of an element (the null contract of <see cref="BonusOf"/>).</summary>
    public static StatKind? ResOf(int element) =>
        (uint)element < ElementStats ? StatKind.PhysicalRes + (byte)element : null;

    /// <summary>Whether the character block counts the kind as a flat amount — the health charge
    /// total, the attack charge sum and the defence the mitigation formula consumes.</summary>
    public static bool IsFlat(StatKind kind) =>
        kind is StatKind.Health or StatKind.Attack or StatKind.Defense or StatKind.Mastery
            or StatKind.Regen;

    /// <summary>Whether the kind is a dealt-damage bonus.</summary>
    public static bool IsBonus(StatKind kind) => kind is >= StatKind.PhysicalBonus and <= StatKind.ArcaneBonus;

    /// <summary>Whether the kind is a damage reduction.</summary>
    public static bool IsRes(StatKind kind) => kind is >= StatKind.PhysicalRes and <= StatKind.ArcaneRes;
}
