namespace Game.Core.Presentation;

/// <summary>
/// One row of a dice-roll display: a label, its value, its range, and the position
/// of the value within that range.
/// </summary>
public readonly record struct RollRow(string Label, string Value, string Range, double Position);
