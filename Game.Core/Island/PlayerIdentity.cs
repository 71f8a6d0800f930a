/*
 * Holds a player's id, display name and island role, and checks ids and display names against
 * fixed rules before they are used.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace Game.Core.Island;

/// <summary>
/// A record of who a player is on an island and what they may do there.
/// </summary>
/// <param name="PlayerId">Stable server identity of the player.</param>
/// <param name="DisplayName">What appears in the presence list.</param>
/// <param name="Role">What the player may do on the island.</param>
public sealed partial record PlayerIdentity(string PlayerId, string DisplayName, IslandRole Role)
{
    /// <summary>
    /// The single-player baseline: the one local player owns their own island.
    /// </summary>
    public static readonly PlayerIdentity LocalOwner = new("owner", "Owner", IslandRole.Owner);

    /// <summary>The cap on a display name.</summary>
    public const int MaxDisplayNameLength = 24;

    /// <summary>
    /// The rule on a player id: a lower-case letter or digit, then up to 31 lower-case letters,
    /// digits, underscores or hyphens.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_-]{0,31}\z")]
    private static partial Regex IdPattern();

    /// <summary>
    /// The pattern allows 1 to 32 characters. \z rather than $ ends the match at the true end, so
    /// an id with a trailing newline fails. Upper-case letters also fail, so "Ab" is rejected while
    /// "owner" passes.
    /// </summary>
    public static bool IsValidId([NotNullWhen(true)] string? id) => id is not null && IdPattern().IsMatch(id);

    /// <summary>
    /// A valid display name: one to <see cref="MaxDisplayNameLength"/> characters, with no control
    /// characters and no white space at either end.
    /// </summary>
    public static bool IsValidDisplayName([NotNullWhen(true)] string? name) =>
        name is not null
        && name.Length is >= 1 and <= MaxDisplayNameLength
        && !name.Any(char.IsControl)
        && !char.IsWhiteSpace(name[0])
        && !char.IsWhiteSpace(name[^1]);
}
