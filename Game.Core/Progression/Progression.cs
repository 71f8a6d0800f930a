/*
 * Codes for progression: the skill tracks, stat indices, talent branches and perks, on-hit element
 * rules and letter objectives. All but LetterObjective are backed by byte with explicit numbers.
 * LetterObjective is an int enum numbered by order, from Harvest at 0 to Group at 24.
 */
namespace Game.Core.Progression;

/// <summary>The three progression tracks, named as the XP event kinds grant them.</summary>
public enum Skill : byte
{
    Combat = 0,
    Gathering = 1,
    Crafting = 2,
}

/// <summary>The stats, in index order.</summary>
public enum StatKind : byte
{
    /// <summary>
    /// Stats run from Health at 0 to Regen at 21, so an array with one slot per stat needs 22
    /// entries, and a stat's number is its index.
    /// </summary>
    Health = 0,
    HealthPercent = 1,
    Attack = 2,
    AttackPercent = 3,
    Defense = 4,
    DefensePercent = 5,
    CritRate = 6,
    CritDamage = 7,
    Mastery = 8,
    PhysicalBonus = 9,
    FireBonus = 10,
    FrostBonus = 11,
    NatureBonus = 12,
    ArcaneBonus = 13,
    PhysicalRes = 14,
    FireRes = 15,
    FrostRes = 16,
    NatureRes = 17,
    ArcaneRes = 18,
    MoveSpeed = 19,
    AttackSpeed = 20,
    Regen = 21,
}

/// <summary>The four talent trees, character first, then one per skill.</summary>
public enum TalentBranch : byte
{
    Character = 0,
    /// <summary>
    /// Each skill branch's number is one more than the matching Skill value: Combat skill 0 is
    /// branch 1, and Crafting skill 2 is branch 3.
    /// </summary>
    Combat = 1,
    Gathering = 2,
    Crafting = 3,
}

/// <summary>The perks a talent node can confer.</summary>
public enum TalentPerk : byte
{
    CombatXp = 0,

    GatheringXp = 1,

    CraftingXp = 2,

    /// <summary>A finished strike on a resource yields twice.</summary>
    DoubleHarvest = 3,

    GearExp = 4,
}

/// <summary>One rule of the on-hit elemental layer.</summary>
public enum ElementEffect : byte
{
    /// <summary>No elemental rule: plain damage.</summary>
    None = 0,

    Burn = 1,

    Chill = 2,

    Leech = 3,

    Sunder = 4,
}

/// <summary>What a letter asks the player to do.</summary>
public enum LetterObjective
{
    Harvest,
    Place,
    Collect,
    Ability,
    Dodge,
    Adventure,
    Dungeon,
    Trade,
    Hub,
    Own,
    Building,
    TownHall,
    Bag,
    GearLevel,
    Ascended,
    Worn,
    Set,
    Collected,
    CollectionTiers,
    BestiaryTiers,
    Talents,
    CombatLevel,
    Kill,
    Keeper,
    Group,
}
