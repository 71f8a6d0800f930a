/*
 * Describes one gear drop entry: a chance gate, the item ids to draw from, and optional rarity
 * weight tables in which a weight's index is the rarity. Weapon entries use their own weight table
 * when one is set and otherwise share the general one. RaritiesOf turns the chosen table into the
 * rarities an entry can generate.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Zones;

/// <param name="Chance">Per-entry chance gate in the same 0..1 data space as every loot percent in
///     content: 1 = guaranteed, 0 = never. Combat converts authored `%` to this via /100.</param>
/// <param name="Items">Item ids to draw from; empty = no gear this entry.</param>
public sealed record LootGearDef(double Chance, IReadOnlyList<string> Items,
    IReadOnlyList<int>? RarityWeights = null, IReadOnlyList<string>? Sets = null,
    IReadOnlyList<string>? Weapons = null)
{
    /// <summary>Weights for Weapons entries (R1..R12); null = use RarityWeights. Each table authors its own weapon odds.</summary>
    public IReadOnlyList<int>? WeaponRarityWeights { get; init; }

    /// <summary>Rarity weights for the entry kind: weapon entries may author their own.</summary>
    public IReadOnlyList<int>? WeightsOf(bool weapon) => weapon ? WeaponRarityWeights ?? RarityWeights : RarityWeights;
    /// <summary>Rarities a gear entry may generate — by the author's weight table; weapon entries may
    ///     author their own weights. Null or empty table = none.</summary>
    public IEnumerable<int> RaritiesOf(bool weapon)
    {
        // Only weapon entries consider WeaponRarityWeights; other entries always read
        // RarityWeights.
        IReadOnlyList<int>? w = WeightsOf(weapon);
        // Yields the indices with a positive weight, so [0, 5, 0, 2] yields 1 and 3, while a null
        // or empty table yields nothing.
        return w == null || w.Count <= 0 ? Enumerable.Empty<int>() : Enumerable.Range(0, w.Count).Where(r => w[r] > 0);
    }
}
