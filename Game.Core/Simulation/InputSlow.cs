/*
 * Gives the factor an input's movement is scaled by: 1 − Share inside the inclusive range (0.75
 * for a share of 0.25), otherwise 1.
 */
namespace Game.Core.Simulation;

/// <summary>A movement input slowed by the island: how much of it was cut, and over which inputs.</summary>
public readonly record struct InputSlow(uint First, uint Last, float Share)
{
    public float FactorAt(uint sequence) => Share > 0 && sequence >= First && sequence <= Last
        ? 1f - Share
        : 1f;
}
