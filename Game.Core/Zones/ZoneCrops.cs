/*
 * Turns a swing into harvested crops. Of collects the indexes of a zone's crop props, and InSweep
 * narrows such a list to those within reach and inside the facing arc. Yield names the items a cut
 * pays, and StubbleOf names the prop that stands in its place. Whether a crop is already taken is
 * asked of the caller's callback, so one index list from Of can serve every swing.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>
/// The harvest arc: which growing props sit in a swing, what cutting them pays, and what is
/// left where they stood. No state here.
/// </summary>
public static class ZoneCrops
{
    /// <summary>
    /// Reach is the flat radius, ReachUp the allowed height difference from the feet, and HalfArc,
    /// in radians, is the swing's width on each side of the facing.
    /// </summary>
    public const float Reach = 2.5f, ReachUp = 1.5f, HalfArc = 1.308997f;

    /// <summary>Time for a cut crop to grow back.</summary>
    public const double RegrowSeconds = 90;

    public const float SeedChance = 0.05f;

    /// <summary>Gathering experience per crop cut.</summary>
    public const int XpPerCrop = 1;

    /// <summary>What a cut crop leaves when it has no stub of its own.</summary>
    public const string Stubble = "zone:crop_stubble";

    // What each crop leaves behind once cut.
    public const string WildflowerLeaves = "zone:crop_wildflowers_cut", MushroomStubs = "zone:crop_mushrooms_cut",
        CattailStubs = "zone:crop_cattails_cut", BambooStubs = "zone:crop_bamboo_cut",
        WinterberryTwigs = "zone:crop_winterberries_cut", GlowbellStalks = "zone:crop_glowbells_cut",
        CloudcottonHusks = "zone:crop_cloudcotton_cut", DuskthistleCups = "zone:crop_duskthistle_cut";

    /// <summary>Chance of a second yield from a cut: one percent per gathering level past the first.</summary>
    public static float DoubleChance(int gatheringLevel) => Math.Max(0, gatheringLevel - 1) * 0.01f;

    /// <summary>
    /// What stands where a crop has been cut.
    /// </summary>
    public static string StubbleOf(string crop) => crop switch
    {
        "zone:crop_wildflowers" => WildflowerLeaves,
        "zone:crop_mushrooms" => MushroomStubs,
        "zone:crop_cattails" => CattailStubs,
        "zone:crop_bamboo" => BambooStubs,
        "zone:crop_winterberries" => WinterberryTwigs,
        "zone:crop_glowbells" => GlowbellStalks,
        "zone:crop_cloudcotton" => CloudcottonHusks,
        "zone:crop_duskthistle" => DuskthistleCups,

        // Everything else - wheat, flax, and a crop with no stub of its own - keeps the
        // plain straw.
        _ => Stubble,
    };

    /// <summary>Crop indexes in a zone, in order of appearance.</summary>
    public static int[] Of(Zone zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Props are scanned in index order, so the result is ascending.
        var list = new List<int>();
        for (int i = 0; i < zone.Props.Count; i++)
            if (zone.Props[i].Def.Role == ZonePropRole.Crop) list.Add(i);
        return list.ToArray();
    }

    /// <summary>
    /// The crops a swing from <paramref name="feet"/> cuts, facing <paramref name="facing"/>
    /// on the flat. <paramref name="cut"/> answers for crops already taken, which are skipped.
    /// Results keep the order of <paramref name="crops"/>.
    /// </summary>
    public static List<int> InSweep(Zone zone, IReadOnlyList<int> crops, Vector3 feet, Vector3 facing,
        Func<int, bool> cut = null)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(crops);
        var flat = new Vector2(facing.X, facing.Z);
        // Only the horizontal part of facing counts. A zero or near-vertical facing falls back to
        // UnitY, which here means world +Z.
        flat = flat.LengthSquared() > 1e-6f ? Vector2.Normalize(flat) : Vector2.UnitY;
        // A crop is inside the arc when the dot product of its unit direction with the facing is
        // at least this cosine, that is, when its angle is at most HalfArc.
        float cos = MathF.Cos(HalfArc);
        var hit = new List<int>();
        foreach (int index in crops)
        {
            // This runs before any geometry, so an already-cut crop is skipped even when it is
            // right at the feet.
            if (cut != null && cut(index)) continue;
            var at = zone.Props[index].Position;
            // Height is checked apart from the flat radius, so the reach is a cylinder, not a
            // sphere.
            if (MathF.Abs(at.Y - feet.Y) > ReachUp) continue;
            var d = new Vector2(at.X - feet.X, at.Z - feet.Z);
            float r = d.Length();
            // For example, a crop 1 along x and 2 along z is at r ≈ 2.24 and passes, while one at
            // (2, 2) is at r ≈ 2.83 and is skipped.
            if (r > Reach) continue;

            // Right at the feet the direction means nothing, so anything that close is cut.
            if (r > 0.5f && Vector2.Dot(d / r, flat) < cos) continue;
            hit.Add(index);
        }
        return hit;
    }

    /// <summary>The item a cut of this crop pays, and an optional second one.</summary>
    public static (string Yield, string BonusYield) Yield(ZonePropDef def)
    {
        ArgumentNullException.ThrowIfNull(def);
        // An id not listed pays core:fiber with core:flax as its bonus item, and every listed crop
        // returns a null bonus.
        return def.Id switch
        {
            "zone:crop_wheat" => ("core:wheat", null),
            "zone:crop_wildflowers" => ("core:petals", null),
            "zone:crop_mushrooms" => ("core:mushrooms", null),
            "zone:crop_cattails" => ("core:rushes", null),
            "zone:crop_bamboo" => ("core:bamboo", null),
            "zone:crop_winterberries" => ("core:winterberries", null),
            "zone:crop_glowbells" => ("core:glowbells", null),
            "zone:crop_cloudcotton" => ("core:cloudcotton", null),
            "zone:crop_duskthistle" => ("core:duskthistle", null),
            _ => ("core:fiber", "core:flax"),
        };
    }
}
