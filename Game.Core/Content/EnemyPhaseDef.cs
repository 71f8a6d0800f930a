namespace Game.Core.Content;

/// <summary>One stage of a boss's life, entered once health has fallen that far.</summary>
/// <param name="HealthBelow">The health fraction this phase begins under (1 down to above 0).</param>
/// <param name="Attacks">The swings available in this phase, as indices into the boss's <see cref="EnemyDef.Attacks"/>.</param>
public sealed record EnemyPhaseDef(float HealthBelow, IReadOnlyList<int> Attacks);
