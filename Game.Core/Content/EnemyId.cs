namespace Game.Core.Content;

/// <summary>What an enemy is, by its place in the registry, the same everywhere it is said.</summary>
/// <param name="Value">Which enemy it is.</param>
public readonly record struct EnemyId(ushort Value);
