namespace Game.Core.Presentation;

/// <summary>
/// One row of the ability inspector: an ability's key, name, damage, crit and cooldown.
/// </summary>
public readonly record struct AbilityRow(string Key, string Name, int Damage, int Crit, string Cooldown);
