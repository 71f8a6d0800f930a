using Game.Core.Content;
using MemoryPack;
namespace Game.Core.Protocol;

/// <summary>
/// Разместить официальный ордер (лимитный или рыночный).
/// </summary>
[MemoryPackable]
public sealed partial record PlaceOrderCommand(
    Guid RequestId,
    uint ObjectId,
    ItemId Item,
    bool Sell,
    bool Market,
    int Price,
    int Count) : IClientMessage;
