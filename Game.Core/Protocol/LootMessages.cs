using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>A loot drop (monster or storm debris) appeared near a player; resend the entity on reach.</summary>
[MemoryPackable]
public sealed partial record LootDropped(uint DropId, Vector3 Position, ItemStack[] Stacks, GearItem[] Gear)
    : IServerMessage;

/// <summary>A player picked up a drop; remove the entity for everyone.</summary>
[MemoryPackable]
public sealed partial record LootCollected(uint DropId, bool Automatic) : IServerMessage;
