/*
 * Describes one rung of a zone's difficulty ladder as an immutable record: its target combat
 * level, its base health, damage and experience multipliers, its monster and node kind pools, how
 * often an elite appears, and the names of the loot tables its kills, elites, events and gathers
 * roll. HealthOf and ExperienceOf turn a floor's anchor numbers into this tier's values by
 * multiplying and rounding; health stays at one or more and experience at zero or more. LootOf
 * takes a loot table that has already been resolved. When the tier names armour sets or rare
 * weapons, it returns a copy whose gear slot carries them, and it uses the content registry only
 * to tell which of the table's weapons are rare. Nothing is mutated: every result is either the
 * input itself or a new record.
 */
namespace Game.Core.Zones;

using Game.Core.Content;

/// <summary>One tier of a zone - its enemies and its gathering nodes.</summary>
/// <remarks>
/// Shared by the regional and across-the-sea families. Pools are gameplay <b>kinds</b>
/// (<see cref="MonsterDef.Kind"/> / <see cref="NodeDef.Kind"/>), not <c>Definition</c> ids: the family's
/// bands (<see cref="ZoneDef"/> / <see cref="SeaDef"/>) name it, so every world and instance reuses the
/// same ladder. Rolls resolve against the <b>instance's</b> <c>ContentPools</c> at run time - the mode
/// (Ironman's) catalogue, or a catalogue a modder built - so the ladder stays content-defined and
/// mod-extensible with no code change; the generator enforces <b>coverage</b> (every tier has a fight and
/// a gather, and each kind up the ladder is strictly more rewarding) and rejects a dangling kind /
/// material / loot id / set / weapon at <em>generation</em>.
/// </remarks>
/// <param name="CombatLevel">The tier's target combat level - what the curves aim at, and what strictly rises up the ladder (the cheap invariant on top of the economic gates).</param>
/// <param name="Health">The tier's <b>base</b> health multiplier; larger tiers carry more HP as well as killing faster.</param>
/// <param name="Damage">The tier's <b>base</b> damage multiplier; larger tiers carry more damage as well as carrying more HP.</param>
/// <param name="Experience">The tier's <b>base</b> experience multiplier - its steps are the gated ones, so killing here pays the steepened per-level cost.</param>
/// <param name="Enemies">The monster <b>kind</b> pool a kill may roll - empty defers to the catalogue's first kind.</param>
/// <param name="Elite">The rare stronger foe's kind - the instance's <see cref="ContentPools.FirstMonster"/> when blank.</param>
/// <param name="EliteEvery">Every this many kills rolls the elite (<c>0</c> disables it).</param>
/// <param name="KillLoot">The combat loot <b>table</b> a kill rolls - blank defers to the shared <c>"combat"</c>.</param>
/// <param name="EliteLoot">The loot table an elite kill rolls - blank defers to the shared <c>"elite"</c>.</param>
/// <param name="EventLoot">The event-loot <b>table</b> (the challenge chest) - blank defers to the shared <c>"event"</c>.</param>
/// <param name="Nodes">The node <b>kind</b> pool a gather may roll - empty defers to the catalogue's first node kind.</param>
/// <param name="NodeLoot">The loot table a gather yields from - blank defers to the shared <c>"gathering"</c>.</param>
/// <param name="NodeSeconds">The tier's simulated gather period at maximum rank - the anchor the steepened per-level step divides against.</param>
public sealed record ZoneTierDef(
    ZoneTier Tier,
    int CombatLevel,
    float Health,
    float Damage,
    float Experience,
    IReadOnlyList<string> Enemies,
    string Elite,
    int EliteEvery,
    string KillLoot,
    string EliteLoot,
    string EventLoot,
    IReadOnlyList<string> Nodes,
    string NodeLoot,
    float NodeSeconds,
    IReadOnlyList<ZoneLevelDef>? Levels = null,
    int NodeRolls = 1)
{
    public const int Rare = 2;

    /// <summary>An enemy's health at this tier: the <paramref name="baseHealth"/> anchor scaled by <see cref="Health"/>.</summary>
    /// <remarks>
    /// <para>
    /// This is the one piece of tier math the expander cannot bake: a concrete
    /// <see cref="CombatEnemyDef"/> stores absolute health, but a <b>zone</b> names a <em>fraction
    /// of it</em>, and the fraction is only meaningful once the floor fixes the anchor. A zone
    /// overrides <see cref="CombatEnemyDef.Health"/> with this; the kit still rides at the
    /// monster's own authored rank above the decorator, so the instance's progression stacks on
    /// top of the tiering the way it always has.
    /// </para>
    /// <para>
    /// Floored at one: a degenerate authored scale must not produce a target that cannot take a
    /// hit. Rounded rather than truncated, matching <c>CombatEnemySet.Instantiate</c>.
    /// </para>
    /// </remarks>
    /// <param name="baseHealth">The floor's own per-floor anchor (<c>CombatGenerator.EnemyHealth</c>).</param>
    /// <returns>The tier's health, at least <c>1</c>.</returns>
    public int HealthOf(int baseHealth) => Math.Max(1, (int)MathF.Round(baseHealth * Health));

    /// <summary>An enemy's experience at this tier: the <paramref name="baseXp"/> anchor scaled by <see cref="Experience"/>.</summary>
    /// <remarks>
    /// <b>Not</b> floored at one - an experience-free tier is a legal authoring choice (a training
    /// ladder that pays nothing), and the reward resolver already drops a zero grant. Rounded rather
    /// than truncated so <c>450 × 0.55</c> reads as <c>248</c> and not <c>247</c>.
    /// </remarks>
    /// <param name="baseXp">The floor's own per-kill anchor (<c>BaseExperience</c> set naming grows it with rank).</param>
    /// <returns>The tier's experience, which may be zero.</returns>
    public int ExperienceOf(int baseXp) => Math.Max(0, (int)MathF.Round(baseXp * Experience));

    /// <summary>The armor sets this tier's gear may carry - the table's own sets when null.</summary>
    public IReadOnlyList<string>? Sets { get; init; }

    /// <summary>The rare weapons this tier's gear may carry, in place of the table's rare ones - the table's own weapons when null.</summary>
    public IReadOnlyList<string>? RareWeapons { get; init; }

    /// <summary>
    /// The tier's loot table with its gear eligibility rounded out to what this tier names - armor sets
    /// and rare weapons - or the same table when it names neither. The two are one decision: a sword the
    /// player finds is worn as a set whose armor they found, so a tier that widens which weapons a kill
    /// may carry widens the sets it may carry too. Slots other than sets and weapons are untouched.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One overlay on the table we
    /// already have, reusing the machinery the band-gear overlay uses. Tables are returned, never
    /// inlined - <see cref="ZoneExpander"/> may consult a tier's table but never copies an entry into it
    /// - so this is the only place a tier's gear is derived, and it derives enough to keep.
    /// </para>
    /// <para>
    /// RareWeapons is per-<em>region</em>, not per-zone: mainland and the sea reward different materials,
    /// and a single ladder cannot widen one without widening the other. The overlay <b>replaces</b> the
    /// base pool's rare weapons rather than extending them - the base pool's other weapons stay, and the
    /// ladder is where the catalogue's rare weapons are stated in full. Common weapons are served by the
    /// materials this family already names, so the generator deliberately does not enforce the new ids
    /// (the story weapon stays unreachable from the sea, per the colony's own guardrail).
    /// </para>
    /// </remarks>
    public LootTableDef LootOf(LootTableDef table, ContentRegistry content)
    {
        // Both arguments are checked before anything else, so a null registry throws even on calls
        // that would otherwise return the table untouched.
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(content);

        // Only the gear slot is ever rewritten; every other part of the table passes through as it
        // is.
        LootGearDef? gear = table.Gear;
        // If the table has no gear, or the tier names neither sets nor rare weapons, there is
        // nothing to widen. The caller gets back the very same instance rather than a copy.
        if (gear is null || (Sets is null && RareWeapons is null))
        {
            return table;
        }

        // This stays null when the tier names no rare weapons, so the fallback on the final line
        // keeps the table's own weapon list.
        IReadOnlyList<string>? weapons = null;
        if (RareWeapons is not null)
        {
            // The new pool replaces the table's rare weapons instead of adding to them: it starts
            // from the table's weapons with the rare ones removed, then appends the tier's rare
            // weapons.
            List<string> pool = [];
            // A table with no weapon list counts as empty. A weapon whose item has no gear
            // definition has a null rarity, which is not Rare, so it is kept. For example, table
            // weapons [a (common), b (rare)] with RareWeapons [c] gives the pool [a, c].
            pool.AddRange((gear.Weapons ?? Array.Empty<string>()).Where(
                id => content[content.Item(id)].Gear?.Rarity != Rare));
            // The tier's rare weapons are added exactly as listed, with no rarity check of their
            // own.
            pool.AddRange(RareWeapons);
            // The combined pool is wrapped in SiSortedKeys before it becomes the gear's weapon
            // list.
            weapons = new SiSortedKeys<string>(pool);
        }

        // Two record copies are made: the table, and its gear inside it. Sets falls back to the
        // table's own sets when the tier names none, and Weapons falls back when no new pool was
        // built. A tier that names only sets therefore keeps the table's weapons unchanged.
        return table with { Gear = gear with { Sets = Sets ?? gear.Sets, Weapons = weapons ?? gear.Weapons } };
    }
}
