using System.Numerics;

namespace Game.Core.Zones;

/// <summary>A marked spot in a zone, in world metres.</summary>
public readonly record struct ZonePoint(ZonePointKind Kind, Vector3 Position);
