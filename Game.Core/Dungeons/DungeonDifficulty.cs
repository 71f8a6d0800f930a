/*
 * One difficulty level's settings, with enemy health and damage scaled linearly by party size.
 */
namespace Game.Core.Dungeons;

using System;

// One row of the difficulty ramp.
public sealed record DungeonDifficulty(
    int Level,
    string Name,
    int EnemiesPerGroup,
    float Health,
    float Damage,
    float Experience,
    float Loot,
    // Multipliers applied per extra player.
    float HealthPerExtraPlayer,
    float DamagePerExtraPlayer,
    double BlueprintChance)
{
    /// <summary>
    /// Counts below one act as one; Health 2, per-player 0.5 and 3 players give 2*(1+0.5*2)=4.
    /// </summary>
    public float HealthFor(int players) =>
        Health * (1f + HealthPerExtraPlayer * (Math.Max(1, players) - 1));

    /// <summary>
    /// Same scaling, using the damage values.
    /// </summary>
    public float DamageFor(int players) =>
        Damage * (1f + DamagePerExtraPlayer * (Math.Max(1, players) - 1));
};
