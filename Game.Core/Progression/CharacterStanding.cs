namespace Game.Core.Progression;

/// <summary>
/// A summary of a character's standing: skill levels, collection and
/// bestiary tiers, and tier points.
/// </summary>
public readonly record struct CharacterStanding(
    int CombatLevel,
    int GatheringLevel,
    int CraftingLevel,
    int CollectionTiers,
    int BestiaryTiers,
    int TierPoints);
