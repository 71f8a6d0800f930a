using System.Numerics;

using MemoryPack;

namespace Game.Core.Protocol;

// DTO message definitions are non-stateful.
// To note: Every network message must be immutable.

/// <summary>
/// Movement correction covering the inputs from <paramref name="FirstInput"/>
/// to <paramref name="LastInput"/>, with the resulting <paramref name="Step"/>.
/// </summary>
[MemoryPackable]
public sealed partial record MovePushed(
    uint FirstInput,
    uint LastInput,
    Vector2 Step) : IServerMessage;
