/*
 * Turns a combatant's equipment effects and held buffs into combat numbers. Against folds held
 * buffs and Always buff effects into a stat sheet. DamageBonus and Penetration sum the matching
 * effects for each hit. Fire handles the other triggers: it sets per-effect cooldowns in
 * owner.EffectReady and starts or stacks buffs through Start. Every path gates each effect with
 * Holds, and Expire must run as ticks pass, because Against counts every held buff.
 */
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Progression;

namespace Game.Core.Combat;

/// <summary>
/// What effect definitions turn into in combat: held buffs on one's own stat sheet, and the
/// damage bonus and penetration per hit (see <see cref="CombatMath"/>).
/// </summary>
public static partial class CombatEffects
{
    /// <summary>
    /// Whether the definition's conditions hold: the owner's health threshold, the target's health
    /// threshold and the target's status.
    /// </summary>
    public static bool Holds(EffectDef effect, Combatant owner, Combatant? target, IReadOnlyList<ElementDef> elements) =>
        HoldsOnOwner(effect, owner)
        && (
            effect.TargetHealthBelow <= 0
                || target is not null && target.Health < target.MaxHealth * effect.TargetHealthBelow
        )
        && (
            effect.TargetStatus is not { } status
            || target is not null && HasStatus(target, status, elements)
        );

    /// <summary>
    /// Whether the target carries the status: an element's index asks for that element's effect
    /// (Burn, Chill, Sunder), AnyStatus for any of them, and LowHealthTarget names no status.
    /// </summary>
    public static bool HasStatus(Combatant target, int status, IReadOnlyList<ElementDef> elements) => status switch
    {
        EffectDef.LowHealthTarget => true,
        EffectDef.AnyStatus => target.Burning is not null || target.Chill > 0 || target.Sunder > 0,
        _ when status >= 0 && status < elements.Count => elements[status].Effect switch
        {
            ElementEffect.Burn => target.Burning is not null,
            ElementEffect.Chill => target.Chill > 0,
            ElementEffect.Sunder => target.Sunder > 0,
            _ => false,
        },
        _ => false,
    };

    /// <summary>
    /// <see cref="Holds"/>' owner condition alone: the holder's own health below the definition's threshold.
    /// </summary>
    public static bool HoldsOnOwner(EffectDef effect, Combatant owner)
    {
        ArgumentNullException.ThrowIfNull(effect);
        ArgumentNullException.ThrowIfNull(owner);
        // HealthBelow is a fraction of the bar, and zero or less turns the condition off. For
        // example, 0.5 with MaxHealth 200 holds only while Health is below 100.
        return effect.HealthBelow <= 0 || owner.Health < owner.MaxHealth * effect.HealthBelow;
    }

    /// <summary>The holder's sheet against a target: held buffs and the Always buffs whose conditions hold, attack speed capped by <see cref="Combatant.SpeedCap"/> (or the base, if higher).</summary>
    public static StatSheet Against(Combatant owner, Combatant? target, IReadOnlyList<ElementDef> elements)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var sheet = owner.Stats;
        foreach (var buff in owner.Buffs)
        {
            // Each buff adds its Value times its Stacks, so a buff of 5 at three stacks adds 15.
            sheet = sheet.Add(new StatAmount(buff.Stat, buff.Value * buff.Stacks));
        }

        // Always buff effects are added here with the gear's Value, without becoming held buffs.
        // Other triggers reach the sheet only through the buffs that Start creates.
        foreach (var gear in owner.Effects)
        {
            if (
                gear.Effect is
                    {
                        Trigger: EffectTrigger.Always,
                        Outcome: EffectOutcome.Buff,
                    } buff
                && Holds(buff, owner, target, elements)
            )
            {
                sheet = sheet.Add(new StatAmount(buff.Stat, gear.Value));
            }
        }

