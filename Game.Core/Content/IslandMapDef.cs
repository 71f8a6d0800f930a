using System.Collections.Generic;
using Game.Core.Island;
using Game.Core.Terrain;

namespace Game.Core.Content;

/// <summary>
/// A tile map a PLAYER'S ISLAND is started FROM: one of the island's selectable
/// layouts. Static DATA - nothing per-frame drives it.
/// </summary>
/// <param name="Id">The map's unique id.</param>
/// <param name="Name">The map's display name.</param>
/// <param name="About">A description of the map.</param>
/// <param name="Map">The terrain heights.</param>
/// <param name="Objects">The objects PLACED on this map.</param>
public sealed record IslandMapDef(
    string Id,
    string Name,
    string About,
    HeightMap Map,
    IReadOnlyList<StartingObject> Objects);
