/*
 * Integer hashing for seeded generation: the same inputs give the same value on every machine,
 * since only integer arithmetic decides it.
 */
namespace Game.Core;

/// <summary>Deterministic hashes of a few integers and a seed.</summary>
public static class Hash
{
    /// <summary>A 32-bit hash of three coordinates and a seed.</summary>
    public static uint Hash3(int x, int y, int z, int seed)
    {
        uint h = (uint)seed * 0x9E3779B1u;
        h = Mix(h ^ (uint)x * 0x85EBCA77u);
        h = Mix(h ^ (uint)y * 0xC2B2AE3Du);
        h = Mix(h ^ (uint)z * 0x27D4EB2Fu);
        return h;
    }

    /// <summary>A value in [0, 1) from three coordinates and a seed.</summary>
    public static float Unit(int x, int y, int z, int seed) => (Hash3(x, y, z, seed) >> 8) * (1f / 16777216f);

    private static uint Mix(uint h)
    {
        h ^= h >> 16;
        h *= 0x7FEB352Du;
        h ^= h >> 15;
        h *= 0x846CA68Bu;
        h ^= h >> 16;
        return h;
    }
}
