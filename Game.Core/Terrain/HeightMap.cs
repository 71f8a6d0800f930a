/*
 * Stores one height per column in a flat array, row after row along Z, plus an optional parallel
 * array of paint numbers that is allocated only when a non-zero paint is first set. Window builds
 * a second map that takes the same array references and shows only a centred square of them. Every
 * accessor goes through Index, which checks coordinates against the shown size and then shifts
 * them by the skipped margin. The constructor's fill and SetHeight keep every height above BaseY.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Terrain;

/// <summary>A grid of land heights, columns of voxels standing above the sea's base layer.</summary>
/// <remarks>
/// Column (X, Z) is solid from the layer above the sea's base up to its height.
/// </remarks>
public sealed class HeightMap
{
	/// <summary>How many voxel layers make up one world unit of height.</summary>
	public const int VoxelsPerMetre = 8;

	/// <summary>How many layers of a column's surface are grass rather than dirt.</summary>
	public const int GrassVoxels = 2;

	/// <summary>
	/// Column (x, z) of the whole map lives at x + _fullX * z; a view reads the same array through
	/// its skip offsets.
	/// </summary>
	private readonly int[] _heights;
	/// <summary>
	/// Null until SetPaint first stores a non-zero value; it has the same length and layout as
	/// _heights, so one index serves both.
	/// </summary>
	private byte[]? _paint;
	/// <summary>
	/// The map whose _paint every read and write goes through: this one, or for a view the whole map,
	/// so paint laid on either side after the view was made is seen by both.
	/// </summary>
	private readonly HeightMap _whole;
	private readonly int _fullX;
	private readonly int _fullZ;
	/// <summary>
	/// Zero for a whole map; for a view, how many columns Window left out before its first one
	/// along each axis.
	/// </summary>
	private readonly int _skipX;
	private readonly int _skipZ;

	/// <summary>
	/// What each non-zero paint number means, in order from <c>1</c> — empty where no zone has painted the ground.
	/// </summary>
	public IReadOnlyList<TerrainPaint> Paints { get; set; } = [];

	/// <summary>A flat island of <paramref name="sizeX"/> by <paramref name="sizeZ"/> columns, standing one layer above the sea's base.</summary>
	/// <param name="sizeX"> The width in columns. </param>
	/// <param name="sizeZ"> The depth in columns. </param>
	/// <param name="baseY"> The sea's base layer. </param>
	public HeightMap(int sizeX, int sizeZ, int baseY)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizeX);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizeZ);

		SizeX = sizeX;
		SizeZ = sizeZ;
		_fullX = sizeX;
		_fullZ = sizeZ;
		BaseY = baseY;
		_whole = this;

		_heights = new int[sizeX * sizeZ];
		// One layer above BaseY is the lowest height SetHeight accepts, so a fresh map is flat and
		// already valid.
		_heights.AsSpan().Fill(baseY + 1);
	}

	/// <summary>A view of the middle columns of another map, sharing its storage.</summary>
	private HeightMap( HeightMap whole, int sizeX, int sizeZ )
	{
		(_heights, _whole, _fullX, _fullZ, BaseY, StartColumns, Look, Paints) = (whole._heights, whole._whole, whole._fullX, whole._fullZ, whole.BaseY, whole.StartColumns, whole.Look, whole.Paints);

		// Window has checked that the leftover is even, so this halves exactly: a 256-wide map
		// viewed 200 wide skips 28 columns on each side.
		_skipX = ( _fullX - sizeX ) / 2;
		_skipZ = ( _fullZ - sizeZ ) / 2;

		(SizeX, SizeZ) = (sizeX, sizeZ);
	}

	/// <summary>How many columns run along X.</summary>
	public int SizeX { get; }

	/// <summary>How many columns run along Z.</summary>
	public int SizeZ { get; }

	/// <summary>How many columns the whole map has along X, of which only <see cref="SizeX"/> are shown.</summary>
	public int FullSizeX => _fullX;

	/// <summary>How many of the island's columns are playable when it is introduced.</summary>
	/// <remarks>Zero means the whole of it.</remarks>
	public int StartColumns { get; init; }

	/// <summary>
	/// What the terrain's outward-facing surfaces are made of — null where the map does not say.
	/// </summary>
	public TerrainLook? Look { get; init; }

	/// <summary>Whether any column has been given a paint.</summary>
	public bool Painted => _whole._paint != null;

	/// <summary>The paint number of a column — zero is the terrain's own material.</summary>
	public byte GetPaint(int x, int z)
	{
		// Coordinates are checked even on an unpainted map, so an out-of-range read throws rather
		// than returning zero.
		var index = Index(x, z);

		return _whole._paint is null ? (byte) 0 : _whole._paint[index];
	}

	/// <summary>
	/// Sets what the terrain there is made of: zero is the terrain's own, and a higher one indexes <see cref="Paints" />.
	/// </summary>
	public void SetPaint( int x, int z, byte value )
	{
		var index = Index( x, z );

		// Paint n means Paints[n - 1], so the highest allowed value is Paints.Count; with no
		// paints, only zero passes.
		ArgumentOutOfRangeException.ThrowIfGreaterThan( value, Paints.Count );

		// Storing zero on an unpainted map allocates nothing, so Painted stays false.
		if ( value != 0 && _whole._paint is null )
			_whole._paint = new byte[ _heights.Length ];

		if ( _whole._paint is not null )
			_whole._paint[ index ] = value;
	}

	/// <summary>A view of the middle of this island, at most <paramref name="columns"/> by <paramref name="columns"/> columns — nothing of it is copied.</summary>
	/// <exception cref="ArgumentOutOfRangeException"> <paramref name="columns"/> is not positive, or the view cannot be centred. </exception>
	public HeightMap Window( int columns )
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero( columns );

		// Sizes are measured against the whole map even when this is already a view, and a request
		// larger than the map shows all of it; for a 256-wide map, 100 leaves 156 columns, split
		// 78 on each side, while 101 leaves 155 and throws.
		var (sizeX, sizeZ) = (Math.Min( columns, _fullX ), Math.Min( columns, _fullZ ));

		// the view is centred only when the columns left out split evenly between both sides
		if ( ( _fullX - sizeX ) % 2 != 0 || ( _fullZ - sizeZ ) % 2 != 0 )
			throw new ArgumentOutOfRangeException( nameof( columns ), columns, "The shown part must lie in the middle." );

		return new HeightMap( this, sizeX, sizeZ );
	}

	/// <summary>The sea's base layer.</summary>
	public int BaseY { get; }

	/// <summary>Where a <paramref name="size"/>-long line of voxels starts along an axis — centred on zero.</summary>
	public static int Origin( int size ) => -size / 2;

	/// <summary>Where the leftmost column's voxels start — see <see cref="Origin(int)" />.</summary>
	public int OriginVoxelX => Origin(SizeX);

	/// <summary>Where the front-most column's voxels start — see <see cref="Origin(int)" />.</summary>
	public int OriginVoxelZ => Origin(SizeZ);

	/// <summary>The lowest column height.</summary>
	public int MinHeight => Shown().Min();

	/// <summary>The highest column height.</summary>
	public int MaxHeight => Shown().Max();

	/// <summary>Whether a column index lies on the island.</summary>
	public bool Contains(int x, int z) => (uint)x < (uint)SizeX && (uint)z < (uint)SizeZ;

	/// <summary>The voxel height of a column.</summary>
	public int GetHeight(int x, int z) => _heights[Index(x, z)];

	/// <summary>Sets a column's height, in voxel layers.</summary>
	public void SetHeight(int x, int z, int heightVoxels)
	{
		var index = Index(x, z);

		// Index runs first, so bad coordinates throw before the height is judged; every column
		// must keep at least one layer above BaseY.
		if (heightVoxels <= BaseY)
			throw new ArgumentOutOfRangeException( nameof( heightVoxels ), heightVoxels, $"A height must lie above the base row {BaseY}." );

		_heights[index] = heightVoxels;
	}

	/// <summary>The material of a column at a given voxel height — the top layers are grass, the rest dirt.</summary>
	public static MaterialId Material( int y, int height, MaterialId grass, MaterialId dirt ) =>
		y < height - GrassVoxels ? dirt : grass;

	/// <summary>Where in <see cref="_heights" /> a column's height lives — stepping over the columns a view leaves out.</summary>
	private int Index( int x, int z )
	{
		if ((uint)x >= (uint)SizeX)
			throw new ArgumentOutOfRangeException( nameof( x ), x, $"Columns run from 0 to {SizeX - 1}." );

		if ((uint)z >= (uint)SizeZ)
			throw new ArgumentOutOfRangeException( nameof( z ), z, $"Columns run from 0 to {SizeZ - 1}." );

		// Example: in a 200-wide view of a 256-wide map, column (0, 0) reads slot 28 + 256 * 28 =
		// 7196.
		return x + _skipX + _fullX * ( z + _skipZ );
	}

	/// <summary>Every height that is shown — all of them, unless this is a view, in which case only the columns <see cref="Window" /> kept.</summary>
	private IEnumerable<int> Shown() => SizeX == _fullX && SizeZ == _fullZ
		? _heights
		: Enumerable.Range( 0, SizeZ ).SelectMany( z => _heights.Skip( Index( 0, z ) ).Take( SizeX ) );
}
