/*
 * Flags gift trades by comparing each trade's price with a median built only from other accounts'
 * pairs of the same item and level. UsualPrices is built once from pair prices, grouped by item
 * and level. GiftOf asks it for lower and upper reference prices that exclude both parties of the
 * trade. Find runs GiftOf over every trade while counting trades per account and per unordered
 * account pair. It then filters the gifts collected for each giver and receiver into findings.
 */
namespace Game.Core.Economy;

/// <summary>
/// Находка правила: аккаунт <paramref name="Giver"/> передал аккаунту <paramref name="Receiver"/>
/// <paramref name="Coins"/> монет подарочными сделками <paramref name="Trades"/>.
/// </summary>
public sealed record TradeFinding(string Rule, string Giver, string Receiver, long Coins,
    IReadOnlyList<AccountTrade> Trades);

/// <summary>
/// Обычные цены: по каждой паре (предмет, уровень) — пары покупка+продажа по возрастанию цены,
/// не больше <see cref="MaxPairs"/> на уровень.
/// </summary>
public sealed class UsualPrices
{
    public const int MaxPairs = 1000;

    // предмет → уровень → пары по возрастанию цены.
    private readonly Dictionary<string, SortedDictionary<int, PairPrice[]>> _prices = new(StringComparer.Ordinal);

    public UsualPrices(IEnumerable<PairPrice> pairs)
    {
        foreach (var g in pairs.GroupBy(p => (p.Item, p.Level)))
        {
            if (!_prices.TryGetValue(g.Key.Item, out var byLevel)) _prices[g.Key.Item] = byLevel = new();
            // Only the first MaxPairs pairs of a group, in input order, are kept; they are then
            // sorted by price so Middle can reach the median by skipping from the cheap end.
            byLevel[g.Key.Level] = g.Take(MaxPairs).OrderBy(p => p.Price).ToArray();
        }
    }

    /// <summary>
    /// Обычная цена предмета на уровне <paramref name="level"/> без пар, где участвуют
    /// <paramref name="a"/> или <paramref name="b"/>. Если на самом уровне медиана есть, она возвращается
    /// обеими ценами. Иначе нижняя цена — наибольшая медиана уровней ниже, верхняя — наименьшая
    /// медиана уровней выше; если нижняя выходит больше верхней, цен нет.
    /// </summary>
    public (int? LowerOnly, int? HigherOnly) Of(string item, int level, string a, string b, int minPairs)
    {
        int? lower = null, higher = null;
        // An unknown item yields no prices, so GiftOf flags none of its trades.
        if (!_prices.TryGetValue(item, out var byLevel)) return (null, null);
        foreach (var (l, pairs) in byLevel) // от меньшего уровня
        {
            var middle = Middle(pairs, a, b, minPairs);
            if (middle is null) continue;
            // Example: medians 150 at level 3 and 120 at level 7, asked for level 5, give lower
            // 150 and higher 120.
            if (l <= level) lower = lower is null ? middle : Math.Max(lower.Value, middle.Value);
            if (l >= level) higher = higher is null ? middle : Math.Min(higher.Value, middle.Value);
            // A median on the exact level wins over neighbours already seen, because both bounds
            // are replaced by it.
            if (l == level) return (middle, middle);
        }
        // A comparison with a null operand is false, so a one-sided bound is returned as is; in
        // the example above 150 > 120 yields no prices at all.
        return lower > higher ? (null, null) : (lower, higher);
    }

    // Медиана по одному уровню; null, если пар без участия проверяемых меньше порога.
    private static int? Middle(PairPrice[] pairs, string a, string b, int minPairs)
    {
        var plain = 0;
        // The first pass counts the pairs with neither checked account; that count decides the
        // threshold and the median position.
        foreach (ref readonly var p in pairs.AsSpan()) if (!Suspect(p, a) && !Suspect(p, b)) plain++;
        if (plain < minPairs) return null;
        // Example: 4 plain pairs give skip 1, the second cheapest; 5 give skip 2, the third.
        var skip = (plain - 1) / 2; // нижняя медиана
        foreach (ref readonly var p in pairs.AsSpan())
            if (!Suspect(p, a) && !Suspect(p, b) && skip-- == 0) return p.Price;
        return null;
    }

    internal static bool Suspect(in PairPrice pair, string account) =>
        pair.Seller == account || pair.Buyer == account;
}

