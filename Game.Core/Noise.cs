/*
 * Smooth value noise: hashed values at whole-number lattice points, blended with a smoothstep
 * between them.
 */
namespace Game.Core;

/// <summary>Seeded, deterministic value noise.</summary>
public static class Noise
{
    /// <summary>Smooth noise in [0, 1) over the plane; equal inputs give equal values.</summary>
    public static float Value2D(float x, float z, int seed)
    {
        int x0 = (int)MathF.Floor(x), z0 = (int)MathF.Floor(z);
        float tx = Fade(x - x0), tz = Fade(z - z0);
        float a = Hash.Unit(x0, z0, 0, seed), b = Hash.Unit(x0 + 1, z0, 0, seed);
        float c = Hash.Unit(x0, z0 + 1, 0, seed), d = Hash.Unit(x0 + 1, z0 + 1, 0, seed);
        float top = a + (b - a) * tx, bottom = c + (d - c) * tx;
        return top + (bottom - top) * tz;
    }

    private static float Fade(float t) => t * t * (3f - 2f * t);
}
