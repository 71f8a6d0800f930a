/*
 * Builds the character sheet's rows from a stat sheet, the weapon, the worn pieces and the buffs.
 * Attributes first gathers every contributing amount into a Parts list, each tagged with the label
 * it shows under. It then adds the player's own buffs to a copy of the stats and caps attack
 * speed. The local Row function turns each stat's total and optional baseline into a StatRow, then
 * picks from Parts the sources whose stat kind matches that row. Sets counts the worn pieces per
 * set, which Attributes uses for the two-piece bonuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Core.Combat;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Progression;
using Game.Core.Protocol;

namespace Game.Core.Presentation;

/// <summary>One line of the character sheet: a label, its figure, the worn
/// kit's share of it (null where the row has no baseline), a note, and every
/// source that contributes.</summary>
public sealed record StatRow(string Label, string Value, string? Base, string? Note)
{
    /// <summary>
    /// Assigned after construction, once Row has gathered the baseline sources and the matching
    /// contributions; until then it is empty.
    /// </summary>
    public IReadOnlyList<StatSource> Sources { get; set; } = Array.Empty<StatSource>();

    /// <summary>Set when a row without a baseline reads zero.</summary>
    public bool Dim { get; set; }
}

/// <summary>One thing that contributes to a stat, with its amount.</summary>
public readonly record struct StatSource(string Source, string Amount);

/// <summary>The character sheet's vitals, offence rows and the per-element
/// bonus and resistance pairs.</summary>
public sealed record CharacterAttributes(
    IReadOnlyList<StatRow> Vitals,
    IReadOnlyList<StatRow> Offence,
    IReadOnlyList<(StatRow Bonus, StatRow Resistance)> Elements);

/// <summary>The character sheet: stat rows built from the worn kit, its set
/// bonuses and the buffs on the player, each listing the sources behind it.</summary>
public static class CharacterSheet
{
    /// <summary>
    /// Scratch state shared by Attributes and its local Row function: every contribution is added
    /// before any row is built, so Row can filter the full list by stat kind.
    /// </summary>
    private sealed class Parts(ProgressionRules rules)
    {
        public readonly ProgressionRules Rules = rules;

        /// <summary>
        /// Each entry pairs the label shown in a row's sources with one stat amount; the same label
        /// may appear many times, once per amount.
        /// </summary>
        public readonly List<(string Source, StatAmount Apply)> Items = [];
    }

    public static CharacterAttributes Attributes(
        ContentRegistry content,
        StatSheet stats,
        GearItem? weapon,
        IReadOnlyList<GearItem> worn,
        IEnumerable<BuffState> buffs)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(worn);
        ArgumentNullException.ThrowIfNull(buffs);

        var parts = new Parts(content.Progression);
        // The weapon's name labels both its secondary stat and the ATK baseline source; with no
        // weapon the label falls back to Weapon.
        string weaponLabel = weapon is null ? "Weapon" : content[weapon.Item].Name;
        if (weapon is not null)
        {
            StatAmount? secondary = WeaponStats.Of(content, weapon)?.Secondary;
            if (secondary.HasValue)
                parts.Items.Add((weaponLabel, secondary.Value));
        }
        foreach (GearItem piece in worn)
        {
            // Pieces are labelled by their gear slot, or by item name when the item has no gear
            // data.
            string pieceLabel = content[piece.Item].Gear?.Slot.ToString()
                             ?? content[piece.Item].Name;
            GearRoll rolls = GearStats.Of(content, piece);
            if (rolls.Main is StatAmount main)
                parts.Items.Add((pieceLabel, main));
            if (rolls.Resistance is StatAmount resist)
                parts.Items.Add((pieceLabel, resist));
            foreach (StatAmount roll in rolls.Substats)
                parts.Items.Add((pieceLabel, roll));
        }

        // Set bonuses count from two worn pieces.
        foreach ((SetDef set, int pieces) in Sets(content, worn.Select(piece => piece.Item)))
            if (pieces >= 2)
                foreach (StatAmount bonus in set.TwoPieces)
                    parts.Items.Add(($"{set.Name} 2 pieces", bonus));

        // Only buffs without a target are counted. Each is listed as a source and also folded into
        // myself, so the totals below include every self buff while the crit baselines come from
        // StatSheet.Base instead.
        StatSheet myself = stats;
        foreach (BuffState buff in buffs.Where(static b => b.Target is null))
        {
            parts.Items.Add((
                buff.Stacks > 1
                    ? FormattableString.Invariant($"{buff.Label} x{buff.Stacks}")
                    : buff.Label,
                new(buff.Stat, buff.Value)));
            // Summing inside the loop lets several buffs on one stat stack; the attack speed clamp
            // is applied only after all of them are in.
            myself = myself.Add(new StatAmount(buff.Stat, buff.Value));
        }

        // Buffs don't lift attack speed past the cap.
        if (parts.Rules.SpeedCap > 0)
            myself = myself with
            {
                AttackSpeed = Math.Min(
                    myself.AttackSpeed, Math.Max(stats.AttackSpeed, parts.Rules.SpeedCap))
            };

        // The ceiling used by the clamp above is the larger of the cap and the unbuffed speed.
        // Gear already past the cap is kept, but buffs add nothing beyond it. With cap 50,
        // unbuffed 40 and +20 from buffs, the result is min(60, max(40, 50)) = 50, and the row
        // shows at the cap. Move speed gets the same hint but is not clamped.
        string? speedHint(double speed)
            => parts.Rules.SpeedCap > 0 && speed >= parts.Rules.SpeedCap ? "at the cap" : null;

        // One shared empty array for rows whose only sources are the matching collected parts.
        StatSource[] noSources = [];
        // The character's own baseline, used as the crit rows' starting figures so their kit share
        // is everything above it.
        StatSheet character = StatSheet.Base;
        double maxHealth = myself.MaxHealth;
        // Totals and baselines are rounded half away from zero before Row, so the vitals show
        // whole numbers.
        double totalAttack = Whole(myself.TotalAttack);
        double totalDefense = Whole(myself.TotalDefense);
        // DEF's note is the share of damage blocked in tier 1: if DamageTaken returns 0.7 for the
        // total defense, the note reads blocks 30% in tier 1. Mastery's note is MasteryFactor
        // minus one, so a factor of 1.25 reads effects +25%. The ATK base source is listed only
        // when base attack is positive.
        var vitals = new List<StatRow>
        {
            Row("HP", maxHealth, Whole(myself.BaseHealth), "{0}", null,
                [new StatSource("Character", FormattableString.Invariant($"{myself.BaseHealth:0} HP"))],
                StatKind.Health, StatKind.HealthPercent),
            Row("ATK", totalAttack, Whole(myself.BaseAttack), "{0}", null, myself.BaseAttack > 0
                    ? [new StatSource(weaponLabel, FormattableString.Invariant($"{myself.BaseAttack:0} base ATK"))]
                    : noSources,
                StatKind.Attack, StatKind.AttackPercent),
            Row("DEF", totalDefense, Whole(myself.BaseDefense), "{0}",
                totalDefense > 0
                    ? FormattableString.Invariant($"blocks {1 - parts.Rules.DamageTaken(myself.TotalDefense, 1):0%} in tier 1")
                    : null,
                myself.BaseDefense > 0
                    ? [new StatSource("Combat level", FormattableString.Invariant($"{myself.BaseDefense:0} DEF"))]
                    : noSources,
                StatKind.Defense, StatKind.DefensePercent),
            Row("Mastery", Whole(myself.Mastery), null, "{0}",
                myself.Mastery > 0
                    ? FormattableString.Invariant($"effects +{CombatRules.MasteryFactor(myself.Mastery) - 1:0%}")
                    : null,
                noSources, StatKind.Mastery)
        };

        // Only the crit rows have a baseline here; speed and regeneration show their full total
        // with no kit share and dim when they read zero.
        var offence = new List<StatRow>
        {
            Row("Crit rate", myself.CritRate, character.CritRate, "{0}%", null,
                [new StatSource("Character", FormattableString.Invariant($"{character.CritRate:0.#}% crit rate"))],
                StatKind.CritRate),
            Row("Crit damage", myself.CritDamage, character.CritDamage, "{0}%", null,
                [new StatSource("Character", FormattableString.Invariant($"{character.CritDamage:0.#}% crit damage"))],
                StatKind.CritDamage),
            Row("Attack speed", myself.AttackSpeed, null,
                "+{0}%", speedHint(myself.AttackSpeed), noSources, StatKind.AttackSpeed),
            Row("Move speed", myself.MoveSpeed, null,
                "+{0}%", speedHint(myself.MoveSpeed), noSources, StatKind.MoveSpeed),
            Row("Regeneration", myself.Regen, null,
                "{0}/s", null, noSources, StatKind.Regen)
        };

        var resistance = new List<(StatRow Bonus, StatRow Resistance)>();
        // Five elements, each giving a bonus row and a resistance row. The .Value calls throw if
        // StatKinds has no kind for an index, so every index below five must map to both.
        for (int element = 0; element < StatKinds.ElementStats; element++)
        {
            StatKind bonus = StatKinds.BonusOf(element).Value;
            StatKind res = StatKinds.ResOf(element).Value;
            resistance.Add((
                Row(GearTooltip.Label(bonus), myself[bonus], null,
                    "{0}%", null, noSources, bonus),
                Row(GearTooltip.Label(res), myself[res], null,
                    "{0}%", null, noSources, res)));
        }

        return new(vitals, offence, resistance);

        // With a baseline, Value shows the baseline and Base shows the signed difference; without
        // one, Value shows the total and Base stays null. Sources start with the given bases, then
        // every collected part whose kind is in kinds, in the order they were gathered.
        StatRow Row(
            string label,
            double total,
            double? baseValue,
            string format,
            string? note,
            StatSource[] bases,
            params StatKind[] kinds)
        {
            // format wraps the invariant-culture number, so the format {0}% with 12.5 gives 12.5%.
            string Text(double value, string number = "0.#")
                => string.Format(CultureInfo.InvariantCulture, format,
                    value.ToString(number, CultureInfo.InvariantCulture));

            double final = Math.Round(total, 1);
            double withoutTheKit = Math.Round(baseValue ?? 0, 1);
            // Example: a total of 1234.56 against a baseline of 1000 gives final 1234.6 and
            // fromKit 234.6, shown as Value 1000 and Base +234.6; a zero difference leaves Base
            // null.
            double fromKit = Math.Round(final - withoutTheKit, 1);
            var row = new StatRow(label,
                baseValue is null
                    ? Text(final)
                    : Text(withoutTheKit),
                baseValue is not null && fromKit != 0
                    ? Text(fromKit, "+0.#;-0.#")
                    : null,
                note);
            var sources = new List<StatSource>(bases);
            sources.AddRange(parts.Items
                .Where(part => kinds.Contains(part.Apply.Kind))
                .Select(part => new StatSource(part.Source, GearTooltip.Text(part.Apply))));
            row.Sources = sources.AsReadOnly();
            // Only rows without a baseline can be dim, so a crit row reading zero still shows
            // normally.
            row.Dim = baseValue is null && final == 0;
            return row;
        }
    }

    /// <summary>The sets the worn pieces belong to, each with how many pieces
    /// of it are worn, in set order.  Empty when none count.</summary>
    public static IReadOnlyList<WornSet> Sets(ContentRegistry content, IEnumerable<ItemId> worn)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(worn);
        var sets = new List<WornSet>();
        // Items without gear data map to set 0 and are kept only if SetOf finds a set for that id.
        // Groups are ordered by set id, and an item listed twice counts twice.
        sets.AddRange(worn.Select(item => content[item].Gear?.Set ?? 0).Where(set => content.Progression.SetOf(set) is not null)
            .GroupBy(set => set).OrderBy(set => set.Key).Select(set =>
                new WornSet(content.Progression.SetOf(set.Key)!, set.Count())));
        return sets.AsReadOnly();
    }

    /// <summary>Rounds to a whole number, halves away from zero.</summary>
    internal static double Whole(double value)
        => Math.Round(value, MidpointRounding.AwayFromZero);
}

/// One worn set, for the build behind the sheet: the set's table and how many of
/// its pieces are worn.
public readonly record struct WornSet(SetDef Set, int Pieces);
