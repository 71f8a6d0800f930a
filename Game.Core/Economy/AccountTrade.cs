namespace Game.Core.Economy {
    /// <summary>
    /// One ledger trade with its price and the people on each side.
    /// </summary>
    public sealed record AccountTrade(
        string Source,
        long Id,
        string Seller,
        string Buyer,
        string Item,
        int Level,
        int Price,
        int Count,
        System.DateTimeOffset At);
}
