using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>Observer HP corrections.</summary>
[MemoryPackable]
public sealed partial record HealthChanged(int EntityId, int Health, int MaxHealth) : IServerMessage;
