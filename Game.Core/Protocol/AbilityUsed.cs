using System.Numerics;
using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>
///     Server tells all clients: entity <see cref="EntityId" /> fired off its
///     <see cref="Ability" />, aimed from <see cref="Aim" /> in the direction of
///     <see cref="Target" />. Used for muzzle flash VFX, ability cooldown UI, and
///     (for hitscan abilities like the lightsaber) deriving the shot ray. The
///     aiming entity applies its own effect optimistically and ignores the echo;
///     everyone else applies it when this arrives. Players only for now — monster
///     AI doesn't use abilities yet.
/// </summary>
[MemoryPackable]
public sealed partial record AbilityUsed(int EntityId, AbilityId Ability, Vector3 Aim, Vector3 Target) : IServerMessage;
