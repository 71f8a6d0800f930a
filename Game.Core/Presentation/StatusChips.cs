/*
 * Builds the pill lists shown over creatures and for the player. Statuses reads an entity's
 * element statuses and then its holds at a given local time. Buffs reads the player's running
 * buffs. Both name effects through Name and turn remaining time into whole seconds through Whole.
 * Marks reads an enemy's resistance multipliers on its own. Nothing is cached: each call rebuilds
 * its list from the inputs.
 */
using System.Globalization;
using System.Linq;
using Game.Core.Content;
using Game.Core.Progression;
using Game.Core.Protocol;

namespace Game.Core.Presentation;

/// <summary>One coloured pill: its words, the element whose hue it wears, and how long it has left
/// in whole seconds - <c>null</c> when it never runs out on its own.</summary>
/// <param name="Element">-1 and -2 are the two neutral pill colours, named <see cref="Buff"/> and
/// <see cref="Conditional"/>.</param>
public readonly record struct StatusChip(string Text, int Element, int? Seconds)
{
    /// <summary>
    /// Both are negative, so they never collide with an element index, which starts at zero. Buffs
    /// uses them to colour plain and conditional grants, and Needed reads a target equal to
    /// Conditional as low health.
    /// </summary>
    public const int Buff = -1;
    public const int Conditional = -2;
}

/// <summary>One element the creature is not neutral to: which element, and which way.</summary>
public readonly record struct ResistanceMark(int Element, bool Weak);

/// <summary>Turns statuses, holds and buffs into pills and resistances into marks: element on the
/// left, remaining time on the right.</summary>
public static class StatusChips
{
    /// <param name="elements">The element table; a status whose element lies outside it is skipped.</param>
    public static IReadOnlyList<StatusChip> Statuses(
        ClientStatuses statuses, int entityId, IReadOnlyList<ElementDef> elements, DateTimeOffset localNow)
    {
        ArgumentNullException.ThrowIfNull(statuses);
        ArgumentNullException.ThrowIfNull(elements);

        // Element statuses come first and holds after, so holds always sit at the end of the list.
        // Only the upper bound of a status's element index is checked.
        var chips = new List<StatusChip>();
        // Remaining time goes through Whole. 0.3 s shows 1. 2.0000001 s shows 2, because a
        // millionth is subtracted before rounding up. Zero or negative time shows 1.
        chips.AddRange(statuses.Of(entityId, localNow)
            .Where(s => s.Element < elements.Count)
            .Select(s => new StatusChip(Name(elements[s.Element].Effect), s.Element, Whole(s.Seconds))));
        // Holds: a freeze reads as frozen, anything else as rooted.
        chips.AddRange(statuses.HoldsOf(entityId, localNow).Select(h => new StatusChip(
            h.Mod == WeaponMod.Freeze ? "Frozen" : "Rooted", h.Element, Whole(h.Seconds))));
        return chips;
    }

    /// <summary>The player's own buffs as pills: the stat amount (or the label when there is no amount),
    /// a stack count where it matters, and the condition a conditional grant is waiting for.</summary>
    public static IReadOnlyList<StatusChip> Buffs(ClientBuffs buffs, IReadOnlyList<ElementDef> elements,
        DateTimeOffset localNow)
    {
        ArgumentNullException.ThrowIfNull(buffs);
        ArgumentNullException.ThrowIfNull(elements);

        var chips = new List<StatusChip>();
        chips.AddRange(buffs.Running(localNow).Select(running =>
        {
            var (b, seconds) = running;
            var text = b.Value == 0 ? b.Label : GearTooltip.Text(new StatAmount(b.Stat, b.Value));
            // Label-only buffs always show their count, even x1, while amount buffs show it only
            // from two stacks up: Stacks 3 with Value 0 gives the label plus " x3". Invariant
            // culture keeps the digits the same in every locale.
            var stacks = b.Stacks > 1 || b.Value == 0
                ? string.Create(CultureInfo.InvariantCulture, $" x{b.Stacks}")
                : "";
            // A set target makes the grant conditional. The text gains " vs " and the needed
            // condition, so target 0 with a Burn effect gives " vs burning", and the pill takes
            // the Conditional colour instead of Buff.
            var when = b.Target is { } need ? " vs " + Needed(need, elements) : "";
            return new StatusChip(text + stacks + when,
                b.Target is null ? StatusChip.Buff : StatusChip.Conditional,
                seconds is { } left ? Whole(left) : null);
        }));
        return chips;
    }

    /// <summary>What a conditional grant is waiting for: the word the status pill would have carried
    /// on an enemy.</summary>
    private static string Needed(int status, IReadOnlyList<ElementDef> elements) => status switch
    {
        StatusChip.Conditional => "low health",
        var element when element >= 0 && element < elements.Count => Name(elements[element].Effect).ToLowerInvariant(),
        _ => "any status",
    };

    /// <summary>Only resistances that are not neutral are marked; a negative one is a weakness.</summary>
    public static IReadOnlyList<ResistanceMark> Marks(EnemyDef enemy)
    {
        ArgumentNullException.ThrowIfNull(enemy);

        var marks = new List<ResistanceMark>();
        // Only element indexes 0 through 4 are checked. A multiplier of exactly 0 counts as
        // neutral and gives no mark, any positive value is a resistance, and any negative one is a
        // weakness.
        for (int element = 0; element < StatKinds.ElementStats; element++)
        {
            double mult = enemy.ResistanceTo(element);
            if (mult != 0.0)
            {
                marks.Add(new(element, Weak: mult < 0.0));
            }
        }
        return marks;
    }

    /// <summary>The word a pill carries for an element's effect.</summary>
    public static string Name(ElementEffect effect) => effect switch
    {
        ElementEffect.Burn => "Burning",
        ElementEffect.Chill => "Chilled",
        ElementEffect.Sunder => "Sundered",
        _ => effect.ToString(),
    };

    /// <summary>Rounds up to whole seconds and never below one, so a running pill never reads "0s".</summary>
    private static int Whole(double seconds) => Math.Max(1, (int)Math.Ceiling(seconds - 1e-6));
}
