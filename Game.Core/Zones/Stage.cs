/*
 * Names a zone stage as a biome number and a level, formats it as an invariant "biome-level" id
 * and parses such ids back. Parsing accepts only the one spelling that Id produces. ZoneLayout
 * separately holds a hub's portal count, capped at three, and whether a dungeon ends the journey.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Game.Core.Zones;

/// <summary>
/// One playable step of the zone ladder: a biome and a level inside it. The id is what a portal
/// names and a save keeps, so it reads in both directions.
/// </summary>
public readonly record struct ZoneStage(ZoneTier Biome, int Level)
{
    /// <summary>The highest level a biome brings a zone to: levels are authored per biome, 1 through this.</summary>
    public const int MaxLevel = 99;

    /// <summary>The biome's number, a dash and the level.</summary>
    public string Id => string.Create(CultureInfo.InvariantCulture,
        $"{((int)Biome).ToString(CultureInfo.InvariantCulture)}-{Level.ToString(CultureInfo.InvariantCulture)}");

    /// <summary>Both coordinates in their own range: portals and saves trust a stage's id parses here and lead to a real zone.</summary>
    public bool IsValid => Enum.IsDefined(Biome) && Level is >= 1 and <= MaxLevel;

    /// <summary>
    /// Interpolating or logging a stage therefore prints its id.
    /// </summary>
    public override string ToString() => Id;

    /// <summary>The stage's id, or nothing for a stage that names no zone at all.</summary>
    public static bool TryParse([NotNullWhen(true)] string? id, out ZoneStage stage)
    {
        // Only digits are allowed, with no leading zero, so "03-7" is rejected and each stage has
        // a single spelling.
        static bool IsNumber(ReadOnlySpan<char> digits) => !digits.ContainsAnyExceptInRange('0', '9') && digits[0] != '0';

        stage = default;
        // The result is -1 for a null id and for an id with no dash, and both are rejected next.
        var dash = id?.IndexOf('-') ?? -1;
        // The dash sits between two digit groups at most two wide: far past that its ids never exist, so the
        // int parse below is never handed a digit run it could overflow on.
        if (id is null || dash < 1 || dash > 2 || id.Length - dash - 1 is < 1 or > 2) return false;
        // For "3-12" the dash sits at 1, giving biome "3" and level "12".
        var biome = id.AsSpan(0, dash);
        var level = id.AsSpan(dash + 1);
        // A second dash or a sign in either half fails here, as in "3--1".
        if (!IsNumber(biome) || !IsNumber(level)) return false;
        var parsed = new ZoneStage(
            (ZoneTier)int.Parse(biome, CultureInfo.InvariantCulture),
            int.Parse(level, CultureInfo.InvariantCulture));
        // Rejects undefined biomes and levels outside 1 through MaxLevel.
        if (!parsed.IsValid) return false;
        stage = parsed;
        return true;
    }
}

/// <summary>
/// The part of a zone the laws leave to its building: how many portals the hub holds and whether
/// the journey ends in a dungeon.
/// </summary>
public readonly record struct ZoneLayout(int Portals, bool Dungeon)
{
    /// <summary>The ceiling on a hub's portals.</summary>
    public const int MaxPortals = 3;
}