        // Attack speed may not exceed the larger of the base speed and SpeedCap. With base 2 and
        // cap 50, a buffed 60 becomes 50. With base 60 buffed to 70, the result is 60, so buffs
        // never lift it past a base that already exceeds the cap.
        return sheet with { AttackSpeed = Math.Min(sheet.AttackSpeed, Math.Max(owner.Stats.AttackSpeed, owner.SpeedCap)) };
    }

    /// <summary>The holder's flat damage bonus against a target.</summary>
    public static double DamageBonus(Combatant owner, Combatant? target, IReadOnlyList<ElementDef> elements)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // This is a plain sum of every DamageBonus effect whose conditions hold, and it is zero
        // when none holds.
        var bonus = 0d;
        foreach (var gear in owner.Effects)
        {
            if (
                gear.Effect.Outcome == EffectOutcome.DamageBonus
                && Holds(gear.Effect, owner, target, elements)
            )
            {
                bonus += gear.Value;
            }
        }

        return bonus;
    }

    /// <summary>The holder's Penetration against a target.</summary>
    public static double Penetration(Combatant owner, Combatant? target, IReadOnlyList<ElementDef> elements)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // This sums the matching Penetration values the same way as DamageBonus.
        var pierced = 0d;
        foreach (var gear in owner.Effects)
        {
            if (
                gear.Effect.Outcome == EffectOutcome.Penetration
                && Holds(gear.Effect, owner, target, elements)
            )
            {
                pierced += gear.Value;
            }
        }

        return pierced;
    }

    /// <summary>Fires every ready <paramref name="trigger"/> definition of the holder's effects: heal
    /// amounts summed and returned, buffs started or stacked, each gated by its cooldown. The indices of
    /// the definitions that fired are added to <paramref name="fired"/>.</summary>
    public static double Fire(
        Combatant owner,
        EffectTrigger trigger,
        Combatant? target,
        uint tick,
        IReadOnlyList<ElementDef> elements,
        AbilitySlot? slot = null,
        List<int>? fired = null
    )
    {
        ArgumentNullException.ThrowIfNull(owner);
        var healing = 0d;
        var gear = owner.Effects;
        for (var index = 0; index < gear.Count; index++)
        {
            var effect = gear[index].Effect;
            var value = gear[index].Value;
            // Always effects never fire here, since Against applies them continuously. An effect
            // whose tick is below its EffectReady entry is still cooling down. For OnAbility, a
            // definition tied to one ability is skipped only when a specific non-Basic slot
            // differs from it; a null or Basic slot lets every OnAbility definition through.
            if (
                effect.Trigger != trigger
                || trigger == EffectTrigger.Always
                || tick < owner.EffectReady[index]
                || trigger == EffectTrigger.OnAbility && slot is not (null or AbilitySlot.Basic)
                    && effect.Ability is { } ability && ability != slot
                || !Holds(effect, owner, target, elements)
            )
            {
                continue;
            }

            // The cooldown starts as soon as an effect fires, whatever its outcome. Outcomes other
            // than Heal and Buff still use it up and are still reported in fired.
            owner.EffectReady[index] = tick + CombatRules.Ticks(effect.Cooldown);
            fired?.Add(index);
            switch (effect.Outcome)
            {
                case EffectOutcome.Heal:
                    // A mastery heal is multiplied by the factor CombatRules derives from the
                    // owner's Mastery.
                    healing += gear[index].Mastery ? value * CombatRules.MasteryFactor(owner.Mastery) : value;
                    break;
                case EffectOutcome.Buff:
                    Start(owner, index, effect, value, tick);
                    break;
            }
        }

        return healing;
    }

    /// <summary>Held buffs whose time has run out.</summary>
    public static void Expire(Combatant owner, uint tick)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // A buff counts until, but not including, its Until tick. One started at tick 10 with
        // Until 11 is removed when Expire runs at tick 11.
        owner.Buffs.RemoveAll(buff => tick >= buff.Until);
    }

    private static void Start(Combatant owner, int effect, EffectDef def, double value, uint tick)
    {
        // Even a zero duration lasts at least one tick.
        var until = tick + Math.Max(1u, CombatRules.Ticks(def.Seconds));
        // Buffs are keyed by effect index, so firing the same effect again refreshes its entry
        // instead of adding another.
        var held = owner.Buffs.FindIndex(buff => buff.Effect == effect);
        if (held < 0)
        {
            owner.Buffs.Add(new Buff(effect, def.Stat, value, 1, until));
            return;
        }

        var current = owner.Buffs[held];
        // Restacking adds one stack up to MaxStacks and resets Until, but keeps the Value recorded
        // at the first start.
        owner.Buffs[held] = current with
        {
            Stacks = Math.Min(def.MaxStacks, owner.Buffs[held].Stacks + 1),
            Until = until,
        };
    }
}
