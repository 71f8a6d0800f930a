using System.Numerics;

namespace Game.Core.Zones;

/// <summary>
/// Waypoints between two markers, given by their indices in <see cref="Zone.Points"/>.
/// </summary>
public sealed record ZonePath(int From, int To, Vector3[] Points);
