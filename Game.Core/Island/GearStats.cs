/*
 * Derives a worn piece's main stat, up to four substats and an optional resistance from hashes of
 * the piece's id, then scales each by the rarity factor and by either the stage factor or the
 * worn-percent factor from the progression rules. Of draws everything from one seeded generator,
 * so the order of its draws fixes every piece's values. It then calls ResistanceOf, which hashes
 * the id with a salt so the resistance stays independent of those draws. Both return nothing for
 * items whose gear definition has no main stats.
 */
using System.Security.Cryptography;
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

/// <summary>
/// The stats a worn piece of gear contributes, worked out from its slot, its
/// rarity, its level and its phase against the progression rules.
///
/// Nothing here is random from one read to the next. The same gear and the same
/// rules give the same answer on every device, so the values the detail page
/// shows are the values that will apply.
/// </summary>
public static class GearStats
{
    /// <summary>
    /// A piece never carries more substats than this, whatever its rarity grants.
    /// </summary>
    public const int MaxSubstats = 4;

    /// <summary>
    /// The share of a stat's roll value that a substat can land on.
    /// </summary>
    private static readonly int[] RollPercents = [70, 80, 90, 100];

    /// <summary>
    /// Salts the resistance roll. This keeps it apart from the substat and
    /// main-stat rolls, which use the same gear id.
    /// </summary>
    private static readonly byte[] ResistanceSalt = "stonks/gear-res"u8.ToArray();

    /// <summary>
    /// Whether a stat grows with the piece's stage. Health, Attack and Defense do.
    /// Every other stat uses the worn-percent factor.
    /// </summary>
    public static bool GrowsWithStage(StatKind kind) => kind switch
    {
        StatKind.Health or StatKind.Attack or StatKind.Defense => true,
        _ => false,
    };

    /// <summary>
    /// The stats a piece contributes, read from its seed against the rules. A
    /// piece with no gear definition, or with no main stats, contributes nothing.
    /// </summary>
    public static GearRoll Of(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);

        if (content[gear.Item].Gear is not { MainStats: { Count: > 0 } mains } def)
        {
            return new GearRoll(null, []);
        }

        // Seeded by the gear's own identity: reading it twice, or on another
        // device, says the same thing.
        var rules = content.Progression;
        // The seed is the first four bytes of the id's SHA-256 hash, read as an int. Every later
        // draw comes from this one generator in a fixed order: the main stat, then a kind and a
        // percent for each substat. Adding, removing or reordering a draw changes the stats of
        // every existing piece.
        var random = new Random(BitConverter.ToInt32(SHA256.HashData(gear.Id.ToByteArray()), 0));

        var main = mains[random.Next(mains.Count)];
        var kinds = new List<StatKind>(MaxSubstats);
        var percents = new List<int>(MaxSubstats);
        // A rarity that grants six substats still stops at four, and one that grants none leaves
        // both lists empty.
        for (var n = 0; n < Math.Min(rules.Rarities[def.Rarity].Substats, MaxSubstats); n++)
        {
            // Candidates are stats with a positive roll value that are neither the main stat nor
            // already picked, so no stat repeats. They follow enum declaration order, so adding a
            // stat kind with a roll value shifts which stat an existing draw lands on.
            var free = Enum.GetValues<StatKind>()
                .Where(kind => rules.Stats[(int)kind].Roll > 0 && kind != main && !kinds.Contains(kind))
                .ToArray();
            if (free.Length is 0)
            {
                // When candidates run out, the piece keeps fewer substats and skips the remaining
                // draws.
                break;
            }

            kinds.Add(free[random.Next(free.Length)]);
            percents.Add(RollPercents[random.Next(RollPercents.Length)]);
        }

        var rarity = rules.Rarities[def.Rarity].Factor;

        // The main stat starts from its Main value in the rules, scaled like
        // every other stat.
        var mainFactor = factorFor(main);
        // A substat is Roll times its drawn percent over 100, times its factor. A Roll of 50 at 80
        // percent gives 40, and a factor of 1.5 makes it 60.
        return new GearRoll(
            new StatAmount(main, rules.Stats[(int)main].Main * mainFactor),
            kinds.Select((kind, i) => new StatAmount(
                kind,
                rules.Stats[(int)kind].Roll * percents[i] / 100 * factorFor(kind))).ToList())
        {
            Resistance = ResistanceOf(content, gear),
        };

        // The rarity factor times the stage factor for stats that grow with the
        // stage, or times the worn-percent factor for the rest.
        double factorFor(StatKind kind) =>
            rarity * (GrowsWithStage(kind) ? rules.Stages.Factor(gear.Level, gear.Phase) : rules.Stages.WornPercentFactor(gear.Level));
    }

    /// <summary>
    /// What a worn piece resists, or null if it resists nothing. It is one of
    /// five resistance kinds, chosen from the piece's id. Its value is the rules'
    /// resistance times the rarity factor times the worn-percent factor.
    /// </summary>
    public static StatAmount? ResistanceOf(ContentRegistry content, GearItem gear)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(gear);

        // No resistance when the rules grant none.
        var rules = content.Progression;
        if (rules.Resistance <= 0 || content[gear.Item].Gear is not { MainStats: { Count: > 0 } })
        {
            return null;
        }

        // Seeded apart from the substats, so the piece keeps the subject it
        // resists whatever its substats are.
        var bytes = new byte[16 + ResistanceSalt.Length];
        gear.Id.TryWriteBytes(bytes);
        ResistanceSalt.CopyTo(bytes, 16);
        // The first four hash bytes, read as an unsigned number modulo 5, pick one of the five
        // resistance kinds.
        var kind = StatKinds.ResOf((int)(BitConverter.ToUInt32(SHA256.HashData(bytes), 0) % 5u)).Value;

        // A rules resistance of 10, a rarity factor of 1.2 and a worn-percent factor of 0.5 give
        // 10 × 1.2 × 0.5 = 6.
        return new StatAmount(
            kind, rules.Resistance * rules.Rarities[content[gear.Item].Gear!.Rarity].Factor
                * rules.Stages.WornPercentFactor(gear.Level));
    }
}
