namespace Game.Core.Zones;

/// <summary>
/// A live tier's own loot – the authored <c>KillLoot</c>, <c>EliteLoot</c>, <c>EventLoot</c> and
/// <c>NodeLoot</c> a rank may replace with its own (<see cref="ZoneRankLootDef"/>).
/// </summary>
/// <remarks>
/// Per <b>tier</b>, never per band: a band's economy is tier-keyed (it owns no loot of its own),
/// so a rank above the ladder names which tier's line it measures against and the loot that tier names
/// unless it replaces it. One gear overlay a refine accumulates – sub-slots union, a named list
/// union-discriminant, and the table's own eligible-key stream (weapons here) last-writer-wins – so the
/// several ranks that reach a tier fold into one table rather than storing a decorated copy each. Null
/// from <c>ContentRegistry.ZoneGearLoot</c> for an unknown tier or one with no ladder.
/// </remarks>
/// <param name="Tier">The tier every table is for.</param>
/// <param name="KillLoot">The table a kill rolls – the tier's <c>KillLoot</c> unless a rank names its own.</param>
/// <param name="EliteLoot">The table an elite kill rolls.</param>
/// <param name="EventLoot">The event-loot (challenge chest) table – the sim and a dungeon dispatch read it.</param>
/// <param name="NodeLoot">The table a gather yields from.</param>
public sealed record ZoneGearLootDef(int Tier, string KillLoot, string EliteLoot, string EventLoot, string NodeLoot);
