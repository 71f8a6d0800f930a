using Game.Core.Content;
using Game.Core.Island;
using MemoryPack;

namespace Game.Core.Protocol;

// Summary of a failed trip, sent to the player who lost it.
[MemoryPackable]
public sealed partial record TripLost(
    // Item stacks lost on this trip.
    ItemStack[] Stacks,
    // Gear lost on this trip, as they had it.
    GearItem[] Gear,
    // Ids of the dropped improvements.
    uint[] Drops) : IServerMessage;
