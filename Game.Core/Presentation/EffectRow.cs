using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Presentation;

/// <summary>
/// One row of the effect inspector: the effect's name, its slot, its element and its
/// words, each paired with a flag for whether it is highlighted.
/// </summary>
public readonly record struct EffectRow(string Name, string Slot, int Element,
                                        IReadOnlyList<(string Word, bool Highlight)> Words)
{
    /// <summary>The words joined by spaces.</summary>
    public string Text => string.Join(' ', Words.Select(w => w.Word));
}
