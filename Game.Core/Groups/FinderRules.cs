/*
 * Holds the finder's three timings as init-only durations; an object initializer can override each
 * one, and otherwise they default to 60, 20 and 30 seconds.
 */
namespace Game.Core.Groups;

/// <summary>
/// Timing for the dungeon finder.
/// </summary>
public sealed record FinderRules
{
    public System.TimeSpan Wait { get; init; } = System.TimeSpan.FromSeconds(60);

    public System.TimeSpan Ready { get; init; } = System.TimeSpan.FromSeconds(20);

    public System.TimeSpan Offline { get; init; } = System.TimeSpan.FromSeconds(30);
}
