using Game.Core.Content;
using MemoryPack;
namespace Game.Core.Protocol;

/// <summary>
/// Поездка между островами.
/// </summary>
[MemoryPackable]
public sealed partial record StartIslandTripCommand : IClientMessage;

/// <summary>
/// Операция трейдера: Sell=false – купить, Sell=true – продать.
/// </summary>
[MemoryPackable]
public sealed partial record TraderCommand(
    Guid RequestId,
    uint ObjectId,
    ItemId Item,
    int Count,
    bool Sell) : IClientMessage;
