/*
 * Every prop a zone can place, by id. A ZoneProp stores the index into All, so the order of the
 * table is part of the zone files and new props go at its end.
 */
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Zones;

/// <summary>The catalog of zone props.</summary>
public static class ZonePropCatalog
{
    /// <summary>The size of the entry arch.</summary>
    public static readonly Vector3 ArchSize = new(6f, 5f, 1f);

    /// <summary>The size of a bridge span.</summary>
    public static readonly Vector3 BridgeSize = new(3f, 1f, 8f);

    /// <summary>Every prop, in index order.</summary>
    public static IReadOnlyList<ZonePropDef> All { get; } =
    [
    ];

    private static readonly Dictionary<string, int> Index = All
        .Select((def, index) => (def.Id, index))
        .ToDictionary(entry => entry.Id, entry => entry.index);

    /// <summary>The index of a prop id; throws for an id the catalog does not hold.</summary>
    public static int IndexOf(string id) => Index[id];
}
