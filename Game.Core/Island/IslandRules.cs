/*
 * Island progression rules cover how much land a level unlocks, how many producer machines may
 * stand, and the paid step to the next level. Columns turns a level's authored area into a column
 * count, which Area uses to window the map. The factory checks count placed objects whose
 * definitions produce or run a workshop. Upgrade charges through Payment, then raises the level,
 * grants XP and brings the town hall's level into line.
 */
namespace Game.Core.Island;

using System.Linq;
using Game.Core.Content;
using Game.Core.Terrain;

/// <summary>
/// Authority-evaluated island rules. Progression metadata belongs to Content; this class applies
/// it to one territory and returns ordinary <see cref="RuleError"/> values.
/// </summary>
public static class IslandRules
{
    /// <summary>The land granted by a level, in whole columns. A map without start columns has
    /// nothing gated: every island is then all land.</summary>
    public static int Columns(HeightMap map, ContentRegistry content, int level)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(content);

        // With no start columns the map is ungated, and int.MaxValue stands for an unlimited
        // column count.
        if (map.StartColumns == 0)
        {
            return int.MaxValue;
        }

        var progression = content.Progression;
        // Land grows from level 1's area. With 400 start columns, level 1 at 40 m and level 3 at
        // 60 m, the result is 400 + 20 × 8 = 560 columns, and level 1 itself gets exactly the
        // start columns.
        return map.StartColumns + ((progression.Island(level).AreaMetres
            - progression.Island(1).AreaMetres) * HeightMap.VoxelsPerMetre); // 8 columns per metre
    }

    /// <summary>A level's area of the shared world.</summary>
    public static HeightMap Area(HeightMap map, ContentRegistry content, int level)
    {
        return map.Window(Columns(map, content, level));
    }

    /// <summary>Whether a definition occupies one of the island's producer slots — production or
    /// a workshop.</summary>
    public static bool IsFactory(ObjectDef definition)
    {
        return definition.Producer is not null || definition.Workshop is not null;
    }

    /// <summary>Whether another factory may be placed now — the level's
    /// <see cref="Progression.IslandLevelDef.ProducerSlots"/> limit against the machines already
    /// standing.</summary>
    public static bool HasFactorySlot(IslandState island, ContentRegistry content)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        // The comparison is strict: with 3 producer slots and 3 factories standing, no further
        // factory fits.
        return Factories(island.Objects.Values, content) < content.Progression.Island(island.Level).ProducerSlots;
    }

    /// <summary>How many of the island's objects are factories (see <see cref="IsFactory"/>).</summary>
    public static int Factories(System.Collections.Generic.IEnumerable<PlacedObject> objects, ContentRegistry content)
    {
        return objects.Count(o => IsFactory(content[o.Kind]));
    }

    /// <summary>
    /// Advances the territory one level: resources and coins from the next level's authored cost
    /// (the island's storage for the resources, <c>pay</c> for the coins — the caller chooses how
    /// a player wallet is touched), the level itself, crafting XP, and the town hall's displayed
    /// level. Returns <see cref="RuleError.MaxLevel"/> past the ladder's top; anything other than
    /// <see cref="RuleError.None"/> is a refusal.
    /// </summary>
    public static RuleError Upgrade(IslandState island, ContentRegistry content, Func<int, RuleError>? pay = null)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        // Next gives null at the top of the ladder, which ends the upgrade before anything is
        // charged.
        var next = content.Progression.Next(island.Level);
        if (next is null)
        {
            return RuleError.MaxLevel;
        }

        // Payment comes before any state change, so a refusal leaves the level, XP and town hall
        // untouched.
        var payment = Payment.Take(island, content.Resolve(next.Cost), next.Coins, pay);
        if (payment is not RuleError.None)
        {
            return payment;
        }

        island.Level++;
        island.AddCraftingXp(content.Progression.UpgradeXp);
        // This runs after the increment, so the town hall takes the new level.
        SyncTownHall(island, content);
        return RuleError.None;
    }

    /// <summary>The island's town hall; <c>null</c> if there is none.</summary>
    public static PlacedObject? TownHall(IslandState island, ContentRegistry content)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        // Only the first matching object is returned, so any further town hall is never synced.
        return island.Objects.Values.FirstOrDefault(o => content[o.Kind].Category == ObjectCategory.TownHall);
    }

    /// <summary>Rewrites the town hall's displayed level to the territory's, when the two differ.</summary>
    public static void SyncTownHall(IslandState island, ContentRegistry content)
    {
        var hall = TownHall(island, content);
        if (hall is not null && hall.Level != island.Level)
        {
            // A copy carrying the new level replaces the stored object instead of the hall being
            // changed in place.
            island.Replace(hall with { Level = island.Level });
        }
    }
}
