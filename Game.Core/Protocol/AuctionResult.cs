using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>The outcome of a lot your deal touched, with its price, fee and
/// time. <c>New</c> marks a result not yet seen.</summary>
[MemoryPackable]
public sealed partial record AuctionResult(long Id, AuctionResultKind Kind, ItemId Item, int Level,
                                          int Price, long Fee, DateTimeOffset At, bool New);
