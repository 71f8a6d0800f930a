/*
 * Abbreviates a long by cutting it to tenths of the largest unit it reaches, dropping the decimal
 * once that reaches a hundred of the unit.
 */
using System.Globalization;

namespace Game.Core.Presentation;

/// <summary>Big numbers at a glance: plain digits below 10,000, then k, M,
/// B or T.  One decimal below a hundred of a unit, none above, and cut
/// rather than rounded (999,500 is <c>999k</c>, not <c>1.0M</c>).</summary>
public static class CompactNumber
{
    public static string Of(long value)
    {
        // long.MinValue cannot be negated, so it is shown as the negated maximum, which is one off
        // and invisible at this precision.
        if (value < 0)
            return "-" + Of(value == long.MinValue ? long.MaxValue : -value);
        if (value < 10_000)
            return value.ToString(CultureInfo.InvariantCulture);
        (long magnitude, string letter)[] steps =
        {
            (1_000_000_000_000, "T"), (1_000_000_000, "B"),
            (1_000_000, "M"), (1_000, "k")
        };
        foreach ((long magnitude, string letter) in steps)
        {
            if (value >= magnitude)
            {
                // 12,345 gives 123 tenths of k, shown as 12.3k. 999,500 gives 9,995 tenths, which
                // is at least 1,000, so the whole count 999k is shown instead.
                long tenths = value / (magnitude / 10);
                return tenths >= 1_000
                    ? string.Create(CultureInfo.InvariantCulture, $"{value / magnitude}{letter}")
                    : string.Create(CultureInfo.InvariantCulture, $"{tenths / 10}.{tenths % 10}{letter}");
            }
        }
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
