/*
 * Immutable records describe set bonuses, elements, monster defense per level, difficulty tiers,
 * gear leveling and experience costs; only GearStages and ExpCurve compute anything. GearStages
 * turns a level into a fraction from 0 to 1 and hands it to a ValueRange. For the flat factor that
 * fraction runs within one phase; for the secondary and worn-percent factors it runs over levels 1
 * to MaxLevel. ExpCurve turns a step into a level cost and a rarity into a fodder value, and
 * Scaled derives a new curve that keeps the same growth and fodder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Content;

namespace Game.Core.Progression;

/// <summary>
/// A set bonus - the stats granted by two pieces of the set and the four-piece bonus.
/// </summary>
public sealed record SetDef(
    string Id,
    string Name,
    IReadOnlyList<StatAmount>? TwoPieces,
    string? FourPieces);

/// <summary>
/// An element - its color and the effect it inflicts, with the effect's duration and tick interval.
/// Color is an RGBA color packed into a uint (for example 0xFF7A3DFF).
/// </summary>
public sealed record ElementDef(string Id, string Name, uint Color)
{
    public ElementEffect Effect { get; init; }

    public float Seconds { get; init; }

    public float Interval { get; init; }
}

/// <summary>The defense of one level of the monster armor table.</summary>
public readonly record struct DefenseAtLevel(int Level, double Defense);

/// <summary>
/// A power tier. The factor scales the monster armor.
/// </summary>
public sealed record TierDef(int Tier, string Name, double Factor);

/// <summary>
/// Gear leveling by stages:
///   - each phase spans LevelsPerStage levels and has its own flat factor range, interpolated linearly
///     from the phase's first level up to its cap,
///   - the secondary and worn-percent factors interpolate over the whole level range, from level 1 to MaxLevel.
/// </summary>
public sealed record GearStages(
    int LevelsPerStage,
    IReadOnlyList<ValueRange> Flat,
    ValueRange Secondary,
    ValueRange WornPercent)
{
    /// <summary>
    /// Phases are back to back, so 20 levels per stage and 3 Flat ranges give MaxLevel 60.
    /// </summary>
    public int MaxLevel => LevelsPerStage * Flat.Count;

    /// <summary>
    /// Phase cap - the last level of the phase, LevelsPerStage × (phase + 1), with the phase clamped to the table.
    /// </summary>
    public int Cap(int phase) => LevelsPerStage * (Math.Clamp(phase, 0, Flat.Count - 1) + 1);

    /// <summary>
    /// First level of the given phase - 1 for phase 0, otherwise the cap of the previous phase.
    /// </summary>
    public int FirstLevel(int phase) => phase <= 0 ? 1 : LevelsPerStage * Math.Min(phase, Flat.Count - 1);

    /// <summary>The flat factor - a linear interpolation over the level up to the phase cap (at the cap it is the phase's end value).</summary>
    public double Factor(int level, int phase)
    {
        // Clamping keeps the phase a valid index into Flat; with an empty Flat, Math.Clamp throws
        // because its max would be -1.
        phase = Math.Clamp(phase, 0, Flat.Count - 1);
        var first = FirstLevel(phase);
        var last = Cap(phase);
        // Each phase has its own range, so the level only picks a point inside Flat[phase].
        var end = Flat[phase];
        // With 20 levels per stage, phase 1 runs from level 20 to 40, so level 30 gives 10 / 20 =
        // 0.5; levels outside the phase clamp to 0 or 1. first equals last only when
        // LevelsPerStage is 1 in phase 0, or 0 in a later phase, and the guard then passes 0
        // instead of dividing by zero.
        return end.At(last == first ? 0 : Math.Clamp((double)(level - first) / (last - first), 0, 1));
    }

    /// <summary>The factor of the secondary growth - a linear interpolation from level 1 to the last level of the last stage.</summary>
    public double SecondaryFactor(int level) => Secondary.At(Position(level));

    /// <summary>The worn-percent factor - a linear interpolation from level 1 to the last level of the last stage.</summary>
    public double WornPercentFactor(int level) => WornPercent.At(Position(level));

    /// <summary>
    /// With MaxLevel 60, level 30 gives 29 / 59 ≈ 0.49; a MaxLevel of 0 or 1 gives 0 rather than
    /// dividing by zero.
    /// </summary>
    private double Position(int level) => MaxLevel > 1 ? Math.Clamp((double)(level - 1) / (MaxLevel - 1), 0, 1) : 0;
}

/// <summary>
/// An experience curve - Need(n) is the experience to advance step n, First × Growth^n rounded to a multiple of 10
/// and limited by Cap. Fodder lists how much experience a piece of each rarity is worth.
/// </summary>
public sealed record ExpCurve(int First, double Growth, IReadOnlyList<int> Fodder, int Cap = 214_748_364)
{
    /// <summary>
    /// Experience to advance a level - Need(n) = First × Growth^n, rounded to a multiple of 10 and limited by Cap
    /// and by int.MaxValue / 10.
    /// </summary>
    public int Need(int step) =>
        (int)Math.Min(Math.Min(int.MaxValue / 10, Cap / 10D),
                Math.Round(First * Math.Pow(Growth, Math.Max(0, step)) / 10D, MidpointRounding.AwayFromZero)) * 10;

    /// <summary>The same curve scaled by a factor - both the base amount and the cap are scaled.</summary>
    public ExpCurve Scaled(double factor) =>
        this with
        {
            First = (int)Math.Round(First * factor, MidpointRounding.AwayFromZero),
            Cap = (int)Math.Min(int.MaxValue / 10, Math.Round(Cap * factor, MidpointRounding.AwayFromZero))
        };

    /// <summary>
    /// How much experience a piece of the given rarity is worth as fodder - the rarity is clamped to the table,
    /// an empty table gives 0.
    /// </summary>
    public int FodderOf(int rarity) => Fodder.Count == 0 ? 0 : Fodder[Math.Clamp(rarity, 0, Fodder.Count - 1)];
}
