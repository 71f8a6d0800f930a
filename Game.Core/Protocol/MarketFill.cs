using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>One of your own past executions, resolved at report time. Derived from the trade log rather than
/// stored, so the history can never drift from the ledger that paid or charged you.</summary>
/// <param name="Sold">False for a purchase.</param>
/// <param name="Fee">What the game keeps either way, subtracted on a sale and added to a buy.</param>
/// <param name="New">Traded since your last read of the history view.</param>
[MemoryPackable]
public sealed partial record MarketFill(long Id, ItemId Item, bool Sold, int Price, int Count, long Fee, DateTimeOffset At, bool New);
