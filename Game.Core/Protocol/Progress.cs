using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>Server → client push of the player's unlocked stage ids.</summary>
[MemoryPackable]
public sealed partial record StagesChanged(string[] Unlocked) : IServerMessage;

/// <summary>Server → client push of bestiary kill totals.</summary>
[MemoryPackable]
public sealed partial record BestiaryChanged(KillCount[] Kills) : IServerMessage;

/// <summary>One enemy's kill total as a wire flat array entry.</summary>
[MemoryPackable]
public sealed partial record KillCount(string Enemy, long Kills);

/// <summary>Server → client push of the player's allocated talent ranks.</summary>
[MemoryPackable]
public sealed partial record TalentsChanged(TalentRank[] Ranks) : IServerMessage;

/// <summary>One allocated node's rank as a wire flat array entry.</summary>
[MemoryPackable]
public sealed partial record TalentRank(string Node, int Rank);
