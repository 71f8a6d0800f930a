/*
 * Applies the workbench's changes to an IslandState: crafting recipes, then levelling, ascending,
 * refining and reforging gear. Each operation runs its checks first and returns the first failing
 * RuleError before anything is spent. Only after payment succeeds does it remove fodder, replace
 * the gear in whichever holder HolderOf returns, and grant crafting XP. Gear is addressed by Guid
 * through the island, while content supplies definitions and costs. Because stat and effect rolls
 * hang on the Guid, a replaced piece keeps its rolls.
 */
using System;
using System.Linq;
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

public static class WorkbenchRules
{
    /// <summary>Crafts a recipe: the inputs move to the output, crafting XP comes with it.</summary>
    public static RuleError Craft(
        IslandState island, ContentRegistry content, RecipeId recipe)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        // An id at or past the end of the recipe table is reported as unknown rather than indexed.
        if (recipe.Value >= content.Recipes.Count)
            return RuleError.UnknownRecipe;

        var def = content[recipe];

        // The checks run in a fixed order: skill, town hall, collection, blueprint. The first that
        // fails is the error returned.
        if (def.Requires is { } requires && island.SkillLevel(requires.Skill) < requires.Level)
            return RuleError.SkillTooLow;
        if (island.Level < def.TownHall)
            return RuleError.TownHallTooLow;
        // The island's collected count for the collection, 0 when absent, is mapped to a tier; an
        // unknown collection counts as tier 0.
        if (def.Collection is { } need
            && (content.Collections.Of(need.Collection)
                    ?.TierOf(island.Collected.GetValueOrDefault(need.Collection)) ?? 0) < need.Tier)
            return RuleError.CollectionTooLow;
        // The instruction is not consumed: it is a teacher, not a cost.
        if (def.Blueprint is { } blueprint && island.Storage.Count(content.Item(blueprint)) == 0)
            return RuleError.MissingBlueprint;

        var output = content.Item(def.Output.Item);
        var inputs = Array.ConvertAll(def.Inputs,
            amount => new ItemStack(content.Item(amount.Item), amount.Count));

        var inventory = island.Storage;
        var gear = content[output].Kind == ItemKind.Gear;
        // Every gear piece needs a free slot of its own, while stackable output only needs room: a
        // recipe making 2 gear pieces needs 2 free slots.
        if (gear ? inventory.FreeSlots < def.Output.Count : inventory.Room(output) < def.Output.Count)
            return RuleError.InventoryFull;
        if (!inventory.CanPay(inputs))
            return RuleError.MissingResources;

        // TryPay runs only after the room and CanPay checks have passed.
        inventory.TryPay(inputs);

        // Gear keeps its own identity in the vessel – two pieces are independent pieces.
        if (gear)
            for (var remaining = def.Output.Count; remaining > 0; remaining--)
                inventory.AddGear(GearRules.New(content, Guid.NewGuid(), output));
        else
            inventory.ForceAdd(output, def.Output.Count);

