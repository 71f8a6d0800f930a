/*
 * The combat numbers shared by the client and the server: seconds to ticks at the fixed rate,
 * the mastery multiplier on mastery-scaled effects, and an ability's cast and cooldown in ticks.
 * Attack speed is a percent, as on the stat sheet: 25 makes cooldowns 1.25 times as fast.
 */
using Game.Core.Content;
using Game.Core.Simulation;

namespace Game.Core.Combat;

/// <summary>Tick arithmetic and the mastery curve.</summary>
public static class CombatRules
{
    /// <summary>The mastery at which mastery-scaled effects are half again as strong.</summary>
    public const double HalfMastery = 1000;

    /// <summary>Whole ticks in a span of seconds, rounded up, so a short cooldown still waits a tick.</summary>
    public static uint Ticks(float seconds) =>
        seconds <= 0f ? 0u : (uint)MathF.Ceiling(seconds * FixedTick.Rate - 1e-4f);

    /// <summary>The multiplier for mastery-scaled effects: 1 at no mastery, rising towards 2.</summary>
    public static double MasteryFactor(double mastery) =>
        mastery <= 0 ? 1 : 1 + mastery / (mastery + HalfMastery);

    /// <summary>An ability's cooldown in ticks, shortened by attack speed; never below one tick.</summary>
    public static uint CooldownTicks(AbilityDef ability, double attackSpeed) =>
        Math.Max(1u, Ticks(ability.CooldownSeconds / (float)(1 + Math.Max(0, attackSpeed) / 100)));

    /// <summary>An ability's cast time in ticks.</summary>
    public static uint CastTicks(AbilityDef ability) => Ticks(ability.CastSeconds);
}
