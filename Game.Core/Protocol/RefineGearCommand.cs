using MemoryPack;
using System;

namespace Game.Core.Protocol;

/// <summary>
/// Client-initiated request to feed a fodder piece of Gear into a target
/// piece at the given workbench.
/// </summary>
[MemoryPackable]
public sealed partial record RefineGearCommand(
    uint WorkbenchId, Guid GearId, Guid FodderId)
    : IClientMessage;
