using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>One kind of item and how many of it are being traded.</summary>
public readonly record struct TradeStack(ItemId Item, long Count);
