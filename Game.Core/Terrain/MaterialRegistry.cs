/*
 * Gives each registered material the next byte index, keeping a list ordered by index and a
 * dictionary from content id to index. The constructor takes index zero for the empty voxel, so
 * MaterialId.None always resolves to a definition and real materials start at one. The colour
 * table built from the list lines up with those same indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Content;
using Game.Core.Zones;

namespace Game.Core.Terrain;

/// <summary>A voxel's material — an index into the registry.</summary>
/// <remarks>Zero is the empty voxel; every other value names a registered material.</remarks>
/// <param name="Value"> The raw material index. </param>
public readonly record struct MaterialId( byte Value )
{
	/// <summary>The empty voxel's material.</summary>
	public static readonly MaterialId None = new(0);
}

/// <summary>One content-defined material: its stable content id and the colour it draws as.</summary>
/// <param name="Id"> The material's stable content id, e.g. <c>core:rock</c>. </param>
/// <param name="ColorRgba"> The 0xRRGGBBAA colour a drawn voxel of this material takes. </param>
public sealed record MaterialDefinition( string Id, uint ColorRgba );

/// <summary>
/// The set of materials the voxel engine knows, in the order they were registered — a material's id is its index.
/// </summary>
public sealed class MaterialRegistry
{
	/// <summary>
	/// A MaterialId holds a byte, so indices 0 to 255 are all there can be.
	/// </summary>
	private const int MaxMaterials = 256;

	private readonly List<MaterialDefinition> _definitions = new();
	private readonly Dictionary<string, MaterialId> _byId = new();

	/// <summary>An empty registry holding only the empty voxel under the content id <c>core:none</c> at colour zero.</summary>
	public MaterialRegistry() => Register(new MaterialDefinition("core:none", 0));

	/// <summary>How many materials are registered, including the empty voxel.</summary>
	public int Count => _definitions.Count;

	/// <summary>The definition of a registered material.</summary>
	public MaterialDefinition this[MaterialId id] => _definitions[id.Value];

	/// <summary>Registers one material and returns its index.</summary>
	/// <exception cref="ArgumentException"> The id is malformed, or already registered. </exception>
	/// <exception cref="InvalidOperationException"> More than <see cref="MaxMaterials" /> materials are registered. </exception>
	public MaterialId Register(MaterialDefinition definition)
	{
		ArgumentNullException.ThrowIfNull(definition);

		if (!ContentId.IsValid(definition.Id)) throw new ArgumentException($"Malformed material id '{definition.Id}'.", nameof(definition));
		if (_byId.ContainsKey(definition.Id)) throw new ArgumentException($"Material id '{definition.Id}' is already registered.", nameof(definition));
		// Checked before the cast below, so the 257th registration throws instead of wrapping
		// around to index 0.
		if (_definitions.Count >= MaxMaterials) throw new InvalidOperationException($"Cannot register more than {MaxMaterials} materials.");

		// The index is the list's count before adding, so the first material after the empty voxel
		// gets 1; every check has already passed, so a failed call leaves both collections
		// unchanged.
		var id = new MaterialId((byte)_definitions.Count);

		_definitions.Add(definition);
		_byId.Add(definition.Id, id);

		return id;
	}

	/// <summary>Whether a content id is registered, and what it names.</summary>
	public bool TryGet(string id, out MaterialId materialId) => _byId.TryGetValue(id, out materialId);

	/// <summary>
	/// The colour table, indexed by <see cref="MaterialId.Value" />.
	/// </summary>
	public uint[] BuildColorTable() => _definitions.Select(d => d.ColorRgba).ToArray();
}
