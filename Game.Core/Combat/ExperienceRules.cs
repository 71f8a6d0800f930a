/*
 * A skill's experience curve. Advancing from level n takes First × n^Power × Growth^(n-1)
 * experience, rounded to a multiple of Multiple (never below it); MaxLevel 0 leaves the levels
 * uncapped. The unit curve (1, 1, 1, 1, 0) takes n experience to leave level n.
 */
namespace Game.Core.Combat;

/// <summary>A level reached on a curve.</summary>
public readonly record struct CombatLevel(int Level);

/// <summary>The experience each level takes, and the level a total reaches.</summary>
public sealed record ExperienceRules(double First, double Power, double Growth, int Multiple, int MaxLevel)
{
    /// <summary>Experience to advance from <paramref name="level"/> to the next.</summary>
    public long Need(int level)
    {
        var step = Math.Max(1, Multiple);
        var raw = First * Math.Pow(Math.Max(1, level), Power) * Math.Pow(Growth, Math.Max(0, level - 1));
        return (long)Math.Min(long.MaxValue / 2, Math.Max(step, Math.Round(raw / step, MidpointRounding.AwayFromZero) * step));
    }

    /// <summary>The level a total of experience reaches, starting at 1.</summary>
    public CombatLevel LevelOf(long xp)
    {
        var level = 1;
        while ((MaxLevel <= 0 || level < MaxLevel) && xp >= Need(level))
        {
            xp -= Need(level);
            level++;
        }
        return new CombatLevel(level);
    }
}
