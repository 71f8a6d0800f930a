/*
 * Generates a 256-by-256-column island from a seeded noise field: each column's centre is
 * converted to metres, passed through TopHeight and rounded to voxel layers. All heights are
 * computed before the map exists, because the map's base layer is fixed at construction and is
 * derived from their minimum.
 */
using System;
using System.Linq;

namespace Game.Core.Terrain;

/// <summary>
/// The island <c>test-map</c>: a platform whose heights follow a gentle noise.
/// </summary>
public static class MapTerrain
{
	/// <summary>One side of the map, in metres.</summary>
	public const float Size = 32f;

	/// <summary>The resting height of the ground.</summary>
	public const float TopY = 2f;

	/// <summary>How far the ground may rise above or fall below <see cref="TopY" />.</summary>
	public const float Amplitude = 1f;

	/// <summary>How many metres one patch of the noise spans.</summary>
	public const float Wavelength = 7f;

	/// <summary>The width of the skirt around the map, in voxels.</summary>
	public const int SkirtVoxels = 8;

	/// <summary>The seed the test map is generated with.</summary>
	public const int TestMapSeed = 7;

	/// <summary>Voxel layers per metre.</summary>
	private const int VoxelsPerMetre = 8;

	/// <summary>How many columns the generated island has along each side.</summary>
	private const int Columns = 256;

	/// <summary>
	/// The ground's height at a point: <see cref="TopY" /> moved up or down by at most <see cref="Amplitude" />,
	/// following noise drawn at <paramref name="seed" /> and scaled by <see cref="Wavelength" />.
	/// </summary>
	public static float TopHeight(float x, float z, int seed) =>
		TopY + Amplitude * ( 2f * Noise.Value2D( x / Wavelength, z / Wavelength, seed ) - 1f );

	/// <summary>The island, generated at <paramref name="seed"/>.</summary>
	public static HeightMap Generate(int seed)
	{
		// Columns are centred on zero, so origin is -128 and column 0's centre lies at (-128 +
		// 0.5) / 8 ≈ -15.94 metres; the island spans 256 / 8 = 32 metres, matching Size.
		var origin = HeightMap.Origin(Columns);

		var heights = new int[Columns * Columns];
		HeightMap map;

		for (var z = 0; z < Columns; z++)
			for (var x = 0; x < Columns; x++)
			{
				// The column's centre in metres, then its height in voxel layers, rounded to a whole layer.
				var height = TopHeight( ( origin + x + 0.5f ) / VoxelsPerMetre, ( origin + z + 0.5f ) / VoxelsPerMetre, seed );

				// Rounds to the nearest layer, with halves going down: 2.5 m gives ceiling(20 -
				// 0.5) = 20, while 16.5 layers gives ceiling(16) = 16.
				heights[x + Columns * z] = (int) MathF.Ceiling( height * VoxelsPerMetre - 0.5f );
			}

		// The sea's base lies a metre below the lowest column.
		map = new HeightMap( Columns, Columns, heights.Min() - VoxelsPerMetre );

		// Every height is at least the minimum, which lies eight layers above BaseY, so SetHeight
		// never rejects one.
		for (var z = 0; z < Columns; z++)
			for (var x = 0; x < Columns; x++)
				map.SetHeight( x, z, heights[x + Columns * z] );

		return map;
	}
}
