using System.Numerics;

namespace Game.Core.Physics;

/// <summary>The first voxel a ray meets.</summary>
/// <param name="CellX">East index of the struck column.</param>
/// <param name="CellZ">North index of the struck column.</param>
/// <param name="Point">Where the ray crosses its surface.</param>
/// <param name="Distance">Along the ray, in metres.</param>
public readonly record struct TerrainHit(int CellX, int CellZ, Vector3 Point, float Distance);
