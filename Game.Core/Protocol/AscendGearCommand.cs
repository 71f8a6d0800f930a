using MemoryPack;
using System;

namespace Game.Core.Protocol;

/// <summary>
/// Client-initiated request to ascend a piece of Gear at the given
/// workbench.
/// </summary>
[MemoryPackable]
public sealed partial record AscendGearCommand(uint WorkbenchId, Guid GearId)
    : IClientMessage;
