using System.Numerics;
using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record DamageDealt(int TargetEntityId, int SourceEntityId, int Amount,
    AbilityId Ability, Vector3 Position, bool Critical = false, byte Element = 0, bool Tick = false) : IServerMessage;

[MemoryPackable]
public sealed partial record StatusApplied(int EntityId, byte Element, float Seconds) : IServerMessage;

[MemoryPackable]
public sealed partial record MoveSlowed(uint FirstInput, uint LastInput, float Share) : IServerMessage;
