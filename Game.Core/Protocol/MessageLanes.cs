using Game.Core.Security;

namespace Game.Core.Protocol;

/// <summary>
/// Which lane a message is sent on, one assignment for both ends and a test.
/// </summary>
/// <remarks>
/// Reliable is the default, so a new message is delivered unless it is placed
/// elsewhere; movement, aim and position snapshots go unreliable because each
/// carries the whole state and the next one replaces it, while numbered uses
/// and telegraphs go on the urgent lane.
/// </remarks>
public static class MessageLanes
{
    /// <summary>Which lane a client's message is sent on.</summary>
    public static Lane Of(IClientMessage message) => message switch
    {
        MoveCommand or MoveBatch or AimCommand => Lane.Unreliable,
        NumberedUseCommand => Lane.Urgent,
        _ => Lane.Reliable,
    };

    /// <summary>Which lane the server's message is sent on.</summary>
    public static Lane Of(IServerMessage message) => message switch
    {
        EntityPositions or CrowdPositions => Lane.Unreliable,
        TelegraphStarted or TelegraphWarned => Lane.Urgent,
        _ => Lane.Reliable,
    };
}
