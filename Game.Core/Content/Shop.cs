/*
 * Prices upgrades by level. A curve scales its base resource lines by its growth factor and hands
 * higher levels to a chained later curve. Each line is then either rounded to a whole count or
 * passed to the tier ladder, which carries the amount up through named tiers until it fits under
 * four digits.
 */
using System;
using Game.Core.Progression;

namespace Game.Core.Content;

/// <summary>One resource line of a purchase or an upgrade cost.</summary>
public readonly record struct ItemAmount(string Item, int Count);

/// <summary>Growth costs by level: <c>Base * Factor^(level - FirstLevel)</c>,
/// rounded once per resource. A level below FirstLevel is out of range. From
/// <see cref="Later"/>'s own FirstLevel on, that curve takes over.</summary>
public sealed record CostCurve(ItemAmount[] Base, decimal Factor, int FirstLevel)
{
    /// <summary>Scaled amounts are expressed in the coarsest resource tier that keeps them compact.</summary>
    public bool Tiered { get; init; }

    /// <summary>The curve that prices levels from its own FirstLevel on.</summary>
    public CostCurve? Later { get; init; }

    public ItemAmount[] CostOf(int level)
    {
        // This check runs before the range test, so a chain of curves resolves recursively to the
        // last one whose FirstLevel the level has reached, and that curve then enforces its own
        // lower bound.
        if (Later is { } later && level >= later.FirstLevel) return later.CostOf(level);
        // Throws ArgumentOutOfRangeException when level is below FirstLevel, so the exponent
        // passed to Growth.Pow is never negative.
        ArgumentOutOfRangeException.ThrowIfLessThan(level, FirstLevel);
        var scale = Growth.Pow(Factor, level - FirstLevel);
        // Builds a new array with one line per Base entry, in the same order, and leaves Base
        // unchanged.
        return System.Array.ConvertAll(Base, (ItemAmount amount) =>
        {
            // The unrounded decimal is passed on, so rounding happens once, after any division
            // into higher tiers.
            if (Tiered) return ResourceTiers.Express(amount.Item, amount.Count * scale);
            // Midpoints round away from zero: a scaled count of 22.5 becomes 23.
            return amount with { Count = (int)decimal.Round(amount.Count * scale, MidpointRounding.AwayFromZero) };
        });
    }
}

/// <summary>The resource tier ladder: one resource is five names — the
/// plain stem (tier 1), then <c>_t2</c>.._t5. The ladder is one fact, single-
/// sourced here; every conversion reads it, no tier number lives on an item.</summary>
public static class ResourceTiers
{
    /// <summary>Number of tiers.</summary>
    public const int Count = 5;

    /// <summary>The item name of <paramref name="resource"/>'s tier (plain stem
    /// at tier 1, <c>_t2</c>.. after).</summary>
    public static string Id(string resource, int tier) =>
        tier == 1 ? resource : $"{resource}_t{tier}";

    /// <summary>Express an amount of one resource in the coarsest tier that
    /// keeps it compact: carries up to the next tier — a tier worth 100 of the
    /// one below — while the count would need <c>4+</c> digits, tops out at tier 5.</summary>
    public static ItemAmount Express(string resource, decimal value)
    {
        // Each pass divides by 100 and moves up one tier. For example, 123456 becomes 1234.56 at
        // tier 2, then 12.3456 at tier 3, where the loop stops. At tier 5 the loop stops whatever
        // the size, so counts there can exceed 999.
        int t = 1;
        // 999.5 rounds to 1,000 — the ceiling a tier must stay below.
        while (t < Count && value >= 999.5m) { value /= 100m; t++; }
        // Rounding happens only at the final tier. 999.4 stays at tier 1 as 999, while 999.5
        // carries to tier 2 as 9.995 and rounds to 10.
        return new(Id(resource, t), (int)decimal.Round(value, MidpointRounding.AwayFromZero));
    }
}
