/*
 * Measures a running count against one collection's ascending thresholds and turns the reached
 * tier into rewards. TierOf hands the ladder to CollectionRules.TierOf, and Crossed,
 * DoubleHarvestAt and TalentPointsAt all build on that tier number. The last two walk tiers 1
 * through the reached tier and read each tier's entry through RewardOf, so Rewards needs an entry
 * for every tier the count can reach, or RewardOf throws.
 */
using Game.Core.Content;

namespace Game.Core.Progression;

/// <summary>
/// One collection -- "kill 100 chickens / harvest 1000 wheat" -- with its ladder of tiers and what each
/// tier pays.
///
/// The ladder is one shape -- <see cref="Tiers"/> -- and <see cref="Item"/> is a content id; the
/// reward for each tier sits at the same position in <see cref="Rewards"/>.
/// <para>
/// <b>Monotonic.</b> Tiers are cumulative thresholds, so a collection's tier follows a running total
/// rather than a rate, and earning tier 3 means earning tiers 1 and 2 -- <see cref="Crossed"/> names
/// every tier passed when a counter skips a threshold in one go.
/// </para>
/// </summary>
public sealed record CollectionDef(
    string Item,
    IReadOnlyList<long> Tiers,
    IReadOnlyList<CollectionReward> Rewards)
{
    /// <summary>The tier <paramref name="count"/> has reached; <c>0</c> before <see cref="Tiers"/>[0].</summary>
    public int TierOf(long count) => CollectionRules.TierOf(Tiers, count);

    /// <summary>
    /// The tiers passed going from <paramref name="before"/> to <paramref name="after"/>, in
    /// ascending order -- empty when the reached tier did not move. One step can pass several
    /// thresholds, so this names them all, which is what a caller paying each its
    /// <see cref="CollectionReward"/> wants.
    /// </summary>
    public IEnumerable<int> Crossed(long before, long after)
    {
        // Both ends are turned into tiers before comparing, so the result depends on thresholds
        // passed, not on how far the raw count moved.
        var fromTier = TierOf(before);
        var toTier = TierOf(after);

        // If before sits at tier 1 and after at tier 3, Range(2, 2) yields 2 and 3. A count that
        // stayed within a tier or fell yields nothing, and the guard also keeps Range from getting
        // a negative count, which it rejects.
        return toTier <= fromTier ? [] : Enumerable.Range(fromTier + 1, toTier - fromTier);
    }

    /// <summary>
    /// <b>What tier <paramref name="tier"/> pays</b>, one tier at a time -- 1-based because that is the
    /// number people say and the number the ladder means. A tier outside the ladder throws.
    /// </summary>
    public CollectionReward RewardOf(int tier) =>
        tier is < 1 || tier > Rewards.Count
            ? throw new ArgumentOutOfRangeException(nameof(tier), tier, "The collection has no such tier.")
            : Rewards[tier - 1];

    /// <summary>What a reached <i>count</i> has earned -- the <b>total</b> double-harvest chance, which
    /// is not the last tier's <see cref="CollectionReward.DoubleHarvest"/>: every tier up to the reached
    /// one contributes its own.</summary>
    public double DoubleHarvestAt(long count)
    {
        // Starts at zero, so a count still below the first threshold earns no chance.
        var chance = 0d;

        // Tiers are summed rather than the last one taken: with DoubleHarvest values of 0.05, 0.05
        // and 0.1, a count at tier 2 gets 0.1, and at tier 3 it gets 0.2.
        for (var tier = 1; tier <= TierOf(count); tier++)
            chance += RewardOf(tier).DoubleHarvest;

        return chance;
    }

    /// <summary>How many talent points a reached <i>count</i> has earned across its tiers -- the total a
    /// caller should hold, from which the difference against what it holds is what to grant.</summary>
    public int TalentPointsAt(long count)
    {
        // Starts at zero, so a count below the first threshold earns no points.
        var points = 0;

        // Each tier whose reward has TalentPoint set adds exactly one point, so rewards flagged at
        // tiers 1 and 3 give 2 points at tier 3.
        for (var tier = 1; tier <= TierOf(count); tier++)
            if (RewardOf(tier).TalentPoint)
                points++;

        return points;
    }
}
