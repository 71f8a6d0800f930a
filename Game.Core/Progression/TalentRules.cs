/*
 * Turns a character's standing into talent experience, a level and a point pool per branch, then
 * checks purchases against those points and totals the stats and perks that bought ranks give.
 * Every query walks the flat node list drawn from all branches. Ranks arrive as a map from node id
 * to rank, which the methods read but never change. CanBuy judges point limits on a raised copy of
 * the ranks, so the check sees the state after the purchase. Problems checks the definitions for
 * blank or duplicate ids, unknown requirements and requirement cycles.
 */
using Game.Core.Island;

namespace Game.Core.Progression;

/// <summary>skills fill three talent pools and one shared general pool; every spend on a branch beyond
/// its own pool lowers what the others can buy; the build resets for coins per spent rank.</summary>
public sealed record TalentRules(
    int SkillLevelCxp,
    int CollectionTierCxp,
    int BestiaryTierCxp,
    int LevelCxp,
    int ResetCoinsPerRank,
    IReadOnlyList<TalentBranchDef> Branches)
{
    /// <summary>
    /// With every rate at zero, Cxp is always 0 and Level always 1, and there are no nodes to buy.
    /// </summary>
    public static TalentRules None { get; } = new(0, 0, 0, 100, 0, Array.Empty<TalentBranchDef>());

    public IEnumerable<TalentNodeDef> Nodes => Branches.SelectMany(b => b.Nodes);

    /// <summary>
    /// Linear scan over all branches; when an id appears twice only the first node is ever found.
    /// </summary>
    public TalentNodeDef? Node(string id) => Nodes.FirstOrDefault(n => n.Id == id);

    /// <summary>
    /// Only skill levels above 1 count, tier counts are floored at 0, and the products are widened
    /// to long. Example: SkillLevelCxp 10 with levels 5, 3 and 1 gives 10 × (4 + 2 + 0) = 60, and
    /// CollectionTierCxp 20 with 2 tiers adds 40, for 100.
    /// </summary>
    public long Cxp(CharacterStanding standing) =>
        (long)SkillLevelCxp * (Above1(standing.CombatLevel) + Above1(standing.GatheringLevel) + Above1(standing.CraftingLevel))
        + (long)CollectionTierCxp * Math.Max(0, standing.CollectionTiers)
        + (long)BestiaryTierCxp * Math.Max(0, standing.BestiaryTiers);

    /// <summary>
    /// LevelCxp is floored at 1 so the division can't fail, and the quotient is capped so adding 1
    /// can't overflow; 100 experience at LevelCxp 100 gives level 2.
    /// </summary>
    public int Level(CharacterStanding standing) => 1 + (int)Math.Min(int.MaxValue - 1, Cxp(standing) / Math.Max(1, LevelCxp));

    /// <summary>
    /// The general pool is one point per level past the first plus the tier points, and each branch
    /// pool is that skill's levels above 1.
    /// </summary>
    public TalentPoints Points(CharacterStanding standing) => new(
        Level(standing) - 1 + Math.Max(0, standing.TierPoints),
        Above1(standing.CombatLevel),
        Above1(standing.GatheringLevel),
        Above1(standing.CraftingLevel));

    /// <summary>
    /// Negative ranks count as 0, ids with no node are ignored, and ranks are not capped at MaxRank
    /// here.
    /// </summary>
    public int Spent(IReadOnlyDictionary<string, int> ranks, TalentBranch branch)
    {
        ArgumentNullException.ThrowIfNull(ranks);
        var spent = 0;
        foreach (var node in Nodes)
        {
            if (node.Branch == branch) spent += Math.Max(0, ranks.GetValueOrDefault(node.Id));
        }

        return spent;
    }

    /// <summary>
    /// The Character branch always draws from the general pool, while the other branches charge it
    /// only for what exceeds their own pool. Example: combat pool 3 with 5 spent charges 2, and
    /// gathering pool 4 with 1 spent charges 0, because a surplus is never lent to another branch.
    /// </summary>
    public int GeneralSpent(IReadOnlyDictionary<string, int> ranks, TalentPoints points)
    {
        var spent = Spent(ranks, TalentBranch.Character);
        foreach (var branch in new[] { TalentBranch.Combat, TalentBranch.Gathering, TalentBranch.Crafting })
        {
            spent += Math.Max(0, Spent(ranks, branch) - points.Of(branch));
        }

        return spent;
    }

    public RuleError CanBuy(IReadOnlyDictionary<string, int> ranks, string node, TalentPoints points)
    {
        ArgumentNullException.ThrowIfNull(ranks);
        var def = Node(node);
        if (def is null) return RuleError.UnknownTalent;

        var rank = ranks.GetValueOrDefault(def.Id);
        if (rank >= def.MaxRank) return RuleError.MaxLevel;
        // Each required id must have at least rank 1; an id that has no node stays at 0 and keeps
        // the talent locked.
        if (def.Requires.Any(required => ranks.GetValueOrDefault(required) < 1)) return RuleError.TalentLocked;

        // The copy always compares ids ordinally, whatever comparer the caller's map uses.
        var raised = new Dictionary<string, int>(ranks, StringComparer.Ordinal) { [def.Id] = rank + 1 };
        if (GeneralSpent(raised, points) > points.General) return RuleError.NoTalentPoints;
        return RuleError.None;
    }

    public IReadOnlyList<StatAmount> Stats(IReadOnlyDictionary<string, int> ranks)
    {
        ArgumentNullException.ThrowIfNull(ranks);
        // One slot per StatKind value, indexed by its byte value; ranks are clamped to 0 through
        // MaxRank before they scale a stat.
        var totals = new double[Enum.GetValues<StatKind>().Length];
        foreach (var node in Nodes)
        {
            var rank = Math.Clamp(ranks.GetValueOrDefault(node.Id), 0, node.MaxRank);
            foreach (var stat in node.Stats)
            {
                totals[(byte)stat.Kind] += stat.Value * rank;
            }
        }

        // Only non-zero totals come back, in StatKind order, with each array index cast back to
        // its kind.
        return
        [
            .. totals
                .Select((value, kind) => new StatAmount((StatKind)(byte)kind, value))
                .Where(s => s.Value != 0)
        ];
    }

    public StatSheet AddStats(StatSheet sheet, IReadOnlyDictionary<string, int> ranks)
    {
        // Each call to Add returns a sheet, and the next amount is added to that returned sheet.
        foreach (var amount in Stats(ranks)) sheet = sheet.Add(amount);
        return sheet;
    }

    public double Perk(IReadOnlyDictionary<string, int> ranks, TalentPerk perk)
    {
        ArgumentNullException.ThrowIfNull(ranks);
        var total = 0.0;
        foreach (var node in Nodes)
        {
            var rank = Math.Clamp(ranks.GetValueOrDefault(node.Id), 0, node.MaxRank);
            foreach (var given in node.Perks)
            {
                // Every node that grants the perk adds its value times the clamped rank, so
                // several nodes can stack the same perk.
                if (given.Perk == perk) total += given.Value * rank;
            }
        }

        return total;
    }

    /// <summary>
    /// Every spent rank in every branch is charged at the same rate; 7 ranks at 50 coins cost 350.
    /// </summary>
    public int ResetCost(IReadOnlyDictionary<string, int> ranks) =>
        ResetCoinsPerRank * Enum.GetValues<TalentBranch>().Sum(branch => Spent(ranks, branch));

    /// <summary>
    /// Results are produced lazily. The first pass collects every id before requirements are
    /// checked, so a node may require one listed after it.
    /// </summary>
    public IEnumerable<string> Problems()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in Nodes)
        {
            if (string.IsNullOrWhiteSpace(node.Id) || !ids.Add(node.Id)) yield return $"The talent '{node.Id}' has no id or one that appears twice.";
        }

        foreach (var node in Nodes)
        {
            foreach (var required in node.Requires)
            {
                if (!ids.Contains(required)) yield return $"The talent '{node.Id}' requires the unknown talent '{required}'.";
            }
        }

        // A false entry marks a node still on the current search path and a true entry a finished
        // one, so reaching a false entry means a cycle. A node already searched is skipped, so a
        // cycle is reported only from the node whose search found it.
        var state = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var node in Nodes)
        {
            if (state.ContainsKey(node.Id) || !Cycles(node)) continue;
            yield return $"The talent '{node.Id}' requires itself through a cycle of requirements.";
        }

        bool Cycles(TalentNodeDef node)
        {
            if (state.TryGetValue(node.Id, out var done)) return !done;
            state[node.Id] = false;
            foreach (var required in node.Requires)
            {
                var next = Node(required);
                if (next is not null && Cycles(next))
                {
                    state[node.Id] = true;
                    return true;
                }
            }

            state[node.Id] = true;
            return false;
        }
    }

    /// <summary>
    /// A level of 1 or below gives 0.
    /// </summary>
    private static int Above1(int level) => Math.Max(0, level - 1);
}
