/*
 * Describes a world object as an immutable record with optional node, producer and workshop parts.
 * The stage lookup takes the producer's stage and falls back to the stage list when there is no
 * producer or the producer returns null. That fallback picks the last stage whose FromLevel is at
 * or below the level, so the list must be in ascending order, and it yields null when the list is
 * empty or the level is below every stage.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Core.Progression;

namespace Game.Core.Content;

/// <summary>
/// Wild needs both the wild category and CanPickUp false, so a wild-category object that can be
/// picked up is not wild.
/// </summary>
public sealed record ObjectDef(string Id, string Name, ObjectCategory Category, string ModelId,
    ObjectShape Shape, bool CanPickUp,
    NodeDef? Node = null, ProducerDef? Producer = null)
{
    /// <summary>A wild object: of the wild category and not something to pick up.</summary>
    public bool Wild => Category == ObjectCategory.Wild && !CanPickUp;

    // Uniqueness — may not be manufactured, only found.
    public bool Unique { get; init; }

    // Construction workshop this object belongs to, if any.
    public WorkshopDef? Workshop { get; init; }

    /// <summary>Multi-stage buildings. A ProducerDef carries its own stage basis;
    /// without a producer these stages apply. Empty when the building has only
    /// its single authored state.</summary>
    public IReadOnlyList<ProducerStage> Stages { get; init; } = System.Array.Empty<ProducerStage>();

    /// <summary>This level's stage: the producer's, or else the last of
    /// <see cref="Stages"/> reached by the level.</summary>
    public ProducerStage? StageOf(int level) =>
        Producer?.StageOf(level)
        ?? Stages.LastOrDefault(s => s.FromLevel <= level);
}
