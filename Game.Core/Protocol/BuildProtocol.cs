using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>Place an item by ID at an elevation-1 cell. <see cref="Rotation"/> is 90° units CW seen from +Y
/// (0..3); <see cref="Piece"/> is a stable client id so place-subcmd/move can address the object — optional,
/// empty when not piece-tracked (legacy path).</summary>
[MemoryPackable] public sealed partial record PlaceCommand(ItemId Item, int CellX, int CellZ, int Rotation = 0, System.Guid Piece = default) : IClientMessage;

/// <summary>Move a previously placed object to a new cell and rotation.</summary>
[MemoryPackable] public sealed partial record MoveObjectCommand(uint ObjectId, int CellX, int CellZ, int Rotation) : IClientMessage;

/// <summary>Pick up a world object and add its item back to inventory. Accepted for your own placed
/// pieces or, server-side, any unlocked storage chest.</summary>
[MemoryPackable] public sealed partial record PickUpCommand(uint ObjectId) : IClientMessage;

/// <summary>Collect world content without placing it into inventory. Used by placed crafting tables.</summary>
[MemoryPackable] public sealed partial record CollectCommand(uint ObjectId) : IClientMessage;
