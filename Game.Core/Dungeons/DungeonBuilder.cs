namespace Game.Core.Dungeons;

/// <summary>Клетка подземелья.</summary>
public readonly record struct DungeonCell(int X, int Z);

/// <summary>Комната подземелья: вид и клетки.</summary>
public sealed record DungeonRoom(DungeonRoomKind Kind, IReadOnlyList<DungeonCell> Cells);

/// <summary>
/// Корридор между комнатами <paramref name="From"/> и <paramref name="To"/> и его клетки <paramref name="Cells"/>.
/// </summary>
public sealed record DungeonCorridor(int From, int To, IReadOnlyList<DungeonCell> Cells);
