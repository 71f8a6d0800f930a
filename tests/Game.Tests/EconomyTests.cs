/*
 * Exercises the economy rules with fixed fixtures. An order book matches a buy against resting
 * sells. A single wood listing is probed through Check, FeeOf and a candle series. Auction rules
 * are checked for bids, listings and late-bid extensions. Economy rules report content problems,
 * and trade flags compare account trades with other accounts' usual prices. Exchange and Auctions
 * are static rule sets shared by several tests, and E3 derives its own exchange from Exchange with
 * a `with` copy. Stateful objects such as the book, candles and usual prices are built inside each
 * test.
 */
using Game.Core.Content;
using Game.Core.Economy;
using Game.Core.Island;

namespace Game.Tests;

public class EconomyTests
{
    static readonly DateTimeOffset T0 = IslandWorld.T0;

    /// <summary>
    /// Wood is the only listed item. The Check cases below show what this listing allows: quantity
    /// 1 to 100 passes and 0 or 101 fails, price 505 is out of range, 12 is off tick while 10 and
    /// 15 pass, and an unlisted item is refused.
    /// </summary>
    static readonly ExchangeRules Exchange = new([new ExchangeItem("t:wood", 5, 5, 500)], 250, 100, 3, TimeSpan.FromDays(1), 5, 10, [new CandleInterval(60, 2)]);

    [Fact]
    public void E1_a_bid_meets_the_cheapest_offers_at_their_resting_prices()
    {
        var book = new OrderBook();
        book.Add(new BookOrder(1, "ann", OrderSide.Sell, 10, 5, T0));
        book.Add(new BookOrder(2, "bob", OrderSide.Sell, 11, 8, T0));
        book.Add(new BookOrder(3, "cid", OrderSide.Sell, 13, 3, T0));

        // A buy limited to 12 for 10 units takes all 5 at 10 and then 5 of bob's 8 at 11. The
        // offer at 13 lies above the limit and is untouched.
        var matches = book.Match(OrderSide.Buy, 12, 10);
        Assert.Equal(new[] { (10, 5), (11, 5) }, matches.Select(m => (m.Price, m.Quantity)));
        // bob's own sell at 11 would be crossed by a buy at 12, so MeetsOwn reports it.
        Assert.True(book.MeetsOwn("bob", OrderSide.Buy, 12));
        // Add is expected to throw for a buy at 12 while offers at 11 and 13 still rest in the
        // book.
        Assert.Throws<ArgumentException>(() => book.Add(new BookOrder(4, "dan", OrderSide.Buy, 12, 5, T0)));
        // Matching alone leaves the book unchanged; only Fill applies each match to the resting
        // orders.
        matches.ForEach(book.Fill);
        Assert.Null(book.Find(1));
        // bob keeps 8 − 5 = 3, and Traded counts coins, 5 × 11 = 55, not units.
        Assert.Equal((3, 55L), (book.Find(2).Remaining, book.Find(2).Traded));
        Assert.Equal(new[] { (11, 3L), (13, 3L) }, book.Depth(OrderSide.Sell, 5));
        // Only orders 2 and 3 are still resting, both placed at T0, so those are the ones Expired
        // returns for T0.
        Assert.Equal(new[] { 2L, 3L }, book.Expired(T0).Select(o => o.Id));
    }

    [Theory]
    [InlineData("t:stone", 10, 1, RuleError.NotOnExchange)]
    [InlineData("t:wood", 10, 0, RuleError.QuantityOutOfRange)]
    [InlineData("t:wood", 10, 101, RuleError.QuantityOutOfRange)]
    [InlineData("t:wood", 505, 1, RuleError.PriceOutOfRange)]
    [InlineData("t:wood", 12, 1, RuleError.PriceOffTick)]
    [InlineData("t:wood", 15, 100, RuleError.None)]
    public void E1_exchange_checks_an_order_against_the_listing(string item, int price, int quantity, RuleError expected)
        => Assert.Equal(expected, Exchange.Check(item, price, quantity));

