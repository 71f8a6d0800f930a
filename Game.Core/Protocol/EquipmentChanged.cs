using System;
using Game.Core.Island;
using MemoryPack;

// Wire: the equipped gear changed, plus the worn gear state.
namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record EquipmentChanged(Guid?          GearId,
                                              WornGear<Guid> Worn = default) : IServerMessage;
