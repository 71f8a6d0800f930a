/*
 * Holds the data-defined collection rules: each item's hall with its ascending count tiers and
 * per-tier rewards, and the Bestiary's tier ladders with the tiers that grant talent points.
 * Counts are supplied by callers. Counted turns an item pickup into growth on a hall's key,
 * Reached totals tiers and talent points over those counts, and reward ids built by RewardId are
 * read back by CoinsOf and hashed into stable booking keys by BookingId. Problems reports data
 * defects, which the other methods assume are absent.
 */
using System.Security.Cryptography;
using System.Text;
using Game.Core.Content;

namespace Game.Core.Progression;

/// <summary>
/// The Trophy Hall and the Bestiary as the data describes them: the collections and their tiered
/// rewards, and the Bestiary's tier ladders. This class is only those rules and their arithmetic; the
/// counts themselves are kept elsewhere and passed in.
/// </summary>
public sealed record CollectionRules(
    IReadOnlyList<CollectionDef> Collections,
    BestiaryRules Bestiary)
{
    /// <summary>
    /// Nothing collectable, and no Bestiary to speak of.
    /// </summary>
    public static CollectionRules None { get; } = new(Array.Empty<CollectionDef>(), BestiaryRules.None);

    /// <summary>The hall that counts this item, if the data has one; null for anything uncollectable.</summary>
    public CollectionDef? Of(string item) => Collections.FirstOrDefault(c => c.Item == item);

    /// <summary>
    /// The id a collection tier's reward is booked under.
    /// </summary>
    public static string RewardId(string item, int tier) => $"collection/{item}/{tier}";

    /// <summary>
    /// The booking's stable key for a collection reward.
    /// </summary>
    public static Guid BookingId(string rewardId)
    {
        ArgumentNullException.ThrowIfNull(rewardId);
        // SHA-256 of the id's UTF-8 bytes, cut to its first 16 bytes, so the same id always yields
        // the same Guid.
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(rewardId))[..16]);
    }

    /// <summary>
    /// What a collection tier's booked reward pays, if <paramref name="rewardId"/> is one of the data's.
    /// Null for any id that isn't a collection tier's.
    /// </summary>
    public int? CoinsOf(string rewardId)
    {
        // Needs exactly three segments, a tier inside the hall's reward range, and an id that
        // rebuilds identically; "collection/x/01" parses as tier 1 but fails that last comparison.
        if (rewardId?.Split('/') is ["collection", var item, var t] && int.TryParse(t, out var tier)
            && Of(item) is { } hall && tier is >= 1 && tier <= hall.Rewards.Count && RewardId(item, tier) == rewardId)
        {
            return hall.RewardOf(tier).Coins;
        }

        return null;
    }

    /// <summary>
    /// The tier a count stands at: how many of a hall's <c>Tiers</c> it has fulfilled.
    /// </summary>
    public static int TierOf(IReadOnlyList<long> tiers, long count)
    {
        ArgumentNullException.ThrowIfNull(tiers);
        var tier = 0;
        // Stops at the first unmet threshold, so with tiers [10, 50, 100] a count of 60 gives 2.
        while (tier < tiers.Count && count >= tiers[tier])
        {
            tier++;
        }

        return tier;
    }

    /// <summary>
    /// What adding some of an item to the collected counts is worth, if it's collectable at all: its
    /// hall's item key and the growth that brings. Null for anything that isn't a collection's. A tiered
    /// item counts against its chain's base item, a hundred times over for each tier above the first.
    /// </summary>
    public (string Item, long Delta)? Counted(ContentRegistry content, ItemId item, long count)
    {
        ArgumentNullException.ThrowIfNull(content);
        // An id beyond the registry, or a zero or negative count, is treated as uncollectable
        // rather than failing.
        if (item.Value >= content.Items.Count || count <= 0) return null;
        var def = content[item];
        // A tiered item is looked up by its chain's base id, so every tier feeds the same hall.
        if (Of(def.TierOf ?? def.Id) is not { } hall) return null;
        // A tier-3 item counted twice adds 2 × 100 × 100 = 20000; checked makes an overflow throw
        // instead of wrapping.
        for (var t = 2; t <= def.Tier; t++) count = checked(count * 100);
        return (hall.Item, count);
    }

    /// <summary>
    /// The Trophy Hall's total tier fulfilments, and the Bestiary's total talent points, over everything
    /// collected so far. Counts that belong to no collection aren't counted, so a world with none of this
    /// data reads (0,0).
    /// </summary>
    public (int TiersFulfilled, int TalentPoints) Reached(IReadOnlyDictionary<string, long> collected)
    {
        ArgumentNullException.ThrowIfNull(collected);
        var fulfilled = 0;
        var points = 0;
        // Keys that no hall claims are skipped, which is why data without collections reads (0,0).
        foreach (var (item, count) in collected)
        {
            if (Of(item) is { } hall)
            {
                fulfilled += hall.TierOf(count);
                points += hall.TalentPointsAt(count);
            }
        }

        return (fulfilled, points);
    }

    /// <summary>
    /// The data's defects as this place can tell them: an item with two halls, a tier sequence that isn't
    /// ascending above zero, or a reward count that doesn't match its tiers &#x2013; plus the same of the
    /// Bestiary's tier ladders, and that its talent point tiers are distinct and inside each ladder.
    /// </summary>
    public IEnumerable<string> Problems()
    {
        // Ordinal comparison, so two keys differing only in case count as separate halls.
        var items = new HashSet<string>(StringComparer.Ordinal);
        foreach (var collection in Collections)
        {
            var owner = $"The collection '{collection.Item}'";
            if (!items.Add(collection.Item))
            {
                yield return $"{owner} appears twice.";
            }

            // Ascending accepts an empty list, so empty tiers are rejected separately here.
            if (collection.Tiers.Count == 0 || !Ascending(collection.Tiers))
            {
                yield return $"{owner} needs tiers of at least 1, strictly ascending.";
            }

            if (collection.Rewards.Count != collection.Tiers.Count)
            {
                yield return $"{owner} needs a reward for each of its {collection.Tiers.Count} tiers.";
            }
        }

        // Each ladder, including every override keyed by its quoted name, gets the same checks.
        var ladders = new List<(string Name, IReadOnlyList<long> Tiers)>
        {
            ("normal", Bestiary.Normal),
            ("elite", Bestiary.Elite),
            ("boss", Bestiary.Boss),
        };
        ladders.AddRange(Bestiary.Overrides.Select(o => ($"'{o.Key}'", o.Value)));
        foreach (var (owner, tiers) in ladders)
        {
            if (!Ascending(tiers))
            {
                yield return $"The bestiary's {owner} tiers need to be at least 1 and strictly ascending.";
            }

            // An empty ladder fails this check whenever any talent point tier is named.
            if (Bestiary.TalentPointTiers.Any(t => t < 1 || t > tiers.Count))
            {
                yield return $"The bestiary's {owner} tiers have no tier for each talent point.";
            }
        }

        // Checked once after the loop, since the talent point tiers are shared by all ladders.
        if (Bestiary.TalentPointTiers.Distinct().Count() != Bestiary.TalentPointTiers.Count)
        {
            yield return "The bestiary names a talent point tier twice.";
        }
    }

    /// <summary>
    /// Every threshold must be at least 1 and greater than the one before it; an empty list passes.
    /// </summary>
    private static bool Ascending(IReadOnlyList<long> tiers)
        => tiers.All(t => t >= 1) && tiers.Zip(tiers.Skip(1)).All(p => p.Second > p.First);
}
