/*
 * Counts the outputs of a timer that makes one per interval from a start time, capped at a
 * capacity. Taking some moves the start forward so the ones left keep their place.
 */
namespace Game.Core.Idle;

/// How many were collected and where the timer's progress now starts.
public readonly record struct IdleCollectResult(int Collected, DateTimeOffset NewSince);

/// Interval-capacity timers: a producer makes one ready per interval up to its capacity.
public static class IdleProduction
{
    /// How many are ready after <paramref name="since"/>, capped at <paramref name="capacity"/>.
    public static int Stored(DateTimeOffset since, DateTimeOffset now, TimeSpan interval, int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(interval.Ticks);
        ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        // Counts whole intervals only and clamps the result, so a start after now gives zero: a 10
        // s interval over 45 s with capacity 3 gives 3.
        return (int)Math.Clamp((now - since).Ticks / interval.Ticks, 0, capacity);
    }

    /// Removes the ready ones; the timer stays at the full cycles consumed, so waiting
    /// never banks past the cap.
    public static IdleCollectResult Collect(DateTimeOffset since, DateTimeOffset now, TimeSpan interval, int capacity)
        => Collect(since, now, interval, capacity, int.MaxValue);

    /// Moves at most <paramref name="limit"/>; progress keeps the batch's unconsumed remainder.
    public static IdleCollectResult Collect(
        DateTimeOffset since, DateTimeOffset now, TimeSpan interval, int capacity, int limit)
    {
        var stored = Stored(since, now, interval, capacity);
        // A negative limit takes none.
        var collected = Math.Min(stored, Math.Max(limit, 0));
        // At the cap, partial progress is dropped and the ones not taken stay as whole intervals
        // before now: 45 s, capacity 3 and limit 1 put the start at now minus 20 s. Below the cap,
        // the start moves forward by the intervals taken, which keeps the partial cycle.
        var newSince = stored == capacity
            ? now - TimeSpan.FromTicks(interval.Ticks * (stored - collected))
            : since + TimeSpan.FromTicks(interval.Ticks * collected);
        return new IdleCollectResult(collected, newSince);
    }
}
