using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>One lot on the exchange. Price is the current top bid (or start
/// price if unbid); BuyPrice 0 = no buyout. Ends is when the lot settles.</summary>
[MemoryPackable]
public sealed partial record AuctionLot(long Id, ItemId Item, int Level,
                                        int Price, int BuyPrice, int Bids, DateTimeOffset Ends,
                                        AuctionPart Part = AuctionPart.None);
