namespace Game.Core.Content;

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
