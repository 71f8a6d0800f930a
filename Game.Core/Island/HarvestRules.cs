/*
 * Applies harvesting, breaking and regrowth to an island's placed resource objects. Harvest and
 * Break both pass the node's yield to Gain. Gain may double the count using the chance from
 * DoubleChance, fills storage and then overflow, records the collected count and awards gathering
 * XP. Harvest leaves the object in place with a harvest time, which Regrow clears once the node's
 * regrow span has passed, while Break removes the object outright.
 */
using Game.Core.Content;
using Game.Core.Progression;
using Game.Core.Zones;

namespace Game.Core.Island;

/// <summary>
/// What harvesting a placed object does. An object can be harvested when its
/// definition names a NodeDef.
/// </summary>
public static class HarvestRules
{
    /// <summary>
    /// Harvests the object at <paramref name="objectId"/>. Its yield goes into
    /// storage, and whatever does not fit goes to overflow. The object is then
    /// marked as harvested.
    /// </summary>
    /// <param name="random">
    /// Decides whether the harvest yields double. Null never doubles, so the
    /// harvest stays deterministic.
    /// </param>
    public static RuleError Harvest(
        IslandState island,
        ContentRegistry content,
        uint objectId,
        DateTimeOffset now,
        Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.Objects.TryGetValue(objectId, out var placed))
        {
            return RuleError.UnknownObject;
        }

        // The checks run in a fixed order, so an object that is both unharvestable and unknown
        // reports UnknownObject first.
        if (content[placed.Kind].Node is not { } node)
        {
            return RuleError.NotHarvestable;
        }

        // A harvested object stays blocked until Regrow clears this time.
        if (placed.HarvestedAt is not null)
        {
            return RuleError.NotRegrown;
        }

        // A node at gathering level 1 or below never checks the skill.
        if (node.GatheringLevel > 1 && island.SkillLevel(Skill.Gathering) < node.GatheringLevel)
        {
            return RuleError.SkillTooLow;
        }

        var item = content.Item(node.Yield.Item);
        // Room is checked against the base count only. If the harvest then doubles, any extra that
        // storage cannot take goes to overflow in Gain, so the harvest still succeeds.
        if (island.Storage.Room(item) < node.Yield.Count)
        {
            return RuleError.InventoryFull;
        }

        Gain(island, content, item, node.Yield.Count, random);

        // Stamping the time here gives Regrow its starting point: the object grows back at this
        // time plus the node's regrow span.
        island.Replace(placed with { HarvestedAt = now });
        return RuleError.None;
    }

    /// <summary>
    /// Breaks the wild object at <paramref name="objectId"/> and drops its
    /// yield. Unlike Harvest, this removes the object from the island.
    /// </summary>
    public static RuleError Break(
        IslandState island,
        ContentRegistry content,
        uint objectId,
        Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.Objects.TryGetValue(objectId, out var placed))
        {
            return RuleError.UnknownObject;
        }

        // Only a wild node breaks this way.
        if (content[placed.Kind] is not { Wild: true, Node: { } node })
        {
            return RuleError.NotHarvestable;
        }

        // Break runs no regrow, skill or room check, so a full storage sends the whole yield to
        // overflow.
        Gain(island, content, content.Item(node.Yield.Item), node.Yield.Count, random);
        island.Remove(objectId);
        return RuleError.None;
    }

    /// <summary>
    /// The percent chance that a harvest of <paramref name="item"/> yields
    /// double. It adds up the gathering level's chance, the talent perk and the
    /// item's collection bonus.
    /// </summary>
    public static double DoubleChance(IslandState island, ContentRegistry content, ItemId item)
    {
        ArgumentNullException.ThrowIfNull(island);
        return DoubleChance(
            content, island.SkillLevel(Skill.Gathering), island.Talents, island.Collected, item);
    }

    /// <summary>
    /// The same chance worked out from explicit numbers. This previews the chance
    /// at other levels and ranks without building an island around them.
    /// </summary>
    public static double DoubleChance(
        ContentRegistry content,
        int gatheringLevel,
        IReadOnlyDictionary<string, int> ranks,
        IReadOnlyDictionary<string, long> collected,
        ItemId item)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(collected);

        // The level's chance is multiplied by 100 so it sits on the same percent scale as the perk
        // and the collection bonus added to it.
        var chance = ZoneCrops.DoubleChance(gatheringLevel) * 100
            + content.Talents.Perk(ranks, TalentPerk.DoubleHarvest);
        // The collection bonus applies only when the item counts toward a collection that can be
        // looked up by name.
        if (content.Collections.Counted(content, item, 1) is (var name, _)
            && content.Collections.Of(name) is { } collection)
        {
            // A collection that has not been collected yet is read at a count of 0.
            chance += collection.DoubleHarvestAt(collected.GetValueOrDefault(name));
        }
        return chance;
    }

    private static void Gain(IslandState island, ContentRegistry content, ItemId item, int count, Random? random)
    {
        // With a chance of 25, a draw in [0, 100) below 25 doubles the yield, about one harvest in
        // four. A chance of 100 or more always doubles. A null random draws nothing and never
        // doubles.
        if (random is not null && DoubleChance(island, content, item) is var chance
            && chance > 0 && random.NextDouble() * 100 < chance)
        {
            count *= 2;
        }

        // AddUpTo returns how many it stored, so the remainder goes to overflow and nothing is
        // lost.
        var stored = island.Storage.AddUpTo(item, count);
        if (stored < count)
        {
            island.AddOverflow(item, count - stored);
        }
        // The full count, doubled or not, goes toward collections, including any part that went to
        // overflow.
        island.Collect(item, count);
        // The XP is a flat amount per harvest or break, whatever the count.
        island.AddGatheringXp(content.Progression.HarvestXp);
    }

    /// <summary>
    /// Clears the harvested mark on every object whose regrow time has been
    /// reached by <paramref name="now"/>. Returns the soonest regrow time still
    /// to come, or null if none remains.
    /// </summary>
    /// <param name="regrown">
    /// Receives the id of each object that grew back. Ids are appended after
    /// whatever the list already holds.
    /// </param>
    public static DateTimeOffset? Regrow(IslandState island, ContentRegistry content, DateTimeOffset now, List<uint> regrown)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(regrown);

        var before = regrown.Count;
        DateTimeOffset? soonest = null;
        // Ids are gathered during the loop and the objects are replaced afterward, because
        // replacing them inside the loop would change the collection being enumerated.
        foreach (var (_, placed) in island.Objects)
        {
            if (placed.HarvestedAt is not { } at)
            {
                continue;
            }

            // An object whose kind no longer defines a node keeps its harvest time and does not
            // count toward soonest.
            if (content[placed.Kind].Node is not { } node)
            {
                continue;
            }

            var grown = at + node.Regrow;
            // An object harvested at 10:00 with a 30-minute regrow grows back at 10:30, and a now
            // of exactly 10:30 counts as grown.
            if (now >= grown)
            {
                regrown.Add(placed.Id);
                continue;
            }

            // Only objects still growing count toward soonest, so the caller can schedule its next
            // Regrow call for that time.
            if (soonest is null || grown < soonest)
            {
                soonest = grown;
            }
        }

        // Starting from the count the list had before this call touches only the ids added here,
        // not those the caller already held.
        for (var i = before; i < regrown.Count; i++)
        {
            island.Replace(island.Objects[regrown[i]] with { HarvestedAt = null });
        }

        return soonest;
    }
}
