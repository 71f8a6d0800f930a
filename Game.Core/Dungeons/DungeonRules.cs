/*
 * Holds an immutable dungeon rule set whose lookups scan their list in order, return the first
 * entry with a matching key, and throw ArgumentOutOfRangeException carrying the unknown key when
 * none matches.
 */
namespace Game.Core.Dungeons;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Authored, deterministic browse and play rules for dungeons. Lookups throw typed failures
/// for unknown keys.
/// </summary>
public sealed record DungeonRules(
    IReadOnlyList<DungeonThemeDef> Themes,
    IReadOnlyList<DungeonDifficulty> Difficulties,
    DungeonPlayRules Play,
    string Scrap,
    Groups.FinderRules Finder,
    IReadOnlyList<DungeonSizeDef> Sizes)
{
    /// <summary>
    /// With duplicate themes the earliest entry wins, and an empty Themes list makes every call
    /// throw.
    /// </summary>
    public DungeonThemeDef Theme(DungeonTheme theme) =>
        Themes.FirstOrDefault(t => t.Theme == theme)
        ?? throw new System.ArgumentOutOfRangeException(nameof(theme), theme, "Unknown dungeon theme.");

    public DungeonSizeDef Size(DungeonSize size) =>
        Sizes.FirstOrDefault(s => s.Size == size)
        ?? throw new System.ArgumentOutOfRangeException(nameof(size), size, "Unknown dungeon size.");

    /// <summary>
    /// Matches Level by exact equality, so level 3 is found only if an entry has Level 3.
    /// </summary>
    public DungeonDifficulty Difficulty(int level) =>
        Difficulties.FirstOrDefault(d => d.Level == level)
        ?? throw new System.ArgumentOutOfRangeException(nameof(level), level, "Unknown dungeon difficulty.");
}
