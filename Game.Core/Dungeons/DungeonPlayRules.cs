namespace Game.Core.Dungeons;

// Rules of the shared play space.
public sealed record DungeonPlayRules(
    int MaxPlayers,
    float DoorSeconds,
    float DownedSeconds,
    float ReviveSeconds,
    float ReviveRadius,
    float ReviveHealth,
    float WipeSeconds,
    float EmptySeconds,
    float ChestSeconds);
