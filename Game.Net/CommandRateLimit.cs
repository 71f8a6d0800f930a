/*
 * A token bucket for one session's commands: it starts full with the burst, refills at the
 * sustained rate as the injected clock advances, and each admitted command spends one token.
 */
namespace Game.Net;

/// <summary>
/// How many commands a player may send: <see cref="NetDefaults.CommandBurst"/> back-to-back, then
/// <see cref="NetDefaults.CommandsPerSecond"/> sustained.
/// </summary>
internal sealed class CommandRateLimit
{
    private readonly double _perSecond;
    private readonly int _burst;
    private readonly TimeProvider _time;
    private double _tokens;
    private long _refilledAt;

    public CommandRateLimit(double perSecond, int burst, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _perSecond = perSecond;
        _burst = burst;
        _time = time;
        _tokens = burst;
        _refilledAt = time.GetTimestamp();
    }

    /// <summary>Spends one token; false when the bucket is empty, and then nothing is spent.</summary>
    public bool TryTake()
    {
        long now = _time.GetTimestamp();
        _tokens = Math.Min(_burst, _tokens + _time.GetElapsedTime(_refilledAt, now).TotalSeconds * _perSecond);
        _refilledAt = now;
        if (_tokens < 1) return false;
        _tokens--;
        return true;
    }
}
