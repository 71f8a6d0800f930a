/*
 * Builds price candles on interval boundaries in Unix seconds; Add folds trades into the latest
 * candle or opens one, then trims candles older than the kept window.
 */
namespace Game.Core.Economy;

public readonly record struct Candle(long Start, int Open, int High, int Low, int Close, long Volume)
{
	public Candle With(int price, int quantity) => this with { High = Math.Max(High, price), Low = Math.Min(Low, price), Close = price, Volume = Volume + quantity };
}

public sealed class CandleSeries
{
	private readonly List<Candle> _candles;
	public CandleSeries(CandleInterval interval, IEnumerable<Candle>? stored = null) { _candles = (stored ?? []).ToList(); Interval = interval; }
	public CandleInterval Interval { get; }
	public IReadOnlyList<Candle> Candles => _candles;
	public static long StartOf(CandleInterval interval, DateTimeOffset at) { var seconds = at.ToUnixTimeSeconds(); return seconds - seconds % interval.Seconds; }
	/// <summary>
	/// Keep 24 at 3600 seconds puts the oldest kept start 82800 seconds back.
	/// </summary>
	public long Oldest(DateTimeOffset now) => StartOf(Interval, now) - (Interval.Keep - 1L) * Interval.Seconds;

	public void Add(DateTimeOffset at, int price, int quantity)
	{
		var start = StartOf(Interval, at);
		// Trades at or before the last start merge into it, so out-of-order trades never touch
		// older candles.
		if (_candles.Count > 0 && _candles[^1].Start >= start)
			_candles[^1] = _candles[^1].With(price, quantity);
		else _candles.Add(new(start, price, price, price, price, quantity));
		_candles.RemoveAll(c => c.Start < Oldest(at));
	}
}
