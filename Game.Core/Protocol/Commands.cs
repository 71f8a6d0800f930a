using System;
using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client -> Server: Pay the next tier price to advance a producer.
/// </summary>
[MemoryPackable]
public sealed partial record UpgradeProducerCommand(
    uint ObjectId
) : IClientMessage;

/// <summary>
/// Client -> Server: Execute a crafting recipe at a workbench.
/// </summary>
[MemoryPackable]
public sealed partial record CraftCommand(
    uint WorkbenchId,
    RecipeId Recipe
) : IClientMessage;

/// <summary>
/// Client -> Server: Feed a Gear item to a Workbench to upgrade its level (Ascension).
/// </summary>
[MemoryPackable]
public sealed partial record UpgradeGearCommand(
    uint WorkbenchId,
    Guid GearId,
    Guid[] Fodder,
    ItemStack[] Whetstones
) : IClientMessage;

/// <summary>
/// Client -> Server: Restamp a Gear item's affix seed at a Workbench.
/// </summary>
[MemoryPackable]
public sealed partial record ReforgeGearCommand(
    uint WorkbenchId,
    Guid GearId
) : IClientMessage;
