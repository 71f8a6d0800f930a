/*
 * Works out a producer's state from the raw values on its placed object. Progress turns the time
 * since Since, plus any boost overlap counted at the boost's speed, into effective running time.
 * Stored and Settle pass now minus that time to IdleProduction as a virtual start. Boost, Collect
 * and Upgrade look the object up on the island, check it, and then replace it through
 * WithProgress. WithProgress re-anchors Since so the effective time already earned survives a
 * change of boost or level, and rule failures come back as RuleError values.
 */
using System;
using Game.Core.Content;
using Game.Core.Idle;

namespace Game.Core.Island;

/// <summary>
/// The server's decisions about producers: what they have stored, boosting, collecting and
/// upgrading. Placed objects hold raw values (since, level, boost); the formulas live here.
/// </summary>
public static class ProducerRules
{
    /// <summary>
    /// How much a producer has made that has not been taken yet.
    /// </summary>
    public static int Stored(PlacedObject producer, ProducerDef def, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(producer);
        ArgumentNullException.ThrowIfNull(def);
        // A 2x boost over the last 4 of 10 minutes gives 14 minutes of progress. Production is
        // then counted as if it started 14 minutes before now, at the interval and capacity of the
        // current level.
        return IdleProduction.Stored(now - Progress(producer, now), now, def.Interval(producer.Level), def.Capacity(producer.Level));
    }

