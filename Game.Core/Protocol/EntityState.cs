/*
 * Pairs an integer entity id with a physics CharacterState; equality compares both components.
 */
using Game.Core.Physics;

namespace Game.Core.Protocol
{
    public readonly record struct EntityState(int EntityId, CharacterState State);
}
