using Game.Core.Island;
using MemoryPack;

// Wire records: per-character stat deltas.
namespace Game.Core.Protocol;

// The character's recomputed stat sheet + weapon element.
[MemoryPackable]
public sealed partial record StatsChanged(StatSheet Stats, byte WeaponElement) : IServerMessage;
