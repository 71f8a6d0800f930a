/*
 * Answers a world's zone rules from one tuning record: which levels each biome holds, how they
 * link, which are open or visible to a character, what locks them, and the enemy, loot and layout
 * tuning each level uses. A nested Network turns the tier list, once, into three things: stages in
 * catalog order, their level definitions, and a reverse map of which stages exit into each. Every
 * lookup reads that shared, cached network through World. TierOf(ZoneStage) layers tuning in a
 * fixed order: the biome's tier, then the level's enemies, the rank's stats, the high-end gear
 * tables, and side-level marking last. Most stage queries go through LevelOf and throw for a stage
 * the catalog lacks, while the naming, combat-level and loot-tier queries fall back to defaults
 * instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Game.Core.Zones
{
    /// <summary>Spawn, portal-discovery and boss-unlock tuning. Content, not configuration: its shape
    /// is the client's contract.</summary>
    /// <remarks>
    /// The levels themselves come from <see cref="Tiers" />, else one small level for each
    /// <see cref="ZoneTier" />, so a rules object that named none still resolves to a network.
    /// </remarks>
    public sealed record ZoneRules(
        /// <summary>The most players a zone holds before another one of that level opens.</summary>
        int MaxPlayers,

        /// <summary>How long a defeated point waits before it spawns again.</summary>
        float RespawnSeconds,

        /// <summary>How close a player has to be to a point to pick it up.</summary>
        float PickupRadius,

        /// <summary>How long a point has to be in range before it is picked up on its own.</summary>
        float AutoCollectSeconds,

        /// <summary>The most enemies one pack of them can reach.</summary>
        int EnemiesPerGroup,

        /// <summary>The drop table a killed enemy raises when its profile has none of its own.</summary>
        string KillLoot,

        /// <summary>The overworld's loot tables, looked up by id through <see cref="Table" />.</summary>
        IReadOnlyList<LootTableDef> LootTables,
        /// <summary>Event timing, and the fallback pools for an enemy profile that leaves one out.</summary>
        IReadOnlyList<ZoneEventDef> Events,
        /// <summary>Optional biome tier ladders. Null for legacy/test rules.</summary>
        IReadOnlyList<ZoneTierDef> Tiers = null,
        /// <summary>Optional readable rank ladder. Null for legacy/test rules.</summary>
        IReadOnlyList<ZoneRankDef> Ranks = null,
        /// <summary>Tier-specific gear and starter tables used only on the ladder's high end.</summary>
        IReadOnlyList<ZoneGearLootDef> GearLoot = null)
    {
        /// <summary>The top of the rank ladder.</summary>
        public const int MaxRank = 99;

        /// <summary>The tier definition of a biome, or null where the rules define none.</summary>
        public ZoneTierDef TierOf(ZoneTier tier) => Tiers?.FirstOrDefault(t => t.Tier == tier);

        /// <summary>The rank's data, by its 1-based rank.</summary>
        public ZoneRankDef RankData(int rank) =>
            Ranks is { } ranks && rank >= 1 && rank <= ranks.Count ? ranks[rank - 1] : null;

        /// <summary>A level's tier and rank data, combined. A side level is marked —
        /// <see cref="ZoneTierDef.EliteEvery" /> halved, then <see cref="ZoneTierDef.NodeRolls" /> doubled —
        /// so a side branch is worth it.</summary>
        /// <remarks>
        /// <para>The gear tables of <see cref="GearLoot" /> replace the tier's loot only for a level ranked
        /// above its biome's boss level.</para>
        /// </remarks>
        public ZoneTierDef TierOf(ZoneStage stage)
        {
            ZoneTierDef tier;
            // The biome's definition is the base every later step copies from; a biome without one
            // gets no tuning at all, and when Tiers is null that is every biome.
            if (TierOf(stage.Biome) is not { } defined) return null;

            // A stage the catalog does not hold is still tuned: it reads as rank 1, not a side
            // level, and takes its enemies from the biome's pool.
            var levelDef = World.Levels.GetValueOrDefault(stage);
            var level = levelDef?.Rank ?? 1;
            var side = levelDef?.Side ?? false;

            tier = defined with
            {
                // Its own enemies first, else a pair from the biome's pool picked by the level's id.
                Enemies = levelDef?.Enemies ?? Mix(defined.Enemies, stage.Level),
            };

            // Without rank data (no Ranks, or a rank outside 1 to the ladder's length) the tier
            // returns here, so neither the gear swap nor the side-level marking below applies.
            if (RankData(level) is not { } rank) return tier;

            // Counts the earlier ranks on the ladder that share this rank's gear tier, so
            // EliteEvery drops by one for each step up within a tier but never below the smaller
            // of itself and 2. Example: EliteEvery 6 on the third rank of a tier gives max(min(6,
            // 2), 6 - 2) = 4; EliteEvery 1 stays 1.
            var earlierInTier = Ranks.Take(level - 1).Count(r => r.Tier == rank.Tier);
            tier = tier with
            {
                CombatLevel = rank.CombatLevel,
                Health = rank.Health,
                Damage = rank.Damage,
                Experience = rank.Experience,
                EliteEvery = Math.Max(Math.Min(tier.EliteEvery, 2), tier.EliteEvery - earlierInTier),
            };

            // All four conditions must hold: the stage is a catalog level, a gear entry exists for
            // the rank's tier, the biome has a boss level, and this level's rank is strictly above
            // the boss's; the boss level and anything at or below its rank keep the tier's loot.
            if (levelDef is not null &&
                (GearLoot?.FirstOrDefault(l => l.Tier == rank.Tier) is { } gearLoot) &&
                BossLevelOf(stage.Biome) is { } boss && level > World.Levels[boss].Rank)
            {
                // Only the four loot tables change; the combat level, health, damage and
                // experience set from the rank above remain.
                tier = tier with
                {
                    KillLoot = gearLoot.KillLoot,
                    EliteLoot = gearLoot.EliteLoot,
                    EventLoot = gearLoot.EventLoot,
                    NodeLoot = gearLoot.NodeLoot,
                };
            }

            // A side level: elites twice as often, and twice the node rolls so it is worth the walk.
            return side
                ? tier with { EliteEvery = Math.Max(1, tier.EliteEvery / 2), NodeRolls = tier.NodeRolls * 2 }
                : tier;
        }

        /// <summary>The world's stages, in catalog order.</summary>
        public IReadOnlyList<ZoneStage> Stages => World.Stages;

        /// <summary>The world's start stages.</summary>
        public IReadOnlyList<ZoneStage> Starts => World.Starts;

        /// <summary>Whether a stage is one a character enters the world at.</summary>
        public bool IsStart(ZoneStage stage) => World.Levels.TryGetValue(stage, out var level) && level.Start;

        /// <summary>Whether a stage the world knows about.</summary>
        public bool Contains(ZoneStage stage) => World.Levels.ContainsKey(stage);

        /// <summary>Where in the numbering a stage's level sits. A gear rank only — the
        /// <see cref="NumeralOf" /> is the name a level goes by.</summary>
        public int RankOf(ZoneStage stage) => LevelOf(stage).Rank;

        /// <summary>A stage's own downstream links.</summary>
        public IReadOnlyList<ZoneStage> Exits(ZoneStage stage) => LevelOf(stage).Exits;

        /// <summary>The stages that link INTO a stage's level. None when the level has no entry at
        /// all.</summary>
        public IReadOnlyList<ZoneStage> Entries(ZoneStage stage)
        {
            _ = LevelOf(stage); // an unknown stage fails the same, here as in Exits.
            // A known level that no stage exits into, such as a start, has no key in Entries and
            // gets a fresh empty list on each call.
            return World.Entries.TryGetValue(stage, out var entries) ? entries : new List<ZoneStage>();
        }

        /// <summary>Whether a stage is a side level.</summary>
        public bool IsSide(ZoneStage stage) => LevelOf(stage).Side;

        /// <summary>Whether a stage is a boss level.</summary>
        public bool IsBossLevel(ZoneStage stage) => LevelOf(stage).Boss;

        /// <summary>The rooms a stage's level is laid out in — large on every boss of the catalog, medium on a
        /// side branch, small else, or the <see cref="ZoneLevelDef.DungeonSize" /> a level sets.</summary>
        public Game.Core.Dungeons.DungeonSize DungeonSizeOf(ZoneStage stage)
        {
            // An explicit size wins; otherwise a level that is both boss and side counts as a boss
            // and is Large.
            var level = LevelOf(stage);
            return level.DungeonSize ?? (level.Boss ? Game.Core.Dungeons.DungeonSize.Large
                : level.Side ? Game.Core.Dungeons.DungeonSize.Medium : Game.Core.Dungeons.DungeonSize.Small);
        }

        /// <summary>The stages a stage unlocks by being entered and cleared from its portals, one for
        /// each portal.</summary>
        /// <remarks>A boss unlocks by being killed once instead (<see cref="BossOpens"/>); a boss has no
        /// portals of its own.</remarks>
        public IReadOnlyList<ZoneStage> PortalUnlocks(ZoneStage stage)
        {
            // The same exit list serves both unlock paths, split by whether the level is a boss,
            // so exactly one of PortalUnlocks and BossOpens returns it for any level.
            var level = LevelOf(stage);
            return level.Boss ? Array.Empty<ZoneStage>() : level.Exits;
        }

        /// <summary>The stages a stage unlocks by one kill of its boss, or none for a level that is not
        /// one. A boss's list is its level's exits; a boss whose level unlocks nothing has an empty one.</summary>
        public IReadOnlyList<ZoneStage> BossOpens(ZoneStage stage)
        {
            var level = LevelOf(stage);
            return level.Boss ? level.Exits : Array.Empty<ZoneStage>();
        }

        /// <summary>The biome's boss stage, if it has one in this catalog.</summary>
        public ZoneStage? BossLevelOf(ZoneTier biome)
        {
            // Stages runs in rank order within each biome, so when a biome has several boss levels
            // the lowest-ranked one is found.
            var stage = World.Stages.FirstOrDefault(s => s.Biome == biome && World.Levels[s].Boss);
            // When no boss matches, FirstOrDefault yields the default stage, whose Level is 0, and
            // that becomes null here.
            return stage.Level is <= 0 ? null : stage;
        }

        /// <summary>The stage a portal widget carried to at a feet position, or nothing if no portal is
        /// in reach.</summary>
        /// <remarks>
        /// The portal's frame — how wide and how far down it stands — is <see cref="Zone.PortalAt" />'s.
        /// </remarks>
        public ZoneStage? PortalTarget(Zone zone, Vector3 feet)
        {
            ArgumentNullException.ThrowIfNull(zone);

            // A zone's portal slots are its level's exits, so only as many slots as exits are asked.
            //
            // A zone whose stage the catalog does not hold — a test's, or one restored from data an
            // older catalog wrote — has no exits to carry to, so it offers none.
            if (!Contains(zone.Stage)) return null;
            // Asking PortalAt for exactly as many slots as there are exits keeps slot order equal
            // to exit order; any negative answer means no portal is in reach.
            var exits = Exits(zone.Stage);
            var index = zone.PortalAt(feet, exits.Count);
            return index < 0 ? null : exits[index];
        }

        /// <summary>A zone's generated bounds and portal layout, asked of the level the stage names.</summary>
        public ZoneLayout LayoutOf(ZoneStage stage) =>
            new ZoneLayout(LevelOf(stage).Exits.Count, true);

        /// <summary>
        /// These cover distinct ranks one to nine; a tenth distinct rank and beyond falls back to
        /// plain digits.
        /// </summary>
        private static readonly string[] Numerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX" };

        /// <summary>The level's numeral within its biome — II, V, VII, with a letter where several levels
        /// share one rank.</summary>
        /// <remarks>
        /// <para>A stage no catalog levels reads its Level verbatim.</para>
        /// </remarks>
        public string NumeralOf(ZoneStage stage)
        {
            // A stage outside the catalog, for example level 7 of a biome, simply reads "7".
            if (!World.Levels.TryGetValue(stage, out var level))
                return stage.Level.ToString(CultureInfo.InvariantCulture);

            // The numeral counts the biome's distinct ranks up to and including the level's own.
            var inBiome = World.Stages.Where(s => s.Biome == stage.Biome).ToList();
            // Example: a biome whose levels have ranks 1, 2, 2 and 4 gives a rank-4 level the
            // distinct set {1, 2, 4}, count 3, so "III"; the count is at least 1 because the
            // level's own rank is always in the set.
            var rank = inBiome.Select(stage => World.Levels[stage].Rank).Distinct()
                .Count(rank => rank <= level.Rank);
            var numeral = rank <= Numerals.Length
                ? Numerals[rank - 1]
                : rank.ToString(CultureInfo.InvariantCulture);

            // Levels sharing a rank each get a letter, in the order of their ids.
            if (inBiome.Where(stage => World.Levels[stage].Rank == level.Rank)
                .Select(stage => stage.Level).OrderBy(levelId => levelId).ToList() is not { Count: > 1 } sharingRank)
                return numeral;
            // Example: two rank-2 levels with ids 5 and 3 sort to [3, 5], so id 5 sits at index 1
            // and reads "II-B".
            var letter = (char)('A' + sharingRank.IndexOf(stage.Level));
            return $"{numeral}-{letter}";
        }

        /// <summary>The level's name, as the client shows it: the catalog's own when a tier
        /// publishes one, else its biome's catalog name with its level numeral.</summary>
        public string NameOf(ZoneStage stage) =>
            World.Levels.GetValueOrDefault(stage)?.Name ?? $"{ZoneBiome.Of(stage.Biome).Name} {NumeralOf(stage)}";

        /// <summary>Whether a player may step a stage's portals and fight its boss — the start, and every
        /// level they have unlocked. <paramref name="unlocked" /> is the character's own record
        /// (<see cref="Character.UnlockedZones" />).</summary>
        public bool IsUnlocked(ZoneStage stage, IReadOnlyCollection<string> unlocked)
        {
            // A null record throws even for a start stage, which needs no record to be open.
            ArgumentNullException.ThrowIfNull(unlocked);
            // The record is matched by the stage's string Id; a stage outside the catalog is never
            // unlocked, whatever the record holds.
            return Contains(stage) && (IsStart(stage) || unlocked.Contains(stage.Id));
        }

        /// <summary>Whether a stage is worth drawing — unlocked, or entered from a stage that is.</summary>
        public bool IsVisible(ZoneStage stage, IReadOnlyCollection<string> unlocked) =>
            IsUnlocked(stage, unlocked) ||
            (Contains(stage) && Entries(stage).Any(entry => IsUnlocked(entry, unlocked)));

        /// <summary>What locks a stage — its unlock first, unless a key is carried, then its level's
        /// combat level.</summary>
        /// <remarks>
        /// A locked stage entered only from boss levels is locked by a boss, any other by a portal. Where
        /// the rules do not put a level on a stage at all the combat level needed is 1.
        /// </remarks>
        public StageLock LockOf(ZoneStage stage, IReadOnlyCollection<string> unlocked, int combatLevel,
            bool carried = false)
        {
            ArgumentNullException.ThrowIfNull(unlocked);
            // Order matters: an unknown stage is Unknown before anything else, and the unlock is
            // judged before the combat level, so a locked stage never reports CombatLevel.
            if (!Contains(stage)) return StageLock.Unknown;
            // A carried key skips the unlock check entirely, leaving only the combat level to
            // decide.
            if (!carried && !IsUnlocked(stage, unlocked))
            {
                var entries = Entries(stage);
                // Boss needs at least one entry and every entry a boss level: entries [boss] give
                // Boss, [boss, normal] give Portal, and a level nothing enters also gives Portal.
                return entries is { Count: > 0 } && entries.All(IsBossLevel) ? StageLock.Boss : StageLock.Portal;
            }
            // Example: combat level 10 against a rank floor of 12 gives CombatLevel; a stage with
            // no rank data needs 1, so any combatLevel of 1 or more passes.
            return combatLevel >= CombatLevelFor(stage) ? StageLock.None : StageLock.CombatLevel;
        }

        /// <summary>A pair of a biome's enemies, picked by the level's id from every (i, j) pair in ladder
        /// order.</summary>
        /// <param name="enemies">The biome's types, in ladder order.</param>
        /// <param name="levelId">The level's own id — the pick is a pure function of it.</param>
        public static IReadOnlyList<string> Mix(IReadOnlyList<string> enemies, int levelId)
        {
            ArgumentNullException.ThrowIfNull(enemies);
            var n = enemies.Count;
            // Lists of zero, one or two types come back as the same instance the caller passed.
            if (n <= 2) return enemies; // no pair to choose
            // The cast to uint keeps a negative id from giving a negative count, and the modulo by
            // the pair count keeps link in range. Example: four types make 6 pairs; id 7 gives
            // link 1, which skips (0, 1) and returns types 0 and 2.
            var link = (int)((uint)levelId % (uint)(n * (n - 1) / 2));
            // Pairs are walked as (0,1), (0,2), and so on, then (1,2) onward, counting link down
            // until it hits zero.
            for (var i = 0; i < n; i++)
                for (var j = i + 1; j < n; j++)
                    if (link-- == 0)
                        return [enemies[i], enemies[j]];
            return enemies; // unreachable: link < n*(n-1)/2 made the loop above return
        }

        /// <summary>The combat level a character needs to walk a stage's level: its rank's floor, and
        /// 1 where the rules do not put a rank on the stage.</summary>
        /// <remarks>
        /// <para>A stage the catalog does not hold has no rank, so it is not gated.</para>
        /// </remarks>
        public int CombatLevelFor(ZoneStage stage) =>
            World.Levels.TryGetValue(stage, out var level) && RankData(level.Rank) is { } rank ? rank.CombatLevel : 1;

        /// <summary>The floor combat level the loosest stage of a biome needs.</summary>
        /// <remarks>
        /// <para>A biome with no stages at all has no requirement.</para>
        /// </remarks>
        public int LowestCombatLevel(ZoneTier biome) => World.Stages
            .Where(s => s.Biome == biome)
            .Select(CombatLevelFor)
            .DefaultIfEmpty(1)
            .Min();

        /// <summary>The numeric gear rank a stage's level belongs to (its rank's <see cref="ZoneRankDef.Tier" />),
        /// or 1 for a stage the catalog does not hold or whose rank has no data.</summary>
        public int LootTierOf(ZoneStage stage) =>
            World.Levels.TryGetValue(stage, out var level) && RankData(level.Rank) is { } rank ? rank.Tier : 1;

        /// <summary>The loot table an id names.</summary>
        public LootTableDef Table(string id) =>
            LootTables.FirstOrDefault(t => t.Id == id) ?? throw new KeyNotFoundException($"No loot table '{id}'.");

        /// <summary>
        /// The shared lookup behind most stage queries; a stage outside the catalog throws
        /// ArgumentOutOfRangeException rather than reading as empty.
        /// </summary>
        private ZoneLevelDef LevelOf(ZoneStage stage) =>
            World.Levels.TryGetValue(stage, out var level)
                ? level : throw new ArgumentOutOfRangeException(nameof(stage), stage, "Not a level of the world.");

        // One network per tier list, not per call, held WEAKLY: a discarded rules object's tier list
        // drops its network with it.
        private static readonly ConditionalWeakTable<IReadOnlyList<ZoneTierDef>, Network> Networks = new();

        /// <summary>
        /// One shared empty list stands in for null Tiers, since a ConditionalWeakTable key cannot
        /// be null, so every tier-less rules object shares one default network.
        /// </summary>
        private static readonly IReadOnlyList<ZoneTierDef> NoTiers = Array.Empty<ZoneTierDef>();

        /// <summary>
        /// The cache is keyed by the list instance, not its contents: copies made with 'with' keep
        /// the same Tiers reference and share a network, while an equal but separate list builds
        /// its own.
        /// </summary>
        private Network World => Networks.GetValue(Tiers ?? NoTiers, tiers => new Network(tiers));

        /// <summary>The catalog's placement, resolved once: stages in catalog order and each stage's
        /// <see cref="ZoneLevelDef" />.</summary>
        private sealed class Network
        {
            /// <summary>
            /// Biomes appear in tier-list order, and each biome's levels by rank then id; every
            /// stage listed here has an entry in Levels.
            /// </summary>
            public List<ZoneStage> Stages { get; } = new();
            public List<ZoneStage> Starts { get; } = new();
            public Dictionary<ZoneStage, ZoneLevelDef> Levels { get; } = new();
            /// <summary>
            /// The reverse of the exits: each target stage maps to the stages that exit into it, in
            /// Stages order and without repeats; a target need not be a catalog level itself.
            /// </summary>
            public Dictionary<ZoneStage, List<ZoneStage>> Entries { get; } = new();

            public Network(IReadOnlyList<ZoneTierDef> tiers)
            {
                // Biomes come from the tier list in its order, or every ZoneTier value when the
                // list is empty; a biome listed twice is visited twice but reads the first
                // definition both times, and TryAdd below drops its repeats.
                var biomes = tiers.Count > 0 ? tiers.Select(t => t.Tier).ToArray() : Enum.GetValues<ZoneTier>();
                for (var i = 0; i < biomes.Length; i++)
                {
                    var biome = biomes[i];
                    // A biome that is present in the list but has an empty Levels list gets the
                    // fallback level, the same as an absent one.
                    IReadOnlyList<ZoneLevelDef> def = tiers.FirstOrDefault(t => t.Tier == biome)?.Levels;
                    // An absent hand is ONE small level exiting to the next biome's level one; the last
                    // biome's exits nowhere, and only the first biome's is a start.
                    if (def is not { Count: > 0 })
                    {
                        IReadOnlyList<ZoneStage> next = i + 1 < biomes.Length ? [new ZoneStage(biomes[i + 1], 1)] : [];
                        def = [new ZoneLevelDef(1, i + 1, next, true, false, null, i == 0, null, null)];
                    }

                    // This sort fixes the order that Stages, NumeralOf and BossLevelOf rely on.
                    foreach (var level in def.OrderBy(l => l.Rank).ThenBy(l => l.Id))
                    {
                        var stage = new ZoneStage(biome, level.Id);
                        // A malformed catalog — two levels sharing one id, which no generator would
                        // produce but a config could — keeps its first: later ones are ignored rather
                        // than overwriting an entry the stage list already gives.
                        if (Levels.TryAdd(stage, level))
                        {
                            Stages.Add(stage);
                            if (level.Start)
                                Starts.Add(stage);
                        }
                    }
                }

                // Entries are built only after every biome is placed, so exits into later biomes
                // are recorded too.
                foreach (var stage in Stages)
                    foreach (var exit in Levels[stage].Exits)
                    {
                        if (!Entries.TryGetValue(exit, out var into)) Entries[exit] = into = new List<ZoneStage>();
                        // A stage that lists the same exit twice is recorded once as an entry.
                        if (!into.Contains(stage)) into.Add(stage);
                    }
            }
        }
    }
}
