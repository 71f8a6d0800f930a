/*
 * Immutable records carry the results of the level, ascend and refine previews so that a dialog
 * can show them. StatChange pairs a before and an after text for each displayed line.
 */
using System.Collections.Generic;
using Game.Core.Content;
using Game.Core.Island;

namespace Game.Core.Presentation;

/// <summary>One before→after figure in a preview dialog. Changed is true when the
/// two texts differ.</summary>
public readonly record struct StatChange(string Label, string Before, string After)
{
	/// <summary>
	/// This is an ordinal text comparison, so "10" and "10.0" count as changed.
	/// </summary>
	public bool Changed => Before != After;
}

/// <summary>The outcome of feeding gathered exp into a gear.
/// Before/After snapshot the gear.</summary>
public sealed record LevelPreview(GearItem Before, GearItem After, long Exp, long Wasted,
	int Coins)
{
	/// <summary>
	/// This is the difference between the two snapshots, so a gear going from level 3 to 7 gives 4,
	/// and gear that does not level up gives 0.
	/// </summary>
	public int Levels => After.Level - Before.Level;
}

/// <summary>The outcome of paying the next boundary's bill: the gear after the step,
/// the materials it takes and the crafting level.</summary>
public sealed record AscendPreview(GearItem After, IReadOnlyList<ItemStack> Items,
	int CraftingLevel);

/// <summary>The outcome of a refine: the gear after it and the materials it takes.</summary>
public sealed record RefinePreview(GearItem After, IReadOnlyList<ItemStack> Items);
