/*
 * Produces the text rows of an equipment tooltip. Lines runs in a fixed order: weapon stat rows,
 * roll quality, weapon effects, the weapon set ability, gear main stat, resistance and substats,
 * then the gear set with its two-piece and four-piece bonuses. The small public helpers that Lines
 * calls (Quality, Effects, Text, FourPieces) also back the separate level, stage and badge
 * readouts. Every number is formatted with the invariant culture, so the output does not change
 * with the player's locale.
 */
using System.Globalization;
using Game.Core.Combat;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Progression;
namespace Game.Core.Presentation;
/// <summary>Rows for the item tooltip.</summary>
public static class GearTooltip
{
    public static IEnumerable<string> Lines(ContentRegistry content, GearItem gear, string setKey = "F")
    {
        // Lines is an iterator, so this check runs only when enumeration starts, not when Lines is
        // called; a null gear is caught by the check inside WeaponRows.
        ArgumentNullException.ThrowIfNull(content);
        foreach (var row in WeaponRows(content, gear)) yield return $"{row.Label} {row.Value} ({row.Range})";
        var roll = WeaponStats.Of(content, gear);
        if (roll != null) yield return Quality(roll);
        foreach (var effect in Effects(content, gear)) yield return $"{effect.Name} ({effect.Slot}): {effect.Text}";
        // Weapons that belong to a weapon set get a row naming that set's ability, with setKey
        // shown as the key that triggers it.
        if (content.WeaponSetOf(gear.Item) is { } setDef) yield return $"{setDef.Name} set ability ({setKey}): {content[content.Ability(setDef.Ability)].Name}";
        var gearRoll = GearStats.Of(content, gear);
        if (gearRoll.Main is { } main) yield return Text(main);
        if (gearRoll.Resistance is { } resistance) yield return Text(resistance);
        foreach (var substat in gearRoll.Substats) yield return Text(substat);
        // Items without a gear definition look up set 0; the iterator ends here whenever no set is
        // found, so the set rows appear only for set pieces.
        if (content.Progression.SetOf(content[gear.Item].Gear?.Set ?? 0) is not { } set) yield break;
        yield return set.Name + " set";
        yield return "2 pieces: " + string.Join(", ", set.TwoPieces.Select(Text));
        yield return "4 pieces: " + FourPieces(content, set);
    }
    /// <summary>The level and stage progress line of a gear piece tooltip.</summary>
    public static string Progress(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        if (content[gear.Item].Gear is not { } def) return "";
        // Only weapons show a refinement suffix, giving for example "Lv. 20/40 · Stage 2/5 · R1".
        var refine = def.Weapon == null ? "" : string.Create(CultureInfo.InvariantCulture, $" · R{gear.Refinement}");
        return $"{Level(content, gear)} · {Stage(content, gear)}{refine}";
    }
    /// <summary>The level readout of a gear piece tooltip, with the cap when the item is gear.</summary>
    public static string Level(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        // Items without a gear definition show only their level, because the cap comes from gear
        // rules.
        return content[gear.Item].Gear == null
            ? string.Create(CultureInfo.InvariantCulture, $"Lv. {gear.Level}")
            : string.Create(CultureInfo.InvariantCulture, $"Lv. {gear.Level}/{GearRules.LevelCap(content, gear)}");
    }
    /// <summary>The stage readout of a gear piece tooltip.</summary>
    public static string Stage(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        if (content[gear.Item].Gear is not { } def) return "";
        // Phase counts from zero while the readout counts from one: Phase 0 with MaxPhase 4 reads
        // "Stage 1/5".
        return string.Create(CultureInfo.InvariantCulture, $"Stage {gear.Phase + 1}/{GearRules.MaxPhase(content, def) + 1}");
    }
    /// <summary>The level shown on a gear piece badge in grids and trees.</summary>
    public static string Badge(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        // The level comes from gear alone; content is only null-checked.
        return "Lv" + gear.Level.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>The four-piece bonus of a set, empty when it has none.</summary>
    public static string FourPieces(ContentRegistry content, SetDef set)
    {
        // Returns an empty string when the set has no four-piece bonus.
        if (WeaponEffects.FourPieces(content, set) is not { } bonus) return "";
        return bonus.Def.Name + ": " + bonus.Def.TextAt(bonus.Value);
    }
    /// <summary>The rolled weapon stats with their ranges and where the roll sits in them.</summary>
    public static IReadOnlyList<RollRow> WeaponRows(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        var roll = WeaponStats.Of(content, gear);
        // Items that are not weapons have no roll and produce no rows.
        if (roll == null) return [];
        var rows = new List<RollRow>
        {
            new("Base ATK", roll.Attack.ToString("0", CultureInfo.InvariantCulture),
                string.Create(CultureInfo.InvariantCulture, $"{roll.AttackRange.Min:0}-{roll.AttackRange.Max:0}"),
                Position(roll.Attack, roll.AttackRange)),
        };
        if (roll.Secondary is { } secondary && roll.SecondaryRange is { } range)
        {
            var value = Value(secondary);
            // The unit is read back from Value's suffix, so only percent kinds get "%"; a Regen
            // value ends in "/s" and gets no unit, which keeps the range from repeating it.
            var unit = value[^1] == '%' ? "%" : "";
            rows.Add(new(Label(secondary.Kind), value,
                string.Create(CultureInfo.InvariantCulture, $"{range.Min:0.#}-{range.Max:0.#}{unit}"),
                Position(secondary.Value, range)));
        }
        return rows;
        // Gives the roll's fraction of its range, clamped to 0..1; 45 in 40-50 gives 0.5, and a
        // range whose Max is not above its Min reports 1.
        static double Position(double value, ValueRange range) =>
            range.Max > range.Min ? Math.Clamp((value - range.Min) / (range.Max - range.Min), 0, 1) : 1;
    }
    /// <summary>The roll quality of a weapon as a percentage.</summary>
    public static string Quality(WeaponRoll roll)
    {
        ArgumentNullException.ThrowIfNull(roll);
        // The quality fraction is scaled and rounded to a whole percent, so 0.834 shows "Quality
        // 83%".
        return string.Create(CultureInfo.InvariantCulture, $"Quality {roll.Quality * 100:0}%");
    }
    static readonly string[] Keys = { "LMB", "Q", "E" };
    /// <summary>The effect rows with the weapon's refinement factor applied.</summary>
    /// <param name="refinement">Refinement that previews the rows, the weapon's own when omitted.</param>
    /// <param name="mastery">
    /// Mastery that scales each effect's strength. Null shows the rolled value.
    /// </param>
    public static IReadOnlyList<EffectRow> Effects(
        ContentRegistry content, GearItem weapon, int? refinement = null, double? mastery = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(weapon);
        // A preview refinement replaces the weapon's own refinement when the factor is computed.
        var factor = WeaponEffects.Factor(content, refinement ?? weapon.Refinement);
        // Each rolled effect's value is multiplied by the refinement factor; First maps to "Q",
        // Second to "E" and any other slot to "Passive".
        var rows = WeaponEffects.Roll(content, weapon)
            .Select(rolled => Row(rolled with { Value = rolled.Value * factor }, rolled.Def.Slot switch
            {
                WeaponEffectSlot.First => "Q", WeaponEffectSlot.Second => "E", _ => "Passive",
            })).ToList();
        // The set passive is rolled from a copy carrying the same preview refinement, so it
        // follows the preview without being multiplied by factor here.
        if (WeaponEffects.SetPassive(
            content, weapon with { Refinement = refinement ?? weapon.Refinement }) is { } set)
            rows.Add(Row(set, content.WeaponSetOf(weapon.Item).Name + " set"));
        return rows;
        EffectRow Row(RolledEffect rolled, string slot)
        {
            // With a mastery given, the strength is recomputed from the effect and mastery;
            // otherwise the refined value is shown as it stands.
            var strength = mastery is { } m ? WeaponEffects.Strength(content, rolled, m) : rolled.Value;
            var value = WeaponEffectDef.Format(strength);
            // The effect text is split on spaces and each word is formatted with the value; words
            // that hold the {0} placeholder are flagged Highlight so the number can be styled
            // apart from the rest of the text.
            return new(rolled.Def.Name, slot, rolled.Def.Element,
                [.. rolled.Def.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(word => (Word: string.Format(CultureInfo.InvariantCulture, word, value),
                        Highlight: word.Contains("{0}", StringComparison.Ordinal)))]);
        }
    }
    /// <summary>Grid badge names.</summary>
    public static string Label(StatKind kind) => kind switch
    {
        StatKind.Health => "HP",
        StatKind.HealthPercent => "HP %",
        StatKind.Attack => "ATK",
        StatKind.AttackPercent => "ATK %",
        StatKind.Defense => "DEF",
        StatKind.DefensePercent => "DEF %",
        StatKind.CritRate => "Crit rate",
        StatKind.CritDamage => "Crit damage",
        StatKind.Mastery => "Mastery",
        StatKind.MoveSpeed => "Move speed",
        StatKind.AttackSpeed => "Attack speed",
        StatKind.Regen => "Regeneration",
        _ when (byte)kind <= 13 => ElementWord((byte)kind - 9) + " DMG bonus",
        _ when (byte)kind <= 18 => ElementWord((byte)kind - 14) + " RES",
        _ => kind.ToString(),
    };
    /// <summary>The rolled value without its target, terse enough for a badge.</summary>
    public static string Value(StatAmount amount)
    {
        // The format signs positives and keeps at most one decimal: 4.5 gives "+4.5", 5.0 gives
        // "+5" and zero gives "0".
        var number = amount.Value.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture);
        // Regen is checked first and gets "/s"; flat kinds stay bare and every other kind gets
        // "%".
        return amount.Kind == StatKind.Regen ? number + "/s"
            : StatKinds.IsFlat(amount.Kind) ? number
            : number + "%";
    }
    /// <summary>One rolled substat for tooltips and trees.</summary>
    public static string Text(StatAmount amount)
    {
        var number = amount.Value.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture);
        return amount.Kind switch
        {
            StatKind.Health => number + " HP",
            StatKind.HealthPercent => number + "% HP",
            StatKind.Attack => number + " ATK",
            StatKind.AttackPercent => number + "% ATK",
            StatKind.Defense => number + " DEF",
            StatKind.DefensePercent => number + "% DEF",
            StatKind.CritRate => number + "% crit rate",
            StatKind.CritDamage => number + "% crit damage",
            StatKind.Mastery => number + " mastery",
            StatKind.MoveSpeed => number + "% move speed",
            StatKind.AttackSpeed => number + "% attack speed",
            StatKind.Regen => number + " health/s",
            var kind when (byte)kind <= 13 => number + "% " + ElementWord((byte)kind - 9).ToLowerInvariant() + " damage",
            var kind when (byte)kind <= 18 => number + "% " + ElementWord((byte)kind - 14).ToLowerInvariant() + " RES",
            var kind => $"{number} {kind}",
        };
    }
    /// <summary>
    /// Indexes outside 0 to 4 fall back to "Elemental", so a stat kind out of range still gets a
    /// readable word.
    /// </summary>
    public static string ElementWord(int index) => index switch
    {
        0 => "Physical",
        1 => "Fire",
        2 => "Frost",
        3 => "Nature",
        4 => "Arcane",
        _ => "Elemental",
    };
}
