/*
 * Collects the game's progression tables into one immutable record and derives values from them on
 * request: levels from experience, ascension costs scaled by rarity, base defense by combat level,
 * set and island lookups, container sizes and the share of damage left after defense. Lookups by
 * level, phase or set number are 1-based; most clamp out-of-range input to the nearest entry,
 * while ascension, set and next-island lookups return null instead. Init-only properties carry
 * defaults, so a record built from the constructor alone still works.
 */
namespace Game.Core.Progression;


using Game.Core.Combat;
using Game.Core.Content;
using Game.Core.Island;

/// <summary>
/// <para>Источник истины для XP, уровней и редкостей.</para>
/// </summary>
public sealed record ProgressionRules(
    ExperienceRules Gathering,
    ExperienceRules Crafting,
    int HarvestXp,
    int CraftXp,
    int UpgradeXp,
    IReadOnlyList<RarityDef> Rarities,
    IReadOnlyList<TierDef> Tiers,
    int DefenseScale,
    IReadOnlyList<IslandLevelDef> IslandLevels
)
{
    /// <summary>Rerolls.</summary>
    public ReforgeRules Reforge { get; init; }

    public GearStages Stages { get; init; } =
        new(10, [new ValueRange(1, 1)], new ValueRange(1, 1), new ValueRange(1, 1));

    public GearExpRules Exp { get; init; } = GearExpRules.None;

    public IReadOnlyList<AscensionDef> Ascensions { get; init; } = [];

    /// <summary>
    /// Phase is 1-based, so phase 1 reads Ascensions[0]; zero, negative or past-the-end phases give
    /// null.
    /// </summary>
    public AscensionDef AscensionInto(int phase) =>
        phase >= 1 && phase <= Ascensions.Count ? Ascensions[phase - 1] : null;

    /// <summary>
    /// Weapons take the ascension's Weapon list and other slots take Worn. Each count is scaled by
    /// the rarity's AscensionCost, with the rarity clamped into the table. When the factor is 1,
    /// the list itself is returned unchanged.
    /// </summary>
    public ItemAmount[] AscensionCostOf(AscensionDef ascension, GearDef def)
    {
        ArgumentNullException.ThrowIfNull(ascension);
        ArgumentNullException.ThrowIfNull(def);
        var cost = def.Slot == GearSlot.Weapon ? ascension.Weapon : ascension.Worn;
        var factor =
            Rarities.Count == 0 ? 1 : Rarities[Math.Clamp(def.Rarity, 0, Rarities.Count - 1)].AscensionCost;
        return factor == 1
            ? cost
            : [.. cost.Select(i => i with { Count = Grown(i.Count, factor) })];
    }

    public RefineRules Refine { get; init; }

    /// <summary>Стихии.</summary>
    public IReadOnlyList<ElementDef> Elements { get; init; } = [new("steel", "Steel", 0xFFFFFF)];

    public double Resistance { get; init; }

    /// <summary>
    /// Holds one zeroed entry per StatKind value.
    /// </summary>
    public IReadOnlyList<StatDef> Stats { get; init; } =
        [.. Enum.GetValues<StatKind>().Select(_ => new StatDef(0, 0))];

    public IReadOnlyList<SetDef> Sets { get; init; } = [];

    /// <summary>Кап.</summary>
    public double SpeedCap { get; init; }

    public double WeaponAttack { get; init; }

    public IReadOnlyList<DefenseAtLevel> BaseDefenseCurve { get; init; } = [];

    /// <summary>
    /// Interpolates linearly between the two curve points around the level and rounds halves away
    /// from zero. Levels below the first point or above the last take that end point's defense. For
    /// example, points (1, 10) and (10, 55) at level 4 give 10 + 45 × 3 / 9 = 25. The loop expects
    /// levels in ascending order.
    /// </summary>
    public double BaseDefense(int combatLevel)
    {
        var curve = BaseDefenseCurve;
        if (curve.Count == 0)
        {
            return 0;
        }
        if (combatLevel <= curve[0].Level)
        {
            return curve[0].Defense;
        }

        for (var i = 1; i < curve.Count; i++)
        {
            if (combatLevel > curve[i].Level)
            {
                continue;
            }
            var (from, to) = (curve[i - 1], curve[i]);
            return Math.Round(
                from.Defense + ((to.Defense - from.Defense) * (combatLevel - from.Level) / (to.Level - from.Level)),
                MidpointRounding.AwayFromZero
            );
        }

        return curve[^1].Defense;
    }

    public SetDef SetOf(int set) => set < 1 || set > Sets.Count ? null : Sets[set - 1];

    /// <summary>
    /// Returns the 1-based position that SetOf accepts, or 0 when no set has this id.
    /// </summary>
    public int SetIndex(string id)
    {
        for (var i = 0; i < Sets.Count; i++)
        {
            if (Sets[i].Id == id)
            {
                return i + 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Neutral rules: unit experience curves, one rarity, one tier and a single island level.
    /// </summary>
    public static ProgressionRules None { get; } = new(
        new ExperienceRules(1, 1, 1, 1, 0),
        new ExperienceRules(1, 1, 1, 1, 0),
        0,
        0,
        0,
        [new RarityDef("common", "Common", 1, 0xFFFFFF)],
        [new TierDef(1, "", 1)],
        100,
        [new IslandLevelDef(1, int.MaxValue, int.MaxValue, [], 0)]
    );

    /// <summary>
    /// Rounding to six places first keeps float noise such as 11.000000000000002 from rounding up
    /// to 12. After that, 3 × 1.5 = 4.5 becomes 5, and results are capped at int.MaxValue.
    /// </summary>
    internal static int Grown(int amount, double factor) =>
        (int)Math.Min(int.MaxValue, Math.Ceiling(Math.Round(amount * factor, 6)));

    public CombatLevel LevelOf(Skill skill, long xp) =>
        (skill == Skill.Gathering ? Gathering : Crafting).LevelOf(xp);

    public IslandLevelDef Island(int level) => IslandLevels[Math.Clamp(level, 1, IslandLevels.Count) - 1];

    /// <summary>
    /// Levels are 1-based, so IslandLevels[level] is the entry for level + 1; the top level gives
    /// null.
    /// </summary>
    public IslandLevelDef Next(int level) => level < IslandLevels.Count ? IslandLevels[level] : null;

    public IReadOnlyList<ContainerLevelDef> BagLevels { get; init; } = [];
    public IReadOnlyList<ContainerLevelDef> StorageLevels { get; init; } = [];

    public IReadOnlyList<ContainerLevelDef> LevelsOf(Container container) =>
        container == Container.Bag ? BagLevels : StorageLevels;

    public int SizeOf(Container container, int level)
    {
        var levels = LevelsOf(container);
        // With no levels configured, the container has no size limit.
        return levels.Count == 0 ? int.MaxValue : levels[Math.Clamp(level, 1, levels.Count) - 1].Size;
    }

    public double DefenseConstant(int tier) => DefenseScale * Tiers[Math.Clamp(tier, 1, Tiers.Count) - 1].Factor;
    /// <summary>
    /// Returns the share of damage that gets through, 1 − d / (d + κ), counting negative defense as
    /// 0. With DefenseScale 100 and a tier factor of 1, defense 100 halves damage and defense 0
    /// lets all of it through.
    /// </summary>
    public double DamageTaken(double defense, int tier = 1)
    {
        var kappa = DefenseConstant(tier);
        var positive = Math.Max(0, defense);
        return 1 - (positive / (positive + kappa));
    }
}
public readonly record struct PerkAmount(TalentPerk Perk, double Value);
