/*
 * Turns a HeightMap into tile-sized voxel blocks for meshing. Layers picks which 32-layer slices
 * above a 32-by-32-column region are worth building, and PaintMaterials resolves the map's paint
 * names to registry indices once. FillPadded then writes one tile, plus a one-voxel border of
 * neighbours, into a caller-owned buffer of material values. It takes each column's materials from
 * its paint, from the low band, or from the default grass and dirt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Zones;

namespace Game.Core.Terrain;

/// <summary>
/// The terrain's tiles — fixed-size cubes of the voxel volume, each filled with a ring of its neighbours for meshing.
/// </summary>
public static class TerrainTile
{
	/// <summary>One side of a terrain tile, in voxels.</summary>
	public const int Size = 32;

	/// <summary>One side of a tile plus a layer of its neighbours either way — what meshing a boundary voxel needs.</summary>
	public const int PaddedSize = Size + 2;

	/// <summary>The number of voxels in a tile's padded copy.</summary>
	public const int PaddedVolume = PaddedSize * PaddedSize * PaddedSize;

	/// <summary>
	/// The Y of every tile layer, from the sea's base upwards, that a region's columns need — skipping layers wholly buried under its lowest column.
	/// </summary>
	public static List<int> Layers( HeightMap map, int x0, int z0 )
	{
		ArgumentNullException.ThrowIfNull(map);

		// every column the region touches, with one more to either side; columns off the map count as the sea's base
		int low = int.MaxValue, high = int.MinValue;

		// Both loops cover 34 columns, from one before the region to one past its last column,
		// which matches the padded border.
		for ( int z = z0 - 1; z <= z0 + Size; z++ )
			for ( int x = x0 - 1; x <= x0 + Size; x++ )
			{
				// Any off-map column pulls low down to BaseY, so no layer is skipped at the
				// island's edge.
				int height = map.Contains( x, z ) ? map.GetHeight( x, z ) : map.BaseY;

				low = Math.Min( low, height );
				high = Math.Max( high, height );
			}

		// Example: BaseY 0, low 100 and high 120 keep y = 0, skip 32 and 64 because their padded
		// tops at 64 and 96 lie below 100, keep 96 and stop at 128; a region wholly off the map
		// has high equal to BaseY and yields no layers.
		var result = new List<int>();

		// a layer above the base that lies wholly below the lowest column is solid throughout and left out
		for ( int y = map.BaseY; y < high; y += Size )
			if ( y - 1 >= map.BaseY && y + Size < low ) continue;

			else result.Add( y );

		return result;
	}

	/// <summary>
	/// Fills a tile's padded copy — the tile itself plus one voxel of its neighbours either side, laid out
	/// contiguously (z-major planes, then rows, then voxels).
	/// </summary>
	/// <param name="map"> The terrain. </param>
	/// <param name="x0"> The tile's first voxel along X. </param>
	/// <param name="y0"> The tile's first voxel along Y. </param>
	/// <param name="z0"> The tile's first voxel along Z. </param>
	/// <param name="grass"> The top layers of an unpainted column. </param>
	/// <param name="dirt"> The rest of an unpainted column. </param>
	/// <param name="destination"> The padded copy, <see cref="PaddedVolume" /> voxels long. </param>
	/// <param name="low"> The material that replaces <paramref name="grass" /> on unpainted columns no higher than its height. </param>
	/// <param name="paints"> The resolved materials of each paint, in paint order — see <see cref="PaintMaterials" />. </param>
	public static void FillPadded(
		HeightMap map, int x0, int y0, int z0, MaterialId grass, MaterialId dirt, Span<ushort> destination, (MaterialId Top, int Height)? low = null,
		ReadOnlySpan<(MaterialId Top, MaterialId Below, ZonePalette? Rock)> paints = default )
	{
		ArgumentNullException.ThrowIfNull(map);

		if ( destination.Length != PaddedVolume )
			throw new ArgumentException( $"The padded copy holds {PaddedVolume} voxels, not {destination.Length}.", nameof(destination) );

		// Clearing sets every voxel to 0, the empty material, so off-map columns and the air above
		// each column need no writes.
		destination.Clear();

		for ( int pz = 0; pz < PaddedSize; pz++ )
			for ( int px = 0; px < PaddedSize; px++ )
			{
				// px and pz start one voxel before the tile and end one past it, so padded index 0
				// along X is the neighbour at x0 - 1.
				int x = x0 + px - 1, z = z0 + pz - 1;

				// columns off the map are left empty
				if ( !map.Contains( x, z ) ) continue;

				int height = map.GetHeight( x, z );
				// With no resolved paints, every column uses the default materials, even on a
				// painted map; otherwise paints must hold an entry for each paint number in use.
				var paint = paints.IsEmpty ? 0 : map.GetPaint( x, z );

				(MaterialId top, MaterialId below) =
					paint > 0
						? (paints[paint - 1].Top, paints[paint - 1].Below)
						: (low is { } l && height <= l.Height ? l.Top : grass, dirt);

				// the painted column's rock, absent where its paint names none
				ZonePalette? rock = paint > 0 ? paints[paint - 1].Rock : null;

				// Writes from the higher of BaseY and the padded bottom up to, but not including,
				// the column's height, and stops one layer past the tile's top.
				for ( int y = Math.Max( map.BaseY, y0 - 1 ), end = Math.Min( height, y0 + Size + 1 ); y < end; y++ )
				{
					var material = HeightMap.Material( y, height, top, below );

					// The comparison is by value, so when a paint's top and below are the same
					// material, its top layers go to the palette as well.
					if ( rock is { } p && material.Equals( below ) )
						material = p.At( y, height, ZoneSurface.Rock, false, x, z );

					// Planes by z, then rows by y, then x: voxel (px, y0 - 1, pz) lands at px + 34
					// * 34 * pz.
					destination[px + PaddedSize * ( y - y0 + 1 + PaddedSize * pz )] = material.Value;
				}
			}
	}

	/// <summary>
	/// The map's paints, resolved against the registered materials — empty when the map is not painted.
	/// </summary>
	/// <exception cref="InvalidOperationException"> A paint names a material that is not registered. </exception>
	public static (MaterialId Top, MaterialId Below, ZonePalette? Rock)[] PaintMaterials( HeightMap map, MaterialRegistry materials )
	{
		ArgumentNullException.ThrowIfNull(map);
		ArgumentNullException.ThrowIfNull(materials);

		// An unpainted map yields an empty array, which FillPadded treats as no paints at all.
		if ( !map.Painted ) return [];

		return map.Paints
			.Select(
				p =>
				{
					MaterialId Resolve( string id ) =>
						materials.TryGet( id, out var material )
							? material
							: throw new InvalidOperationException( $"The terrain is painted with the unknown material '{id}'." );

					// a paint naming neither rock has no palette; a missing one of the two falls back to the paint's lower material
					ZonePalette? Palette( TerrainPaint paint )
					{
						if ( paint.Dark is null && paint.Light is null )
							return null;

						// Example: with Dark set and Light null, the palette's light rock resolves
						// to the paint's Below material.
						var rock = Resolve( paint.Below );

						// All six constructor slots take the Below material; only the two rock
						// entries are then replaced.
						return new ZonePalette( rock, rock, rock, rock, rock, rock )
						{
							RockDark = Resolve( paint.Dark ?? paint.Below ),
							RockLight = Resolve( paint.Light ?? paint.Below ),
						};
					}

					// The array keeps the order of Paints, so paint number n reads element n - 1;
					// an unknown name in any paint throws for the whole map.
					return ( Resolve( p.Top ), Resolve( p.Below ), Palette( p ) );
				} )
			.ToArray();
	}
}
