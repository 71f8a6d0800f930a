/*
 * Names the two sides a combatant fights on, stored as one byte.
 */
namespace Game.Core.Combat;

/// <summary>Which side a combatant fights on.</summary>
public enum CombatTeam : byte
{
    Players,
    Enemies,
}
