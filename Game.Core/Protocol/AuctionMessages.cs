using System;
using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// An account's state on the auction: its lots, its results and any pickups awaiting claim.
/// </summary>
[MemoryPackable]
public sealed partial record AuctionAccountChanged(
    AuctionLot[] Lots,
    AuctionResult[] Results,
    AuctionPickup[]? Pickups = null) : IServerMessage;

/// <summary>
/// An auction item awaiting claim, identified by its <c>Gear</c> guid.
/// </summary>
[MemoryPackable]
public sealed partial record AuctionPickup(
    Guid Gear,
    ItemId Item,
    int Level,
    int Price,
    DateTimeOffset Expires);
