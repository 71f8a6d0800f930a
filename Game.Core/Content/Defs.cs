/*
 * Holds the content records: regrowing harvest nodes, levellable producers, their model stages and
 * workshop recipes. A producer level drives everything: Interval and Capacity check the level
 * against MaxLevel, then hand Growth the base value, factor, level and the tier from TierOf.
 * CostOf joins the base goods curve with the rare curve once it runs, CoinsOf adds coin, and
 * StageOf picks the model.
 */
using Game.Core.Physics;

namespace Game.Core.Content;

/// <summary>
/// GatheringLevel is 1 wherever a definition leaves it out.
/// </summary>
public sealed record NodeDef(
    ItemAmount Yield, TimeSpan Regrow,
    string HarvestedModelId, Aabb[] HarvestedBoxes, int GatheringLevel = 1);

/// <summary>
/// A static, levellable building. Upgrades keep the model and make it
/// faster and more capacious, per <see cref="IntervalFactor"/> and
/// <see cref="CapacityFactor"/>.
///
/// A level is a level, upgradeable like any other; but every
/// <see cref="TierEvery"/> levels the building steps up a tier, and
/// <see cref="Stages"/> may swap in a different model from a level on.
/// </summary>
public sealed record ProducerDef(
    string Output, TimeSpan BaseInterval, int BaseCapacity,
    int MaxLevel, CostCurve UpgradeCost)
{
    /// <summary>
    /// the models the building switches to, each from its
    /// <see cref="ProducerStage.FromLevel"/> on. Empty where the building
    /// keeps one model at every level.
    /// </summary>
    public IReadOnlyList<ProducerStage> Stages { get; init; } =
        System.Array.Empty<ProducerStage>();

    /// <summary>The stage a <paramref name="level"/> stands in — the last
    /// one reached, or null where it has reached none.</summary>
    public ProducerStage? StageOf(int level)
    {
        // Every stage is scanned and the last one reached wins, so Stages must be listed by rising
        // FromLevel; with stages from 1 and 5, level 7 gets the level-5 stage and level 0 gets
        // null.
        ProducerStage? at = null;
        foreach (ProducerStage stage in Stages)
            if (stage.FromLevel <= level) at = stage;
        return at;
    }

    /// <summary>
    /// coin alongside the goods for an upgrade. Null where an upgrade
    /// costs no coin.
    /// </summary>
    public CoinCost? Coins { get; init; }
    /// <summary>
    /// With no Coins curve the coin cost is 0, not null.
    /// </summary>
    public int CoinsOf(int level) => Coins?.CostOf(level) ?? 0;

    /// <summary>
    /// an extra goods curve alongside <see cref="UpgradeCost"/> from its
    /// first level on. Null where the base goods are the whole of the cost.
    /// </summary>
    public CostCurve? RareCost { get; init; }

    /// <summary>the cost to take the next level — the base goods at
    /// every level, the rare ones added where <see cref="RareCost"/> runs.</summary>
    public ItemAmount[] CostOf(int level)
    {
        CostCurve? rare = RareCost;
        // Below FirstLevel the rare curve is skipped and the base array is returned as is.
        if (rare is null || level < rare.FirstLevel)
            return UpgradeCost.CostOf(level);
        ItemAmount[] goods = UpgradeCost.CostOf(level);
        ItemAmount[] more = rare.CostOf(level);
        // Base goods come first, then rare ones; an item present in both curves stays as two
        // separate entries.
        int at = 0;
        ItemAmount[] both = new ItemAmount[goods.Length + more.Length];
        new System.ReadOnlySpan<ItemAmount>(goods).CopyTo(both.AsSpan(at, goods.Length));
        at += goods.Length;
        new System.ReadOnlySpan<ItemAmount>(more).CopyTo(both.AsSpan(at, more.Length));
        at += more.Length;
        return both;
    }

    // The growth per level of the working interval and the store.
    public decimal IntervalFactor { get; init; } = 0.85m;
    /// <summary>
    /// These defaults apply unless an initializer sets other factors.
    /// </summary>
    public decimal CapacityFactor { get; init; } = 1.5m;

    /// <summary>levels per <see cref="TierOf"/> tier; 0 or less turns
    /// tiering off.</summary>
    public int TierEvery { get; init; }

    /// <summary>the tier a producer's level sits at, 1-based: each
    /// <see cref="TierEvery"/> levels steps it up. 1 where tiering is off.</summary>
    public int TierOf(int level) => TierEvery <= 0 ? 1 : 1 + (level - 1) / TierEvery;

    /// <summary>The working interval at a level.</summary>
    public TimeSpan Interval(int level)
    {
        // The level is checked before any growth is computed.
        Game.Core.Content.Growth.CheckLevel(level, MaxLevel);
        // With TierEvery 5, levels 1–5 give tier 1 and level 6 gives tier 2.
        return Growth.Interval(BaseInterval, IntervalFactor, level, TierOf(level));
    }

    /// <summary>The store at a level.</summary>
    public int Capacity(int level)
    {
        Game.Core.Content.Growth.CheckLevel(level, MaxLevel);
        return Growth.Capacity(BaseCapacity, CapacityFactor, level, TierOf(level));
    }
}

/// <summary>
/// FromLevel counts inclusively: a stage from 5 applies at level 5 itself.
/// </summary>
public sealed record ProducerStage(int FromLevel, string ModelId, Aabb[] Boxes);

public sealed record WorkshopRecipe(string Input, string Output, int FromLevel = 1);
