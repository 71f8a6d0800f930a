/*
 * Records hold item content as immutable data: ItemDef takes core fields in its constructor and
 * optional extras as init-only properties. Only CoinCost computes anything, turning a level into a
 * price.
 */
using System;
using Game.Core.Progression;

namespace Game.Core.Content;

/// <summary>A timed speed boost.</summary>
public sealed record BoostDef(int Speed, TimeSpan Duration);

/// <summary>A skill level gate.</summary>
public sealed record SkillRequirement(Skill Skill, int Level);

/// <summary>A named-collection tier gate.</summary>
public sealed record CollectionRequirement(string Collection, int Tier);

/// <summary>A coin cost that grows geometrically with the level bought.
/// Levels below the first level cost 0 coins; level i costs Base * Factor^(i - FirstLevel).</summary>
/// <example>CoinCost(Base: 1000, Factor: 1.1, FirstLevel: 60): levels 1-59 free.</example>
public sealed record CoinCost(int Base, decimal Factor, int FirstLevel)
{
	/// <summary>
	/// Levels below FirstLevel return 0 before any growth is computed. The decimal result is
	/// rounded half away from zero, and the cast to int throws OverflowException past int range.
	/// With Base 1000, Factor 1.1 and FirstLevel 60, level 61 costs 1100.
	/// </summary>
	public int CostOf(int level)
		=> level < FirstLevel ? 0 : (int)decimal.Round(Base * Growth.Pow(Factor, level - FirstLevel), MidpointRounding.AwayFromZero);
}

/// <summary>
/// A potion's effects: an instant heal, a mend over time and a timed stat change.
/// </summary>
public sealed record PotionDef(double Heal = 0, double Mend = 0, float MendSeconds = 0, StatKind Stat = StatKind.Health, double Value = 0, float Seconds = 0);

/// <summary>An item definition.</summary>
public sealed record ItemDef(string Id, string Name, ItemKind Kind, int MaxStack = int.MaxValue, GearDef? Gear = null, bool Bound = false, BoostDef? Boost = null)
{
	/// <summary>
	/// Init properties that are never set keep 0 or null, so object initializers name only what an
	/// item uses.
	/// </summary>
	public int Tier { get; init; }

	public string? TierOf { get; init; }

	public string? CompressedFrom { get; init; }

	public string? ReplacedBy { get; init; }

	public int LegacyTier { get; init; }

	public int Exp { get; init; }

	public PotionDef? Potion { get; init; }
}
