/*
 * Pow supplies both the level factor and the hundred-fold tier step, and results stay in decimal
 * until a single floor at the end.
 */
namespace Game.Core.Content;

/// <summary>
/// The tier geometry shared by crafting <see cref="Station"/>s and gathering <see cref="Node"/>s: every
/// tier after the first stretches the interval and divides the capacity by the hundred-fold step, and
/// every level after the first applies that component's own factor.
/// </summary>
internal static class Growth
{
    public static decimal Pow(decimal factor, int exponent)
    {
        decimal result = 1m;
        // A zero or negative exponent skips the loop and yields 1, so level 1 and tier 1 change
        // nothing.
        for (int step = 0; step < exponent; step++) result *= factor;
        return result;
    }

    /// <summary>
    /// The time one action takes under the given numbers, floored to whole milliseconds.
    /// </summary>
    public static TimeSpan Interval(TimeSpan baseInterval, decimal factor, int level, int tier)
    {
        // For example, 2 s at factor 0.9, level 3, tier 2 gives 2000 × 0.81 × 100 = 162000 ms.
        decimal milliseconds = (decimal)baseInterval.Ticks / TimeSpan.TicksPerMillisecond * Pow(factor, level - 1) * Pow(100m, tier - 1);
        return TimeSpan.FromMilliseconds((long)decimal.Floor(milliseconds));
    }

    public static int Capacity(int baseCapacity, decimal factor, int level, int tier) =>
        Math.Max(1, (int)decimal.Floor(baseCapacity * Pow(factor, level - 1) / Pow(100m, tier - 1)));

    public static void CheckLevel(int level, int maxLevel)
    {
        // Valid levels run from 1 to maxLevel inclusive.
        ArgumentOutOfRangeException.ThrowIfLessThan(level, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(level, maxLevel);
    }
}
