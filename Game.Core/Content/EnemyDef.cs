/*
 * Holds one enemy's authored stats, swings, boss stages, resistances and drop, and reports every
 * rule a definition breaks. The constructor and init setters store values without checking them,
 * so bad values are only caught when Problems is enumerated. Problems yields one message per
 * broken rule so that several faults surface together. ResistanceTo is the bounds-checked lookup
 * that Stats builds on. PhaseAt turns a health fraction into a stage index and relies on the
 * falling thresholds that Problems requires.
 */
using System.Linq;
using Game.Core.Island;
using Game.Core.Progression;
using Game.Core.Zones;
using static System.FormattableString;

namespace Game.Core.Content;

/// <summary>
/// Something the island attacks you with, authored in JSON.
/// </summary>
public sealed record EnemyDef
{
    /// <summary>The longest an enemy's lore may run; enough for a sentence.</summary>
    public const int MaxLoreLength = 160;

    /// <summary>How fast an enemy turns unless told otherwise, in degrees a second.</summary>
    public const float DefaultTurnDegrees = 720f;

    /// <summary>The most stages a boss may have.</summary>
    public const int MaxPhases = 5;

    /// <summary>The most swings an enemy may have.</summary>
    public const int MaxAttacks = 8;

    /// <summary>The fastest an enemy may walk, in metres a second.</summary>
    public const float MaxSpeed = 12f;

    /// <summary>The most a kill may be worth.</summary>
    public const int MaxXp = 100000;

    /// <summary>The most health an enemy may have.</summary>
    public const int MaxHealthLimit = 1000000;

    /// <param name="Id">What content refers to it by.</param>
    /// <param name="Name">What it is called.</param>
    /// <param name="Model">The look it wears, a three D model.</param>
    /// <param name="MaxHealth">How much health it has.</param>
    /// <param name="Speed">How fast it walks, in metres a second.</param>
    /// <param name="AggroRadius">How near a player has to come for it to turn on them, in metres.</param>
    /// <param name="LeashRadius">How far from where it was raised it will chase before giving up, in metres.</param>
    /// <param name="RespawnSeconds">How long after dying before it is raised again where it spawned.</param>
    /// <param name="HitRadius">How near a player has to be to be struck, in metres.</param>
    /// <param name="HitHeight">How tall it is, for where things are aimed at and struck, in metres.</param>
    /// <param name="Attacks">The swings it takes.</param>
    /// <param name="Xp">What killing it is worth, split between whoever struck it.</param>
    /// <param name="Phases">Its stages, the first at full health, or empty for a common enemy.</param>
    /// <param name="TurnDegrees">How fast it turns, in degrees a second.</param>
    /// <param name="KeepAway">Zero for one that runs in to strike, or the distance a magic one tries to hold between itself and what it is fighting.</param>
    /// <param name="Resistances">Its resistance to each element, reducing a hit just as a player's gear does, or empty for none.</param>
    /// <param name="Drop">What it can spill when it dies, one roll a killing, or null for nothing.</param>
    public EnemyDef(string Id, string Name, string Model, int MaxHealth, float Speed, float AggroRadius, float LeashRadius, float RespawnSeconds, float HitRadius, float HitHeight, IReadOnlyList<EnemyAttackDef> Attacks, int Xp = 0, IReadOnlyList<EnemyPhaseDef>? Phases = null, float TurnDegrees = DefaultTurnDegrees, float KeepAway = 0f, IReadOnlyList<double>? Resistances = null, LootRollDef? Drop = null)
    {
        // Values are stored exactly as given, even out of range or null. Null and empty Phases
        // both mean a common enemy, because Boss requires a count above zero. Lore is not a
        // constructor parameter and is only set through its init setter.
        this.Id = Id;
        this.Name = Name;
        this.Model = Model;
        this.MaxHealth = MaxHealth;
        this.Speed = Speed;
        this.AggroRadius = AggroRadius;
        this.LeashRadius = LeashRadius;
        this.RespawnSeconds = RespawnSeconds;
        this.HitRadius = HitRadius;
        this.HitHeight = HitHeight;
        this.Attacks = Attacks;
        this.Xp = Xp;
        this.Phases = Phases;
        this.TurnDegrees = TurnDegrees;
        this.KeepAway = KeepAway;
        this.Resistances = Resistances;
        this.Drop = Drop;
    }

    /// <summary>What the content refers to it by.</summary>
    public string Id { get; init; }

    /// <summary>What it is called.</summary>
    public string Name { get; init; }

    /// <summary>The look it wears.</summary>
    public string Model { get; init; }

    /// <summary>How much health it has.</summary>
    public int MaxHealth { get; init; }

    /// <summary>How fast it walks, in metres a second.</summary>
    public float Speed { get; init; }

    /// <summary>How near a player has to come for it to turn on them, in metres.</summary>
    public float AggroRadius { get; init; }

    /// <summary>How far from where it was raised it will chase before giving up, in metres.</summary>
    public float LeashRadius { get; init; }

