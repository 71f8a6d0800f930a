/*
 * Weapon definitions: a base attack range plus an optional secondary that rolls one stat's amount
 * from its own range.
 */
using Game.Core.Progression;

namespace Game.Core.Content;
/// <summary>A gun's own numbers.</summary>
public sealed record WeaponDef(
	ValueRange Attack)
{
	/// <summary>The gun's secondary: the stat it gives, and the range
	/// its roll picks the amount from.</summary>
	public WeaponSecondary? Secondary { get; init; }
}
public sealed record WeaponSecondary(
	StatKind Stat,
	ValueRange Range);
