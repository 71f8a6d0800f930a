using System.Collections.Immutable;
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>A remote player's worn set changed. Sent only on a change — the first time they have
/// <em>anything</em> worn, unequip, swap, set a tool held. Drives their own cosmetic loadout and
/// reel, and how their model is dressed for you. (0.11.0)</summary>
[MemoryPackable]
public sealed partial record PlayerEquipped(int EntityId, ItemId? HeldItem, WornGear<ItemId> Worn = default) : IServerMessage;

/// <summary>A new enemy appeared (session start, or a reconnect). Not state — see <see cref="WorldSnapshot.Enemies"/>.
/// Client adds to its world; the enemy's <em>identity</em> comes from here, so the snapshot doesn't
/// have to keep carrying it. Mirrors <see cref="PlayerJoined"/>.</summary>
[MemoryPackable]
public sealed partial record EnemyJoined(int EntityId, EnemyId Enemy, CharacterState State, int Health, int MaxHealth) : IServerMessage;

/// <summary>An enemy started an attack — a signal, not data, so an <em>event</em> here, fired once on the
/// tick the draw opens. Everything else in the telegraph is just <see cref="CharacterState.MeleeElapsed"/>
/// in the snapshot, which is why a fresh joiner sees the wind-up already in progress. <paramref name="Attack"/>
/// is the <see cref="AttackSlot"/> — all the client needs to start its cue.</summary>
[MemoryPackable]
public sealed partial record TelegraphStarted(int EntityId, byte Attack, Vector3 Origin, Vector3 Direction) : IServerMessage;
