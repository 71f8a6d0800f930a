/*
 * Carries one run's offer: stacks and gear to take, optional losses and experience. The loss
 * arrays default to null but read back as empty, and IsEmpty ignores Into and Collect.
 */
using Game.Core.Content;
using Game.Core.Island;

namespace Game.Core.Zones;

/// <summary>Everything a run puts in front of the player to take or leave, handed over as data.</summary>
public sealed record LootReward(
    string Id,
    ItemStack[] Stacks,
    GearItem[] Gear,
    Guid[]? Lost = null,
    ItemStack[]? LostStacks = null,
    Container Into = Container.Storage,
    long GatheringXp = 0,
    bool Collect = false)
{
    public Guid[] LostGear => Lost ?? [];

    public ItemStack[] LostItems => LostStacks ?? [];

    /// <summary>Nothing to take, nothing lost and no experience gained.</summary>
    public bool IsEmpty => Stacks.Length == 0 && Gear.Length == 0 && LostGear.Length == 0 && LostItems.Length == 0 && GatheringXp == 0;
}
