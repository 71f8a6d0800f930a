using Game.Core.Island;
using MemoryPack;

// Wire records: per-character skill deltas.
namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record SkillsChanged(long Gathering, long Crafting) : IServerMessage;
