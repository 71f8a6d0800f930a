using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client → Server: list a single instance of a gear piece for bidding.
/// </summary>
/// <param name="RequestId">Client correlation id.</param>
/// <param name="ObjectId">Originating portal GameObject.</param>
/// <param name="GearId">Authoritative id of the gear instance.</param>
/// <param name="StartPrice">Minimum opening bid.</param>
/// <param name="BuyPrice">Buy-now price.</param>
/// <param name="Hours">Listing lifetime in hours.</param>
[MemoryPackable]
public sealed partial record ListAuctionCommand(
    Guid RequestId,
    uint ObjectId,
    Guid GearId,
    int StartPrice,
    int BuyPrice,
    int Hours) : IClientMessage;
