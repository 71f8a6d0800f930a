/*
 * Turns progress data into the words and numbers the player reads on the progress sheet. Layout
 * places a talent branch's nodes in rows and columns, and Effects and Left describe a node's
 * effect and the points still unspent. Notices compares two snapshots of progress and reports
 * collection and bestiary tier rises, level-ups and newly gained talent points. It uses Numeral
 * for tiers and ItemName for collection titles. Every method is static and keeps no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Presentation;

/// <summary>One talent node's coordinates in its branch tree. Column is zero-centred and shared by
/// every row.</summary>
public readonly record struct TalentPlace(TalentNodeDef Node, int Row, float Column)
{
}

/// <summary>Everything a player reads on the progress sheet: the collections' numeral tiers, the
/// talent tree's layout and point books, and the feed of level-ups and tier completions. Parts in,
/// words and points out.</summary>
public static class ProgressSheet
{
    /// <summary>A number as Roman numerals, the collections' convention.
    /// Outside 1..3999 — where numerals stop being readable — the digits serve instead.</summary>
    public static string Numeral(int number)
    {
        // Zero, negatives and 4000 or more come back as invariant-culture digits, so 0 gives "0"
        // and 4000 gives "4000".
        if (number is <= 0 or >= 4000) return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The table runs from largest to smallest and includes the subtractive pairs, so taking
        // the largest value each time is enough: 1994 gives M, CM, XC, IV, which is "MCMXCIV".
        var numerals = new (int Value, string Symbol)[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") };
        var builder = new StringBuilder();
        foreach (var (value, symbol) in numerals)
        {
            // A loop rather than an if, because a symbol can repeat: 3 gives "III".
            while (number >= value)
            {
                number -= value;
                builder.Append(symbol);
            }
        }
        return builder.ToString();
    }

    // --- The split tree -----------------------------------------------------

    /// <summary>Lays out a branch as the tree is drawn: a node's row is the longest chain of in-branch
    /// requirements above it, and its column the average of those requirements' columns, pushed at
    /// least one column apart from its row's neighbours. The first row spreads around the axis, and a
    /// row that spills past half the widest row's width either side is shifted back inside it.</summary>
    public static IReadOnlyList<TalentPlace> Layout(TalentBranchDef branch)
    {
        ArgumentNullException.ThrowIfNull(branch);
        // Node ids must be unique, because ToDictionary throws on a duplicate id.
        var inBranch = branch.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        // Caches each node's row, so a requirement shared by many nodes is measured once.
        var rows = new Dictionary<string, int>(StringComparer.Ordinal);
        int Depth(TalentNodeDef node, int depth)
        {
            if (rows.TryGetValue(node.Id, out var known)) return known;
            // A chain of calls longer than the branch has nodes must go around a loop of
            // requirements, so recursion stops there and that step counts as zero.
            if (depth > inBranch.Count) return 0;
            var deepest = 0;
            foreach (var requirement in node.Requires)
                if (inBranch.TryGetValue(requirement, out var parent)) deepest = Math.Max(deepest, Depth(parent, depth + 1) + 1);
            // Storing the result here also fills the cache that the grouping below reads.
            return rows[node.Id] = deepest;
        }
        // Every node gets a row before grouping, so the lookup rows[n.Id] cannot miss.
        foreach (var node in branch.Nodes) Depth(node, 0);
        // Rows are handled in rising order, so a node's in-branch requirements already have
        // columns when it is seated. Within a row, nodes keep the branch's order.
        var rowsList = branch.Nodes.GroupBy(n => rows[n.Id]).OrderBy(g => g.Key).ToList();
        // The widest row decides how far any row may reach from the axis.
        var half = (rowsList.Count == 0 ? 0 : rowsList.Max(g => g.Count()) - 1) / 2.0;
        // Holds the columns placed so far, rounded, which later rows average.
        var columns = new Dictionary<string, double>(StringComparer.Ordinal);
        var placed = new List<TalentPlace>();
        foreach (var row in rowsList)
        {
            // If the widest row has 3 nodes, half is 1.0, so rows should stay within columns -1 to
            // 1.
            var nodes = row.ToList();
            // Each node wants the middle of its requirements already placed; a node without one wants
            // the middle of the tree, spread across it on the first row.
            var wanted = nodes.Select((node, i) =>
            {
                var anchors = node.Requires.Where(columns.ContainsKey).Select(r => columns[r]).ToList();
                // A first-row node without placed anchors is spread by its index: three such nodes
                // want -1, 0 and 1. Later rows without anchors want 0.
                return anchors.Count > 0 ? anchors.Average() : row.Key != 0 ? 0 : i - (nodes.Count - 1) / 2.0;
            }).ToList();
            // Seat the row in wanted order, each node at least one column right of the one before.
            var order = Enumerable.Range(0, nodes.Count).OrderBy(i => wanted[i]).ToList();
            // OrderBy is stable, so nodes that want the same column keep their branch order.
            var forced = new double[nodes.Count];
            for (var position = 0; position < order.Count; position++)
                forced[position] = position == 0 ? wanted[order[0]] : Math.Max(wanted[order[position]], forced[position - 1] + 1);
            // Recentre the row on the mean of what its nodes wanted.
            var shift = order.Average(i => wanted[i]) - forced.Average();
            // In that example the wanted mean is 0 and the forced mean is 1, so the shift is -1
            // and the row lands at -1, 0 and 1.
            for (var position = 0; position < forced.Length; position++) forced[position] += shift;
            // A row spilling past the widest row's half-width is shifted back inside it.
            if (forced[0] < -half) shift = -half - forced[0];
            else if (forced[^1] > half) shift = half - forced[^1];
            else shift = 0;
            for (var position = 0; position < order.Count; position++)
            {
                // Rounding to three places keeps long averages tidy, and the rounded value is the
                // one children average.
                var column = Math.Round(forced[position] + shift, 3);
                columns[nodes[order[position]].Id] = column;
                // The row number is the group key, which is the node's depth.
                placed.Add(new TalentPlace(nodes[order[position]], row.Key, (float)column));
            }
        }
        return placed;
    }

    /// <summary>A node's current effect as its entry's words: stats first, then perks, joined with
    /// commas. Ranks scale linearly, the authored rate being per rank.
    /// When every kind of a stat family — damage or damage resistance — moves equally, the per-kind
    /// words collapse into one: "+0.6% all damage"; every other stat keeps its own word, and a family
    /// short of a full sweep names only the kinds it has.</summary>
    public static string Effects(TalentNodeDef node, int ranks)
    {
        ArgumentNullException.ThrowIfNull(node);
        var words = new List<string>();
        // The authored value is per rank: 0.2 at three ranks gives 0.6. Zero ranks give zeros.
        var stats = node.Stats.Select(s => new StatAmount { Kind = s.Kind, Value = s.Value * ranks }).ToList();
        (StatKind first, string word)[] families = [(StatKind.PhysicalBonus, "damage"), (StatKind.PhysicalRes, "RES")];
        foreach (var (first, word) in families)
        {
            // A family is five StatKind values counted up from its first one, so those kinds must
            // stay in a single run in the enum.
            var kinds = Enumerable.Range(0, StatKinds.ElementStats).Select(e => (StatKind)((int)first + e)).ToHashSet();
            var swept = stats.Where(s => kinds.Contains(s.Kind)).ToList();
            // The family collapses only when all five kinds are present and all carry one value.
            // Four matching kinds stay as separate words.
            if (swept.Count == kinds.Count && swept.Select(s => s.Value).Distinct().Count() == 1)
            {
                stats.RemoveAll(s => kinds.Contains(s.Kind));
                // For example "+0.6% all RES", after which the five separate entries are gone.
                words.Add($"{Signed(swept[0].Value)}% all {word}");
            }
        }
        // Single stats go in front of the collapsed family words, so stats still come before
        // perks.
        words.InsertRange(0, stats.Select(GearTooltip.Text));
        foreach (var grant in node.Perks)
        {
            var amount = Signed(grant.Value * ranks);
            // A perk without its own wording prints the signed amount and then the enum name.
            var word = grant.Perk switch
            {
                TalentPerk.CombatXp => $"{amount}% combat XP",
                TalentPerk.GatheringXp => $"{amount}% gathering XP",
                TalentPerk.CraftingXp => $"{amount}% crafting XP",
                TalentPerk.DoubleHarvest => $"{amount}% double harvest",
                TalentPerk.GearExp => $"{amount}% gear EXP",
                _ => $"{amount} {grant.Perk}",
            };
            words.Add(word);
        }
        // A node with no stats and no perks gives an empty string.
        return string.Join(", ", words);
    }

    /// <summary>What's left to spend: the budgets less every rank placed, per book, never below
    /// zero.</summary>
    public static TalentPoints Left(TalentRules rules, IReadOnlyDictionary<string, int> ranks, TalentPoints points)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Each branch book is floored at zero: a budget of 2 with 3 ranks spent leaves 0, not -1.
        int Own(TalentBranch branch) => Math.Max(0, points.Of(branch) - rules.Spent(ranks, branch));
        // The general book is floored at zero the same way, using the spend that GeneralSpent
        // reports.
        return new TalentPoints(Math.Max(0, points.General - rules.GeneralSpent(ranks, points)),
            Own(TalentBranch.Combat), Own(TalentBranch.Gathering), Own(TalentBranch.Crafting));
    }

    // --- The feed -----------------------------------------------------------

    /// <summary>The result feed's words: each collection or bestiary category whose tier rose — "Fox
    /// collection II" — a character level-up, and the talent points gained per pool — "+1 General,
    /// +1 Combat". A section is skipped when either part withholds what it needs.</summary>
    public static IReadOnlyList<string> Notices(ContentRegistry content, ProgressParts before, ProgressParts after)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var notices = new List<string>();
        // Both snapshots must carry collection counts. An item missing from either one counts as
        // 0.
        if (before.Collections is { } beforeCollections && after.Collections is { } afterCollections)
            foreach (var collection in content.Collections.Collections)
            {
                var tier = collection.TierOf(afterCollections.GetValueOrDefault(collection.Item));
                if (tier > collection.TierOf(beforeCollections.GetValueOrDefault(collection.Item)))
                    notices.Add($"{ItemName(content, collection.Item)} collection {Numeral(tier)}");
            }
        if (before.Kills is { } beforeKills && after.Kills is { } afterKills)
        {
            // Enemy kills follow the same rule, with tiers worked out per enemy.
            var bestiary = content.Collections.Bestiary;
            foreach (var enemy in content.Enemies)
            {
                var tier = bestiary.TierOf(enemy, afterKills.GetValueOrDefault(enemy.Id));
                if (tier > bestiary.TierOf(enemy, beforeKills.GetValueOrDefault(enemy.Id)))
                    notices.Add($"{enemy.Name} bestiary {Numeral(tier)}");
            }
        }
        // Level and points need complete snapshots. Collection and bestiary notices found so far
        // are still returned.
        if (!before.Complete || !after.Complete)
            return notices;
        var talents = content.Talents;
        var beforeStanding = before.Standing(content);
        var standing = after.Standing(content);
        // The notice gives the new level only, even when several levels were gained at once.
        if (talents.Level(standing) > talents.Level(beforeStanding))
            notices.Add($"Character level {talents.Level(standing)}");
        var beforePoints = talents.Points(beforeStanding);
        var afterPoints = talents.Points(standing);
        // Only pools that grew are kept, so a pool that shrank or stayed the same is left out.
        var gained = new[] { ("General", afterPoints.General - beforePoints.General),
            ("Combat", afterPoints.Combat - beforePoints.Combat), ("Gathering", afterPoints.Gathering - beforePoints.Gathering),
            ("Crafting", afterPoints.Crafting - beforePoints.Crafting) }.Where(p => p.Item2 > 0).ToList();
        if (gained.Count > 0)
            notices.Add((gained.Sum(p => p.Item2) == 1 ? "New talent point: " : "New talent points: ")
                + string.Join(", ", gained.Select(p => $"+{p.Item2} {p.Item1}")));
        return notices;
    }

    /// <summary>An item's display name by content id, the identifier itself when it isn't one.</summary>
    public static string ItemName(ContentRegistry content, string id)
    {
        ArgumentNullException.ThrowIfNull(content);
        // An unknown id is shown as the raw id instead of throwing.
        return content.TryGetItem(id, out var item) ? content[item].Name : id;
    }

    // InvariantCulture so the sign and decimal point read the same in every culture.
    private static string Signed(double value) =>
        value.ToString("+0.#;-0.#;0", System.Globalization.CultureInfo.InvariantCulture);
}
