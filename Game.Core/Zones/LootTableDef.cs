using System.Collections.Generic;

namespace Game.Core.Zones;

/// <param name="Gear">Optional independent rolls for randomized gear instances. Each entry is
///     a separate chance gate that can award several instances of one equipment piece; rolled first,
///     before theme/craft/resource rolls.</param>
public sealed record LootTableDef(string Id, IReadOnlyList<LootRollDef> Rolls, LootGearDef? Gear);

/// <param name="Item">The item id dropped.</param>
/// <param name="Chance">The chance it drops, above 0 and at most 1.</param>
/// <param name="Min">The fewest dropped, at least 1.</param>
/// <param name="Max">The most dropped, from Min to 99.</param>
public sealed record LootRollDef(string Item, double Chance, int Min, int Max);
