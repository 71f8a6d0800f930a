/*
 * Lists the goods the player market trades, with their price bands and steps, the fee rate and
 * order limits. Closed lists nothing, so every Check against it returns NotOnExchange. Fees are
 * charged on running totals so that the fees on separate fills add up to the fee on the whole.
 */
using Game.Core.Island;

namespace Game.Core.Economy;

// One priced good: prices move between its floor and its ceiling, only ever by whole steps.
public sealed record ExchangeItem(string Item, int Tick, int MinPrice, int MaxPrice);

// One candle series: `Keep` of candles each spanning `Seconds` of market time.
public sealed record CandleInterval(int Seconds, int Keep);

// Data-tunable exchange preferences.
public sealed record ExchangeRules(IReadOnlyList<ExchangeItem> Items, int FeeBasisPoints, int MaxQuantity, int MaxOpenOrders, TimeSpan Lifetime, int DepthLevels, int RecentFills, IReadOnlyList<CandleInterval> Candles)
{
    public static ExchangeRules Closed { get; } = new(Array.Empty<ExchangeItem>(), 0, 1, 1, TimeSpan.FromDays(1), 1, 1, Array.Empty<CandleInterval>());

    public ExchangeItem? Find(string item) => Items.FirstOrDefault(i => i.Item == item);

    // The fee on a traded sum, in basis points, rounded up to whole coins.
    public long FeeOf(long traded) => checked(traded * FeeBasisPoints + 9999L) / 10000L;

    // The fee that `value` more adds to a sum already traded, so that fees split across fills add up
    // to the fee on the whole.
    public long FeeOf(long traded, long value) => FeeOf(checked(traded + value)) - FeeOf(traded);

    // Why a player's own order cannot be handed onto the book: not of the Exchange, a quantity of
    // nothing or past the ceiling, a price out of the market's range or not of the item's step.
    public RuleError Check(string item, int price, int quantity)
    {
        ExchangeItem? listed = Find(item);
        if (listed is null)
        {
            return RuleError.NotOnExchange;
        }

        if (quantity < 1 || quantity > MaxQuantity)
        {
            return RuleError.QuantityOutOfRange;
        }

        if (price < listed.MinPrice || price > listed.MaxPrice)
        {
            return RuleError.PriceOutOfRange;
        }

        // Steps count from zero, not from the floor: with Tick 5, a price of 12 is off tick.
        return price % listed.Tick != 0 ? RuleError.PriceOffTick : RuleError.None;
    }
}
