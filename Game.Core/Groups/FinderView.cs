namespace Game.Core.Groups;

using Game.Core.Dungeons;

/// <summary>
/// One player's snapshot of the finder.
/// </summary>
public sealed record FinderView(string PlayerId, FinderPhase Phase, DungeonTheme Theme, int Difficulty, float WaitedSeconds, int Found, uint CheckId, float SecondsLeft, bool Answered, int Ready, FinderEnd End);
