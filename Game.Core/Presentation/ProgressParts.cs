/*
 * Collects a character's progression readings as they come in and folds them into one
 * CharacterStanding, filling in defaults for any part still missing.
 */
using Game.Core.Progression;

namespace Game.Core.Presentation;

/// <summary>
/// A character's progression readings as they arrive, each part optional
/// until it has come in.
/// </summary>
public sealed record ProgressParts(
    int? CombatLevel = null,
    int? GatheringLevel = null,
    int? CraftingLevel = null,
    IReadOnlyDictionary<string, long>? Collections = null,
    IReadOnlyDictionary<string, long>? Kills = null,
    IReadOnlyDictionary<string, int>? Talents = null)
{
    /// <summary>
    /// True once all three levels and both tallies have arrived; talents are not needed.
    /// </summary>
    public bool Complete =>
        CombatLevel.HasValue && GatheringLevel.HasValue && CraftingLevel.HasValue
        && Collections != null && Kills != null;

    /// <summary>
    /// The standing the parts add up to, missing levels read as 1 and
    /// missing tallies as empty.
    /// </summary>
    public CharacterStanding Standing(Game.Core.Content.ContentRegistry content)
    {
        ArgumentNullException.ThrowIfNull(content);

        (var level, var levelPoints) = content.Collections.Reached(Collections ?? Nothing);
        (var kinds, var kindPoints) = content.Collections.Bestiary.Reached(content, Kills ?? Nothing);

        // The points from the collection result and from the bestiary result are added into the
        // standing's last value.
        return new CharacterStanding(
            CombatLevel ?? 1, GatheringLevel ?? 1, CraftingLevel ?? 1, level, kinds,
            levelPoints + kindPoints);
    }

    /// <summary>An empty tally, standing in for a missing one.</summary>
    private static readonly IReadOnlyDictionary<string, long> Nothing =
        new Dictionary<string, long>();
}
