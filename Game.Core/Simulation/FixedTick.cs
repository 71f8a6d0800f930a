/*
 * Fixes the shared step at 30 ticks a second; 1f / 30 is float division, so each tick is about
 * 0.0333 s, roughly 33.3 ms.
 */
namespace Game.Core.Simulation;

/// <summary>The rate everything advances at, so both sides step in lockstep.</summary>
public static class FixedTick
{
    public const int Rate = 30;
    public const float Seconds = 1f / Rate;
}
