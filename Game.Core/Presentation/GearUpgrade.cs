/*
 * Works out the gear upgrade screen's answers from a content registry and the player's pieces.
 * Tabs decides which screens a piece offers. Fodder and Duplicates list the spare pieces a caller
 * can show, and AutoFill walks a fodder list in its given order to build a Feed. Level turns a
 * Feed into a LevelPreview, and Ascend and Refine build their own previews. The Cannot methods
 * take those previews back and return the first refusal message, or null. Stats compares a piece
 * before and after any of these steps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Core.Content;
using Game.Core.Island;

namespace Game.Core.Presentation;

/// <summary>The upgrade screen, worked out from the state and the content.
/// Feed whetstones and spare gear to level a piece, ascend it at its level cap, and refine a weapon with a duplicate.</summary>
public static class GearUpgrade
{
    /// <summary>The highest rarity the level screen feeds by itself.</summary>
    public const int AutoRarity = 1;

    /// <summary>What the gear can do at this station: a weapon also refines, everything else is levelled and ascended.</summary>
    public static IReadOnlyList<UpgradeTab> Tabs(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        // A piece whose item has no gear definition gets no tabs at all, so the screen has nothing
        // to open for it.
        return content[gear.Item].Gear is not { } def
            ? []
            : def.Slot == GearSlot.Weapon
                ? [UpgradeTab.Level, UpgradeTab.Ascend, UpgradeTab.Refine]
                : [UpgradeTab.Level, UpgradeTab.Ascend];
    }

    /// <summary>The spare pieces the level screen may be fed with: gear that is neither this one nor put on.
    /// A weapon may only be fed to a weapon, and any other piece only to a piece that is no weapon.
    /// Ordered worst rarity first, then the least ascended, refined and levelled, then the least invested,
    /// so that the cheap pieces appear first.</summary>
    public static IReadOnlyList<GearItem> Fodder(ContentRegistry content, IEnumerable<GearItem> pieces, GearItem gear, Func<Guid, bool> equipped)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(pieces);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(equipped);
        // An item without a gear definition gets an empty list, as in Tabs.
        if (content[gear.Item].Gear is not { } def)
        {
            return [];
        }

        // Only whether the target is a weapon decides the pool. A weapon takes only weapons, and
        // anything else takes only pieces that are not weapons, whatever their slots.
        var weapon = def.Slot == GearSlot.Weapon;
        var take = new List<GearItem>();
        // The Where clause ensures every remaining piece has a gear definition, so the Rarity key
        // reads it without a null check. Keys compare in turn: pieces of equal rarity fall to
        // phase, then refinement, then level. Only full ties are settled by the exp already put
        // into them.
        take.AddRange(pieces
            .Where(p => p.Id != gear.Id && !equipped(p.Id) && content[p.Item].Gear is { } other && (other.Slot == GearSlot.Weapon) == weapon)
            .OrderBy(p => content[p.Item].Gear.Rarity)
            .ThenBy(p => p.Phase)
            .ThenBy(p => p.Refinement)
            .ThenBy(p => p.Level)
            .ThenBy(p => GearExp.Invested(content, p)));
        return take.AsReadOnly();
    }

    /// <summary>What the level screen's food becomes once it is filled in: for a weapon the whetstones first, up to what would reach
    /// the next level, or the cap once the feed already reaches it, and then the spare pieces in the given order, up to 64 of them.
    /// Only pieces of low rarity that were never ascended nor refined past rank one are taken.
    /// Nothing is taken when the gear cannot take another bit of exp.</summary>
    public static Feed AutoFill(ContentRegistry content, GearItem gear, Feed feed, Inventory inventory, IReadOnlyList<GearItem> fodder)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(fodder);
        if (content[gear.Item].Gear is not { } def)
        {
            return feed;
        }

        // Exp the feed already holds counts against the target, so filling a feed again does not
        // add the same amount twice.
        var exp = feed.Exp(content);
        // Step is what is still missing to the next level. For example, ToNext at 300 with the
        // gear holding 120 gives a step of 180.
        var step = GearExp.ToNext(content, gear) - gear.Exp;
        var cap = GearExp.ToCap(content, gear);
        // A feed that falls short of the next level is topped up to exactly that level; once it
        // reaches it, the target becomes the cap. With a step of 180, a feed of 50 gives want 130,
        // while a feed of 200 with a cap of 900 gives want 700.
        var want = (exp < step ? step : cap) - exp;
        // A cap of zero or less means the gear takes no more exp. A want of zero or less means the
        // feed already covers the target. Either way the feed comes back unchanged.
        if (cap <= 0 || want <= 0)
        {
            return feed;
        }

        if (def.Slot == GearSlot.Weapon)
        {
            // Stones are taken in the order Whetstones yields them, and each kind is used as far
            // as needed before the next is touched.
            foreach (var stone in GearExp.Whetstones(content))
            {
                if (want <= 0)
                {
                    break;
                }

                var size = content[stone].Exp;
                var fed = feed.Count(stone);
                // Only stones not already in the feed count as spare, and for a positive size the
                // need is rounded up to whole stones. Want 250 with size 100 gives (250 + 99) /
                // 100 = 3. With 5 owned and 1 fed, 4 are spare, so 3 are added and want drops to
                // -50, which ends the loop.
                var spare = (int)Math.Min((long)(inventory.Count(stone) - fed), (want + size - 1) / size);
                if (spare <= 0)
                {
                    continue;
                }

                // With sets the stone's total count rather than adding to it, which is why the
                // already fed stones are included.
                feed = feed.With(stone, fed + spare);
                want -= (long)spare * size;
            }
        }

        // Pieces are tried in the caller's order, so passing Fodder's list feeds the cheapest
        // first. Pieces other than weapons reach this loop directly, having skipped the stones.
        foreach (var piece in fodder)
        {
            if (want <= 0)
            {
                break;
            }

            // The limit counts pieces the player picked as well, so this loop never grows the feed
            // past 64 pieces.
            if (feed.Fodder.Count >= 64)
            {
                break;
            }

            // Pieces already in the feed are skipped so that Toggle does not take them back out.
            // Only unascended pieces refined to rank one or less, whose rarity is at most
            // AutoRarity, are fed automatically.
            if (!feed.Has(piece.Id) && piece.Phase <= 0 && piece.Refinement <= 1 && content[piece.Item].Gear is { Rarity: <= AutoRarity })
            {
                feed = feed.Toggle(piece);
                // Want may go below zero on the last piece taken; the next pass then stops.
                want -= GearExp.AsFodder(content, piece);
            }
        }

        return feed;
    }

    /// <summary>What the given feed will do to the gear, the exp it wastes, and what it will cost.</summary>
    public static LevelPreview Level(ContentRegistry content, GearItem gear, Feed feed)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(feed);
        var exp = feed.Exp(content);
        var (after, wasted) = GearExp.Add(content, gear, exp);
        // The coin price is based on what GearExp.Charged returns for the fed exp, not on the fed
        // exp directly.
        var coins = content.Progression.Exp.CoinsOf(GearExp.Charged(content, gear, exp));
        return new LevelPreview(gear, after, exp, wasted, coins);
    }

    /// <summary>What changed between the two, for the before and after comparison: a weapon's base attack and secondary stat,
    /// or another piece's main stat and resistance. When substats are included, a piece other than a weapon also shows each
    /// pair of substats of the same kind at the same index.</summary>
    public static IReadOnlyList<StatChange> Stats(ContentRegistry content, GearItem before, GearItem after, bool substats = false)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var rows = new List<StatChange>();
        // This branch needs both pieces to resolve as weapon stats, and it returns early, so the
        // substats flag never applies to weapons.
        if (WeaponStats.Of(content, before) is { } weapon && WeaponStats.Of(content, after) is { } next)
        {
            // Attack is shown as a whole number with invariant formatting, so 41.6 shows as 42.
            rows.Add(new StatChange("Base ATK", weapon.Attack.ToString("0", CultureInfo.InvariantCulture), next.Attack.ToString("0", CultureInfo.InvariantCulture)));
            // The secondary row appears only when both sides have a secondary stat.
            if (weapon.Secondary is { } was && next.Secondary is { } now)
            {
                rows.Add(new StatChange(GearTooltip.Label(was.Kind), GearTooltip.Value(was), GearTooltip.Value(now)));
            }

            return rows;
        }

        var stats = GearStats.Of(content, before);
        var updated = GearStats.Of(content, after);
        if (stats.Main is { } mainBefore && updated.Main is { } mainAfter)
        {
            rows.Add(new StatChange(GearTooltip.Label(mainBefore.Kind), GearTooltip.Value(mainBefore), GearTooltip.Value(mainAfter)));
        }

        // The resistance row, like the main stat row, needs the stat on both sides.
        if (stats.Resistance is { } resistanceBefore && updated.Resistance is { } resistanceAfter)
        {
            rows.Add(new StatChange(GearTooltip.Label(resistanceBefore.Kind), GearTooltip.Value(resistanceBefore), GearTooltip.Value(resistanceAfter)));
        }

        if (substats)
        {
            // Substats are paired by position only up to the shorter list, and a pair whose kinds
            // differ is left out. A before list of [A, B] and an after list of [A, C, D] give only
            // the A row.
            for (var i = 0; i < Math.Min(stats.Substats.Count, updated.Substats.Count); i++)
            {
                if (stats.Substats[i].Kind == updated.Substats[i].Kind)
                {
                    rows.Add(new StatChange(GearTooltip.Label(stats.Substats[i].Kind), GearTooltip.Value(stats.Substats[i]), GearTooltip.Value(updated.Substats[i])));
                }
            }
        }

        return rows;
    }

    /// <summary>Why the gear cannot be levelled with this feed, or null when it can: no gear, at max level, at the level cap
    /// for its ascension, nothing fed, or not enough coins.</summary>
    public static string? CannotLevel(ContentRegistry content, GearItem gear, LevelPreview preview, long? wallet)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(preview);
        if (content[gear.Item].Gear is not { } def)
        {
            return "This is no gear.";
        }

        // Checks run in order and the first that fails is returned, so a piece at max level
        // reports that even with an empty feed.
        if (gear.Level >= def.MaxLevel)
        {
            return "Max level.";
        }

        if (gear.Level >= GearRules.LevelCap(content, gear))
        {
            return "At its level cap: ascend it to level on.";
        }

        // A feed that cannot add a point is not one, whatever is fed.
        if (preview.Exp <= 0)
        {
            return def.Slot == GearSlot.Weapon ? "Choose whetstones or spare weapons to feed." : "Choose spare pieces to feed.";
        }

        // Without a wallet the coins are not checked.
        return wallet is { } coins && coins < preview.Coins ? "Not enough coins." : null;
    }

    /// <summary>What the next ascension costs, or null when the piece is fully ascended or is not gear.</summary>
    public static AscendPreview? Ascend(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        // The result is null for non-gear, for a phase already at MaxPhase, or when the
        // progression has no step into the next phase. The preview piece only raises Phase by one
        // and keeps its level and exp. Its cost is resolved for that step and this gear
        // definition.
        return content[gear.Item].Gear is { } def && gear.Phase < GearRules.MaxPhase(content, def)
            && content.Progression.AscensionInto(gear.Phase + 1) is { } step
                ? new AscendPreview(gear with { Phase = gear.Phase + 1 }, content.Resolve(content.Progression.AscensionCostOf(step, def)), step.CraftingLevel)
                : null;
    }

    /// <summary>How the level and the level cap change with the ascension.</summary>
    public static string AscendStep(ContentRegistry content, GearItem gear, GearItem after)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(after);
        // Each side's cap comes from GearRules.LevelCap for that piece, giving a string in the
        // form "Lv. level/cap -> level/cap" for the piece before and after.
        return string.Create(CultureInfo.InvariantCulture, $"Lv. {gear.Level}/{GearRules.LevelCap(content, gear)} -> {after.Level}/{GearRules.LevelCap(content, after)}");
    }

    /// <summary>Why the next ascension cannot be bought, or null when it can: fully ascended, not yet at its level cap,
    /// crafting level short or out of materials.</summary>
    public static string? CannotAscend(ContentRegistry content, GearItem gear, AscendPreview? ascension, Inventory inventory, int craftingLevel)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(inventory);
        // A missing preview is read as the piece being fully ascended.
        if (ascension is null)
        {
            return "Fully ascended.";
        }

        // The piece must be at its cap or above before it may ascend; below it, the message names
        // the level to reach.
        var cap = GearRules.LevelCap(content, gear);
        if (gear.Level < cap)
        {
            return string.Create(CultureInfo.InvariantCulture, $"Level it to Lv. {cap} first.");
        }

        // Crafting level is checked before materials, so a player short on both is told about the
        // crafting level.
        return craftingLevel < ascension.CraftingLevel
            ? string.Create(CultureInfo.InvariantCulture, $"Needs crafting level {ascension.CraftingLevel}.")
            : !inventory.CanPay(ascension.Items) ? "Missing materials." : null;
    }

    /// <summary>Every other piece of the same item that is not put on, the least refined, ascended and levelled first.</summary>
    public static IReadOnlyList<GearItem> Duplicates(IEnumerable<GearItem> pieces, GearItem gear, Func<Guid, bool> equipped)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(equipped);
        var take = new List<GearItem>();
        // Only pieces of the very same item count, with the least refined first in the list.
        take.AddRange(pieces
            .Where(p => p.Id != gear.Id && p.Item == gear.Item && !equipped(p.Id))
            .OrderBy(p => p.Refinement)
            .ThenBy(p => p.Phase)
            .ThenBy(p => p.Level));
        return take.AsReadOnly();
    }

    /// <summary>What one forging will produce, or null for gear with no effects to refine or when refining is not set up:
    /// the rank rises by the duplicate's rank, or by one without a duplicate, up to five.</summary>
    public static RefinePreview? Refine(ContentRegistry content, GearItem gear, GearItem? duplicate)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        // There is no preview when the piece has nothing to refine or the content has no refine
        // progression.
        if (!WeaponEffects.Refines(content, gear) || content.Progression.Refine is null)
        {
            return null;
        }

        // Without a duplicate the preview goes up one rank. Rank 2 fed a rank 2 duplicate gives 4;
        // rank 4 fed a rank 3 gives 7, clamped to 5.
        var rank = Math.Min(5, gear.Refinement + (duplicate?.Refinement ?? 1));
        // The cost is looked up for the rank being reached, not the current one.
        return new RefinePreview(gear with { Refinement = rank }, WorkbenchRules.RefineCostOf(content, gear, rank));
    }

    /// <summary>Why forging cannot be done, or null when it can: no effects, at max rank, nothing to feed, or short of materials.</summary>
    public static string? CannotRefine(ContentRegistry content, GearItem gear, GearItem? duplicate, Inventory inventory)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentNullException.ThrowIfNull(inventory);
        // The preview is built even without a duplicate, so the null check below only catches
        // pieces that cannot be refined at all.
        var preview = Refine(content, gear, duplicate);
        if (preview is null)
        {
            return "It has no effects to refine.";
        }

        // Max rank is checked before the duplicate. Materials come last, checked against the cost
        // of the rank this duplicate would reach.
        return gear.Refinement >= 5
            ? "Max refinement."
            : duplicate is null ? "Choose a weapon of the same name to feed." : !inventory.CanPay(preview.Items) ? "Missing materials." : null;
    }
}
