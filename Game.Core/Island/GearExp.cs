/*
 * Works out gear experience against a curve chosen per kind of gear. CurveOf picks the weapon or
 * worn curve and scales it by rarity, and the other methods sum that curve's Need values over
 * ranges of levels. Need is indexed by level minus one, so Need(0) is what level 1 takes to become
 * level 2. Add feeds experience up to the level cap and returns the excess, and AsFodder values a
 * piece from what was invested in it. Whetstones and Pick choose experience items that cover a
 * required amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

/// <summary>Experience put into a piece of gear, what it returns when thrown away as fodder,
/// and how much of it means another level.</summary>
public static class GearExp
{
    /// <summary>Which curve this kind of gear climbs, scaled by its rarity, or the unscaled
    /// curve when there are no rarities.</summary>
    public static ExpCurve CurveOf(ContentRegistry content, GearDef def)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(def);
        var rules = content.Progression;
        if (rules.Rarities.Count == 0) return def.Slot == GearSlot.Weapon ? rules.Exp.Weapon : rules.Exp.Worn;
        // An out-of-range rarity is clamped to the nearest defined one. Weapons scale by the
        // rarity's WeaponExp and worn gear by its Factor.
        var rarity = rules.Rarities[Math.Clamp(def.Rarity, 0, rules.Rarities.Count - 1)];
        return def.Slot == GearSlot.Weapon ? rules.Exp.Weapon.Scaled(rarity.WeaponExp) : rules.Exp.Worn.Scaled(rarity.Factor);
    }

    /// <summary>What is still needed to reach the next level from where it is.</summary>
    public static int ToNext(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(gear);
        var def = content[gear.Item].Gear;
        // Gear with no gear definition needs nothing.
        return def is null ? 0 : CurveOf(content, def).Need(gear.Level - 1);
    }

    /// <summary>Everything this piece has been fed: the levels it has climbed and the
    /// experience toward the next.</summary>
    public static long Invested(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(gear);
        var def = content[gear.Item].Gear;
        if (def is null) return 0;
        var curve = CurveOf(content, def);
        var total = (long)gear.Exp;
        // Example: level 3 with 40 exp gives 40 + Need(0) + Need(1).
        for (var level = 0; level < gear.Level - 1; level++) total += (long)curve.Need(level);
        return total;
    }

    /// <summary>What this piece is worth as a meal: the curve's own charge for its rarity, and
    /// a share of every step it has taken.</summary>
    public static long AsFodder(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        var def = content[gear.Item].Gear;
        if (def is null) return 0;
        var curve = CurveOf(content, def);
        // The returned share is floored once, after the whole investment is multiplied, not level
        // by level.
        return (long)curve.FodderOf(def.Rarity) + (long)Math.Floor(content.Progression.Exp.Returned * Invested(content, gear));
    }

    /// <summary>What is left of an experience once the free steps this piece still has are
    /// paid from it.</summary>
    public static long Charged(ContentRegistry content, GearItem gear, long exp)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);
        var def = content[gear.Item].Gear;
        if (def is null) return exp;
        var curve = CurveOf(content, def);
        // Sums the steps from the current level up to FreeSteps, less the experience already held
        // toward the current step. For example, level 1 with 30 exp and two free steps of 100 and
        // 200 gives 270, so 500 is charged down to 230. Past FreeSteps nothing is charged.
        var free = -(long)gear.Exp;
        for (var level = gear.Level - 1; level < content.Progression.Exp.FreeSteps; level++) free += (long)curve.Need(level);
        return Math.Max(0, exp - Math.Max(0, free));
    }

    /// <summary>What the island's talents grant on top of an amount of experience, the same
    /// way for the bar as for the piece it goes into.</summary>
    public static long Boosted(ContentRegistry content, IslandState island, long exp)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(island);
        var percent = content.Talents.Perk(island.Talents, TalentPerk.GearExp);
        // Negative experience gets no bonus. The tiny addend stops a product that floating point
        // lands just under a whole number from flooring one lower. For example, 200 at 15 percent
        // gives 230.
        return exp + (long)Math.Floor(Math.Max(0L, exp) * percent / 100d + 1e-9);
    }

    /// <summary>What the level cap still takes to reach.</summary>
    public static long ToCap(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(gear);
        var def = content[gear.Item].Gear;
        if (def is null) return 0;
        var curve = CurveOf(content, def);
        // Example: level 2 with 50 exp and cap 4 gives Need(1) + Need(2) - 50.
        var left = -(long)gear.Exp;
        for (var level = gear.Level; level < GearRules.LevelCap(content, gear); level++) left += curve.Need(level - 1);
        return Math.Max(0, left);
    }

    /// <summary>Feed a gear item. Whatever the cap cannot take comes straight back.</summary>
    public static (GearItem Gear, long Overflow) Add(ContentRegistry content, GearItem gear, long exp)
    {
        ArgumentNullException.ThrowIfNull(gear);
        var def = content[gear.Item].Gear;
        if (def is null) return (gear, Math.Max(0, exp));
        var curve = CurveOf(content, def);
        var level = gear.Level;
        var cap = GearRules.LevelCap(content, gear);
        // Example: level 2 with 50 exp and cap 4, fed 300. The total of 350 pays Need(1) = 100 and
        // Need(2) = 200 to reach level 4, and at the cap exp resets to zero and the remaining 50
        // is returned.
        var progress = (long)gear.Exp + Math.Max(0, exp);
        while (level < cap && progress >= (long)curve.Need(level - 1)) progress -= (long)curve.Need(level++ - 1);
        return level < cap ? (gear with { Level = level, Exp = (int)progress }, 0) : (gear with { Level = level, Exp = 0 }, progress);
    }

    /// <summary>The items that give experience, weakest first.</summary>
    public static ItemId[] Whetstones(ContentRegistry content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Item ids are the indexes 0 to Items.Count - 1, and only items with a positive Exp are
        // kept.
        return Enumerable.Range(0, content.Items.Count).Select(i => new ItemId((ushort)i)).Where(i => content[i].Exp > 0)
            .OrderBy(i => content[i].Exp).ToArray();
    }

    /// <summary>Picks stones out of a stock in the order given, as few of each as will cover
    /// what is still needed.</summary>
    public static ItemStack[] Pick(ContentRegistry content, Inventory inventory, IEnumerable<ItemId> whetstones, long exp)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(whetstones);
        var picked = new List<ItemStack>();
        foreach (var item in whetstones)
        {
            if (exp <= 0) break;
            var each = content[item].Exp;
            // Rounds up so the stones cover the remainder, limited by the stock held. For example,
            // 250 needed with stones of 100 and five in stock uses 3 and overshoots to -50, which
            // ends the loop.
            var use = (int)Math.Min(inventory.Count(item), (exp + each - 1) / each);
            if (use > 0)
            {
                picked.Add(new ItemStack(item, use));
                exp -= (long)use * each;
            }
        }
        return picked.ToArray();
    }
}
