/*
 * Charges an island upgrade, taking resources from the island storage and coins through a
 * caller-supplied callback, in an order that leaves storage untouched on any refusal.
 */
namespace Game.Core.Island;

using Game.Core.Content;

/// <summary>Paying an upgrade from the island storage.</summary>
internal static class Payment
{
    /// <summary>Takes <paramref name="cost"/> from the island storage and <paramref name="coins"/>
    /// through <paramref name="pay"/>. The storage is checked first; nothing is taken from it if
    /// it cannot pay or if <paramref name="pay"/> refuses.</summary>
    public static RuleError Take(IslandState island, ItemStack[] cost, int coins, Func<int, RuleError>? pay)
    {
        if (!island.Storage.CanPay(cost))
        {
            return RuleError.MissingResources;
        }

        // Coins are charged only when the amount is positive and a callback is given; with no
        // callback, coins are not collected here.
        if (coins > 0 && pay is not null)
        {
            var paid = pay(coins);
            if (paid is not RuleError.None)
            {
                return paid;
            }
        }

        island.Storage.TryPay(cost);
        return RuleError.None;
    }
}
