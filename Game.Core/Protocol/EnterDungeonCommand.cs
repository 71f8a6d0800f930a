using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Requests entry into a dungeon.
/// </summary>
/// <param name="Difficulty">Client-supplied difficulty.</param>
[MemoryPackable]
public sealed partial record EnterDungeonCommand(int Difficulty) : IClientMessage;
