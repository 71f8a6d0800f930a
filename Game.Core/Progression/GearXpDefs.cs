/*
 * Immutable progression records that each answer one cost or capacity question from per-rarity or
 * per-level tables. The lookups on them clamp or zero out rather than throw. A rarity outside a
 * table costs nothing, and a refinement rank below 1 or above MaxRank is held to that range.
 * CoinsOf prices EXP by ceiling division and caps the result at int.MaxValue, so 25 EXP at 10 per
 * coin costs 3 coins. None gives fallback rules whose curves have no thresholds and whose coin
 * shortcut is off. Step is set only through init and starts at zero, which leaves every FactorAt
 * at 1.0 until it is set.
 */
using System;
using System.Collections.Generic;
using Game.Core.Content;

namespace Game.Core.Progression;

/// <summary>
/// The EXP rules for the gear leveling loop - how the player levels up a piece of gear.
/// There is one EXP curve for weapons and one for the other worn equipment, plus the
/// coin shortcut that buys EXP directly.
/// </summary>
/// <param name="Weapon">the EXP rules for weapons.</param>
/// <param name="Worn">the EXP rules for the other equip slots.</param>
/// <param name="Returned">What fraction of the total EXP put into a level comes back as you level it.</param>
/// <param name="CoinsPer">How much EXP one coin buys through the coin shortcut; zero for no coin routing.</param>
/// <param name="FreeSteps">The number of free steps on the ladder.</param>
public sealed record GearExpRules(
    ExpCurve Weapon,
    ExpCurve Worn,
    double Returned,
    int CoinsPer,
    int FreeSteps = 0)
{
    /// <summary>The EXP curve for weapons.</summary>
    public ExpCurve Weapon { get; init; } = Weapon;

    /// <summary>The EXP curve for the other worn equipment.</summary>
    public ExpCurve Worn { get; init; } = Worn;

    /// <summary>
    /// The no-progression rules, for missing-file tolerance: flat curves with no thresholds
    /// and no coin routing.
    /// </summary>
    public static GearExpRules None { get; } = new(
        new ExpCurve(10, 1.0, Array.Empty<int>(), int.MaxValue / 10),
        new ExpCurve(10, 1.0, Array.Empty<int>(), int.MaxValue / 10),
        0.0, 0);

    /// <summary>How many coins make up <paramref name="exp"/> EXP - the coin shortcut's price, at its base
    /// rate.</summary>
    /// <param name="exp">EXP earned by spending coins.</param>
    /// <returns>At least 1; zero for no coin routing.</returns>
    public int CoinsOf(long exp) =>
        CoinsPer > 0 && exp > 0 ? (int)Math.Min(int.MaxValue, (exp + CoinsPer - 1) / CoinsPer) : 0;
}

/// <summary>
/// The cost of an ascension: the items it takes for a weapon or for worn gear, and the
/// crafting level it needs.
/// </summary>
/// <param name="CraftingLevel">the crafting skill level an ascension needs.</param>
public sealed record AscensionDef(ItemAmount[] Weapon, ItemAmount[] Worn, int CraftingLevel);

/// <summary>
/// The refinery's rules: the item refinement costs, and each rarity's cost per rank.
/// </summary>
/// <param name="Item">the item a refinement costs.</param>
/// <param name="Counts">per rarity, the cost of each rank: the Nth refinement (1-based) costs
/// Counts[rarity][N-1].</param>
public sealed record RefineRules(string Item, IReadOnlyList<IReadOnlyList<int>> Counts)
{
    /// <summary>Each rarity's list of refinement costs - rank N costs Counts[rarity][N-1].</summary>
    public IReadOnlyList<IReadOnlyList<int>> Counts { get; init; } = Counts;

    /// <summary>The highest rank the factor grows to.</summary>
    public const int MaxRank = 5;

    /// <summary>Each refinement rank grows the item's factor by this fraction.</summary>
    public double Step { get; init; }

    /// <summary>The amplification a rank of refinement gives - for ranks up to MaxRank; the
    /// factor holds flat beyond it.</summary>
    public double FactorAt(int rank) => 1.0 + Step * (Math.Clamp(rank, 1, MaxRank) - 1);

    /// <summary>The total cost over ranks <paramref name="from"/>..<paramref name="to"/>
    /// exclusive; ranks past the end of that rarity's list cost nothing.</summary>
    public int CountOf(int rarity, int from, int to)
    {
        // A negative rarity or one past the last table yields a total of zero, matching how CostOf
        // treats unknown rarities, so callers need no range check of their own.
        if (rarity < 0 || rarity >= Counts.Count) return 0;
        // The running total stays zero when the loop body never runs, which happens when from is
        // not below to or the rarity's table is empty.
        int sum = 0;
        // The table for the rarity is fetched once, and its length also bounds the loop.
        var table = Counts[rarity];
        // Ranks are 1-based, so rank N reads index N-1, and a from of zero or below starts at rank
        // 1. With a table of [2, 4, 8], from 1 to 3 sums ranks 1 and 2 for 6, while from 2 to 10
        // sums ranks 2 and 3 for 12 and stops at the table's end.
        for (int rank = Math.Max(1, from); rank < to && rank - 1 < table.Count; rank++) sum += table[rank - 1];
        // The total covers only ranks that both lie in the requested range and have an entry in
        // the table.
        return sum;
    }
}

/// <summary>
/// The reforge rules: the item a reforge costs, and how many of it per rarity.
/// </summary>
/// <param name="Item">the item a reforge costs.</param>
/// <param name="Counts">per rarity, how many of the item one reforge costs.</param>
public sealed record ReforgeRules(string Item, IReadOnlyList<int> Counts)
{
    /// <summary>Each rarity's reforge cost.</summary>
    public IReadOnlyList<int> Counts { get; init; } = Counts;

    /// <summary>How many of the item one reforge costs at this rarity; zero for an unknown rarity.</summary>
    public int CostOf(int rarity) =>
        rarity < 0 || rarity >= Counts.Count ? 0 : Counts[rarity];
}

/// <summary>
/// One level of the island: the area a level claims and what the claim costs.
/// </summary>
/// <param name="Level">The island level this definition is for.</param>
/// <param name="AreaMetres">The island area once this level stands, in metres.</param>
/// <param name="ProducerSlots">Producer capacity once this level stands.</param>
/// <param name="Cost">The items the claim costs.</param>
/// <param name="Coins">The coins the claim costs.</param>
public sealed record IslandLevelDef(
    int Level,
    int AreaMetres,
    int ProducerSlots,
    ItemAmount[] Cost,
    int Coins)
{
    /// <summary>Each building's level ceiling once this level stands - unlimited by default.</summary>
    public int MaxBuildingLevel { get; init; } = int.MaxValue;
}

/// <summary>The container level's rule for one rank: what the rank holds, and its price.</summary>
/// <param name="Level">The container level this rule is for.</param>
/// <param name="Size">Storage added once the rank stands.</param>
public sealed record ContainerLevelDef(int Level, int Size, ItemAmount[] Cost, int Coins);
