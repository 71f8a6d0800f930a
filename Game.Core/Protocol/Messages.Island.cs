using System.Buffers.Binary;
using MemoryPack;
using Game.Core.Island;
using Game.Core.Physics;

namespace Game.Core.Protocol;

// ── Server-to-Client Messages ──────────────────────────────────────────────

[MemoryPackable]
public sealed partial record ObjectPlaced(PlacedObject Object) : IServerMessage;

[MemoryPackable]
public sealed partial record ObjectChanged(PlacedObject Object) : IServerMessage;

[MemoryPackable]
public sealed partial record Welcome(
    int PlayerEntityId,
    DateTimeOffset ServerTime,
    PlacedObject[] Objects,
    InventoryChanged Inventory,
    CharacterState Player,
    string DisplayName,
    IslandRole Role,
    int IslandLevel = 0,
    byte IslandLayout = 0,
    bool ChooseLayout = false,
    string IslandName = "") : IServerMessage;
