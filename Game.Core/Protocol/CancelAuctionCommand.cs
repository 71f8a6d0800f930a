#nullable enable

using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client command to cancel an auction.
/// </summary>
[MemoryPackable]
public sealed partial record CancelAuctionCommand(
    System.Guid RequestId,
    uint ObjectId,
    long AuctionId) : IClientMessage;
