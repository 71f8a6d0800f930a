using MemoryPack;
using System;

namespace Game.Core.Protocol;

/// <summary>
/// Client request to equip an inventory Gear piece.
/// </summary>
/// <param name="GearId">The inventory Gear piece's instance id.</param>
[MemoryPackable]
public sealed partial record EquipGearCommand(Guid GearId) : IClientMessage;
