/*
 * Rolls a reward the same way every time: Roll hashes the reward id with SHA-256, seeds one Random
 * from the hash and draws stack drops, then an optional gear item with its rarity, set and weapon,
 * in a fixed order. WeaponOf narrows a drawn weapon to a pool entry of the same kit, and RollDrop
 * rolls a single nested drop from its own seed. Every draw comes from the one Random, so
 * reordering or adding a draw changes every later result for ids that already exist.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Game.Core.Content;
using Game.Core.Island;

namespace Game.Core.Zones;

/// <summary>
/// Rolls a dungeon's reward from its named table, pure of randomness: the id is hashed to the seed,
/// so a reward can be predicted, re-shown and tested, while two dungeons of the same tier roll apart.
/// A tier multiplies the drops without needing a table per depth.
/// </summary>
public static class LootRoller
{
    public static LootReward Roll(LootTableDef table, ContentRegistry content, int tier, string rewardId)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentOutOfRangeException.ThrowIfLessThan(tier, 1);
        ArgumentException.ThrowIfNullOrEmpty(rewardId);

        // The first four hash bytes seed the generator, and bytes 16 to 31 later become the gear
        // item's value, so both stay fixed for a given id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rewardId));
        var random = new Random(BitConverter.ToInt32(hash, 0));

        int Pick(IReadOnlyList<int> weights)
        {
            // The roll falls in [0, sum) and each weight is subtracted until the roll lands inside
            // one. With weights [70, 25, 5], a roll of 80 drops to 10 after index 0 and stops at
            // index 1. The last index takes any remainder, and all-zero weights also end there.
            var roll = random.Next(Math.Max(weights.Sum(), 1));
            var rarity = 0;
            while (rarity < weights.Count - 1 && roll >= weights[rarity]) roll -= weights[rarity++];
            return rarity;
        }

        var drops = new List<ItemStack>();
        foreach (var entry in table.Rolls)
        {
            // A chance of 1 always drops and 0 never does, because NextDouble stays below 1. Each
            // entry spends this draw, but the count is drawn only on a hit.
            if (random.NextDouble() >= entry.Chance) continue;
            // Counts run from Min to Max inclusive and are then scaled by tier: Min 1 and Max 2 at
            // tier 3 give 3 or 6.
            drops.Add(new(content.Item(entry.Item), random.Next(entry.Min, entry.Max + 1) * tier));
        }

        var gear = new List<GearItem>();
        var gearDef = table.Gear;
        if (gearDef is { Items.Count: > 0 } && random.NextDouble() < gearDef.Chance)
        {
            var id = content.Item(gearDef.Items[random.Next(gearDef.Items.Count)]);
            var weapon = content[id].Gear?.Weapon is not null;
            var weights = gearDef.WeightsOf(weapon);
            var rarity = weights is { Count: > 0 } ? Pick(weights) : 0;
            // A set is drawn only for gear outside the weapon slot when sets are listed. Otherwise
            // 0 is passed as the override and nothing is drawn.
            var set = gearDef.Sets is { Count: > 0 } && content[id].Gear is { Slot: not GearSlot.Weapon }
                ? content.Progression.SetIndex(gearDef.Sets[random.Next(gearDef.Sets.Count)])
                : 0;
            // When no weapon pool is listed, an empty pool goes to WeaponOf, which then returns
            // the drawn weapon itself.
            var variant = weapon
                ? WeaponOf(content, id, gearDef.Weapons ?? [], rarity, random)
                : content.Variant(id, rarity, set: set);
            gear.Add(GearRules.New(content, new(new ReadOnlySpan<byte>(hash, 16, 16)), variant));
        }

        // A dungeon that rolls nothing teaches nothing about why it exists: always give at least the
        // first reward. Authoring a table whose every chance can miss is allowed and means a granting one.
        if (drops.Count == 0 && gear.Count == 0 && table.Rolls.Count > 0)
            drops.Add(new(content.Item(table.Rolls[0].Item), table.Rolls[0].Min * tier));

        return new(rewardId, [.. drops], [.. gear]);
    }

    /// <summary>A nested table's drop: its chance against its own hash, so nesting rolls apart from the dungeon.</summary>
    public static ItemStack? RollDrop(LootRollDef drop, ContentRegistry content, int tier, string rewardId)
    {
        ArgumentNullException.ThrowIfNull(drop);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentOutOfRangeException.ThrowIfLessThan(tier, 1);
        // The suffix gives this roll a seed apart from Roll's for the same id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rewardId + "/drop"));
        var random = new Random(BitConverter.ToInt32(hash, 0));
        return random.NextDouble() >= drop.Chance
            ? null
            : new ItemStack(content.Item(drop.Item), random.Next(drop.Min, drop.Max + 1) * tier);
    }

    /// <summary>
    /// The weapon of a line, from the dungeon's list: the rarest pool entry of the drawn weapon's kit not above
    /// the rolled rarity, one of them at random where several tie, so a boss is worth a rarer one without the
    /// roll falling outside the dungeon. Where no entry fits, the drawn weapon itself.
    /// </summary>
    public static ItemId WeaponOf(ContentRegistry content, ItemId weapon, IReadOnlyList<string> pool,
        int rarity, Random random)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(random);
        var line = content[weapon].Gear?.Kit;
        var candidates = new List<ItemId>();
        var best = -1;
        foreach (var name in pool)
        {
            var id = content.Item(name);
            var gear = content[id].Gear;
            if (gear?.Weapon is null || gear.Kit != line || gear.Rarity > rarity || gear.Rarity < best) continue;
            // A strictly rarer entry restarts the candidates. At rarity 2 with pool rarities 0, 2,
            // 2, 3, the 3 is skipped, the 0 is dropped when the first 2 arrives, and two
            // candidates remain.
            if (gear.Rarity > best) { best = gear.Rarity; candidates.Clear(); }
            candidates.Add(id);
        }
        // The random is drawn from only when entries tie.
        return candidates.Count switch { 0 => weapon, 1 => candidates[0], _ => candidates[random.Next(candidates.Count)] };
    }
}
