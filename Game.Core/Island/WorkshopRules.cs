/*
 * Runs a crafting station that holds inputs in a hopper and times its outputs from recorded
 * progress. Load, Collect and Upgrade each look the object up and settle it first, so ready
 * outputs reach storage under the old recipe and level, then swap an updated copy onto the island.
 * Loaded turns the hopper into an output, an interval and a capacity. Made, UntilNext and Contents
 * only read that, while Settle alone moves outputs and uses up inputs. A hopper's choice is a
 * position among the recipes taking its input, so it keeps its meaning only while those recipes
 * and their order stay the same.
 */
using Game.Core.Content;
using Game.Core.Idle;

namespace Game.Core.Island;

/// Starting and loading the crafting workshop.
public static class WorkshopRules
{
    /// The recipe a pressed input makes, as authored with it; <c>null</c> when none takes
    /// it. An input two recipes take is the player's to choose between (<see cref="Choose"/>).
    public static WorkshopRecipe? RecipeOf(ContentRegistry content, WorkshopDef def, ItemId input)
        => Taking(content, def, input).FirstOrDefault();

    /// The chosen recipe of a loaded input; the authored first if the choice fell away.
    public static WorkshopRecipe? RecipeOf(ContentRegistry content, WorkshopDef def, WorkshopHopper hopper)
    {
        ArgumentNullException.ThrowIfNull(hopper);
        // Choice indexes this filtered list, not def.Recipes; a negative or out-of-range choice
        // falls back to the first taking recipe, or null when none takes the input.
        var taking = Taking(content, def, hopper.Input).ToList();
        return hopper.Choice is >= 0 && hopper.Choice < taking.Count
            ? taking[hopper.Choice]
            : taking.FirstOrDefault();
    }

    /// What loading <paramref name="input"/> may mean: the recipe and its choice, negative
    /// meaning "first taking, the default".
    public static (WorkshopRecipe Recipe, int Choice)? Choose(
        ContentRegistry content, WorkshopDef def, ItemId input, int recipe)
    {
        var taking = Taking(content, def, input).ToList();
        if (recipe < 0)
        {
            return taking.Count > 0 ? (taking[0], 0) : null;
        }
        // Here recipe indexes def.Recipes, while the returned choice is its position among the
        // recipes taking the input, which is what the hopper stores: with recipes A, B, C where B
        // and C take the input, recipe 2 gives (C, 1).
        return recipe < def.Recipes.Count && taking.Contains(def.Recipes[recipe])
            ? (def.Recipes[recipe], taking.IndexOf(def.Recipes[recipe]))
            : null;
    }

