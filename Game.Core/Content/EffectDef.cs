/*
 * Holds one triggered effect as a trigger and outcome pair, plus init-only parameters that
 * particular triggers or outcomes use; unset numbers stay at zero, except MaxStacks, which starts
 * at one.
 */
using Game.Core.Progression;

namespace Game.Core.Content;

public sealed record EffectDef(EffectTrigger Trigger, EffectOutcome Outcome)
{
    /// <summary>A target status trigger that matches any status.</summary>
    public const int AnyStatus = -1;

    /// <summary>The sentinel <see cref="TargetStatus"/> a target health trigger carries: it names
    /// no status, because the condition is the target's <see cref="TargetHealthBelow"/>.</summary>
    public const int LowHealthTarget = -2;

    public float Amount { get; init; }

    public AbilitySlot? Ability { get; init; }

    public double HealthBelow { get; init; }

    /// <summary>
    /// Holds null, a status value, or one of the negative sentinels AnyStatus and LowHealthTarget.
    /// </summary>
    public int? TargetStatus { get; init; }

    public double TargetHealthBelow { get; init; }

    public StatKind Stat { get; init; }

    /// <summary>A status outcome's length.</summary>
    public float Seconds { get; init; }

    /// <summary>A status outcome's stack ceiling.</summary>
    public int MaxStacks { get; init; } = 1;

    public float Cooldown { get; init; }
}