        // XP is granted once per craft, however many items the recipe outputs.
        island.AddCraftingXp(content.Progression.CraftXp);
        return RuleError.None;
    }

    /// <summary>
    /// Feeds gear and, for a weapon, whetstones into a piece of gear: the fodder is
    /// consumed, its exp is added and coins are charged for the exp.
    ///
    /// <paramref name="pay"/>, if given, moves the coins.
    /// </summary>
    public static RuleError LevelGear(
        IslandState island,
        ContentRegistry content,
        Guid gearId,
        System.Collections.Generic.IReadOnlyList<Guid> fodder,
        System.Collections.Generic.IReadOnlyList<ItemStack> whetstones,
        Func<int, RuleError>? pay = null)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(fodder);
        ArgumentNullException.ThrowIfNull(whetstones);

        if (!island.TryGetGear(gearId, out var gear))
            return RuleError.UnknownGear;
        var def = content[gear.Item].Gear;
        if (def is null)
            return RuleError.NotUpgradable;
        // A piece at its max level reports MaxLevel even when it also sits at its phase cap.
        if (gear.Level >= def.MaxLevel)
            return RuleError.MaxLevel;
        // At the phase's level cap the gear ascends first, before anything is spent.
        if (gear.Level >= GearRules.LevelCap(content, gear))
            return RuleError.NeedsAscension;

        // Weapons feed on weapons, other gear on other gear.
        var weaponExp = def.Slot == GearSlot.Weapon;
        // Checked only after the target is validated, so a bad target reports its own error first.
        if (fodder.Count == 0 && whetstones.Count == 0)
            return RuleError.NothingToFeed;

        var fodderExp = 0L;
        // The target itself and repeated ids are rejected, so no piece is counted twice or fed
        // into itself.
        var seen = new System.Collections.Generic.HashSet<Guid>();
        foreach (var id in fodder)
        {
            if (id == gearId || !seen.Add(id))
                return RuleError.NotFodder;
            if (!island.TryGetGear(id, out var food))
                return RuleError.UnknownGear;
            // A weapon takes only weapon fodder, and other gear takes only non-weapon fodder.
            if (content[food.Item].Gear is not { } foodDef
                || (foodDef.Slot == GearSlot.Weapon) != weaponExp)
                return RuleError.NotFodder;
            if (island.IsEquipped(id))
                return RuleError.GearEquipped;
            // Summed as a long, so many large fodder values cannot overflow an int.
            fodderExp += GearExp.AsFodder(content, food);
        }
        // Whetstones feed weapons only, each item at most once per call.
        var charge = new System.Collections.Generic.HashSet<ItemId>();
        foreach (var stone in whetstones)
        {
            // One bad entry fails the whole call: a whetstone fed to non-weapon gear, an empty
            // stack, an unknown item, an item without exp, or the same item given twice.
            if (!weaponExp || stone.Count <= 0 || stone.Item.Value >= content.Items.Count
                || content[stone.Item].Exp <= 0 || !charge.Add(stone.Item))
                return RuleError.NotFodder;
            // Exp per item times the count: 3 stones of 100 exp add 300.
            fodderExp += (long)content[stone.Item].Exp * stone.Count;
        }

        // Paid first and whole – the whetstones and the coins for the charged exp – or not at all.
        var paid = Payment.Take(island, [.. whetstones],
            content.Progression.Exp.CoinsOf(GearExp.Charged(content, gear, fodderExp)), pay);
        // The coin charge is taken from the unboosted fodder exp; boosts below raise the gain but
        // not the price.
        if (paid != RuleError.None)
            return paid;

        // Fodder goes only after payment succeeds, so a failed payment leaves every piece in
        // place.
        foreach (var id in fodder)
            island.HolderOf(id).RemoveGear(id);

        // The island's boosts apply to the gain.
        var (updated, _) = GearExp.Add(content, gear, GearExp.Boosted(content, island, fodderExp));
        island.HolderOf(gearId).ReplaceGear(updated);
        // XP per level gained: going from 10 to 13 gives 3 × UpgradeXp, and no level gained gives
        // none.
        island.AddCraftingXp(content.Progression.UpgradeXp * (updated.Level - gear.Level));
        return RuleError.None;
    }

    /// <summary>
    /// Ascends gear into its next phase. Needs the level cap reached, the ascension's
    /// crafting level and its materials.
    /// </summary>
    public static RuleError AscendGear(IslandState island, ContentRegistry content, Guid gearId)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.TryGetGear(gearId, out var gear))
            return RuleError.UnknownGear;
        var def = content[gear.Item].Gear;
        if (def is null || content.Progression.Ascensions.Count == 0)
            return RuleError.NotUpgradable;
        AscensionDef? ascension;
        // Stops at the gear's max phase, or where no ascension leads into the next phase.
        if (gear.Phase >= GearRules.MaxPhase(content, def)
            || (ascension = content.Progression.AscensionInto(gear.Phase + 1)) is null)
            return RuleError.MaxPhase;
        // Ascending needs the current phase's level cap reached exactly or passed.
        if (gear.Level < GearRules.LevelCap(content, gear))
            return RuleError.BelowLevelCap;
        if (island.SkillLevel(Skill.Crafting) < ascension.CraftingLevel)
            return RuleError.SkillTooLow;

        var materials = content.Resolve(content.Progression.AscensionCostOf(ascension, def));
        // Materials only: no coins, and no pay callback.
        var paid = Payment.Take(island, materials, 0, null);
        if (paid != RuleError.None)
            return paid;

        // Only the phase changes; the level stays, so the higher cap of the next phase opens
        // further levelling.
        island.HolderOf(gearId).ReplaceGear(gear with { Phase = gear.Phase + 1 });
        island.AddCraftingXp(content.Progression.UpgradeXp);
        return RuleError.None;
    }

    /// <summary>
    /// Refines a weapon with a second one of the same item: the ranks add up to at
    /// most 5, the cost is paid and the fodder is consumed.
    /// </summary>
    public static RuleError RefineGear(
        IslandState island, ContentRegistry content, Guid gearId, Guid fodderId)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.TryGetGear(gearId, out var gear))
            return RuleError.UnknownGear;
        // Only weapons with rolled effects refine, and only where refinement rules exist.
        if (!WeaponEffects.Refines(content, gear))
            return RuleError.NotUpgradable;
        // Rank 5 is the ceiling and is checked before the fodder is looked at.
        if (gear.Refinement >= 5)
            return RuleError.MaxRefinement;
        if (fodderId == gearId)
            return RuleError.NotFodder;
        if (!island.TryGetGear(fodderId, out var fodder))
            return RuleError.UnknownGear;
        if (fodder.Item != gear.Item)
            return RuleError.NotSameWeapon;
        if (island.IsEquipped(fodderId))
            return RuleError.GearEquipped;

        // Ranks add and are capped: ranks 3 and 4 give 5, not 7.
        var rank = Math.Min(5, gear.Refinement + fodder.Refinement);
        // The cost covers the step from the weapon's current rank to the new one.
        var cost = RefineCostOf(content, gear, rank);
        var paid = Payment.Take(island, cost, 0, null);
        if (paid != RuleError.None)
            return paid;

        // The fodder is removed only after the cost is paid.
        island.HolderOf(fodderId).RemoveGear(fodderId);
        island.HolderOf(gearId).ReplaceGear(gear with { Refinement = rank });
        island.AddCraftingXp(content.Progression.UpgradeXp);
        return RuleError.None;
    }

    /// <summary>The stacks a refinement from the weapon's rank to <paramref name="rank"/> costs – empty without refinement rules or a count.</summary>
    public static ItemStack[] RefineCostOf(ContentRegistry content, GearItem weapon, int rank)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(weapon);

        if (content.Progression.Refine is not { } refine
            || content[weapon.Item].Gear is not { } def)
            return [];

        // The count depends on rarity, current rank and target rank; zero or less means an empty
        // cost.
        var count = refine.CountOf(def.Rarity, weapon.Refinement, rank);
        return count <= 0
            ? []
            : [new ItemStack(content.Item(refine.Item), count)];
    }

    /// <summary>
    /// Reforges a piece into the next rarity's variant, keeping its level, phase and refinement.
    /// Costs a stack of the reforge item at the rarity's rate.
    /// </summary>
    public static RuleError ReforgeGear(IslandState island, ContentRegistry content, Guid gearId)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.TryGetGear(gearId, out var gear))
            return RuleError.UnknownGear;
        // A null result covers the last rarity, non-pieces, missing reforge rules and a missing
        // reforge item, all reported as MaxRarity.
        if (ReforgeOf(content, gear.Item) is not (var target, var reinforce, var count))
            return RuleError.MaxRarity;
        var cost = new ItemStack(reinforce, count);

        // Has is checked before TryRemove, so a short stack spends nothing.
        if (!island.Storage.Has([cost]))
            return RuleError.MissingResources;
        island.Storage.TryRemove([cost]);

        // The variant arrives wearing the same level, phase and refinement.
        island.HolderOf(gearId).ReplaceGear(gear with { Item = target });
        // Reforging grants no crafting XP.
        return RuleError.None;
    }

    /// <summary>A piece's next-rarity variant, the reforge item and its count – null at the last rarity, or for anything but a piece.</summary>
    public static (ItemId Target, ItemId Reinforce, int Count)? ReforgeOf(
        ContentRegistry content, ItemId item)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Only pieces reforge; weapons don't.
        if (content.Progression.Reforge is not { } reforge || item.Value >= content.Items.Count
            || content[item].Gear is not { Piece: not null, Weapon: null })
            return null;

        // The rate is set by the piece's current rarity, before the step up.
        var count = reforge.CostOf(content[item].Gear!.Rarity);
        if (count <= 0)
            return null;

        // The same item coming back means no higher-rarity variant exists, so the result is null.
        var target = content.Variant(item, content[item].Gear!.Rarity + 1, null, null);
        return target != item && content.TryGetItem(reforge.Item, out var reinforce)
            ? (target, reinforce, count)
            : null;
    }
}
