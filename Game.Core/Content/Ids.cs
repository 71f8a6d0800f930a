/*
 * Compact ushort ids identify content at runtime, and ContentId checks the text form of authored
 * ids.
 */
using System.Text.RegularExpressions;

namespace Game.Core.Content;

/// <summary>Runtime id of an authored ability.</summary>
public readonly record struct AbilityId(ushort Value)
{
    /// <summary>
    /// Uses the highest ushort value as the sentinel, so 65535 cannot identify a real ability.
    /// </summary>
    public static readonly AbilityId None = new(ushort.MaxValue);
}

/// <summary>Runtime id of an item kind.</summary>
public readonly record struct ItemId(ushort Value);

/// <summary>Runtime id of an object kind.</summary>
public readonly record struct ObjectKindId(ushort Value);

/// <summary>Runtime id of a weapon kit.</summary>
public readonly record struct KitId(ushort Value);

public static partial class ContentId
{
    public static bool IsValid(string id) => Pattern().IsMatch(id);

    /// <summary>
    /// Requires lowercase namespace:path, so "core:fire/bolt" passes and "Core:fire" fails; \z also
    /// rejects a trailing newline that $ would allow.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9_]+:[a-z0-9_/]+\z")]
    private static partial Regex Pattern();
}
