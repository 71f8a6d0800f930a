using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>One row of the quotes board: where an item last traded, where it stood a rollover ago, and the best
/// resting order on each side right now. Bid 0 and Ask 0 read as "none" on either side.</summary>
public readonly record struct MarketQuote(ItemId Item, int Last, int DayBefore, int Bid, int Ask);

[MemoryPackable]
public sealed partial record MarketQuotes(MarketQuote[] Quotes) : IServerMessage;

/// <summary>Every resting order on both sides of one book, already sorted the way the book itself is — buys
/// steepest first, sells cheapest first, FIFO within a tick — so the client renders order rather than reconstructs
/// it.</summary>
[MemoryPackable]
public sealed partial record MarketDepth(ItemId Item, MarketLevel[] Bids, MarketLevel[] Asks) : IServerMessage;
