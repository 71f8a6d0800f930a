using Game.Core.Content;
using Game.Core.Economy;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>One level of the trader's market-depth view (bid or ask): the per-unit price
/// and the total units wanted/offered at that price.</summary>
public readonly record struct MarketLevel(int Price, long Count);

/// <summary>The server's answer to <see cref="CandleQuery"/>: one item's completed price
/// candles at one timeframe, oldest first. Small by construction (capped server-side); the
/// chart client settles for what arrives. No queries and no answers are journaled.</summary>
[MemoryPackable]
public sealed partial record MarketCandles(ItemId Item, byte Interval, Candle[] Candles) : IServerMessage;

/// <summary>
/// One full-quantity buy or sell trader order settling in a single tick — the server's
/// answer to <see cref="InstantOrder"/>. The fields are deliberately a superset of
/// <see cref="TradeSettlement"/> (a matched instant order also went through the book: it was
/// posted for, its share of the outcome reached the owner's wallet and inbox, its fee was
/// burned), so a client applies <see cref="Coins"/> and <see cref="Open"/> exactly as
/// for a `TradeSettlement`/`TradeWithdrawResult`, and journals the command `OrderAccepted` did.
/// An unmatched order gets nothing — the trader shares no book with any player, so a well-priced
/// one has no quote to answer. Atomic: all <see cref="Count"/> units, or none.
/// </summary>
[MemoryPackable]
public sealed partial record OrderDone(Guid RequestId, CommandKind Command, ItemId Item, bool Sell,
    int Count, long Coins, int Open) : IServerMessage;
