namespace Game.Core.Economy {
    /// <summary>
    /// What a seller and a buyer settled one lot of an item at.
    /// </summary>
    public readonly record struct PairPrice(string Item, int Level, string Seller, string Buyer, int Price);
}
