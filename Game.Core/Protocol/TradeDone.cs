using System;
using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// ACK биржевой команды: сделка, новый баланс.
/// </summary>
[MemoryPackable]
public sealed partial record TradeDone(
    Guid RequestId,
    CommandKind Command,
    ItemId Item,
    int Count,
    bool Sold,
    long Coins
) : IServerMessage;
