using System.Numerics;
using MemoryPack;

namespace Game.Core.Protocol;

// World event notices: the start of an event and its progress.
[MemoryPackable]
public sealed partial record WorldEventStarted(
    // Index of the event.
    byte EventIndex,
    // The world position of the event.
    Vector3 Position,
    // How many objectives the event needs in all.
    int Goal,
    // Length of the event window in seconds.
    float Seconds) : IServerMessage;

// Progress of the running event: `Defeated` of `Goal`.
[MemoryPackable]
public sealed partial record WorldEventProgress(
    int Defeated,
    int Goal) : IServerMessage;
