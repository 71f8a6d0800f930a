/*
 * Holds a piece's rolled main stat, substats and optional resistance.
 */
using Game.Core.Progression;

namespace Game.Core.Island;

public sealed record GearRoll(
    StatAmount? Main,
    IReadOnlyList<StatAmount> Substats)
{
    public StatAmount? Resistance { get; init; }
}
