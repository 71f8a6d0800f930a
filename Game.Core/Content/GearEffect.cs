/*
 * Pairs a gear effect's label, lowered effect and value with init-only Entry, Element and Mastery
 * settings; Entry defaults to -1.
 */
namespace Game.Core.Content;

/// <summary>
/// One gear piece's effect entry: a display label, the <see cref="EffectDef"/> it lowers to, and the
/// declared value that entry carries.
/// </summary>
public sealed record GearEffect(
    string Label,
    EffectDef Effect,
    double Value)
{
    public int Entry { get; init; } = -1;

    public int Element { get; init; }

    public bool Mastery { get; init; }
}
