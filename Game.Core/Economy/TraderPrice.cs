/*
 * Holds an item's trader buy and sell prices as one record.
 */
namespace Game.Core.Economy;

public sealed record TraderPrice(string Item, int Buys, int Sells);
