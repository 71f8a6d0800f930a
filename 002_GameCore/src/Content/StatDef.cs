namespace Game.Core.Content;

using System.Text.Json.Serialization;

/// <summary>What a stat is: <c>Main</c> is its base at level 0; <c>Roll</c> is its substat
/// factor.</summary>
public sealed record StatDef(double Main, double Roll);

/// <summary>Kinds: the flat hit points/attack/defense/mastery pool, consistency (health regen),
/// the percents, the per-dealer damage bonus (one per element: steel fire frost nature arcane —
/// tables index with <c>StatKind.Bonus + element</c>) and the damage reductions.</summary>
public enum StatKind : byte
{
    /// <summary>Hit points — the health pool.</summary>
    Health,
    /// <summary>A percent of the health pool added once — the charge total pass in the character
    /// block only (the fit never sees it).</summary>
    HealthPercent,
    /// <summary>Flat attack power, scaled by each tool on the damage cast.</summary>
    Attack,
    /// <summary>A percent of attack power — the attack sum pass in the character block only.</summary>
    AttackPercent,
    /// <summary>Flat defence, the divisor of a hit's mitigation.</summary>
    Defense,
    /// <summary>Derives mitigation points beyond flat defence.</summary>
    Mastery,
    /// <summary>Damage regainment — the health a player restores over time.</summary>
    Regen,
    /// <summary>Damage increase of a steel-dealt hit.</summary>
    BonusSteel = 9,
    /// <summary>Damage increase of a fire-dealt hit.</summary>
    BonusFire,
    /// <summary>Damage increase of a frost-dealt hit.</summary>
    BonusFrost,
    /// <summary>Damage increase of a nature-dealt hit.</summary>
    BonusNature,
    /// <summary>Damage increase of an arcane-dealt hit.</summary>
    BonusArcane,
    /// <summary>Damage reduction against steel-dealt hits.</summary>
    ResSteel,
    /// <summary>Damage reduction against fire-dealt hits.</summary>
    ResFire,
    /// <summary>Damage reduction against frost-dealt hits.</summary>
    ResFrost,
    /// <summary>Damage reduction against nature-dealt hits.</summary>
    ResNature,
    /// <summary>Damage reduction against arcane-dealt hits.</summary>
    ResArcane,
}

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
        (uint)element < ElementStats ? StatKind.BonusSteel + (byte)element : null;

    /// <summary>The damage reduction kind of an element (the null contract of <see cref="BonusOf"/>).</summary>
    public static StatKind? ResOf(int element) =>
        (uint)element < ElementStats ? StatKind.ResSteel + (byte)element : null;

    /// <summary>Whether the character block counts the kind as a flat amount — the health charge
    /// total, the attack charge sum and the defence the mitigation formula consumes.</summary>
    public static bool IsFlat(StatKind kind) =>
        kind is StatKind.Health or StatKind.Attack or StatKind.Defense or StatKind.Mastery
            or StatKind.Regen;

    /// <summary>Whether the kind is a dealt-damage bonus.</summary>
    public static bool IsBonus(StatKind kind) => kind is >= StatKind.BonusSteel and <= StatKind.BonusArcane;

    /// <summary>Whether the kind is a damage reduction.</summary>
    public static bool IsRes(StatKind kind) => kind is >= StatKind.ResSteel and <= StatKind.ResArcane;
}
