/*
 * Checks auction listings and bids against configured limits, computes basis-point fees and
 * minimum next bids rounded up, and pushes end times later after bids.
 */
using Game.Core.Island;

namespace Game.Core.Economy;

public sealed record AuctionRules(IReadOnlyList<AuctionDuration> Durations, int FeeBasisPoints, int IncrementBasisPoints, int MinIncrement, TimeSpan ExtendWindow, TimeSpan ExtendCap, int MaxPrice, int MaxOpen, int PageSize, int RecentResults)
{
	public static readonly TimeSpan PickupTime = TimeSpan.FromDays(7);
	public TimeSpan Longest => TimeSpan.FromHours(Durations.Count == 0 ? 0 : Durations.Max(d => d.Hours)) + ExtendCap;
	public AuctionDuration? Find(int hours) => Durations.FirstOrDefault(d => d.Hours == hours);
	/// <summary>
	/// Rounds up: 150 at 250 points gives 47499 / 10000 = 4.
	/// </summary>
	public long FeeOf(long price) => checked(price * FeeBasisPoints + 9999) / 10000;

	public long NextBid(long price, int bids)
		=> bids is 0 ? price : checked(price + Math.Max(MinIncrement, (price * IncrementBasisPoints + 9999) / 10000));
	public DateTimeOffset EndAfterBid(DateTimeOffset ends, DateTimeOffset latest, DateTimeOffset now)
	{
		// Ends at most ExtendWindow after now, capped at latest, never earlier than before.
		var extended = now + ExtendWindow < latest ? now + ExtendWindow : latest;
		return extended > ends ? extended : ends;
	}
	public RuleError CheckListing(int startPrice, int buyPrice, int hours)
		=> Find(hours) is null ? RuleError.DurationNotOffered
			: startPrice is < 1 || startPrice > MaxPrice || buyPrice is < 0 || buyPrice > MaxPrice || buyPrice != 0 && buyPrice <= startPrice
				? RuleError.PriceOutOfRange : RuleError.None;

	/// <summary>
	/// Bids reaching a nonzero buy price are refused; zero means no buy price.
	/// </summary>
	public RuleError CheckBid(int price, int bids, int buyPrice, int amount)
		=> amount < NextBid(price, bids) ? RuleError.BidTooLow
			: buyPrice != 0 && amount >= buyPrice ? RuleError.BidTooHigh
			: amount > MaxPrice ? RuleError.PriceOutOfRange : RuleError.None;

	public static AuctionRules Closed { get; } = new([], 0, 0, 1, TimeSpan.Zero, TimeSpan.Zero, 1, 0, 1, 1);
}
