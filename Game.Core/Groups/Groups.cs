/*
 * Codes for group travel: where a trip goes, how far it has come, and a queue-finder's state and
 * end reason. Trip kinds start at 1, so the default of 0 is no kind. Phases and end reasons keep
 * None at 0 as their default.
 */
namespace Game.Core.Groups;

/// <summary>The kinds of trip a group travels together: out to a zone stage, down into a managed
/// dungeon, out to the shared hub, out to a member’s own island.</summary>
public enum TripKind : byte
{
    Zone = 1,
    Dungeon = 2,
    Hub = 3,
    Island = 4,
}

/// <summary>Where a group is in its trip.</summary>
public enum TripPhase : byte
{
    /// <summary>No trip at all.</summary>
    None = 0,

    /// <summary>A box has opened somewhere and is not yet settled.</summary>
    Asked = 1,

    /// <summary>Settled, waiting on the members who have not answered or are not here yet.</summary>
    Waiting = 2,

    /// <summary>Everyone is here.</summary>
    Go = 3,

    Open = 4,

    Here = 5,
}

/// <summary>Where a queue-finder stands: not in one, waiting on a match, or with a trip in hand.</summary>
public enum FinderPhase : byte
{
    None = 0,

    /// <summary>Waiting on enough members.</summary>
    Queued = 1,

    /// <summary>Enough, and holding, until every member has accepted.</summary>
    Ready = 2,
}

/// <summary>Why a queue-finder stopped.</summary>
public enum FinderEnd : byte
{
    /// <summary>
    /// None at 0 is what an unset end reason reads as, apart from the real reasons at 1 to 6.
    /// </summary>
    None = 0,
    Left = 1,
    Declined = 2,
    TimedOut = 3,
    Offline = 4,
    GroupChanged = 5,
    Started = 6,
}
