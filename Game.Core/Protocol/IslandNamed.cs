using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>The owner has claimed a name for their island; the
/// server persists it and pushes it to every session so the world-map list can show it. Replicated metadata, like <see cref="TimeOfDay"/>.</summary>
[MemoryPackable]
public sealed partial record IslandNamed(string Name) : IServerMessage;
