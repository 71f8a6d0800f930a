/*
 * Builds a finished dungeon's chest from its stage, size and difficulty. Large dungeons get a core
 * stack and one blueprint-or-scrap stack drawn from a generator seeded by the reward id, plus,
 * when the theme has one, its chest table with the epic weight scaled and rolled by LootRoller.
 * Every other size rolls the zone's loot table several times and merges the stacks. Each
 * LootRoller call gets its own id derived from rewardId.
 */
using System.Security.Cryptography;
using System.Text;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Zones;

namespace Game.Core.Dungeons;

/// <summary>The dungeon's own rolls — what the chest holds.</summary>
/// <remarks>The large dungeon's chest: a core stack off its theme, scaled by the difficulty's loot, plus one
/// blueprint or scrap, plus the theme's chest table at the difficulty. Every other dungeon keeps the
/// guardian's cut, rolled as the zone rolls it.</remarks>
public static class DungeonChest
{
    /// <summary>Rolls the chest for the stage's dungeon at the given difficulty.</summary>
    public static LootReward Roll(DungeonRules rules, ZoneRules zones, ZoneStage stage,
        DungeonDifficulty difficulty, ContentRegistry content, string rewardId)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(zones);
        ArgumentNullException.ThrowIfNull(difficulty);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrEmpty(rewardId);

        var size = rules.Size(zones.DungeonSizeOf(stage));
        var tier = zones.LootTierOf(stage);
        if (size.Size != DungeonSize.Large)
            return Guardian(zones, stage, size, difficulty, content, tier, rewardId);

        var theme = rules.Theme(DungeonAddress.ThemeOf(stage.Biome));
        // The seed is the first four bytes of SHA-256 over the UTF-8 rewardId, so an id always
        // draws the same core count and lead; reordering the two draws below changes both.
        var rng = new Random(BitConverter.ToInt32(
            SHA256.HashData(Encoding.UTF8.GetBytes(rewardId)), 0));
        // Example: CoreMin 3, CoreMax 5 (+1 because Next's upper bound is exclusive), draw 4 at
        // Loot 1.5 gives 6; draw 3 at Loot 0.1 rounds to 0 and is lifted to 1.
        var core = Math.Max(1, (int)MathF.Round(rng.Next(theme.CoreMin, theme.CoreMax + 1) * difficulty.Loot));
        // NextDouble is in [0,1), so a chance of 0 always gives scrap and a chance of 1 always
        // gives the blueprint.
        var lead = rng.NextDouble() < difficulty.BlueprintChance ? theme.Blueprint : rules.Scrap;
        var stacks = new[]
        {
            new ItemStack(content.Item(theme.Core), core),
            new ItemStack(content.Item(lead), 1)
        };
        if (theme.Chest is null)
        {
            // a theme with no chest of its own: the stacks alone
            return new LootReward(rewardId, stacks, Array.Empty<GearItem>(), null, null);
        }

        // The last rarity index is treated as epic.
        var chest = AtDifficulty(theme.Chest, difficulty, content.Progression.Rarities.Count - 1);
        // the theme's cut of the zone's tier loot
        var tierDef = zones.TierOf(theme.Tier);
        if (tierDef is not null)
            chest = tierDef.LootOf(chest, content);
        var reward = LootRoller.Roll(chest, content, tier, rewardId + "/chest");
        return new LootReward(rewardId,
            [.. stacks, .. reward.Stacks], reward.Gear, null, null);
    }

    /// <summary>The chest with its epic rarity weight scaled by the difficulty's loot.</summary>
    public static LootTableDef AtDifficulty(LootTableDef chest, DungeonDifficulty difficulty, int epic)
    {
        ArgumentNullException.ThrowIfNull(chest);
        ArgumentNullException.ThrowIfNull(difficulty);
        var gear = chest.Gear;
        // At Loot exactly 1 the table is returned as is; otherwise the weights are scaled by ten
        // so a fractional epic factor survives integer rounding.
        if (gear is null || difficulty.Loot == 1f)
            return chest;
        return chest with
        {
            Gear = gear with
            {
                RarityWeights = ScaleEpic(gear.RarityWeights),
                WeaponRarityWeights = ScaleEpic(gear.WeaponRarityWeights)
            }
        };

        IReadOnlyList<int>? ScaleEpic(IReadOnlyList<int>? weights)
        {
            // Lists with no epic entry, or a zero epic weight, are left unscaled, without the
            // times-ten either.
            if (weights is null || epic >= weights.Count || weights[epic] <= 0)
                return weights;
            // Example: [60,30,10] with epic 2 at Loot 1.25 becomes [600,300,125], raising the epic
            // share from 10% to about 12.2%.
            return weights.Select((weight, rarity) => rarity == epic
                ? (int)MathF.Round(weight * 10 * difficulty.Loot)
                : weight * 10).ToArray();
        }
    }

    private static LootReward Guardian(ZoneRules zones, ZoneStage stage, DungeonSizeDef size,
        DungeonDifficulty difficulty, ContentRegistry content, int tier, string rewardId)
    {
        var zoneTier = zones.TierOf(stage);
        // Without a zone tier the kill table is used; otherwise the tier's elite table, passed
        // through LootOf.
        var table = zoneTier is null
            ? zones.Table(zones.KillLoot)
            : zoneTier.LootOf(zones.Table(zoneTier.EliteLoot), content);
        // Example: 3 chest rolls at Loot 1.5 gives 4, since MathF.Round rounds 4.5 to even; the
        // minimum is one roll.
        var rolls = Math.Max(1, (int)MathF.Round(size.ChestRolls * difficulty.Loot));
        var stacks = new List<ItemStack>();
        var gear = new List<GearItem>();
        for (var roll = 0; roll < rolls; roll++)
        {
            var reward = LootRoller.Roll(table, content, tier, $"{rewardId}/{roll}");
            foreach (var stack in reward.Stacks)
            {
                // Stacks of the same item from different rolls merge into one count; gear is kept
                // as rolled.
                var i = stacks.FindIndex(s => s.Item == stack.Item);
                if (i >= 0)
                    stacks[i] = stacks[i] with { Count = stacks[i].Count + stack.Count };
                else
                    stacks.Add(stack);
            }

            gear.AddRange(reward.Gear);
        }

        return new LootReward(rewardId, stacks.ToArray(), gear.ToArray(), null, null);
    }
}
