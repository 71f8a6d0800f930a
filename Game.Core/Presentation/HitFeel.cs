/*
 * Chooses how long a hit freezes both sides and gives the rise-and-fade curve that HitReaction
 * uses for its lean and push.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Protocol;

namespace Game.Core.Presentation;

/// <summary>How a hit reads: the time both sides stop for it.</summary>
public static class HitFeel
{
    /// <summary>The stop for a light ability.</summary>
    public const double LightSeconds = 0.06;

    /// <summary>The stop for any other hit.</summary>
    public const double HitSeconds = 0.10;

    /// <summary>The stop for a kill.</summary>
    public const double KillSeconds = 0.13;

    /// <summary>How many times the ability's damage a hit has to deal to count as heavy.</summary>
    public const float HeavyShare = 1.5f;

    /// <summary>Whether the ability is one of the light ones: its cooldown is under a second.</summary>
    public static bool IsLight(AbilityDef ability)
    {
        return ability is not null && ability.CooldownSeconds < 1.0f;
    }

    /// <summary>Whether the hit dealt more than one and a half times the ability's damage at that attack.</summary>
    public static bool IsHeavy(AbilityDef? ability, int amount, double attack)
    {
        // The hit is measured against the ability's damage at this attack: with DamageAt at 100, a
        // hit of 151 is heavy and a hit of 150 is not.
        return ability is not null && amount > HeavyShare * ability.DamageAt(attack);
    }

    /// <summary>Whether a number is a tick rather than a hit.</summary>
    public static bool IsTick(DamageDealt damage)
    {
        return damage.Tick;
    }

    /// <summary>How long both sides stop for the hit: a kill takes the longest, then a normal hit, then a light one.
    /// The reasons do not add up.</summary>
    public static double StopSeconds(bool light, bool kill)
    {
        // A kill overrides lightness, so a light kill still stops for KillSeconds.
        return kill ? KillSeconds : light ? LightSeconds : HitSeconds;
    }

    /// <summary>A pulse that rises to one at the peak time and then dies away; zero until it starts.</summary>
    public static float Impulse(float seconds, float peak)
    {
        // The curve is x times e to the power (1 − x), with x = seconds / peak. It equals 1 at the
        // peak, about 0.74 at twice the peak, and then fades toward zero.
        return seconds <= 0 ? 0 : seconds / peak * MathF.Exp(1 - seconds / peak);
    }
}
