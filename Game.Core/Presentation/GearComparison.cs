/*
 * Builds the lines shown when a piece of gear is compared with what is worn. Worn finds the item
 * currently in the piece's slot, and Of subtracts it from the piece. The weapon attack comes
 * first, when the piece has a kit, and then every stat total gathered by Totals from the kit's
 * secondary and the rolled main, resistance and substats. Each nonzero change becomes one line,
 * flagged as better when it is an increase.
 */
namespace Game.Core.Presentation;

using System.Globalization;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Progression;

/// <summary>what sits against one stat on comparing, the colour it is drawn with for the flag it carries.</summary>
public readonly record struct StatDifference(string Text, bool Better);

/// <summary>
/// the change a piece of gear makes over the one already worn in the slot it fits, word for word
/// the same totals the tooltip lists: comparing two different renderings of a number is how the
/// tooltip and the card end up saying two different things about one weapon.
/// </summary>
public static class GearComparison
{
    /// <returns>over nothing worn, the whole piece read against nothing.</returns>
    public static IReadOnlyList<StatDifference> Of(ContentRegistry content, GearItem piece, GearItem? worn)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(piece);

        var lines = new List<StatDifference>();

        //a piece compared with itself shows no difference
        if (worn is not null && worn.Id == piece.Id && piece.Id != Guid.Empty) return lines;

        // the attack line appears only when the piece itself has a kit; the worn item's attack is
        // subtracted whatever it is.
        if (content[piece.Item] is { Gear.Kit: not null })
        {
            // rounded to a whole number with the default to-even midpoint, e.g. 12.5 gives 12;
            // "+0;-0" then prints "+12 base ATK" or "-3 base ATK", with the invariant culture
            // keeping the digits unlocalised.
            var damage = Math.Round(WeaponStats.Attack(content, piece) - (worn is null ? 0 : WeaponStats.Attack(content, worn)));

            if (damage != 0)
                lines.Add(new(string.Create(CultureInfo.InvariantCulture, $"{damage:+0;-0} base ATK"), damage > 0));
        }

        var gained = Totals(content, piece);
        // with nothing worn, every stat is compared against zero.
        var lost = worn is null ? new double[gained.Length] : Totals(content, worn);

        foreach (var stat in Enum.GetValues<StatKind>())
        {
            // rounding to one decimal before the zero test hides tiny differences, e.g. 0.04
            // rounds to 0 and produces no line.
            var change = Math.Round(gained[(int)stat] - lost[(int)stat], 1);

            // the text comes from GearTooltip.Text so it matches the tooltip's wording.
            if (change != 0) lines.Add(new(GearTooltip.Text(new(stat, change)), change > 0));
        }

        return lines;
    }

    /// <returns>the gear already occupying the slot the piece goes in.</returns>
    public static GearItem? Worn(ContentRegistry content, ItemId piece, IReadOnlyList<GearItem> gear, Guid? weapon, WornGear<Guid> worn)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);

        // an item with no gear entry is treated as a weapon.
        var slot = content[piece].Gear?.Slot ?? GearSlot.Weapon;
        // the weapon slot is read from the separate weapon argument and every other slot from the
        // worn set.
        var id = slot == GearSlot.Weapon ? weapon : worn[slot];

        // no id, or an id matching no owned gear, gives null.
        return id is { } guid ? gear.FirstOrDefault(g => g.Id == guid) : null;
    }

    /// <returns>the amounts a piece of gear sets, laid out by kind the way the engine totals a wardrobe.</returns>
    static double[] Totals(ContentRegistry content, GearItem gear)
    {
        // the array is indexed by (int)StatKind, which relies on the kinds running from 0 upward
        // without gaps.
        var totals = new double[Enum.GetValues<StatKind>().Length];
        var kit = WeaponStats.Of(content, gear);

        // amounts are added rather than assigned, so several sources of one kind sum up.
        if (kit?.Secondary is { } secondary) totals[(int)secondary.Kind] += secondary.Value;

        var rolled = GearStats.Of(content, gear);

        if (rolled.Main is { } main) totals[(int)main.Kind] += main.Value;
        if (rolled.Resistance is { } resistance) totals[(int)resistance.Kind] += resistance.Value;

        foreach (var substat in rolled.Substats) totals[(int)substat.Kind] += substat.Value;

        return totals;
    }
}
