using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client → Server: opt in / out of price-change pushes for the supplied
/// item id.
/// </summary>
/// <param name="Watch">True to start receiving price pushes; false to stop.</param>
/// <param name="Item">Item to watch.</param>
/// <param name="Interval">Client's preferred update interval.</param>
[MemoryPackable]
public sealed partial record WatchMarketCommand(
    bool Watch,
    Game.Core.Content.ItemId Item,
    byte Interval) : IClientMessage;
