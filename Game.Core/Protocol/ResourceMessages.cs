using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>Ripe crops were removed from the world (explicit harvest or an AoE);
///          Items is the resulting per-player yield. Clients remove the quads.</summary>
[MemoryPackable]
public sealed partial record CropsHarvested(int[] Crops, ItemStack[] Items)
    : IServerMessage;

/// <summary>Crops regrew somewhere; re-show these quads.</summary>
[MemoryPackable]
public sealed partial record CropsRegrown(int[] Crops) : IServerMessage;
