/*
 * Read-only records that the character sheet is drawn from. They are stat rows carrying
 * preformatted text and their source breakdowns, the grouped base, advanced and elemental rows,
 * and the sets that are worn.
 */
using System.Collections.Generic;
using Game.Core.Progression;

namespace Game.Core.Presentation;

/// A stat's source: what else is behind a figure,
/// and by how much - what a player would change to change the number.
public readonly record struct StatSource(string Source, string Amount);

/// One line of the sheet: a name, its figure, and where the figure came from. Value and Bonus are
/// the table's words, not labels - a cell builds no strings; Note is for the words a
/// row needs and no table holds. Sources are the expansion behind the line; Dim marks a figure
/// shown dimmed.
public sealed record StatRow(string Label, string Value, string? Bonus = null, string? Note = null)
{
    /// <summary>
    /// Defaults to an empty list, so a row built without sources has nothing to expand.
    /// </summary>
    public IReadOnlyList<StatSource> Sources { get; init; } = [];
    /// <summary>
    /// False unless the init sets it, so figures are drawn at full strength by default.
    /// </summary>
    public bool Dim { get; init; }
}

/// The player's read model: everything the view is allowed to say about the body and
/// the build, flattened into base, advanced and elemental rows - the elemental ones as pairs
/// of power and resistance.
public sealed record CharacterAttributes(
    IReadOnlyList<StatRow> Base,
    IReadOnlyList<StatRow> Advanced,
    IReadOnlyList<(StatRow Power, StatRow Resist)> Elemental);

/// One worn set, for the build behind the sheet: the set's table and how many of
/// its pieces are worn.
public readonly record struct WornSet(SetDef Set, int Pieces);
