/*
 * Applies content limits to gear and combines equipped gear into stats and effects. The level cap
 * depends on the stage reached and the stage limit on rarity, so Clamp settles the stage before
 * the level. Stats sums weapon and worn rolls, adds a two-piece bonus per set with two or more
 * pieces, then caps speeds. Mods gathers weapon mods, the weapon's set passive and a four-piece
 * mod per set with four or more pieces. Items without a gear definition get neutral values
 * throughout.
 */
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

public static class GearRules
{
    public const int MinLevel = 1;

    /// <summary>
    /// Rarity factor times the stage curve's factor at the item's level and phase; items that are
    /// not gear count as 1.
    /// </summary>
    public static double Factor(
        ContentRegistry content,
        GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        var progression = content.Progression;
        var def = content[gear.Item].Gear;
        return def is null ? 1
            : progression.Rarities[def.Rarity].Factor
            * progression.Stages.Factor(
                gear.Level,
                gear.Phase);
    }

    /// <summary>
    /// Highest stage index in the stage table, one less than its entry count.
    /// </summary>
    public static int MaxPhase(ContentRegistry content) =>
        content.Progression.Stages.Flat.Count - 1;

    /// <summary>
    /// The top phase is the rarity's MaxStage minus one, so MaxStage 3 allows phases 0..2, kept
    /// within the table's range; with no rarities the table alone decides.
    /// </summary>
    public static int MaxPhase(
        ContentRegistry content,
        GearDef def)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(def);
        var rarities = content.Progression.Rarities;
        return rarities.Count == 0
            ? MaxPhase(content)
            : int.Clamp(
                rarities[int.Clamp(def.Rarity, 0, rarities.Count - 1)].MaxStage - 1,
                0,
                MaxPhase(content));
    }

    public static int MaxPhase(
        ContentRegistry content,
        GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        var def = content[gear.Item].Gear;
        return def is null ? 0 : MaxPhase(content, def);
    }

    /// <summary>
    /// The lower of the item's MaxLevel and the cap of its current stage; items that are not gear
    /// get 0.
    /// </summary>
    public static int LevelCap(
        ContentRegistry content,
        GearItem gear) => content[gear.Item].Gear is { } def
        ? Math.Min(
            def.MaxLevel,
            content.Progression.Stages.Cap(gear.Phase))
        : 0;

    /// <summary>
    /// True only at the level cap while a higher phase is still allowed.
    /// </summary>
    public static bool ReadyToAscend(
        ContentRegistry content,
        GearItem gear) => content[gear.Item].Gear is not null
        && gear.Level >= LevelCap(content, gear)
        && gear.Phase < MaxPhase(content, gear);

    public static GearItem New(
        ContentRegistry content,
        Guid id,
        ItemId item) => new(
            id,
            item,
            content[item].Gear is null ? 0 : 1);

    public static GearItem Clamp(
        ContentRegistry content,
        GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        // Items that are not gear keep only a level, held within their placement maximum, or 0
        // when that maximum is not positive.
        if (content[gear.Item].Gear is not { } def)
            {
                var maxLevel = PlacementRules.MaxLevelOf(content, gear.Item);
                return gear with
                {
                    Level = maxLevel > 0
                        ? int.Clamp(gear.Level, MinLevel, maxLevel)
                        : 0,
                    Phase = 0,
                    Refinement = 1,
                    Exp = 0
                };
            }

        // Phase is fixed first because LevelCap reads it from the intermediate item; only weapons
        // keep a refinement in 1..5. LevelCap must reach MinLevel, since int.Clamp rejects a
        // maximum below its minimum.
        var phase = int.Clamp(gear.Phase, 0, MaxPhase(content, def));
        var moving = gear with
        {
            Phase = phase,
            Refinement = def.Weapon is null
                ? 1
                : int.Clamp(gear.Refinement, 1, 5),
            Exp = int.Clamp(gear.Exp, 0, GearProgress.MaxExp)
        };

        return moving with
        {
            Level = int.Clamp(
                gear.Level,
                MinLevel,
                LevelCap(content, moving))
        };
    }

    public static StatSheet Stats(
        ContentRegistry content,
        GearItem? weapon,
        IEnumerable<GearItem> worn)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(worn);
        var progression = content.Progression;
        var weaponRoll = weapon is null
            ? null
            : WeaponStats.Of(content, weapon);

        // Base attack comes only from the weapon and is 0 without one; its secondary stat is added
        // like any other amount.
        var stats = StatSheet.Base with { BaseAttack = weaponRoll?.Attack ?? 0 };
        if (weaponRoll?.Secondary is { } secondary)
            stats = stats.Add(secondary);
        var sets = new Dictionary<int, int>();
        foreach (var piece in worn)
        {
            if (piece is null) continue;
            var roll = GearStats.Of(content, piece);
            if (roll.Main is { } main) stats = stats.Add(main);
            if (roll.Resistance is { } resistance)
                stats = stats.Add(resistance);
            foreach (var substat in roll.Substats)
                stats = stats.Add(substat);
            // Pieces are counted per set id, and set 0 means no set.
            if (content[piece.Item].Gear is { Set: > 0 } def)
                sets[def.Set] = sets.GetValueOrDefault(def.Set) + 1;
        }
        foreach (var (set, pieces) in sets)
        {
            // The two-piece bonus is added once per set, however many more pieces of it are worn.
            if (pieces < 2 || progression.SetOf(set) is not { } def) continue;
            foreach (var bonus in def.TwoPieces)
                stats = stats.Add(bonus);
        }

        // Speeds are capped only after every bonus has been summed.
        return stats with
        {
            MoveSpeed = Math.Min(
                stats.MoveSpeed,
                progression.SpeedCap),
            AttackSpeed = Math.Min(
                stats.AttackSpeed,
                progression.SpeedCap)
        };
    }

    /// <summary>
    /// Keeps weapon effects that carry an Effect definition, with their entry index, element and
    /// mastery; without a weapon the list is empty.
    /// </summary>
    public static IReadOnlyList<GearEffect> Effects(
        ContentRegistry content,
        GearItem? weapon)
    {
        ArgumentNullException.ThrowIfNull(content);
        return [.. weapon is null
        ? []
        : WeaponEffects.Of(
            content,
            weapon)
            .Where(effect => effect.Def.Effect is not null)
            .Select(effect => new GearEffect(
                effect.Def.Name,
                effect.Def.Effect!,
                effect.Value)
            {
                Entry = effect.Index,
                Element = effect.Def.Element,
                Mastery = effect.Def.Mastery
            })];
    }

    public static IReadOnlyList<RolledEffect> Mods(
        ContentRegistry content,
        GearItem? weapon,
        IEnumerable<GearItem> worn)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(worn);
        var mods = weapon is null
            ? []
            : WeaponEffects.Of(
            content,
            weapon)
            .Where(effect => effect.Def.Mod is not null)
            .ToList();

        // The set passive depends only on the weapon, not on worn pieces.
        if (weapon is { } gun && WeaponEffects.SetPassive(content, gun) is { } passive)
            mods.Add(passive);
        // Null pieces and pieces without a set map to 0 and are dropped before grouping.
        foreach (var set in worn
            .Select(piece => piece is null
                ? 0
                : content[piece.Item].Gear?.Set ?? 0)
            .Where(set => set > 0)
            .GroupBy(set => set))
        {
            if (set.Count() < 4 || content.Progression.SetOf(set.Key)
                is not { } def)
                continue;
            if (WeaponEffects.FourPieces(content, def)
                is { } fourPiece)
                mods.Add(fourPiece);
        }
        return mods;
    }

    /// <summary>
    /// Maps each non-weapon slot to the first listed id whose gear fills it; unknown or null ids,
    /// non-gear items and weapons are skipped, and later pieces for a filled slot are ignored.
    /// </summary>
    public static WornGear<Guid> Worn(
        ContentRegistry content,
        IReadOnlyList<GearItem> gear,
        IEnumerable<Guid?> ids)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(ids);
        var worn = new WornGear<Guid>();
        foreach (var id in ids)
        {
            if (gear.FirstOrDefault(g => g.Id == id)
                    is not { } piece)
                continue;

            if (content[piece.Item].Gear is not { Slot: not GearSlot.Weapon } def)
                continue;
            if (worn[def.Slot] is null)
                worn = worn.With(
                def.Slot,
                piece.Id);
        }
        return worn;
    }

}
