using Game.Core.Content;

namespace Game.Core.Progression;

/// <summary>
/// What one tier pays out. Authored in JSON as
/// <c>{ "Coins": 10, "Items": [["wood", 25]], "TalentPoint": true }</c>, which the loader reads
/// straight into these properties.
/// <para>
/// Every field is zero/absent by default, so a tier can pay only what it wants: a pure talent-point
/// tier has no <c>Coins</c>, a coin tier has no <c>Items</c>.
/// </para>
/// </summary>
public sealed record CollectionReward(
    int Coins = 0,
    ItemAmount[]? Items = null,
    bool TalentPoint = false,
    double DoubleHarvest = 0);