    /// <summary>How long after dying before it is raised again where it spawned.</summary>
    public float RespawnSeconds { get; init; }

    /// <summary>How near a player has to be to be struck, in metres.</summary>
    public float HitRadius { get; init; }

    /// <summary>How tall it is, for where things are aimed at and struck, in metres.</summary>
    public float HitHeight { get; init; }

    /// <summary>The swings it takes.</summary>
    public IReadOnlyList<EnemyAttackDef> Attacks { get; init; }

    /// <summary>What killing it is worth, split between whoever struck it.</summary>
    public int Xp { get; init; }

    /// <summary>
    /// Its stages, the first at full health, or null for a common enemy. The others are entered in order as its health falls.
    /// </summary>
    public IReadOnlyList<EnemyPhaseDef>? Phases { get; init; }

    /// <summary>How fast it turns, in degrees a second.</summary>
    public float TurnDegrees { get; init; }

    /// <summary>The distance a magic enemy tries to hold between itself and what it is fighting, or 0 for one that runs in to strike.</summary>
    public float KeepAway { get; init; }

    /// <summary>Its resistance to each element, reducing a hit just as a player's gear does, or null for none.</summary>
    public IReadOnlyList<double>? Resistances { get; init; }

    /// <summary>What it can spill when it dies.</summary>
    public LootRollDef? Drop { get; init; }

    /// <summary>Something said when enquiring about it out in the world, or empty.</summary>
    public string Lore { get; init; } = "";

    /// <summary>Whether it has stages at all.</summary>
    public bool Boss => Phases is { Count: > 0 };

    /// <summary>Its resistance to an element, or zero where none is given.</summary>
    public double ResistanceTo(int element) => Resistances is { } resistances && element >= 0 && element < resistances.Count ? resistances[element] : 0;

    /// <summary>Everything checked for quietly all wrong, so it is found when the content is validated rather than in someone's game.</summary>
    public IEnumerable<string> Problems()
    {
        // Every message starts with this prefix so that one enemy's problems read together; a null
        // Id prints as nothing between the quotes.
        var owner = $"Enemy '{Id}'";

        // Problems is an iterator, so no check runs until the result is enumerated. The checks do
        // not depend on each other, so one definition can yield many messages.
        if (string.IsNullOrWhiteSpace(Name))
        {
            yield return Invariant($"{owner} has no name.");
        }

        if (string.IsNullOrWhiteSpace(Model))
        {
            yield return Invariant($"{owner} has no model.");
        }

        if (Lore is { Length: > MaxLoreLength })
        {
            yield return Invariant($"{owner} has lore of {Lore.Length} characters (at most {MaxLoreLength}).");
        }

        // Both ends are inclusive: 0 and 1000001 are reported, while 1 and 1000000 pass.
        if (MaxHealth <= 0 || MaxHealth > MaxHealthLimit)
        {
            yield return Invariant($"{owner} has {MaxHealth} health (1 to {MaxHealthLimit}).");
        }

        if (!InRange(Speed, 0.5f, MaxSpeed))
        {
            yield return Invariant($"{owner} walks at {Speed} m/s (0.5 to {MaxSpeed} m/s).");
        }

        if (!InRange(AggroRadius, 1f, 60f))
        {
            yield return Invariant($"{owner} notices players within {AggroRadius} m (1 to {60f} m).");
        }

        // The lower bound is this enemy's own aggro radius, so aggro 10 with leash 8 fails and
        // leash 10 passes. If AggroRadius is NaN, every leash fails this check as well.
        if (!InRange(LeashRadius, AggroRadius, 200f))
        {
            yield return Invariant($"{owner} has a leash of {LeashRadius} m (its aggro radius to 200 m).");
        }

        if (!InRange(RespawnSeconds, 0.5f, 3600f))
        {
            yield return Invariant($"{owner} respawns after {RespawnSeconds} s (0.5 to 3600 s).");
        }

        if (!InRange(HitRadius, 0.2f, 3f))
        {
            yield return Invariant($"{owner} has a hit radius of {HitRadius} m (0.2 to 3 m).");
        }

        if (!InRange(HitHeight, 0.5f, 8f))
        {
            yield return Invariant($"{owner} is {HitHeight} m tall (0.5 to 8 m).");
        }

        // Zero is allowed, so a kill may be worth nothing; only negative values and values above
        // MaxXp are reported.
        if (Xp is < 0 or > MaxXp)
        {
            yield return Invariant($"{owner} is worth {Xp} XP (0 to {MaxXp}).");
        }

        if (!InRange(TurnDegrees, 30f, 3600f))
        {
            yield return Invariant($"{owner} turns at {TurnDegrees}° a second (30 to 3600).");
        }

        if (!InRange(KeepAway, 0f, 20f))
        {
            yield return Invariant($"{owner} keeps {KeepAway} m away (0 to 20).");
        }

        // An empty list passes. At most five entries are allowed, matching the five elements Stats
        // reads. The relational pattern does not match NaN, so a NaN entry is reported like any
        // value outside -1 to 1.
        if (Resistances is { } resistances && (resistances.Count > StatKinds.ElementStats || resistances.Any(r => r is not (>= -1 and <= 1))))
        {
            yield return Invariant($"{owner} needs resistances of -1 to 1 for at most 5 elements.");
        }

        // One message covers all drop faults. A chance of 0 fails and 1 passes; Min 3 with Max 2
        // fails, as does Max 100.
        if (Drop is { } drop && (string.IsNullOrWhiteSpace(drop.Item) || drop.Chance is not (> 0 and <= 1) || drop.Min < 1 || drop.Max < drop.Min || drop.Max > 99))
        {
            yield return Invariant($"{owner} needs a drop with an item, a chance above 0 up to 1 and a count of 1 to 99.");
        }

        // Phases are checked only in the else branch because their indices are compared against
        // Attacks.Count, which needs a non-null list. When the attacks are missing or too many,
        // phase faults go unreported until that is corrected.
        if (Attacks is null || Attacks.Count is 0 or > MaxAttacks)
        {
            yield return Invariant($"{owner} needs 1 to {MaxAttacks} attacks.");
        }
        else
        {
            // A null entry is reported and skipped. Every other attack checks itself under the
            // same owner prefix, and its messages are passed straight through.
            foreach (var attack in Attacks)
            {
                if (attack is null)
                {
                    yield return Invariant($"{owner} has a null attack.");
                    continue;
                }

                foreach (var problem in attack.Problems(owner))
                {
                    yield return problem;
                }
            }

            // Null phases mean a common enemy; since the phase checks come last, ending here skips
            // nothing else.
            if (Phases is not { } phases)
            {
                yield break;
            }

            // An empty list is treated the same as null, matching Boss.
            if (phases.Count == 0)
            {
                yield break;
            }

            // Too many phases is reported, but each phase is still checked below so that all its
            // faults show together.
            if (phases.Count > MaxPhases)
            {
                yield return Invariant($"{owner} has {phases.Count} phases (at most {MaxPhases}).");
            }

            for (var i = 0; i < phases.Count; i++)
            {
                var threshold = phases[i].HealthBelow;
                // The first threshold must be exactly 1, and each later one must be above 0 and
                // strictly below the one before. For example, 1, 0.5, 0.2 passes; 1, 0.5, 0.5
                // fails at phase 3; and a first phase of 0.9 fails. A NaN threshold fails because
                // every comparison with it is false.
                if (i == 0 ? threshold != 1f : !(threshold > 0 && threshold < phases[i - 1].HealthBelow))
                {
                    yield return Invariant($"{owner} phase {i + 1} starts at {threshold} of its health (the first at 1, then falling).");
                }

                // Phase attacks are indices into Attacks: with three attacks, index 3 or -1 is
                // reported, as is a phase with no attacks at all.
                if (phases[i].Attacks.Count is 0 || phases[i].Attacks.Any(a => a < 0 || a >= Attacks.Count))
                {
                    yield return Invariant($"{owner} phase {i + 1} names no attack, or one it does not have.");
                }
            }
        }
    }

