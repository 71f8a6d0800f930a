using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Answers a pending temporary-zone trip offer.
/// </summary>
/// <param name="TripId">Id of the trip offer.</param>
/// <param name="Accept">Whether to start the offered trip.</param>
[MemoryPackable]
public sealed partial record TripAnswerCommand(
    uint TripId,
    bool Accept
) : IClientMessage;
