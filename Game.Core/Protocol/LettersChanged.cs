using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>Sparse share-state delta: <see cref="Done"/> (kind keys) grant a whole kind, <see cref="Open"/> (letter counts) grant slots, <see cref="News"/> (kind keys) are newly unlocked out-of-pool kinds — grants/cards reveal only, never rings, boss state or rewards.</summary>
[MemoryPackable]
public sealed partial record LettersChanged(string[] Done, LetterCount[] Open, string[] News) : IServerMessage;

[MemoryPackable]
public sealed partial record LetterCount(string Letter, int Count);