    /// <summary>The raw item a producer makes at that level's tier (<see cref="ProducerDef.TierOf"/>).</summary>
    public static ItemId OutputOf(ContentRegistry content, ProducerDef def, int level)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(def);
        // A missing tier throws rather than returning an error, and Collect and Upgrade let that
        // exception through.
        return content.InTier(content.Item(def.Output), def.TierOf(level))
            ?? throw new InvalidOperationException($"'{def.Output}' has no tier {def.TierOf(level)}.");
    }

    /// <summary>
    /// The producer's boost while <paramref name="now"/> is within it; <see langword="null"/> once
    /// it has run out.
    /// </summary>
    public static ProducerBoost? ActiveBoost(PlacedObject producer, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(producer);
        // At exactly Until the boost already counts as over. An ended boost is left on the object,
        // so Progress still credits its overlap.
        return producer.Boost is { } boost && now < boost.Until ? boost : null;
    }

    /// <summary>
    /// How long the producer has been making things, boosted time counting at its speed.
    /// <para>
    /// Only the overlap of the boost with the time since <see cref="PlacedObject.Since"/>, up to
    /// <paramref name="now"/>, is counted at the boosted rate.
    /// </para>
    /// </summary>
    internal static TimeSpan Progress(PlacedObject producer, DateTimeOffset now)
    {
        var elapsed = now - producer.Since;
        if (producer.Boost is not { } boost)
        {
            return elapsed;
        }

        // The overlap runs from the later of From and Since to the earlier of Until and now, and
        // it is added Speed - 1 more times. With Since 60 minutes ago and a 3x boost over 10 of
        // those minutes, progress is 60 + 10 × 2 = 80 minutes. A boost wholly before Since or
        // after now adds nothing.
        var from = boost.From > producer.Since ? boost.From : producer.Since;
        var until = boost.Until < now ? boost.Until : now;
        return until > from ? elapsed + ((until - from) * (boost.Speed - 1)) : elapsed;
    }

    /// <summary>
    /// <paramref name="producer"/> anchored so that <see cref="Progress"/> at <paramref name="now"/> is
    /// <paramref name="progress"/>; the running boost's <see cref="ProducerBoost.From"/> is dated to the
    /// same instant, so time counted at the boosted rate is neither lost nor counted twice.
    /// </summary>
    internal static PlacedObject WithProgress(PlacedObject producer, TimeSpan progress, DateTimeOffset now) => producer with
    {
        Since = now - progress,
        Boost = ActiveBoost(producer, now) is { } active ? active with { From = now } : null,
    };

    /// <summary>
    /// Uses one boost item from the storage on a producer or workshop.
    /// <para>
    /// A boost of the same speed as the running one starts when the running one ends; one of a
    /// different speed replaces it from now.
    /// </para>
    /// <para>
    /// The progress recorded so far is settled first, so what the current boost was worth is kept.
    /// </para>
    /// </summary>
    public static RuleError Boost(IslandState island, ContentRegistry content, uint objectId, ItemId item, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.Objects.TryGetValue(objectId, out var producer))
        {
            return RuleError.UnknownObject;
        }

        // Producers and workshops can be boosted; nothing else.
        if (content[producer.Kind] is { Producer: null, Workshop: null })
        {
            return RuleError.NotProducer;
        }
        // Ids at or past the item count are turned away before content[item] looks one up.
        if (item.Value >= content.Items.Count)
        {
            return RuleError.UnknownItem;
        }
        if (content[item].Boost is not { } boost)
        {
            return RuleError.NotABoost;
        }
        // Every check that can fail comes before the item is taken. After this line nothing
        // returns an error, so a removed item is never spent without a boost.
        if (!island.Storage.TryRemove([new ItemStack(item, 1)]))
        {
            return RuleError.MissingResources;
        }

        var active = ActiveBoost(producer, now);
        // With a 2x boost ending in 5 minutes, another 2x of 10 minutes ends in 15 minutes. A 3x
        // of 10 minutes ends in 10 minutes, and the rest of the 2x is dropped. With no active
        // boost, active?.Speed is null and compares unequal, so the new boost starts now.
        var from = active?.Speed == boost.Speed ? active.Until : now;
        // Settling first bakes the old boost's earned time into Since, because Progress reads only
        // one boost; the new boost then counts from now.
        island.Replace(WithProgress(producer, Progress(producer, now), now) with
        {
            Boost = new ProducerBoost(now, from + boost.Duration, boost.Speed)
        });

        return RuleError.None;
    }

    /// <summary>
    /// Takes what the producer has made since it was last collected, as much as the storage has
    /// room for.
    /// </summary>
    public static RuleError Collect(IslandState island, ContentRegistry content, uint objectId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.Objects.TryGetValue(objectId, out var producer))
        {
            return RuleError.UnknownObject;
        }
        if (content[producer.Kind] is not { Producer: { } def })
        {
            return RuleError.NotProducer;
        }
        var item = OutputOf(content, def, producer.Level);

        // Refused only when something is waiting and there is no room at all for it.
        if (island.Storage.Room(item) == 0 && Stored(producer, def, now) > 0)
        {
            return RuleError.InventoryFull;
        }

        Settle(island, content, producer, def, now);
        return RuleError.None;
    }

    /// <summary>
    /// Moves what the producer has made into the storage, at most the room left there, and
    /// reanchors the producer at the point <see cref="IdleProduction.Collect"/> settled to, so
    /// progress towards the next unit is kept.
    /// </summary>
    private static (PlacedObject Producer, int Collected) Settle(IslandState island, ContentRegistry content, PlacedObject producer, ProducerDef def, DateTimeOffset now)
    {
        var item = OutputOf(content, def, producer.Level);

        // The instant the producer would have started from without any boost.
        var since = now - Progress(producer, now);
        // The room for the output item is passed as the limit, and the result gives both the
        // amount taken and where the new start falls.
        var result = IdleProduction.Collect(since, now, def.Interval(producer.Level), def.Capacity(producer.Level), island.Storage.Room(item));
        island.Storage.TryAdd(item, result.Collected);

        island.Collect(item, result.Collected);
        // When the start did not move, the object is left as it is and the boost keeps its From.
        if (result.NewSince == since)
        {
            return (producer, result.Collected);
        }

        // If the start moved forward by 30 of 35 minutes of progress, the producer keeps 5 minutes
        // towards its next unit.
        var updated = WithProgress(producer, now - result.NewSince, now);
        island.Replace(updated);
        return (updated, result.Collected);
    }

    /// <summary>
    /// Raises a producer by one level, within its own maximum and the town hall's cap.
    /// </summary>
    /// <remarks>
    /// What is over is collected first, the same as <see cref="Collect"/>; progress towards the next
    /// unit then starts again at the new level.
    /// <para>
    /// <paramref name="pay"/> is passed on to <see cref="Payment.Take"/> with the materials and coins for
    /// the next level; when paying fails, its error is returned and the level stays.
    /// </para>
    /// </remarks>
    public static RuleError Upgrade(IslandState island, ContentRegistry content, uint objectId, DateTimeOffset now, Func<int, RuleError>? pay = null)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.Objects.TryGetValue(objectId, out var producer))
        {
            return RuleError.UnknownObject;
        }
        if (content[producer.Kind] is not { Producer: { } def })
        {
            return RuleError.NotProducer;
        }
        // The producer's own maximum is checked before the town hall cap, so MaxLevel is reported
        // when both apply.
        if (producer.Level >= def.MaxLevel)
        {
            return RuleError.MaxLevel;
        }

        // The town hall's cap on building levels.
        if (producer.Level >= content.Progression.Island(island.Level).MaxBuildingLevel)
        {
            return RuleError.TownHallCap;
        }

        // Output is collected before payment and stays collected when payment fails. The settled
        // object returned here is the one that gets upgraded.
        var (settled, _) = Settle(island, content, producer, def, now);

        var cost = content.Resolve(def.CostOf(settled.Level + 1));
        var coins = def.CoinsOf(settled.Level + 1);

        var error = Payment.Take(island, cost, coins, pay);
        if (error != RuleError.None)
        {
            return error;
        }

        // Progress restarts at zero for the new level, dropping any partial unit, while a running
        // boost is kept from now. Crafting XP is given only once payment has succeeded.
        island.Replace(WithProgress(settled, TimeSpan.Zero, now) with { Level = settled.Level + 1 });
        island.AddCraftingXp(content.Progression.UpgradeXp);

        return RuleError.None;
    }
}
