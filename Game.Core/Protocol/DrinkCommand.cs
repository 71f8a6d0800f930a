using MemoryPack;

using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>
/// Client-initiated request to drink the Potion identified by
/// <see cref="Item"/>.
/// </summary>
[MemoryPackable]
public sealed partial record DrinkCommand(ItemId Item) : IClientMessage;
