using Game.Core.Zones;

namespace Game.Core.Hub;

/// <summary>
/// An interactable placed in a hub world: which model, what it offers, its name,
/// how close a player must come, and optionally the tier it belongs to.
/// </summary>
public sealed record HubInteractableDef(
    string Model,
    HubService Service,
    string Name,
    float Radius,
    ZoneTier? Tier
)
{
    /// <summary>
    /// The goods a shopkeeper sells, by catalog name. Empty by default.
    /// </summary>
    public IReadOnlyList<string> Goods { get; init; } = [];

    /// <summary>
    /// A sign's authored dialog, one line per beat. Empty by default.
    /// </summary>
    public IReadOnlyList<string> Lines { get; init; } = [];
}