    [Fact]
    public void E1_fees_split_over_fills_add_up_and_candles_fold_trades()
    {
        // FeeOf's two-argument form takes an amount already charged plus a new fill. Splitting 150
        // into fills of 70 and 80 must cost the same 4 as one fill of 150.
        Assert.Equal(Exchange.FeeOf(150), Exchange.FeeOf(0, 70) + Exchange.FeeOf(70, 80));
        Assert.Equal(4, Exchange.FeeOf(150));

        // The only candle interval is 60-second buckets kept in a window of two.
        var candles = new CandleSeries(Exchange.Candles[0]);
        candles.Add(T0, 10, 2);
        candles.Add(T0.AddSeconds(30), 14, 1);
        // Both trades fall in the first minute, giving one candle: open 10, high 14, low 10, close
        // 14, volume 2 + 1 = 3.
        Assert.Equal(new Candle(T0.ToUnixTimeSeconds(), 10, 14, 10, 14, 3), Assert.Single(candles.Candles));
        candles.Add(T0.AddSeconds(61), 9, 4);
        candles.Add(T0.AddSeconds(125), 12, 1);    // the first minute falls out of a window of two
        // The trade at 61 s opens the bucket at +60 and the one at 125 s opens the bucket at +120.
        // With a window of two, only those two candles remain.
        Assert.Equal(new[] { new Candle(T0.ToUnixTimeSeconds() + 60, 9, 9, 9, 9, 4), new Candle(T0.ToUnixTimeSeconds() + 120, 12, 12, 12, 12, 1) }, candles.Candles);
    }

