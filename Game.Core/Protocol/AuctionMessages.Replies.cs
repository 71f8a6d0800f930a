using System;
using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>One page of live auction listings; <c>More</c> tells whether
/// further pages follow.</summary>
[MemoryPackable]
public sealed partial record AuctionPage(
    int Search,
    AuctionLot[] Lots,
    bool More
) : IServerMessage;

/// <summary>Outcome of an auction command, keyed by the request's
/// RequestId.</summary>
[MemoryPackable]
public sealed partial record AuctionDone(
    Guid RequestId,
    CommandKind Command,
    long AuctionId,
    ItemId Item,
    int Level,
    long Coins,
    bool Bought
) : IServerMessage;
