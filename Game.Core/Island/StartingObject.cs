using Game.Core.Content;

namespace Game.Core.Island;

/// <summary>An object the island began with.</summary>
public readonly record struct StartingObject(ObjectKindId Kind, int CellX, int CellZ, int OffsetY = 0);