    /// <summary>
    /// The bid cases show what these numbers allow. A first bid may equal the price. Any later bid
    /// on 100 needs 105, so 104 is too low. A bid equal to buy-now is too high, and a bid of 10,499
    /// is out of range.
    /// </summary>
    static readonly AuctionRules Auctions = new([new AuctionDuration(12, 0)], 500, 500, 5, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30), 10_000, 3, 20, 10);

    [Theory]
    [InlineData(100, 0, 0, 100, RuleError.None)]
    [InlineData(100, 0, 0, 99, RuleError.BidTooLow)]
    [InlineData(100, 1, 0, 104, RuleError.BidTooLow)]
    [InlineData(100, 1, 0, 105, RuleError.None)]
    [InlineData(200, 1, 300, 300, RuleError.BidTooHigh)]
    [InlineData(9_999, 1, 0, 10_499, RuleError.PriceOutOfRange)]
    public void E2_a_bid_must_clear_the_increment_and_stay_under_buy_now(int price, int bids, int buyNow, int amount, RuleError expected)
        => Assert.Equal(expected, Auctions.CheckBid(price, bids, buyNow, amount));

    [Theory]
    [InlineData(100, 0, 24, RuleError.DurationNotOffered)]
    [InlineData(0, 0, 12, RuleError.PriceOutOfRange)]
    [InlineData(100, 100, 12, RuleError.PriceOutOfRange)]
    [InlineData(100, 10_001, 12, RuleError.PriceOutOfRange)]
    [InlineData(100, 150, 12, RuleError.None)]
    public void E2_a_listing_needs_an_offered_duration_and_a_buy_now_above_the_start(int start, int buyNow, int hours, RuleError expected)
        => Assert.Equal(expected, Auctions.CheckListing(start, buyNow, hours));

    [Fact]
    public void E2_a_late_bid_extends_the_auction_up_to_its_cap()
    {
        var ends = T0.AddHours(12);
        // A bid one minute before the end pushes the end to five minutes after the bid: −1 + 5 =
        // +4.
        Assert.Equal(ends.AddMinutes(4), Auctions.EndAfterBid(ends, ends.AddMinutes(30), ends.AddMinutes(-1)));
        // A bid at +28 would give +33, but the end is capped at the passed limit, +30.
        Assert.Equal(ends.AddMinutes(30), Auctions.EndAfterBid(ends, ends.AddMinutes(30), ends.AddMinutes(28)));
        // A bid far before the end leaves the end as it is.
        Assert.Equal(ends, Auctions.EndAfterBid(ends, ends.AddMinutes(30), T0));
        // Longest is the 12-hour duration plus the 30-minute extension cap.
        Assert.Equal((5L, TimeSpan.FromMinutes(12 * 60 + 30)), (Auctions.FeeOf(100), Auctions.Longest));
    }

    [Fact]
    public void E3_economy_rules_flag_coins_for_nothing_and_bad_goods()
    {
        var w = new IslandWorld();
        // Wood sells at 5, and 30 wood craft a plank: a trader paying 200 for planks mints coins.
        var rules = new EconomyRules(10, 3600, 1000, 6, 999,
            [new TraderPrice("t:wood", 1, 5), new TraderPrice("t:plank", 200, 400), new TraderPrice("t:sword", 1, 9), new TraderPrice("t:nothing", 1, 2)])
        {
            Exchange = Exchange with { Items = [new ExchangeItem("t:hut", 1, 1, 10)] },
        };

        // The five problems come from plank twice, sword, the unknown item and hut, so wood at 5
        // raises none.
        var problems = rules.Problems(w.C);
        Assert.Equal(5, problems.Count);
        Assert.Contains(problems, p => p.Contains("'t:plank'") && p.Contains("coins from nothing"));
        Assert.Contains(problems, p => p.Contains("'t:plank'") && p.Contains("coins for nothing"));
        Assert.Contains(problems, p => p.Contains("gear 't:sword'"));
        Assert.Contains(problems, p => p.Contains("unknown item 't:nothing'"));
        Assert.Contains(problems, p => p.Contains("'t:hut', which is no resource"));
        // Unlocking needs either the first argument to reach 10 or the second to reach 3600. With
        // 9 and 3599, neither does.
        Assert.Equal((true, true, false), (rules.IsUnlocked(10, 0), rules.IsUnlocked(1, 3600), rules.IsUnlocked(9, 3599)));
        // A moment three hours after T0 belongs to a day that began 18 hours before T0, 21 hours
        // earlier.
        Assert.Equal(T0.AddHours(-18), rules.DayStart(T0.AddHours(3)));
    }

    [Fact]
    public void E3_trade_flags_find_a_gift_against_other_accounts_usual_price()
    {
        // Five other account pairs traded wood at 100 to 104, and the ann→bob pair once at 1.
        var pairs = Enumerable.Range(0, 5).Select(i => new PairPrice("t:wood", 1, $"s{i}", $"b{i}", 100 + i))
            .Append(new PairPrice("t:wood", 1, "ann", "bob", 1));
        var usual = new UsualPrices(pairs);
        var rule = new TradeFlagRule("gift", TimeSpan.FromDays(1), 2, 100, 30, 20, TimeSpan.Zero, 50, 3);
        var trades = new[]
        {
            new AccountTrade("x", 1, "ann", "bob", "t:wood", 1, 10, 2, T0),
            new AccountTrade("x", 2, "ann", "bob", "t:wood", 1, 50, 1, T0.AddMinutes(1)),
            new AccountTrade("x", 3, "ann", "cid", "t:wood", 1, 100, 1, T0),
        };

        // For ann and bob, the usual price is taken from the other accounts' 100 to 104 and gives
        // 102. Their own trade at 1 does not pull it down.
        Assert.Equal((102, 102), usual.Of("t:wood", 1, "ann", "bob", 3));
        // ann sells 2 wood at 10 against a usual 102: (102 − 10) × 2 = 184 coins handed to bob.
        Assert.Equal(("ann", "bob", 184L), TradeFlags.GiftOf(rule, trades[0], usual));
        // A trade at 100 against 102 is too small a gap to count as a gift under this rule.
        Assert.Null(TradeFlags.GiftOf(rule, trades[2], usual));
        var found = Assert.Single(TradeFlags.Find(rule, trades, usual, _ => T0, _ => false));
        // Trades 1 and 2 between ann and bob are combined: 184 + (102 − 50) × 1 = 236 coins over 2
        // trades. The trade with cid stays out.
        Assert.Equal(("ann", "bob", 236L, 2), (found.Giver, found.Receiver, found.Coins, found.Trades.Count));
        Assert.Empty(TradeFlags.Find(rule, trades, usual, _ => T0, t => t.Id == 2));   // one trade left is under MinTrades
    }
}
