/*
 * Picks the kill ladder each enemy is measured on and derives the damage bonus and talent points
 * from the tier reached on it. TiersOf chooses the ladder, TierOf passes it with the kill count to
 * CollectionRules.TierOf, and DamageBonus and TalentPointsAt scale that tier. Reached applies the
 * same steps to every entry of a kill ledger, resolving ids through a ContentRegistry and summing
 * the results. None supplies empty ladders and a zero bonus for packs that author none.
 */
using Game.Core.Content;

namespace Game.Core.Progression;

/// <summary>
/// The bestiary's rules as authored in a pack's <c>game-data.json</c>: which ladder each enemy is
/// measured on, and what reaching a step of it pays.
///
/// Content rather than executable code because it is arithmetic over data that is already data -- which
/// <see cref="EnemyDef"/> a kill resolves to and the kill count it has reached.
/// </summary>
/// <param name="Normal">Ladder of an ordinary enemy id.</param>
/// <param name="Elite">Ladder of an enemy named in <paramref name="Elites"/>.</param>
/// <param name="Boss">Ladder of every boss not otherwise matched.</param>
/// <param name="Elites">Enemy ids measured on <paramref name="Elite"/> rather than
/// <paramref name="Normal"/>.</param>
/// <param name="Overrides">Ladders forced onto single enemy ids, which win over the three above.</param>
/// <param name="DamagePerTier">The damage bonus one reached tier is worth.</param>
/// <param name="TalentPointTiers">The tiers that pay a talent point, one entry per point.</param>
public sealed record BestiaryRules(
    IReadOnlyList<long> Normal,
    IReadOnlyList<long> Elite,
    IReadOnlyList<long> Boss,
    IReadOnlyList<string> Elites,
    IReadOnlyDictionary<string, IReadOnlyList<long>> Overrides,
    double DamagePerTier,
    IReadOnlyList<int> TalentPointTiers)
{
    /// <summary>The ladder <paramref name="enemy"/> is measured on -- the override if one names it,
    /// <see cref="Elite"/> if its <see cref="EnemyDef.Id"/> is listed in <see cref="Elites"/>,
    /// <see cref="Boss"/> if <see cref="EnemyDef.Boss"/> is set, otherwise <see cref="Normal"/>.
    ///
    /// Overrides are keyed by enemy id rather than group, so two enemies sharing a group can still be
    /// measured on different ladders.</summary>
    public IReadOnlyList<long> TiersOf(EnemyDef enemy)
    {
        // Rejects a null enemy before any lookup reads its Id or Boss flag.
        ArgumentNullException.ThrowIfNull(enemy);

        // Checks run in a fixed order and the first match wins. An override beats everything, and
        // an id listed in Elites stays on Elite even when its Boss flag is set.
        return Overrides.TryGetValue(enemy.Id, out var ladder) ? ladder
            : Elites.Contains(enemy.Id) ? Elite
            : enemy.Boss ? Boss
            : Normal;
    }

    /// <summary>The tier <paramref name="kills"/> has reached against <paramref name="enemy"/>'s own
    /// ladder.</summary>
    public int TierOf(EnemyDef enemy, long kills) => CollectionRules.TierOf(TiersOf(enemy), kills);

    /// <summary>The damage bonus <paramref name="kills"/> has earned against <paramref name="enemy"/>
    /// -- the reached tier times <see cref="DamagePerTier"/>.</summary>
    public double DamageBonus(EnemyDef enemy, long kills) => TierOf(enemy, kills) * DamagePerTier;

    /// <summary>How many talent points <paramref name="tier"/> is worth under these rules -- the number
    /// of <see cref="TalentPointTiers"/> entries at or below it.</summary>
    public int TalentPointsAt(int tier) => TalentPointTiers.Count(t => t <= tier);

    /// <summary>The reach under these rules, applied to a kill ledger -- the total number of tiers
    /// reached across all ladders and the talent points those tiers have earned. Ids the loaded content
    /// does not know are skipped.</summary>
    public (int Tier, int TalentPoints) Reached(
        global::Game.Core.Content.ContentRegistry content,
        IReadOnlyDictionary<string, long> kills)
    {
        // Both arguments are checked up front, so a null never surfaces partway through the loop.
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(kills);

        // Both totals start at zero, so an empty ledger returns (0, 0).
        var tier = 0;
        var talentPoints = 0;

        // Ids that TryGetEnemy does not resolve add nothing. For the rest, content[enemy] yields
        // the EnemyDef whose ladder is measured.
        foreach (var (id, count) in kills)
            if (content.TryGetEnemy(id, out var enemy))
            {
                // enemyTier holds the single tier number this enemy's kills have reached on its own
                // ladder.
                var enemyTier = TierOf(content[enemy], count);

                tier += enemyTier;
                // Points are worked out per enemy from that enemy's own tier, not from the running
                // total. With TalentPointTiers [1, 3], one enemy at tier 3 and another at tier 1
                // give a tier of 4 and 2 + 1 = 3 points.
                talentPoints += TalentPointsAt(enemyTier);
            }

        // Returns the summed tier count across all known enemies and the talent points earned on
        // each enemy's own ladder.
        return (tier, talentPoints);
    }

    /// <summary>No ladders at all -- the fallback when a pack authors none. Every count gets
    /// <c>TierOf == 0</c> and no damage bonus.</summary>
    public static BestiaryRules None { get; } = new([], [], [], [], new Dictionary<string, IReadOnlyList<long>>(), 0, []);
}
