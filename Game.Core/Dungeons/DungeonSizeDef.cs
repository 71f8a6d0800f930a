namespace Game.Core.Dungeons;

/// <summary>How many rooms a map of a given size aims for and the spans of its runs, with the
/// factor, guardian health and chest rolls that go with that size.</summary>
public sealed record DungeonSizeDef(DungeonSize Size, int MinRooms, int MaxRooms,
    int MinMain, int MaxSide, int MinHall, int MaxHall, float Factor, float GuardianHealth, int ChestRolls);
