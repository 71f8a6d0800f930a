using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>
/// Sent server→client once when a <see cref="Game.Core.Island.WorldEvent"/> ends.
/// Carries whether the event succeeded along with the item stacks and gear
/// tied to its outcome. The client doesn't reply.
/// </summary>
[MemoryPackable]
public sealed partial record WorldEventEnded(
    bool Success,
    ItemStack[] Stacks,
    Game.Core.Island.GearItem[] Gear) : IServerMessage;
