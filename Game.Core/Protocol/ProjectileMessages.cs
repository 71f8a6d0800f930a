using System.Numerics;
using MemoryPack;
using Game.Core.Content;

namespace Game.Core.Protocol;

/// <summary>
///     Server tells all clients: a projectile (blaster bolt, SWG-style pulse) is in
///     flight. Origin + Velocity → clients simulate the ballistic arc locally until
///     <see cref="ProjectileDespawned" /> arrives, so mid-flight joiners get the bolt
///     from origin without a per-tick position stream. Spawn and despawn messages
///     arrive in the same packet rather than a fixed cadence — no lag-state race.
///     Also the thrown-grenade carrier: a <see cref="AbilityId.Grenade_Thermal" />
///     throw spawns a blast projectile (body mesh riding the arc, beep while
///     fused, detonate-and-clear on the lifetime fuse) — see
///     <c>ProjectileViewSystem</c>.
/// </summary>
[MemoryPackable]
public sealed partial record ProjectileSpawned(
    uint ProjectileId,
    int OwnerEntityId,
    AbilityId Ability,
    Vector3 Origin,
    Vector3 Velocity,
    byte Attack = 0
) : IServerMessage;

/// <summary>
///     Server → all: projectile <see cref="ProjectileId" /> has been removed.
///     <see cref="Position" /> is the server's last-known world position of the
///     bolt; a receiver that's further along in its local arc can interpolate
///     to it or just snap and let the muzzle-flash / impact VFX cover the jump.
///     <see cref="HitEntityId" /> lets clients play an impact sparkle on the
///     hit entity — 0 means the bolt missed (wall, ground, or fizzled in-flight).
/// </summary>
[MemoryPackable]
public sealed partial record ProjectileDespawned(uint ProjectileId, Vector3 Position, int HitEntityId) : IServerMessage;
