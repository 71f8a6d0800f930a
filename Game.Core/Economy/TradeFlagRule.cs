namespace Game.Core.Economy {
    /// <summary>
    /// The thresholds of a rule that flags money moves a book's own price will not explain away.
    /// </summary>
    public sealed record TradeFlagRule(
        string Id,
        System.TimeSpan Window,
        int MinTrades,
        long MinCoins,
        int DeviationPercent,
        int MaxReturnPercent,
        System.TimeSpan NewFor,
        int MinSharePercent,
        int MinPairs);
}
