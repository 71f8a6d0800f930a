using Game.Core.Content;
using Game.Core.Physics;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// World messages — entity relay to observers, mirroring the player
/// MovementUpdate/PlayerListResult pattern.
/// </summary>
[MemoryPackable]
public sealed partial record NpcJoined(
    int EntityId, NpcKind Kind, CharacterState State,
    int Health, int MaxHealth, ObjectKindId Object = default) : IServerMessage;
