/*
 * Holds the static definition of one gear piece as an immutable record. Only the level cap and an
 * optional kit label come through the constructor. Every other property is set by object
 * initializers and otherwise defaults to null, zero or an empty stat list.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Core.Progression;

namespace Game.Core.Content;

///  <summary>Gear, single-level: leveling runs up to <c>MaxLevel</c>. Everything
///  beyond the level cap and the kit label is set through initializers.</summary>
public sealed record GearDef(
    int MaxLevel,
    string? Kit = null)
{
    // Equip group — the thing a slot holds.
    public GearSlot Slot { get; init; }
    public string? Piece { get; init; }
    // For <see cref="GearSlot.Weapon"/> only: the kit it fabricates into.
    public WeaponDef? Weapon { get; init; }
    // Inventory rarity tint.
    public int Rarity { get; init; }
    // Resonance element slot; 0 = none.
    public int Element { get; init; }
    // RPG main-stat slots.
    public IReadOnlyList<StatKind> MainStats { get; init; } = System.Array.Empty<StatKind>();
    // Multi-piece set id (0 = standalone).
    public int Set { get; init; }
    // Visible model on the hand, e.g. "sword/41600001".
    public string? Model { get; init; }
    // The kit this piece ascended from.
    public string? WeaponSet { get; init; }
}
