/*
 * Converts gear progress between a GearItem and one stored int, and reads three saved formats.
 * Values at or above Current are today's layout, values below RefinementUnit are legacy single
 * numbers, and values in between are the older packed layout without the offset. Current values
 * are unpacked directly. Both older formats are first rebuilt as an old level and phase, turned by
 * FromV1 into a strength target and matched to the nearest level and stage on today's curve. Every
 * path ends in GearRules.Clamp.
 */
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

public static class GearProgress
{
    /// <summary>
    /// Decimal fields: Exp fills the low five digits, refinement and phase one digit each, and
    /// level everything above LevelUnit; level 12, phase 1, refinement 2, exp 345 packs to
    /// 1,121,200,345.
    /// </summary>
    const int Current = 1_000_000_000,
              LevelUnit = 10_000_000,
              PhaseUnit = 1_000_000;

    const int RefinementUnit = 100_000;

    public const int MaxExp = 99_999,
                     MaxStages = 10,
                     MaxLevel = 100;

    static readonly (double Flat, double Percent)[] V1WeaponPhases =
        [(1.0, 2.5), (3.0, 7.5), (9.0, 22.5), (27.0, 67.5)];

    static readonly double[] V1TierFactors = [1, 3, 9, 27];
    static readonly int[] V1WornMaxLevels = [8, 12, 16, 20];
    static readonly int[] V1WeaponMaxPhases = [1, 3, 3, 3];
    const int V1LevelsPerPhase = 10;
    const double V1LevelBonus = 0.075;

    public static int Pack(GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(gear);
        return (
            Current
            + gear.Level * LevelUnit
            + gear.Phase * PhaseUnit
            + gear.Refinement * RefinementUnit
            + gear.Exp);
    }

    public static bool IsLegacy(int stored) => stored < RefinementUnit;
    public static bool IsCurrent(int stored) => stored >= Current;

    /// <summary>
    /// Bounds of packed values whose level lies in minLevel..maxLevel, built in long and capped at
    /// int.MaxValue; the top bound covers every phase, refinement and exp under maxLevel, so 5..5
    /// gives 1,050,000,000..1,059,999,999.
    /// </summary>
    public static (int Min, int Max) LevelRange(int minLevel, int maxLevel) =>
        ((int)Math.Min(int.MaxValue, Current + Math.Max(0, minLevel) * (long)LevelUnit),
         (int)Math.Min(int.MaxValue,
             Current + maxLevel * (long)LevelUnit + LevelUnit - 1));

    public static GearItem Of(ContentRegistry content, ItemId item, int stored)
    {
        ArgumentNullException.ThrowIfNull(content);
        return Load(
            content,
            default,
            content[item].Id,
            item,
            stored);
    }

    public static GearItem Load(
        ContentRegistry content,
        Guid id,
        string storedItem,
        ItemId item,
        int stored)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (IsCurrent(stored)) return GearRules.Clamp(content, Unpack(
            id,
            item,
            stored - Current));

        var def = content[item].Gear;

        GearItem old;
        // Legacy numbers hold only a count, and the tier comes from the stored item id; a weapon
        // whose id gives legacy tier 3 and count 4 becomes level 24, phase 2, while other gear
        // gets two levels per count.
        if (IsLegacy(stored))
        {
            var tier = content.LegacyTierOf(storedItem) - 1;
            var number = Math.Max(0, stored);
            old = def?.Slot == GearSlot.Weapon
                ? new GearItem(id, item, V1LevelsPerPhase * tier + number, tier)
                : new GearItem(id, item, 2 * number, tier);
        }
        else old = Unpack(id, item, stored);

        return GearRules.Clamp(
            content,
            def is null
                ? old
                : FromV1(content, def, old));
    }

    static GearItem Unpack(
        Guid id,
        ItemId item,
        int number) => new(
            id,
            item,
            number / LevelUnit,
            number / PhaseUnit % 10,
            number / RefinementUnit % 10,
            number % RefinementUnit);

    static GearItem FromV1(
        ContentRegistry content,
        GearDef def,
        GearItem old)
    {
        var rarity = Math.Clamp(
            def.Rarity,
            0,
            V1WornMaxLevels.Length - 1);

        double target;
        // Worn gear instead scales a tier factor by 7.5% per old level, with the level capped by
        // rarity; phase 1, level 8 at rarity 0 gives 3 × 1.6 = 4.8.
        if (def.Slot == GearSlot.Weapon)
        {
            var phase = Math.Clamp(
                old.Phase,
                0,
                V1WeaponMaxPhases[rarity]);

            // An old weapon phase spans level 10 × phase (1 for phase 0) up to the next multiple
            // of ten, so level 15 in phase 1 gives 3 + 4.5 × 0.5 = 5.25.
            var first = phase == 0 ? 1 : V1LevelsPerPhase * phase;
            var last = V1LevelsPerPhase * (phase + 1);
            var (flat, percent) = V1WeaponPhases[phase];
            target = flat + (percent - flat) * Math.Clamp(
                (double)(old.Level - first) / (last - first),
                0,
                1);
        }
        else target = V1TierFactors[Math.Clamp(
            old.Phase,
            0,
            V1TierFactors.Length - 1)]
            * (1 + V1LevelBonus * Math.Clamp(
                old.Level,
                0,
                V1WornMaxLevels[rarity]));

        // Tries every level of every allowed stage; strict < keeps the lowest stage and level on
        // ties, and with no candidate the result stays level 1, phase 0. Refinement carries over
        // and exp resets.
        var stages = content.Progression.Stages;
        var best = old with { Level = 1, Phase = 0, Exp = 0 };
        var bestError = double.MaxValue;
        for (var stage = 0; stage <= GearRules.MaxPhase(content, def); stage++)
        {
            for (int level = stages.FirstLevel(stage),
                     cap = Math.Min(def.MaxLevel, stages.Cap(stage));
                 level <= cap;
                 level++)
            {
                var error = Math.Abs(
                    stages.Factor(level, stage) - target);
                if (error < bestError)
                {
                    best = best with { Level = level, Phase = stage };
                    bestError = error;
                }
            }
        }

        return best;
    }

}
