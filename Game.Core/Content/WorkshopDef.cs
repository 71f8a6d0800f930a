/*
 * Holds one workshop kind's data and derives its level-dependent numbers from it. CostOf gives the
 * item price of an upgrade, which is the own curve plus the optional rare curve from that curve's
 * first level. TierOf places a recipe on a tier from its FromLevel and TierEvery. Interval and
 * Capacity check the level and tier, then pass the base value and its factor to Growth. HopperSize
 * builds on Capacity, so it runs the same checks. Coin prices are kept apart from item prices and
 * come through CoinsOf.
 */
using System;
using System.Collections.Generic;

namespace Game.Core.Content;

/// <summary>
/// A generic workshop kind: static data. Every workshop runs on the same engine,
/// so the kinds differ here and nowhere else.
/// </summary>
public sealed record WorkshopDef(
    IReadOnlyList<WorkshopRecipe> Recipes,
    int Ratio,
    TimeSpan BaseInterval,
    int BaseCapacity,
    int MaxLevel,
    CostCurve UpgradeCost)
{
    /// <summary>The watched workshop's COIN cost at a level, from
    /// <see cref="Coins"/>; 0 should there be none.</summary>
    public int CoinsOf(int level) => Coins?.CostOf(level) ?? 0;

    /// <summary>Coins, its own cost entry; <c>null</c> when the workshop's upgrades
    /// take no coins.</summary>
    public CoinCost? Coins { get; init; }

    /// <summary>The mixed tiers' upgrade cost: from <see cref="RareCost"/>'s
    /// <c>FirstLevel</c> up, the rare material rides each upgrade on TOP of that
    /// workshop's own. Unconfigured (<c>null</c>) the cost is purely the
    /// UpgradeCost.</summary>
    public CostCurve? RareCost { get; init; }

    /// <summary>The upgrade price AT a LEVEL: that workshop's own <see cref="UpgradeCost"/>
    /// plus, from <see cref="RareCost"/>'s <c>FirstLevel</c> up, the rare material.
    /// Below it (or unconfigured) exactly the UpgradeCost.</summary>
    public ItemAmount[] CostOf(int level)
    {
        // With no rare curve, or below its first level, the own curve's array is returned as it
        // is, with no copy.
        if (RareCost is not { } rare || level < rare.FirstLevel) return UpgradeCost.CostOf(level);
        ItemAmount[] own = UpgradeCost.CostOf(level);
        ItemAmount[] mixed = rare.CostOf(level);
        // The rare entries are appended after the own ones and are not merged, so an item found in
        // both curves shows up twice.
        ItemAmount[] all = new ItemAmount[own.Length + mixed.Length];
        int at = 0;
        own.AsSpan().CopyTo(all.AsSpan(at, own.Length)); at += own.Length;
        mixed.AsSpan().CopyTo(all.AsSpan(at, mixed.Length)); at += mixed.Length;
        return all;
    }

    /// <summary>The per-LEVEL growth factor of the INTERVAL: less than 1 the interval
    /// SHORTENS as the level grows, so the workshop produces FASTER further up the
    /// ladder.</summary>
    public decimal IntervalFactor { get; init; } = 0.85m;

    /// <summary>The per-LEVEL growth factor of the CAPACITY: above 1 the hopper grows
    /// with each level.</summary>
    public decimal CapacityFactor { get; init; } = 1.5m;

    /// <summary>The TIERS of this workshop: one every <c>TierEvery</c> levels from a
    /// recipe's <c>FromLevel</c>. 0 (the default) keeps every recipe tierless - tier 1
    /// everywhere.</summary>
    public int TierEvery { get; init; }

    /// <summary>The 1-BASED tier of a RECIPE AT a LEVEL, <c>0</c> when the workshop
    /// does not make it there. A recipe is available at its <c>FromLevel</c> and
    /// ABOVE, and steps up a tier every <see cref="TierEvery"/> levels from
    /// there.</summary>
    public int TierOf(WorkshopRecipe recipe, int level)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // Integer division floors the step. For example, with FromLevel 3 and TierEvery 5, level 2
        // gives 0, levels 3 to 7 give 1, and level 8 gives 2. A TierEvery of 0 or less gives tier
        // 1 at every available level.
        return level < recipe.FromLevel ? 0 : TierEvery <= 0 ? 1 : 1 + (level - recipe.FromLevel) / TierEvery;
    }

    /// <summary>The interval at a LEVEL for one TIER, grown from
    /// <see cref="BaseInterval"/> by <see cref="IntervalFactor"/>.</summary>
    public TimeSpan Interval(int level, int tier)
    {
        Growth.CheckLevel(level, MaxLevel);
        // TierOf returns 0 when a recipe is not made at a level, and that 0 throws here, so
        // callers must check availability first.
        ArgumentOutOfRangeException.ThrowIfLessThan(tier, 1);
        return Growth.Interval(BaseInterval, IntervalFactor, level, tier);
    }

    /// <summary>The hopper CAPACITY at a LEVEL and a TIER, grown from
    /// <see cref="BaseCapacity"/> by <see cref="CapacityFactor"/>.</summary>
    public int Capacity(int level, int tier)
    {
        Growth.CheckLevel(level, MaxLevel);
        ArgumentOutOfRangeException.ThrowIfLessThan(tier, 1);
        // HopperSize multiplies this result by Ratio as a long, so the product cannot overflow int
        // before it is clamped.
        return Growth.Capacity(BaseCapacity, CapacityFactor, level, tier);
    }

    /// <summary>The HOPPER size at a LEVEL and a TIER: the RAW CAPACITY TIMES THE
    /// RATIO, computed as a <c>long</c> and clamped into an int.</summary>
    public int HopperSize(int level, int tier) =>
        (int)Math.Min(int.MaxValue, (long)Ratio * Capacity(level, tier));
}
