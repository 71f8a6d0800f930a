/*
 * Holds one fighter's combat state: health, the base sheet, equipment effects with their cooldown
 * clocks, held buffs, and the status counters and end ticks the tick code reads and writes.
 * Attack, Defense and the other derived stats rebuild the sheet through Current, which calls
 * CombatEffects.Against with no target and no elements. Because of that, effects that need a
 * target's health or status never count there. Assigning Effects or MaxHealth changes Buffs,
 * EffectReady or Health as a side effect. EndStatuses and EndCharges reset groups of state
 * together.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Progression;

namespace Game.Core.Combat;

/// <summary>
/// One participant in combat: its health, stat sheet, equipment effects, held buffs and the
/// statuses on it.
/// </summary>
public sealed class Combatant
{
    /// <summary>
    /// The MaxHealth setter reads the old size from here to rescale Health before overwriting it.
    /// </summary>
    private int _maxHealth;
    /// <summary>
    /// This is never null: the Effects setter replaces null with an empty list, and Current checks
    /// its Count.
    /// </summary>
    private IReadOnlyList<GearEffect> _effects = Array.Empty<GearEffect>();

    /// <summary>A fighter at full health on its sheet, with no effects, buffs or statuses and every slot ready.</summary>
    public Combatant(int entityId, CombatTeam team, int maxHealth, StatSheet stats, HitVolume volume, float respawnSeconds = 0f)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxHealth, 1);
        (EntityId, Team, Stats, Volume, RespawnSeconds) = (entityId, team, stats, volume, respawnSeconds);
        _maxHealth = Health = maxHealth;
        Buffs = new List<Buff>();
        EffectReady = Array.Empty<uint>();
        ReadyTick = new uint[4];
    }

    /// <summary>The entity id this combatant fights as.</summary>
    public int EntityId { get; }

    /// <summary>The side this combatant fights on (<see cref="CombatTeam"/>).</summary>
    public CombatTeam Team { get; }

    /// <summary>The size of the Health bar. Changing it while alive scales Health by the same ratio, never below one.</summary>
    public int MaxHealth
    {
        get => _maxHealth;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            // A dead combatant skips the rescale, so Health stays at zero or below and Dead stays
            // true. For example, Health 50 of 100 set to 150 gives 75, and Health 1 of 100 set to
            // 10 rounds to 0 and is raised to 1.
            if (!Dead)
            {
                // Health keeps its fraction of the bar, at least one while alive.
                Health = Math.Max(1, (int)Math.Round(Health * (double)value / _maxHealth));
            }

            // The new size is stored only after the rescale, because the rescale divides by the
            // old one.
            _maxHealth = value;
        }
    }

    /// <summary>While set, no damage lands.</summary>
    public bool Untouchable { get; set; }

    /// <summary>Position fixed, movement stripped.</summary>
    public bool Rooted { get; init; }

    /// <summary>Current Health within [0, MaxHealth], maintained by the tick code.</summary>
    public int Health { get; set; }

    /// <summary>The cylinder hits land against.</summary>
    public HitVolume Volume { get; }

    /// <summary>Seconds from death to respawn.</summary>
    public float RespawnSeconds { get; }

    /// <summary>Whether Health has reached zero.</summary>
    public bool Dead => Health <= 0;

    /// <summary>My base stat sheet.</summary>
    public StatSheet Stats { get; set; }

    /// <summary>My effect list from equipment. Assigning drops every held buff but drink charges and resets the cooldown clocks.</summary>
    public IReadOnlyList<GearEffect> Effects
    {
        get => _effects;
        set
        {
            // Null becomes an empty list, so the count below and every reader of Effects see a
            // list.
            _effects = value ?? Array.Empty<GearEffect>();
            // Held buffs store an index into the effect list, and those indices stop lining up
            // once the list is replaced. So every buff goes except potion charges, and set
            // passives go too.
            Buffs.RemoveAll(static buff => buff.Effect != Buff.Potion);
            // New zeroed clocks, one per effect, make every effect ready at once and keep Fire's
            // index into this array in range.
            EffectReady = new uint[_effects.Count];
        }
    }

    /// <summary>My weapon mods: their definitions and rolls.</summary>
    public IReadOnlyList<RolledEffect> Mods { get; set; } = Array.Empty<RolledEffect>();

    /// <summary>My mod of the given kind and its rolled values, if any.</summary>
    public RolledEffect? Mod(WeaponMod kind)
    {
        // Returns the first mod whose definition carries a mod of that kind. A definition with no
        // Mod part compares as null and never matches; null means no mod matched.
        foreach (var mod in Mods)
        {
            if (mod.Def.Mod?.Kind == kind)
            {
                return mod;
            }
        }

        return null;
    }

    /// <summary>Held buffs, each until its own tick, stacked at most to its definition's allowance.</summary>
    public List<Buff> Buffs { get; }

    /// <summary>Per-effect cooldown clocks, parallel to <see cref="Effects"/>.</summary>
    public uint[] EffectReady { get; private set; }

    /// <summary>The cap on attack speed raised by buffs and effects (<see cref="CombatEffects.Against"/>).</summary>
    public double SpeedCap { get; set; } = 50;

    /// <summary>My sheet with held buffs and Always effects applied.</summary>
    public StatSheet Current => _effects.Count == 0 && Buffs.Count == 0
        ? Stats
        : CombatEffects.Against(this, null, Array.Empty<ElementDef>());

    /// <summary>Flat attack.</summary>
    public double Attack => Current.TotalAttack;

    /// <summary>Flat defense.</summary>
    public double Defense => Current.TotalDefense;

    /// <summary>Critical chance.</summary>
    public double CritRate => Current.CritRate;

    /// <summary>Critical multiplier.</summary>
    public double CritDamage => Current.CritDamage;

    /// <summary>Hits a second.</summary>
    public double AttackSpeed => Current.AttackSpeed;

    /// <summary>Health a second.</summary>
    public double Regen => Current.Regen;

    /// <summary>The casting-mastery score.</summary>
    public double Mastery => Current.Mastery;

    /// <summary>Resistance as a 0 to 1 fraction per element.</summary>
    public double Resistance(int element) => Current.Res(element) / 100.0;

    /// <summary>My weapon's element index.</summary>
    public byte WeaponElement { get; set; }

    /// <summary>The Burning Status on me, or null.</summary>
    public BurnStatus? Burning { get; set; }

    /// <summary>Chill on me.</summary>
    public double Chill { get; set; }

    /// <summary>The tick the Chill runs out.</summary>
    public uint ChillUntil { get; set; }

    /// <summary>Sunder: the defense shred fraction on me.</summary>
    public double Sunder { get; set; }

    /// <summary>The tick the Sunder runs out.</summary>
    public uint SunderUntil { get; set; }

    /// <summary>The tick the Frozen window ends.</summary>
    public uint FrozenUntil { get; set; }

    /// <summary>The tick the Gripped window ends.</summary>
    public uint GrippedUntil { get; set; }

    /// <summary>Frostbite stacks on me.</summary>
    public int Frostbite { get; set; }

    /// <summary>The tick the Frostbite runs out.</summary>
    public uint FrostbiteUntil { get; set; }

    /// <summary>Barrier absorbing damage.</summary>
    public int Shield { get; set; }
    public uint ShieldUntil { get; set; }

    /// <summary>Heat stacks on me.</summary>
    public int Heat { get; set; }
    public uint HeatUntil { get; set; }

    /// <summary>Knockback slide on me.</summary>
    public System.Numerics.Vector2 Knock { get; set; }

    /// <summary>Accrued Static stacks.</summary>
    public int Static { get; set; }

    /// <summary>Poison stacks on me.</summary>
    public int Venom { get; set; }

    /// <summary>Who applied the Venom (0 = nobody).</summary>
    public int VenomSource { get; set; }

    /// <summary>The tick the Venom runs out.</summary>
    public uint VenomUntil { get; set; }

    /// <summary>Next Venom tick.</summary>
    public uint VenomNext { get; set; }

    /// <summary>Attack ids I have been struck by.</summary>
    public HashSet<int>? StruckBy { get; set; }

    /// <summary>The tick the Crystal window ends.</summary>
    public uint CrystalUntil { get; set; }

    /// <summary>Who touched me last while the Crystal window was open.</summary>
    public int CrystalSource { get; set; }

    /// <summary>Bulwark stance.</summary>
    public bool Bulwark { get; set; }

    /// <summary>First tick the Bulwark stance may be entered again.</summary>
    public uint BulwarkReady { get; set; }

    /// <summary>Rage stacks; ended with the Attack.</summary>
    public int Rage { get; set; }

    /// <summary>The tick the Volley window closes.</summary>
    public uint VolleyUntil { get; set; }

    /// <summary>First tick a Volley may open again.</summary>
    public uint VolleyReady { get; set; }

    /// <summary>Rune stacks.</summary>
    public int Runes { get; set; }

    /// <summary>First tick a new Rune may start.</summary>
    public uint RuneReady { get; set; }

    /// <summary>First tick Pyre reflects again after firing.</summary>
    public uint PyreReady { get; set; }

    /// <summary>Ward stacks.</summary>
    public int Ward { get; set; }

    /// <summary>True while Frozen.</summary>
    public bool Frozen(uint tick) => tick < FrozenUntil;

    /// <summary>True while Gripped.</summary>
    public bool Gripped(uint tick) => tick < GrippedUntil;

    /// <summary>The tick of the last damage taken from a foe.</summary>
    public uint HurtTick { get; set; }

    /// <summary>Fractional Health Regen carried between ticks.</summary>
    public double RegenCarry { get; set; }

    /// <summary>Mending on me: Health a second until its <c>Until</c> tick.</summary>
    public MendStatus? Mending { get; set; }

    /// <summary>First tick a potion may be used again.</summary>
    public uint PotionReady { get; set; }

    /// <summary>The tick of a death's respawn.</summary>
    public uint RespawnTick { get; set; } = uint.MaxValue;

    /// <summary>Each slot's next firing tick.</summary>
    public uint[] ReadyTick { get; }

    /// <summary>
    /// Clears every status on me at once: Burn, Chill, Sunder, Mending, Frostbite, Shield, Heat,
    /// knockback, Static, Venom, the Crystal window, Frozen and Gripped, the Bulwark stance, the
    /// charges (<see cref="EndCharges"/>) and every held buff.
    /// </summary>
    public void EndStatuses()
    {
        Burning = null;
        Chill = 0;
        Sunder = 0;
        Mending = null;
        Frostbite = 0;
        Shield = 0;
        Heat = 0;
        // A zero knockback vector means no slide is left.
        Knock = Vector2.Zero;
        Static = 0;
        Venom = 0;
        CrystalUntil = 0;
        // This forgets which attack ids have already struck.
        StruckBy = null;
        // A zero end tick makes Frozen and Gripped false at every tick, since both test whether
        // the tick is below the end.
        FrozenUntil = 0;
        GrippedUntil = 0;
        Bulwark = false;
        EndCharges();
        // Unlike assigning Effects, this also removes potion charges. EffectReady clocks and
        // PotionReady are left unchanged.
        Buffs.Clear();
    }

    /// <summary>
    /// Ends the charges that end with their Attack: Rage, the Volley window, Runes and Ward.
    /// </summary>
    public void EndCharges()
    {
        // Only the stack counts and the Volley window are reset. VolleyReady and RuneReady stay,
        // so a new Volley or Rune still waits for them.
        Rage = 0;
        VolleyUntil = 0;
        Runes = 0;
        Ward = 0;
    }
}

/// <summary>Burning Status instance.</summary>
public readonly record struct BurnStatus(int SourceId, byte Element, int Left, int Ticks, uint Next);

/// <summary>Mending state: Health a second until its tick.</summary>
public readonly record struct MendStatus(string Label, int PerSecond, uint Until);
