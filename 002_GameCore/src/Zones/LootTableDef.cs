using System.Collections.Generic;

namespace Game.Core.Zones;

/// <param name="Gear">Optional independent rolls for randomized gear instances (GEAR-016). Each entry is
///     a separate chance gate that can award several instances of one equipment piece; rolled first,
///     before theme/craft/resource rolls.</param>
public sealed record LootTableDef(string Id, IReadOnlyList<LootRollDef> Rolls, LootGearDef? Gear);
