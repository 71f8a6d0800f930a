using Game.Core.Island;

namespace Game.Core.Social;

/// <summary>One chat line on a channel, with its sender, recipients and text.</summary>
public sealed record SocialLine(long Sequence, ChatChannel Channel, SocialName Sender,
    IReadOnlyList<string> Recipients, string Text);

/// <summary>
/// The social views and chat lines sent to one caller, tagged with a version.
/// </summary>
public sealed record SocialSync(long Version, IReadOnlyList<SocialView> Views,
    IReadOnlyList<SocialLine> Lines);

/// <summary>
/// What a say request comes back as: the rule error, and the addressed name where there is one.
/// </summary>
public readonly record struct SayResult(RuleError Error, SocialName? To = null);
