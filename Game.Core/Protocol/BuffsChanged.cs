using Game.Core.Progression;

using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Buff state keyed by entity. Receivers replace their whole set rather than
/// patching; an empty array is how a cleared buff is conveyed.
/// </summary>
[MemoryPackable]
public sealed partial record BuffsChanged(BuffState[] Buffs) : IServerMessage;

/// <summary>
/// Per-entity view of a buff, grouped by label: the stat, its value, the
/// stack count and the remaining seconds. <paramref name="Target"/> is the
/// wire slot of the entity the buff sits on, or null.
/// </summary>
[MemoryPackable]
public sealed partial record BuffState(
    string Label,
    StatKind Stat,
    double Value,
    byte Stacks,
    float Seconds,
    int? Target = null);
