/*
 * Holds the economy's tunable numbers and checks them against game content. Trading unlocks by
 * level or by time played, and the trader's day is cut at a UTC hour. Problems first checks that
 * every traded item is known and allowed. It then runs CheapestWays twice: once with the trader's
 * sell prices alone, and once with the Exchange floors added. Any good the trader buys for as much
 * as it costs to get is flagged.
 */
namespace Game.Core.Economy;

public sealed record EconomyRules(int UnlockLevel, long UnlockSeconds, int DailySellCap, int ResetHourUtc, int MaxCount, IReadOnlyList<TraderPrice> Prices)
{
    public ExchangeRules Exchange { get; init; } = ExchangeRules.Closed;

    public AuctionRules Auctions { get; init; } = AuctionRules.Closed;

    public IReadOnlyList<TradeFlagRule> Flags { get; init; } = [];

    /// <summary>
    /// Either threshold is enough: a player below UnlockLevel still unlocks once playedSeconds
    /// reaches UnlockSeconds.
    /// </summary>
    public bool IsUnlocked(int combatLevel, long playedSeconds) => combatLevel >= UnlockLevel || playedSeconds >= UnlockSeconds;

    public TraderPrice? PriceOf(string item) => Prices.FirstOrDefault(p => p.Item == item);

    // The trader's day starts at the reset hour, counted in UTC.
    public DateTimeOffset DayStart(DateTimeOffset now)
    {
        // Shifting back by the reset hour before taking the date puts times before the reset into
        // the previous day: with ResetHourUtc 6, 03:00 UTC becomes 21:00 the day before, whose
        // date plus six hours gives 06:00 on that previous day.
        DateTimeOffset local = now.ToUniversalTime().AddHours(-ResetHourUtc);
        return new DateTimeOffset(local.Date, TimeSpan.Zero).AddHours(ResetHourUtc);
    }

    // What is wrong with the rules, checked against the content that knows the goods and recipes.
    public IReadOnlyList<string> Problems(Content.ContentRegistry content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var problems = new List<string>();
        foreach (TraderPrice price in Prices)
        {
            if (!content.TryGetItem(price.Item, out Content.ItemId id))
            {
                problems.Add($"The trader deals in the unknown item '{price.Item}'.");
            }
            else if (content[id].Kind == Content.ItemKind.Gear)
            {
                problems.Add($"The trader cannot deal in the gear '{price.Item}'.");
            }
            else if (content[id].Bound)
            {
                problems.Add($"The trader cannot deal in the bound item '{price.Item}'.");
            }
        }

        // Coins for nothing: what the trader pays for a good must be less than what the trader's own stock costs.
        Dictionary<string, decimal> cost = CheapestWays(content, Prices.Select(p => (p.Item, p.Sells)));
        foreach (TraderPrice price in Prices)
        {
            if (price.Buys >= cost[price.Item])
            {
                problems.Add($"The trader pays {price.Buys} for '{price.Item}', which costs {cost[price.Item]:0.##} to buy or craft: coins from nothing.");
            }
        }

        // The Exchange deals in known, unbound resources only.
        foreach (ExchangeItem item in Exchange.Items)
        {
            if (!content.TryGetItem(item.Item, out Content.ItemId id))
            {
                problems.Add($"The Exchange deals in the unknown item '{item.Item}'.");
            }
            else if (content[id].Kind != Content.ItemKind.Resource)
            {
                problems.Add($"The Exchange cannot deal in '{item.Item}', which is no resource.");
            }
            else if (content[id].Bound)
            {
                problems.Add($"The Exchange cannot deal in the bound item '{item.Item}'.");
            }
        }

        // Exchange floors are the cheapest a player could ever buy at; here only a buy price above
        // the cost is flagged, so an equal price passes.
        Dictionary<string, decimal> ways = CheapestWays(content, Prices.Select(p => (p.Item, p.Sells)).Concat(Exchange.Items.Select(i => (i.Item, i.MinPrice))));
        foreach (TraderPrice price in Prices)
        {
            if (price.Buys > ways[price.Item])
            {
                problems.Add($"The trader pays {price.Buys} for '{price.Item}', which the Exchange lets a player buy or craft for {ways[price.Item]:0.##}: coins for nothing.");
            }
        }

        return problems;
    }

    // What each good costs to buy or craft, where every input of a recipe has a known price.
    // One pass per recipe and one more, so that costs carry through chains of recipes.
    private static Dictionary<string, decimal> CheapestWays(Content.ContentRegistry content, IEnumerable<(string, int)> bought)
    {
        // Seeds each bought good with its lowest listed price, keyed by ordinal string comparison.
        var cost = bought.GroupBy(p => p.Item1, StringComparer.Ordinal).ToDictionary(g => g.Key, g => (decimal)g.Min(p => p.Item2), StringComparer.Ordinal);
        for (int pass = 0; pass <= content.Recipes.Count; pass++)
        {
            foreach (Content.RecipeDef recipe in content.Recipes)
            {
                if (recipe.Inputs.All(input => cost.ContainsKey(input.Item)))
                {
                    // Cost per unit of output: two of a good at 3 and one at 4, yielding two,
                    // gives (6 + 4) / 2 = 5, which replaces a known cost only when it is lower.
                    decimal inputs = recipe.Inputs.Sum(input => cost[input.Item] * input.Count) / recipe.Output.Count;
                    if (!cost.TryGetValue(recipe.Output.Item, out decimal known) || inputs < known)
                    {
                        cost[recipe.Output.Item] = inputs;
                    }
                }
            }
        }

        return cost;
    }
}
