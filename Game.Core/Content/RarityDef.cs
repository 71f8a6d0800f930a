namespace Game.Core.Content;

/// <summary>A drop rarity and what it means: the gear-level factor it adds to a drop's level, and
/// the colour the frame and name wear.</summary>
/// <param name="Id">The stable handle — common through magnificent.</param>
/// <param name="Name">How it reads.</param>
/// <param name="Factor">The level the rarity adds to a base level.</param>
/// <param name="Color">The colour the frame and name wear, as ARGB.</param>
public sealed record RarityDef(
    string Id,
    string Name,
    double Factor,
    uint Color)
{
    /// <summary>The substats a drop of the rarity rolls; pure content, the logic never names a
    /// rarity.</summary>
    public int Substats { get; init; }

    /// <summary>How many stages a piece of the rarity climbs, one ripening each.</summary>
    public int MaxStage { get; init; } = 1;

    /// <summary>Essence a phase-up costs at this rarity.</summary>
    public double AscensionCost { get; init; } = 1;

    /// <summary>Mastery a new weapon starts with: the rarer its source, the further it
    /// starts in.</summary>
    public double WeaponExp { get; init; } = 1;

    /// <summary>Effects a new piece of the rarity rolls.</summary>
    public int Effects { get; init; }

    /// <summary>What the rarity adds to the effect stat roll.</summary>
    public double EffectFactor { get; init; } = 1;
}
