namespace Game.Core.Content;

/// <summary>
/// A crafting recipe: static data.
/// <see cref="Blueprint"/> and <see cref="Requires"/> are REFERENCES -
/// gates, never a cost the recipe spends - so the one recipe exists once and the
/// mechanics do not copy it.
/// </summary>
public sealed record RecipeDef(
    string                Id,
    ItemAmount            Output,
    ItemAmount[]          Inputs,
    string?               Blueprint = null,
    SkillRequirement?     Requires = null)
{
    /// <summary>The TOWN HALL a recipe turns up at - a GATE, never a cost the recipe
    /// spends. 0 unless set; the numbers are in the recipes, so they are balanced
    /// just by changing them here.</summary>
    public int TownHall { get; init; }

    /// <summary>The COLLECTION gating a recipe; <c>null</c> when the recipe is not
    /// gated by one.</summary>
    public CollectionRequirement? Collection { get; init; }
}

/// <summary>
/// An extent in CELLS: a `MinX..MaxX` x `MinZ..MaxZ` box, INCLUSIVE at both ends.
/// </summary>
/// <param name="MinX">West edge, inclusive.</param>
/// <param name="MinZ">South edge, inclusive.</param>
/// <param name="MaxX">East edge, inclusive.</param>
/// <param name="MaxZ">North edge, inclusive.</param>
public readonly record struct CellRect(int MinX, int MinZ, int MaxX, int MaxZ);
