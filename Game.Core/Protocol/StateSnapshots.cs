using Game.Core.Content;
using Game.Core.Dungeons;
using Game.Core.Groups;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Server to subscriber: the finder's current phase and, while one is running, its progress. Sent on change only; <see cref="QueueFinder.Queued"/> derives the subscriber's pending state from the listings list this interface conveys, and this message supplies the rest. <c>Phase</c> = <see cref="FinderPhase.None"/> clears the receiver (listing gone, off standby). <c>Phase</c> = <see cref="FinderPhase.Searching"/> populates the receiver; <c>Ready</c> recounts each time; <c>Theme</c> is the listing's theme for display; <c>End</c> carries the reason the search last stopped (none while running).
/// </summary>
/// <param name="Phase"><see cref="FinderPhase"/>.</param>
/// <param name="Theme">The listing's <see cref="DungeonTheme"/>.</param>
/// <param name="Difficulty">The listing's <see cref="Dungeons.Difficulty"/>.</param>
/// <param name="WaitedSeconds">Seconds waited so far.</param>
/// <param name="Found">Members found so far.</param>
/// <param name="CheckId">The listing's current party-check id, 0 when there is none.</param>
/// <param name="SecondsLeft">What is left of the check's window.</param>
/// <param name="Answered">Whether the subscriber has answered that check.</param>
/// <param name="Ready">Teammates standing by as found teammates.</param>
/// <param name="End"><see cref="FinderEnd"/>; reset to <see cref="FinderEnd.None"/> when a new search begins.</param>
[MemoryPackable]
public sealed partial record FinderChanged(FinderPhase Phase, DungeonTheme Theme, int Difficulty, float WaitedSeconds, int Found, uint CheckId, float SecondsLeft, bool Answered, int Ready, FinderEnd End) : IServerMessage
{
    /// <summary>The empty message that clears the receiver.</summary>
    public static readonly FinderChanged None = new(FinderPhase.None, (DungeonTheme)0, 0, 0, 0, 0, 0, false, 0, FinderEnd.None);
}

/// <summary>
/// Server to subscriber: the bag's overflow; sent on change,
/// bag full only, empty until a loot does not fit.
/// </summary>
/// <param name="Stacks">Overflow stacks <see cref="ItemStack"/>.</param>
[MemoryPackable]
public sealed partial record OverflowChanged(ItemStack[] Stacks) : IServerMessage;

/// <summary>
/// Server to subscriber: each kind's <c>StorageLimit</c>.
/// The overflow's limit is not here: it is
/// not a kind, and <c>FullInventory</c> removes it.
/// </summary>
/// <param name="Bag">The <c>Bag</c>'s <c>StorageLimit</c>.</param>
/// <param name="Storage">The <c>Storage</c>'s <c>StorageLimit</c>.</param>
[MemoryPackable]
public sealed partial record ContainersChanged(byte Bag, byte Storage) : IServerMessage;