public static class TradeFlags
{
    /// <summary>
    /// Подарок ли сделка: продажа дешевле нижней обычной цены или покупка дороже верхней
    /// не меньше чем на заданный процент. Возвращает дарителя, получателя и сумму подарка.
    /// </summary>
    public static (string Giver, string Receiver, long Coins)? GiftOf(TradeFlagRule rule, AccountTrade trade,
        UsualPrices usual)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(trade);
        ArgumentNullException.ThrowIfNull(usual);
        var (lower, higher) = usual.Of(trade.Item, trade.Level, trade.Seller, trade.Buyer, rule.MinPairs);
        // Integer math avoids rounding: lower 200 and deviation 30 flag prices up to 140, giving a
        // gift of 60 per unit.
        if (lower is not null && trade.Price * 100L <= lower.Value * (100L - rule.DeviationPercent))
            return (trade.Seller, trade.Buyer, checked((long)(lower.Value - trade.Price) * trade.Count));
        if (higher is not null && trade.Price * 100L >= higher.Value * (100L + rule.DeviationPercent))
            return (trade.Buyer, trade.Seller, checked((long)(trade.Price - higher.Value) * trade.Count));
        return null;
    }

    /// <summary>
    /// Находки по правилу: подарки копятся по паре (даритель, получатель); сообщённые сделки
    /// и сделки позже срока новизны дарителя не считаются. Пара попадает в находки, если хватает
    /// сделок и монет, встречные подарки не превышают допустимой доли, а доля сделок пары среди
    /// всех сделок дарителя не ниже порога.
    /// </summary>
    public static List<TradeFinding> Find(TradeFlagRule rule, IEnumerable<AccountTrade> trades, UsualPrices usual,
        Func<string, DateTimeOffset> firstBooking, Func<AccountTrade, bool> reported)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(firstBooking);
        ArgumentNullException.ThrowIfNull(reported);
        // Every trade counts here, gift or not, because these totals are the denominator of the
        // share test.
        var booked = new Dictionary<string, int>(StringComparer.Ordinal);
        var pairBooked = new Dictionary<(string, string), int>();
        var gifts = new Dictionary<(string Giver, string Receiver), List<(AccountTrade Trade, long Coins)>>();
        foreach (var t in trades)
        {
            booked[t.Seller] = booked.GetValueOrDefault(t.Seller) + 1;
            booked[t.Buyer]  = booked.GetValueOrDefault(t.Buyer) + 1;
            // Pair orders the two names, so trades in either direction share one counter.
            pairBooked[Pair(t.Seller, t.Buyer)] = pairBooked.GetValueOrDefault(Pair(t.Seller, t.Buyer)) + 1;

            if (GiftOf(rule, t, usual) is (var giver, var receiver, var coins))
            {
                if (!gifts.TryGetValue((giver, receiver), out var list)) gifts[(giver, receiver)] = list = new();
                list.Add((t, coins));
            }
        }
        var found = new List<TradeFinding>();
        foreach (var ((giver, receiver), gift) in gifts)
        {
            // A NewFor of zero turns the window off; otherwise only gifts within NewFor of the
            // giver's first booking stay.
            var kept = gift.Where(g => !reported(g.Trade) && (rule.NewFor == TimeSpan.Zero || g.Trade.At - firstBooking(giver) <= rule.NewFor)).ToList();
            var gathered = kept.Sum(g => g.Coins);
            // Gifts going back sum every receiver-to-giver gift, with no reported or newness
            // filter.
            var paid = gifts.TryGetValue((receiver, giver), out var back) ? back.Sum(g => g.Coins) : 0L;
            // Example: gathered 1000 with MaxReturnPercent 20 allows up to 200 back; 3 pair trades
            // out of 10 for the giver pass a MinSharePercent of 25.
            if (kept.Count == 0 || kept.Count < rule.MinTrades || gathered < rule.MinCoins
                || paid * 100 > gathered * rule.MaxReturnPercent
                || (long)pairBooked[Pair(giver, receiver)] * 100 < (long)booked[giver] * rule.MinSharePercent) continue;
            // Trades are ordered by time, then Id, so the output order is fixed.
            found.Add(new(rule.Id, giver, receiver, gathered, [.. kept.Select(g => g.Trade).OrderBy(t => t.At).ThenBy(t => t.Id)]));
        }
        return found;
    }

    // Неупорядоченная пара сторон.
    private static (string, string) Pair(string a, string b) =>
        string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
}
