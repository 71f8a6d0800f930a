using System.Numerics;
using Game.Core.Zones;

namespace Game.Core.Presentation;

/// <summary>One biome's area as it is drawn on the world map: the biome it is, the ground it covers,
/// and where its name prints.</summary>
public readonly record struct MapRegion(ZoneTier Biome, IReadOnlyList<IReadOnlyList<Vector2>> Outlines,
    Vector2 LabelAt, Vector2 LabelSide);

/// <summary>One place a node stands on the map: which stage it is, where it stands, and the region it
/// belongs to.</summary>
public readonly record struct MapNode(ZoneStage Stage, Vector2 Centre, int Region);

/// <summary>A link between two places on the map, by their index in the list they were laid out in.</summary>
public readonly record struct MapEdge(int From, int To);
