namespace Game.Core.Hub;

/// <summary>
/// The hub world's authored parameters, configured rather than inlined.
/// </summary>
public sealed record HubRules(
    int MaxPlayers,
    float EmptySeconds,
    float SpawnX,
    float SpawnZ,
    float SpawnRadius,
    int SnapshotOthers,
    int SnapshotNearest,
    IReadOnlyList<HubInteractableDef> Interactables);
