/*
 * Weapon effect rows fill a rolled value into their text, with the same number formatting in every
 * culture.
 */
using System.Globalization;
using Game.Core.Progression;
namespace Game.Core.Content;
public sealed record WeaponEffectDef(
	string Id,
	string Name,
	int Element,
	WeaponEffectSlot Slot,
	string Text,
	ValueRange Range,
	bool Mastery)
{
	public EffectDef? Effect { get; init; }
	public WeaponModDef? Mod { get; init; }
	public bool Set { get; init; }
	/// <summary>The row's text with the value filled in, formatted the
	/// same way in every culture.</summary>
	public string TextAt(double value)
		=> string.Format(CultureInfo.InvariantCulture,
			Text,
			Format(value));
	/// <summary>
	/// At most one decimal, with a trailing zero dropped: 2.0 gives "2" and 2.46 gives "2.5".
	/// </summary>
	public static string Format(double value) => value.ToString("0.#",
		CultureInfo.InvariantCulture);
}
