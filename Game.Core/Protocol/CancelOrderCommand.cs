using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client → Server: retract an active order.
/// </summary>
/// <param name="RequestId">Client correlation id.</param>
/// <param name="ObjectId">Originating portal GameObject.</param>
/// <param name="Item">Item id of the order to cancel.</param>
/// <param name="OrderId">Server-assigned order id.</param>
[MemoryPackable]
public sealed partial record CancelOrderCommand(
    Guid RequestId,
    uint ObjectId,
    Game.Core.Content.ItemId Item,
    long OrderId) : IClientMessage;
