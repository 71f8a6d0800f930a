/*
 * Names the coin balance field and the codes for order sides and auction sorting. Coins is const,
 * so callers compile its text in and must be rebuilt after a change.
 */
namespace Game.Core.Economy;

/// <summary>The balance field name of the coin currency.</summary>
public static class Currencies
{
    public const string Coins = "coins";
}

/// <summary>Which side of a book an order is on.</summary>
public enum OrderSide : byte
{
    Buy = 0,
    Sell = 1,
}

/// <summary>How an auction page is ordered.</summary>
public enum AuctionSort : byte
{
    EndingSoon = 0,
    Cheapest = 1,
    Dearest = 2,
}
