using Game.Core.Progression;

namespace Game.Core.Combat;

/// <summary>
/// A timed modifier on one stat of its holder's sheet: <see cref="Effect"/> is the index of the
/// effect that started it (or <see cref="Potion"/> / <see cref="SetPassive"/>), <see cref="Value"/>
/// is added once per stack until tick <see cref="Until"/>.
/// </summary>
public readonly record struct Buff(
    int Effect,
    StatKind Stat,
    double Value,
    int Stacks,
    uint Until,
    string? Label = null
)
{
    /// <summary>
    /// The <see cref="Effect"/> of drink charges; these are kept when the equipment's effects are reassigned.
    /// </summary>
    public const int Potion = -1;

    /// <summary>
    /// The <see cref="Effect"/> of a set's timed passives.
    /// </summary>
    public const int SetPassive = -2;
}
