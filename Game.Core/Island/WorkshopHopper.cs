using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Island;

/// <summary>What a workshop's hopper holds.</summary>
[MemoryPackable]
public sealed partial record WorkshopHopper(ItemId Input, int Count, int Choice = 0);
