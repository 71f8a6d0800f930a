using System;
using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Снапшот биржи: заявки и свежая лента сделок. Поля — массивы.
/// </summary>
[MemoryPackable]
public sealed partial record MarketAccountChanged(MarketOrder[] Orders, MarketFill[] Fills) : IServerMessage;

/// <summary>
/// Заявка: цена, количество, исполненная часть и срок действия.
/// </summary>
[MemoryPackable]
public sealed partial record MarketOrder(
    long Id,
    ItemId Item,
    bool Sell,
    int Price,
    int Count,
    int Filled,
    DateTimeOffset Expires
);
