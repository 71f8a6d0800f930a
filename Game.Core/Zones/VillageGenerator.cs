/*
 * Builds village zones from a fixed seed and layout, so a theme always yields the same ground.
 * Shared caches one build per theme, and Of finds a cached zone again by map reference.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>A village zone: one fixed layout per theme.</summary>
public static class VillageGenerator
{
    public const int SizeMetres = 256;

    /// <summary>The layout is fixed for every theme.</summary>
    public const int Seed = 0;

    public const float FlatHalfMetres = 68f;

    /// <summary>Half-width (m) of the village's open outline.</summary>
    public const float OpenHalfMetres = 92f;

    /// <summary>Corner radius (m) of the open outline.</summary>
    public const float CornerMetres = 28f;

    public const int StartMetres = 32;

    static readonly ConcurrentDictionary<ZoneTier, Lazy<Zone>> Villages = new();

    /// <summary>A village of <paramref name="theme"/>, freshly built every call.</summary>
    public static Zone Generate(ZoneTier theme)
    {
        ZoneBiome.Of(theme);
        return ZoneGenerator.Build(theme, Seed, new ZoneLayout(0, false), SizeMetres, true);
    }

    /// <summary>The village of <paramref name="theme"/>, built once and shared by every caller.</summary>
    public static Zone Shared(ZoneTier theme)
    {
        ZoneBiome.Of(theme);
        // Under a race GetOrAdd may run the factory twice, but only the stored Lazy is ever read,
        // so each theme is built at most once.
        return Villages.GetOrAdd(theme, static t => new Lazy<Zone>(() => Generate(t))).Value;
    }

    /// <summary>The shared village whose map this is, or null for any other zone.</summary>
    public static Zone? Of(HeightMap map)
    {
        foreach (var lazy in Villages.Values)
            if (lazy.IsValueCreated && ReferenceEquals(lazy.Value.Map, map)) return lazy.Value;
        return null;
    }

    /// <summary>How far (m) past the village's rounded outline a point is. Negative inside.</summary>
    public static float OutsideOpen(float x, float z)
    {
        float dx = float.Abs(x) - OpenHalfMetres + CornerMetres;
        float dz = float.Abs(z) - OpenHalfMetres + CornerMetres;
        var corner = new Vector2(float.Max(dx, 0), float.Max(dz, 0)).Length();
        // This is a signed distance to a square of half-width 92 m with 28 m rounded corners: the
        // centre gives -92, and the point (100, 0) gives 36 - 28 = 8 m outside.
        return corner + float.Min(float.Max(dx, dz), 0) - CornerMetres;
    }
}
