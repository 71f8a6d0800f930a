using System;
using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

// ── Resource Container protocol ──
//
// The commands below address a container by `ObjectId`, the object id
// of the player-island container. `MoveSlotCommand.From` / `.To` use
// the `Container` enum so that a move can tell bag and chest apart.

[MemoryPackable]
public sealed partial record UpgradeContainerCommand(
    uint ObjectId,
    Island.Container Container) : IClientMessage;

/// <summary>
/// Player requests to compress a stack of items.
/// <paramref name="Item"/> names the stack.
/// </summary>
[MemoryPackable]
public sealed partial record CompressCommand(ItemId Item) : IClientMessage;

/// <summary>
/// Player discards a specific gear instance.
/// </summary>
[MemoryPackable]
public sealed partial record DiscardGearCommand(Guid GearId) : IClientMessage;

/// <summary>
/// Player moves a stack of items from one container slot to another.
/// <paramref name="Count"/> is the amount to move.
/// </summary>
[MemoryPackable]
public sealed partial record MoveSlotCommand(
    Island.Container From,
    int FromSlot,
    Island.Container To,
    int ToSlot,
    int Count) : IClientMessage;
