#nullable enable

using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client command to place a bid or use BuyNow on an auction.
/// </summary>
[MemoryPackable]
public sealed partial record BidCommand(
    System.Guid RequestId,
    uint ObjectId,
    long AuctionId,
    int Amount,
    bool BuyNow) : IClientMessage;
