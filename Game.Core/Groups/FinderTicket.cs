namespace Game.Core.Groups;

using Game.Core.Dungeons;

/// <summary>
/// A group's wait for a dungeon.
/// </summary>
public sealed record FinderTicket(System.Guid? GroupId, System.Collections.Generic.IReadOnlyList<GroupPlayer> Members, DungeonTheme Theme, int Difficulty, System.DateTimeOffset QueuedAt);
