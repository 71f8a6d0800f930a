/*
 * Maps each voxel of a terrain column to a material, using its depth below the column top and the
 * column's surface kind. At is the only public entry point. Fields, bare stone, moss, banks and
 * cliffs each take their own branch in that order, and every other surface gets a top layer, then
 * soil, then banded stone. Stone and Stratum choose among Rock, RockDark and RockLight from noise
 * and hashes seeded only by world coordinates and fixed constants, so the same voxel is asked
 * about consistently.
 */
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>
/// What fills the voxels once a zone's terrain exists.
///
/// Two voxels of surface, six of earth, then stone with pockets and banding.
///
/// On a cliff the top runs down the face to a soil layer and then stone, the way the earth
/// beside it does.
/// </summary>
public readonly record struct ZonePalette(
    MaterialId Top, MaterialId Soil, MaterialId Rock, MaterialId RockBand, MaterialId Trail, MaterialId Special)
{
    /// <summary>
    /// Depths are counted down from the column top. On flat ground the soil sits under the top
    /// layer, so it ends at depth TopVoxels + SoilVoxels = 8.
    /// </summary>
    public const int TopVoxels = 2, SoilVoxels = 6, SteepVoxels = 2;

    // All optional, so an existing palette and its call sites keep their meaning.
    public MaterialId Lush { get; init; } = Top;
    /// <summary>
    /// Each default reads a primary constructor parameter, so a palette that sets none of these
    /// falls back to Top for Lush, ForestFloor, Gravel and MossRock, to Rock for both shades, and
    /// to Special for Furrow.
    /// </summary>
    public MaterialId ForestFloor { get; init; } = Top;
    public MaterialId Gravel { get; init; } = Top;
    public MaterialId RockDark { get; init; } = Rock;
    public MaterialId RockLight { get; init; } = Rock;
    public MaterialId MossRock { get; init; } = Top;
    public MaterialId Furrow { get; init; } = Special;
    /// <summary>
    /// BankEarth scales the noise that sets how far soil reaches under bank turf. Strata switches
    /// every stone voxel from patchy shading to bedding.
    /// </summary>
    public int BankEarth { get; init; } = 4;
    public bool Strata { get; init; }

    /// <summary>
    /// The stone a face draws. <paramref name="shift"/> darkens or lightens it, so the
    /// RockDark and RockLight surfaces lean towards their own shade.
    /// </summary>
    private MaterialId Stone(int x, int y, int z, float shift)
    {
        // Bedded stone has its own layering.
        if (Strata) return Stratum(x, y, z, shift);

        // Dark and light patches, with bands lifted by a slow wander.
        int lift = y + (int)(12 * Noise.Value2D(x * (128f / 12288f), z * (128f / 12288f), 359035)) >> 3;
        // Lift is (y + wander) >> 3, because + binds tighter than >>, so a darkening band is eight
        // rows tall; for example, y = 20 with a wander of 4 falls in band 3. The sum mixes smooth
        // noise with a hash that is constant over 4×4×4 blocks, adds the shift, and subtracts 0.22
        // in bands whose hash is under 0.33.
        float darkness = 0.55f * Noise.Value2D((x + z) * 0.05f, y * 0.1f, 28901) + 0.45f * Hash.Unit(x >> 2, y >> 2, z >> 2, 28902)
                       + shift - (Hash.Unit(lift, 0, 0, 359034) < 0.33f ? 0.22f : 0f);
        // The RockDark shift of -0.18 pushes more voxels under the 0.36 cut, and RockLight's +0.18
        // pushes more over 0.8.
        return darkness < 0.36f ? RockDark : darkness > 0.8f ? RockLight : Rock;
    }

    /// <summary>
    /// Bedding: layers six voxels thick, bent up and down a little by a slow wander over x and z,
    /// with a fine speckle on top.
    /// </summary>
    private MaterialId Stratum(int x, int y, int z, float shift)
    {
        // The bed index changes every six rows of y plus wander, so a whole bed shares one hashed
        // level. The speckle is centred on zero by subtracting 0.5 and varies over 4×2×4 blocks.
        float level =
            Hash.Unit((y + (int)(10 * Noise.Value2D(x * (128f / 16384f), z * (128f / 16384f), 359035))) / 6, 0, 0, 359037) + shift
            + 0.14f * (Hash.Unit(x >> 2, y >> 1, z >> 2, 28903) - 0.5f);
        return level < 0.3f ? RockDark : level > 0.7f ? RockLight : Rock;
    }

    /// <summary>Rare patches where the grass takes its other shade.</summary>
    private static bool Blotch(int x, int z) =>
        Noise.Value2D(x * 0.2f, z * 0.2f, 27221) + 0.35f * Hash.Unit(x >> 1, 0, z >> 1, 27222) > 0.95f;

    /// <summary>What one voxel of a column takes. <paramref name="steep"/> means this voxel's column
    /// is shaped as a cliff, so its top runs down the face like the earth does beside it.
    /// <paramref name="x"/> and <paramref name="z"/> are the world voxel, for scattering
    /// that must read as flecks but has to be the same fleck wherever it is asked for.</summary>
    public MaterialId At(int y, int height, ZoneSurface surface, bool steep = false, int x = 0, int z = 0)
    {
        // Depth 0 is the topmost voxel at y = height - 1; for example, with height 10, y = 9 is
        // depth 0 and y = 2 is depth 7.
        int depth = height - 1 - y;

        // Fields alternate crop and furrow by column height, over soil.
        if (surface == ZoneSurface.Special)
            return depth < TopVoxels ? (height & 1) == 0 ? Special : Furrow : Soil;

        // Bare stone, shifted darker or lighter by the surface.
        if (surface is ZoneSurface.Rock or ZoneSurface.RockDark or ZoneSurface.RockLight)
            return Stone(x, y, z, surface == ZoneSurface.RockDark ? -0.18f : surface == ZoneSurface.RockLight ? 0.18f : 0f);

        // Moss caps flat stone and creeps patchily down into it.
        if (surface == ZoneSurface.MossRock)
        {
            if (depth < TopVoxels && !steep) return MossRock;
            // Moss reaches TopVoxels plus a hashed depth per 2×2 column patch. Inside that depth,
            // only 4×4×4 blocks whose hash is under 0.7 stay moss, so the moss ends raggedly in
            // stone.
            return depth < TopVoxels + (int)(10 * Hash.Unit(x >> 1, 0, z >> 1, 12373))
                    && Hash.Unit(x >> 2, y >> 2, z >> 2, 12374) < 0.7f
                ? MossRock : Stone(x, y, z, 0f);
        }

        // A bank is turf over a varying depth of soil, then stone.
        if (surface == ZoneSurface.Bank)
        {
            // && binds tighter than ||, so depth 0 is always turf and depth 1 is turf only on a
            // flat bank.
            if (depth < 1 || depth < TopVoxels && !steep) return Lush;

            // On a steep bank the turf runs a random way down the face.
            if (steep && depth < 1 + (int)(5 * Hash.Unit(x, 0, z, 55321) * Hash.Unit(x, 1, z, 55321)))
                return Lush;
            // For example, BankEarth 4 with noise 0.6 gives 1 + 2 = 3, so depth 2 is soil and
            // depth 3 down is slightly darkened stone.
            return depth >= 1 + (int)(BankEarth * Noise.Value2D((x + z) * (128f / 768f), 0f, 59943))
                ? Stone(x, y, z, -0.05f) : Soil;
        }

        // Cliffs keep one voxel of top with no blotches, soil down to depth 5, then stone. Trails
        // skip this branch and use the flat rules even when steep.
        if (steep && surface != ZoneSurface.Trail)
            return depth < 1 ? surface == ZoneSurface.Lush ? Lush : Top : depth < SoilVoxels ? Soil : Stone(x, y, z, 0f);

        if (depth < TopVoxels)
            return surface switch
            {
                ZoneSurface.Trail => Trail,
                ZoneSurface.Lush => Blotch(x, z) ? Top : Lush,
                ZoneSurface.ForestFloor => ForestFloor,
                ZoneSurface.Gravel => Gravel,
                _ => Blotch(x, z) ? Lush : Top,
            };

        // y >> 4 groups rows by sixteen, so y 0–15 is Rock, 16–31 is RockBand, and so on.
        return depth < TopVoxels + SoilVoxels ? Soil : (y >> 4 & 1) == 0 ? Rock : RockBand;
    }
}
