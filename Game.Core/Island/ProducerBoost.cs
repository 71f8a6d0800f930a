using MemoryPack;

namespace Game.Core.Island;

/// <summary>A harvest boost on one producer.</summary>
[MemoryPackable]
public sealed partial record ProducerBoost(DateTimeOffset From, DateTimeOffset Until, int Speed);
