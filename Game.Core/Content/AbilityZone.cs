/*
 * Record of a ground effect's duration, tick interval, multiplier and optional effects, with fixed
 * upper bounds for several of them.
 */
namespace Game.Core.Content;

/// <summary>Long effects an ability leaves on the ground: slow, healing, pull, burst, damage over time.</summary>
public sealed record AbilityZone(float Seconds, float Interval, double Multiplier, double Slow = 0, double Heal = 0,
    double Pull = 0, double Burst = 0, int Venom = 0, int Shots = 0)
{
    /// <summary>
    /// The constructor accepts any value; these bounds are not checked here.
    /// </summary>
    public const int MaxShots = 5;
    public const double MaxPull = 5;
    public const int MaxVenom = 5;
    public const float MaxSeconds = 30;
    public const double MaxHeal = 10;
}