    /// <summary>Its resistances as a stat sheet, each as a percentage, the way a player's gear carries them.</summary>
    public StatSheet Stats
    {
        get
        {
            // The sheet starts empty and gains one amount per nonzero resistance that
            // StatKinds.ResOf maps to a stat. The value is scaled to a percentage, so 0.25 becomes
            // 25. Elements past the list's end read as zero through ResistanceTo and are skipped.
            var sheet = default(StatSheet);
            for (var element = 0; element < StatKinds.ElementStats; element++)
            {
                if (ResistanceTo(element) != 0 && StatKinds.ResOf(element) is { } stat)
                {
                    sheet = sheet.Add(new StatAmount(stat, ResistanceTo(element) * 100));
                }
            }

            return sheet;
        }
    }

    /// <summary>Which stage it is in at this health: the last one whose threshold it is at or under, or the first where it is under none.</summary>
    public int PhaseAt(float health)
    {
        // Phase 0 covers full health, since its threshold is 1. The scan starts at index 1 and
        // keeps the last phase whose threshold the health is at or under. With thresholds 1, 0.5,
        // 0.2, health 0.6 gives 0, exactly 0.5 gives 1, and 0.1 gives 2. With no phases the loop
        // never runs, so the result is 0. The result is only the deepest matching phase because
        // Problems requires the thresholds to fall.
        var phase = 0;
        for (var i = 1; i < (Phases?.Count ?? 0); i++)
        {
            if (health <= Phases![i].HealthBelow)
            {
                phase = i;
            }
        }

        return phase;
    }

    /// <summary>
    /// Both bounds are inclusive, and NaN or infinity always fails, so a garbled number is reported
    /// rather than passing as in range.
    /// </summary>
    private static bool InRange(float value, float min, float max) => float.IsFinite(value) && value >= min && value <= max;
}
