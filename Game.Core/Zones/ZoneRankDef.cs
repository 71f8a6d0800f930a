namespace Game.Core.Zones;

/// <summary>
/// One authored rank above a tier's own line, given its own name: the level an enemy may stand at and how
/// far each of its three multipliers climbs from the tier's own values, in ranks, linearly.
/// </summary>
/// <remarks>
/// <para>
/// A rank is a level, not a range and not a rate, and each authored one is override-once state - the
/// levels a tier's foes may stand at are complete in the ladder itself and a mod names only the one it
/// changes. The ladder is partial on purpose: it names the
/// <em>extreme</em> ranks and leaves the interior to the keeper, so a tier's foes stand at an authored
/// level or, when the ladder names none, at the tier's own line. The combat level is the monster's one
/// clock - role, rewards, and the dungeon driver are all read off it - so the sampler fits the
/// instantiated level into the member the keeper wrote rather than stamping the band's own.
/// </para>
/// <para>
/// The three multipliers climb linearly the same way a band's do, but the two do not share a direction:
/// a tier's own line climbs <em>steeply</em> rather than steepening (there is no per-level cost to be
/// gated at high ranks), so a band's steepening multiplier cannot be named here - it stays on the band.
/// </para>
/// </remarks>
/// <param name="Tier">The tier this rank belongs to.</param>
/// <param name="CombatLevel">The rank's target combat level - the level an enemy may stand at, and the firmest invariant (the deepest rank names the tier's cap).</param>
/// <param name="Health">The tier's health multiplier at this rank - what this rank <em>adds</em> over the tier's own value.</param>
/// <param name="Damage">The tier's damage multiplier at this rank - what this rank adds over the tier's own value.</param>
/// <param name="Experience">The tier's experience multiplier at this rank - what this rank adds over the tier's own value.</param>
public sealed record ZoneRankDef(int Tier, int CombatLevel, float Health, float Damage, float Experience);