    /// The recipes taking <paramref name="input"/>, matched by the first form of its tier chain.
    private static IEnumerable<WorkshopRecipe> Taking(ContentRegistry content, WorkshopDef def, ItemId input)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(def);
        // Ids beyond the registry take no recipe rather than reaching the lookup below.
        if (input.Value >= content.Items.Count)
        {
            return [];
        }
        // Recipes name the first form of a tier chain, so a higher-tier item matches through its
        // TierOf root.
        var first = content[input].TierOf ?? content[input].Id;
        return def.Recipes.Where(r => r.Input == first);
    }

    /// The recipe's input at the tier the station's level gives it; <c>null</c> when that
    /// tier has none.
    public static ItemId? InputOf(ContentRegistry content, WorkshopDef def, WorkshopRecipe recipe, int level)
        => InTier(content, recipe.Input, def.TierOf(recipe, level));

    public static ItemId? OutputOf(ContentRegistry content, WorkshopDef def, WorkshopRecipe recipe, int level)
        => InTier(content, recipe.Output, def.TierOf(recipe, level));

    /// Ready outputs since the last settle, capped by the station's output chest.
    public static int Made(ContentRegistry content, PlacedObject workshop, WorkshopDef def, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(workshop);
        // Now minus progress is when the current run started; the capacity from Loaded is already
        // limited by the inputs in the hopper.
        return Loaded(content, def, workshop) is (_, var interval, var capacity)
            ? IdleProduction.Stored(now - ProducerRules.Progress(workshop, now), now, interval, capacity)
            : 0;
    }

    public static TimeSpan? UntilNext(
        ContentRegistry content, PlacedObject workshop, WorkshopDef def, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(workshop);
        if (Loaded(content, def, workshop) is not var (_, interval, capacity))
        {
            return null;
        }
        var elapsed = ProducerRules.Progress(workshop, now);
        // A full chest has no next output, and neither has a capacity of zero from a hopper
        // holding less than one cycle's inputs.
        if (IdleProduction.Stored(now - elapsed, now, interval, capacity) >= capacity)
        {
            return null;
        }
        // Time left in the current cycle: with a 60 s interval and 150 s elapsed, 150 mod 60 is
        // 30, leaving 30 s, and a boost of speed 2 halves that to 15 s; negative progress counts
        // as a fresh cycle.
        var rest = interval - TimeSpan.FromTicks(Math.Max(0, elapsed.Ticks) % interval.Ticks);
        return ProducerRules.ActiveBoost(workshop, now) is { } boost
            ? rest / (double)boost.Speed
            : rest;
    }

    /// Adds input to a station's hopper; starting a loaded station settles it first, and
    /// loading a different input banks the leftover in storage. <paramref name="recipe"/> is
    /// the chosen recipe of an input two take, negative the first: the hopper remembers it.
    public static RuleError Load(
        IslandState island, ContentRegistry content,
        uint objectId, ItemId input, int count, DateTimeOffset now, int recipe = -1)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);

        if (!island.Objects.TryGetValue(objectId, out var workshop))
        {
            return RuleError.UnknownObject;
        }
        var def = content[workshop.Kind].Workshop;
        if (def is null)
        {
            return RuleError.NotWorkshop;
        }
        if (input.Value >= content.Items.Count)
        {
            return RuleError.UnknownItem;
        }
        // The input must be exactly what the picked recipe takes at the station's current tier,
        // not just another form of its chain.
        if (Choose(content, def, input, recipe) is not var (picked, choice)
            || InputOf(content, def, picked, workshop.Level) != input)
        {
            return RuleError.WrongInput;
        }
        // Storage needs to hold at least one; the amount loaded is trimmed to the stock below.
        if (island.Storage.Count(input) == 0)
        {
            return RuleError.MissingResources;
        }

        // Settling first credits the outputs made from the old hopper before its contents or
        // recipe change.
        var settled = Settle(island, content, workshop, def, now);
        if (settled.Hopper is { } loaded && (loaded.Input != input || RecipeOf(content, def, loaded) != picked))
        {
            // Another choice or another input: the waiting inputs are banked in storage
            // before the hopper takes the replacement, so nothing is destroyed on a switch.
            if (island.Storage.Room(loaded.Input) < loaded.Count)
            {
                return RuleError.InventoryFull;
            }
            island.Storage.TryAdd(loaded.Input, loaded.Count);
            // Progress restarts because the cycle under way belonged to the inputs just banked.
            settled = ProducerRules.WithProgress(settled, TimeSpan.Zero, now) with { Hopper = null };
            island.Replace(settled);
        }

        var held = settled.Hopper?.Count ?? 0;
        // Hopper size depends on the level and on the picked recipe's tier; when the same input
        // and recipe stay, loading tops up without restarting progress.
        var space = def.HopperSize(settled.Level, def.TierOf(picked, settled.Level)) - held;
        if (space <= 0)
        {
            return RuleError.HopperFull;
        }
        // Takes the least of the request, the free hopper space and the stock: asking for 10 with
        // 4 free and 3 in storage loads 3.
        var took = Math.Min(Math.Min(count, space), island.Storage.Count(input));
        island.Storage.TryRemove([new ItemStack(input, took)]);
        island.Replace(settled with { Hopper = new WorkshopHopper(input, held + took, choice) });
        return RuleError.None;
    }

    /// Settles the station: ready outputs move into storage up to its room, progress
    /// carries the remainder, and the inputs not yet used stay loaded.
    public static RuleError Collect(IslandState island, ContentRegistry content, uint objectId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);
        if (!island.Objects.TryGetValue(objectId, out var workshop))
        {
            return RuleError.UnknownObject;
        }
        var def = content[workshop.Kind].Workshop;
        if (def is null)
        {
            return RuleError.NotWorkshop;
        }
        // Ready outputs with no room for them in storage: tell the player.
        if (Loaded(content, def, workshop) is (var output, _, _)
            && island.Storage.Room(output) == 0 && Made(content, workshop, def, now) > 0)
        {
            return RuleError.InventoryFull;
        }
        // When some room exists, Settle moves what fits and keeps the rest in progress, so a
        // partial collect still succeeds.
        Settle(island, content, workshop, def, now);
        return RuleError.None;
    }

    /// Raises the station one level: the cost is paid, progress restarts, and waiting
    /// inputs whose tier changes with the level are banked in storage.
    public static RuleError Upgrade(
        IslandState island, ContentRegistry content, uint objectId, DateTimeOffset now,
        Func<int, RuleError>? pay = null)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);
        if (!island.Objects.TryGetValue(objectId, out var workshop))
        {
            return RuleError.UnknownObject;
        }
        var def = content[workshop.Kind].Workshop;
        if (def is null)
        {
            return RuleError.NotWorkshop;
        }
        if (workshop.Level >= def.MaxLevel)
        {
            return RuleError.MaxLevel;
        }
        // The station is also capped by the building level that the island's own level allows.
        if (workshop.Level >= content.Progression.Island(island.Level).MaxBuildingLevel)
        {
            return RuleError.TownHallCap;
        }

        // Settling at the old level first credits outputs made so far at the old interval and
        // tier.
        var settled = Settle(island, content, workshop, def, now);
        // A hopper stays only if its recipe keeps the same tier at the new level.
        var turning = settled.Hopper is { } held
            && RecipeOf(content, def, held) is { } chosen
            && def.TierOf(chosen, settled.Level) == def.TierOf(chosen, settled.Level + 1)
            ? null
            : settled.Hopper;
        // Inputs leaving the hopper must fit in storage before anything is paid.
        if (turning is { } waiting && island.Storage.Room(waiting.Input) < waiting.Count)
        {
            return RuleError.InventoryFull;
        }
        // Cost and coins are those of the target level, and pay is handed on to Payment.Take; a
        // failure returns before any inputs are banked or the level changes.
        var paid = Payment.Take(
            island, content.Resolve(def.CostOf(settled.Level + 1)), def.CoinsOf(settled.Level + 1), pay);
        if (paid != RuleError.None)
        {
            return paid;
        }
        if (turning is not null)
        {
            // ForceAdd follows the room check above, which already confirmed that the banked
            // inputs fit.
            island.Storage.ForceAdd(turning.Input, turning.Count);
        }

        // Progress restarts at the new level, and a hopper whose tier changed leaves, since its
        // inputs no longer match the recipe's input at the new tier.
        island.Replace(ProducerRules.WithProgress(settled, TimeSpan.Zero, now) with
        {
            Level = settled.Level + 1,
            Hopper = turning is null ? settled.Hopper : null,
        });
        // Experience is granted only after payment succeeded and the new level is stored.
        island.AddCraftingXp(content.Progression.UpgradeXp);
        return RuleError.None;
    }

    /// What the card reads: the ready outputs, and the inputs still waiting in the hopper.
    public static (ItemStack Output, ItemStack Waiting) Contents(
        ContentRegistry content, PlacedObject workshop, WorkshopDef def, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(workshop);
        // Made is capped by the inputs on hand, so the waiting count is the hopper less the inputs
        // those outputs will use: 7 loaded at ratio 2 with 2 made shows 3 waiting. Without a
        // resolvable cycle, no output shows and the whole hopper counts as waiting.
        return Loaded(content, def, workshop) is (var output, _, _)
            ? (new ItemStack(output, Made(content, workshop, def, now)),
                new ItemStack(workshop.Hopper!.Input, workshop.Hopper.Count - Made(content, workshop, def, now) * def.Ratio))
            : (default, workshop.Hopper is { } hopper ? new ItemStack(hopper.Input, hopper.Count) : default);
    }

    /// What the recorded cycle produces, or <c>null</c> without a loaded cycle the content
    /// still knows.
    private static (ItemId Output, TimeSpan Interval, int Capacity)? Loaded(
        ContentRegistry content, WorkshopDef def, PlacedObject workshop)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(def);
        // A hopper from another tier, or one whose recipe or output the content no longer
        // resolves, yields null, so the station makes nothing until it is reloaded.
        if (workshop.Hopper is { } hopper
            && RecipeOf(content, def, hopper) is { } recipe
            && InputOf(content, def, recipe, workshop.Level) == hopper.Input
            && OutputOf(content, def, recipe, workshop.Level) is { } output)
        {
            var tier = def.TierOf(recipe, workshop.Level);
            // Capacity is the smaller of the chest size and the whole cycles the hopper can feed:
            // a chest of 10 with 7 inputs at ratio 2 gives 3.
            return (output, def.Interval(workshop.Level, tier),
                Math.Min(def.Capacity(workshop.Level, tier), hopper.Count / def.Ratio));
        }
        return null;
    }

    /// Moves ready outputs into storage up to its current room, progress carries any
    /// remaining cycles, and only consumed inputs leave the hopper.
    private static PlacedObject Settle(
        IslandState island, ContentRegistry content,
        PlacedObject workshop, WorkshopDef def, DateTimeOffset now)
    {
        var elapsed = ProducerRules.Progress(workshop, now);
        var progressSince = now - elapsed;

        // A station with no cycle has any running progress cleared, so idle time doesn't count
        // once it is loaded; when progress is already zero, nothing is written.
        if (Loaded(content, def, workshop) is not var (output, interval, capacity))
        {
            if (progressSince == now)
            {
                return workshop;
            }
            var idle = ProducerRules.WithProgress(workshop, TimeSpan.Zero, now);
            island.Replace(idle);
            return idle;
        }

        var room = island.Storage.Room(output);
        // Storage room is the limit, so outputs that don't fit stay as whole cycles in the new
        // progress.
        var result = IdleProduction.Collect(progressSince, now, interval, capacity, room);
        // With nothing moved and the timer unchanged, the object is returned as is and nothing is
        // written.
        if (result.NewSince == progressSince && result.Collected == 0)
        {
            return workshop;
        }

        island.Storage.TryAdd(output, result.Collected);
        // Each output used Ratio inputs, so collecting 2 at ratio 3 from 7 leaves 1.
        var left = workshop.Hopper!.Count - result.Collected * def.Ratio;
        // Progress becomes the time since the collect's new start, which carries any partial cycle
        // and any whole cycles left uncollected.
        var settled = ProducerRules.WithProgress(workshop, now - result.NewSince, now) with
        {
            // An empty hopper clears its remembered choice with it.
            Hopper = left > 0 ? workshop.Hopper with { Count = left } : null,
        };
        island.Replace(settled);
        return settled;
    }

    /// Tier <paramref name="tier"/> of a chained line's <paramref name="first"/> form; tiers
    /// below one and unknown items have none.
    private static ItemId? InTier(ContentRegistry content, string first, int tier)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Tiers below one give null without a lookup.
        return tier >= 1 && content.TryGetItem(first, out var root) ? content.InTier(root, tier) : null;
    }
}
