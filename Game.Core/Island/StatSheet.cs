/*
 * Holds one character's stats as an immutable value and computes the resolved totals from them
 * whenever they are read. Add never changes a sheet: it returns a copy in which the one field
 * chosen by the amount's StatKind has grown by the amount's value. Reads go the other way through
 * the indexer, and Bonus and Res first map an element to a StatKind through StatKinds before
 * reading. TotalHealth, TotalAttack and TotalDefense apply flat modifiers first and percentages
 * second, and MaxHealth rounds the health total. Take Base and add 20 Health and then 10
 * HealthPercent: (100 + 20) × 1.1 = 132.
 */
using System;
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

/// <summary>
/// The combined character stat block. The pipeline is
/// ` FinalStat = (BaseStat + FlatMod) × (1 + PercentMod / 100) ` — flat adds
/// first, `%` adds last, NEVER `%` before flat.
/// </summary>
public readonly record struct StatSheet
{
    /// <summary>The starting sheet: 100 health, 5 crit rate and 50 crit damage.</summary>
    public static StatSheet Base { get; } = new()
    {
        BaseHealth = 100, CritRate = 5, CritDamage = 50,
    };

    /// <summary>
    /// _baseHealth, _baseAttack and _baseDefense back BaseHealth, BaseAttack and BaseDefense, the values the flat and
    /// percentage modifiers build on. Neither the indexer nor Add has a case for them, so they
    /// change only through an initializer or a with expression. Base leaves _baseAttack at 0, so its
    /// TotalAttack stays 0 until a flat Attack is added, whatever AttackPercent holds.
    /// </summary>
    private readonly double _baseHealth, _baseAttack, _baseDefense;
    /// <summary>
    /// These are the flat and percentage modifiers for health, attack and defence. A percentage is
    /// a whole number, so 10 means +10%. Repeated Adds sum the percentages before the single
    /// multiply, which makes two +10 health percents ×1.2 rather than ×1.21. A percentage of -100
    /// brings its total to 0.
    /// </summary>
    private readonly double _health, _healthPercent, _attack, _attackPercent, _defense, _defensePercent;
    /// <summary>
    /// Crit rate, crit damage and mastery feed no total here. Base starts _critRate at 5 and _critDamage at 50,
    /// and Add adds onto those values, so adding 3 CritRate to Base gives 8.
    /// </summary>
    private readonly double _critRate, _critDamage, _mastery;
    /// <summary>
    /// These are the per-element damage bonuses, each a percentage. Bonus(element) reads them only
    /// when StatKinds.BonusOf yields a kind for that element, and otherwise returns 0.
    /// </summary>
    private readonly double _physicalBonus, _fireBonus, _frostBonus, _natureBonus, _arcaneBonus;
    /// <summary>
    /// These are the per-element resistances, each a percentage. Res(element) reads them through
    /// StatKinds.ResOf and returns 0 for an element that has no resistance kind.
    /// </summary>
    private readonly double _physicalRes, _fireRes, _frostRes, _natureRes, _arcaneRes;
    /// <summary>
    /// Move speed, attack speed and regeneration enter no total here. They are read through their
    /// properties or the indexer and grow only through Add or an initializer.
    /// </summary>
    private readonly double _moveSpeed, _attackSpeed, _regen;

    /// <summary>Base max health.</summary>
    public double BaseHealth { get => _baseHealth; init => _baseHealth = value; }
    /// <summary>Base attack.</summary>
    public double BaseAttack { get => _baseAttack; init => _baseAttack = value; }
    /// <summary>Base defence.</summary>
    public double BaseDefense { get => _baseDefense; init => _baseDefense = value; }

    // Accumulated modifiers ---------------------------------------------------

    /// <summary>Flat health still to add.</summary>
    public double Health { get => _health; init => _health = value; }
    /// <summary>Percentage health still to add.</summary>
    public double HealthPercent { get => _healthPercent; init => _healthPercent = value; }
    /// <summary>Flat attack still to add.</summary>
    public double Attack { get => _attack; init => _attack = value; }
    /// <summary>Percentage attack still to add.</summary>
    public double AttackPercent { get => _attackPercent; init => _attackPercent = value; }
    /// <summary>Flat defence still to add.</summary>
    public double Defense { get => _defense; init => _defense = value; }
    /// <summary>Percentage defence still to add.</summary>
    public double DefensePercent { get => _defensePercent; init => _defensePercent = value; }
    /// <summary>Critical hit chance.</summary>
    public double CritRate { get => _critRate; init => _critRate = value; }
    /// <summary>Critical hit bonus percentage.</summary>
    public double CritDamage { get => _critDamage; init => _critDamage = value; }
    /// <summary>Weapon mastery.</summary>
    public double Mastery { get => _mastery; init => _mastery = value; }

    /// <summary>Physical damage bonus percentage.</summary>
    public double PhysicalBonus { get => _physicalBonus; init => _physicalBonus = value; }
    /// <summary>Fire damage bonus percentage.</summary>
    public double FireBonus { get => _fireBonus; init => _fireBonus = value; }
    /// <summary>Frost damage bonus percentage.</summary>
    public double FrostBonus { get => _frostBonus; init => _frostBonus = value; }
    /// <summary>Nature damage bonus percentage.</summary>
    public double NatureBonus { get => _natureBonus; init => _natureBonus = value; }
    /// <summary>Arcane damage bonus percentage.</summary>
    public double ArcaneBonus { get => _arcaneBonus; init => _arcaneBonus = value; }

    /// <summary>Physical resistance percentage.</summary>
    public double PhysicalRes { get => _physicalRes; init => _physicalRes = value; }
    /// <summary>Fire resistance percentage.</summary>
    public double FireRes { get => _fireRes; init => _fireRes = value; }
    /// <summary>Frost resistance percentage.</summary>
    public double FrostRes { get => _frostRes; init => _frostRes = value; }
    /// <summary>Nature resistance percentage.</summary>
    public double NatureRes { get => _natureRes; init => _natureRes = value; }
    /// <summary>Arcane resistance percentage.</summary>
    public double ArcaneRes { get => _arcaneRes; init => _arcaneRes = value; }

    /// <summary>Movement speed percentage.</summary>
    public double MoveSpeed { get => _moveSpeed; init => _moveSpeed = value; }
    /// <summary>Attack speed percentage.</summary>
    public double AttackSpeed { get => _attackSpeed; init => _attackSpeed = value; }
    /// <summary>Health regeneration per second.</summary>
    public double Regen { get => _regen; init => _regen = value; }

    // Resolved totals ---------------------------------------------------------

    /// <summary>Base health plus flat modifications, multiplied by the current percentages.</summary>
    public double TotalHealth => (BaseHealth + Health) * (1 + HealthPercent / 100);
    /// <summary>Base attack plus flat modifications, multiplied by the current percentages.</summary>
    public double TotalAttack => (BaseAttack + Attack) * (1 + AttackPercent / 100);
    /// <summary>Base defence plus flat modifications, multiplied by the current percentages.</summary>
    public double TotalDefense => (BaseDefense + Defense) * (1 + DefensePercent / 100);

    /// <summary>Total health rounded to the nearest whole point, halves away from zero.</summary>
    public int MaxHealth => (int)Math.Round(TotalHealth, MidpointRounding.AwayFromZero);

    /// <summary>The damage bonus for an element via <see cref="StatKinds.BonusOf"/>; 0 where it has none.</summary>
    public double Bonus(int element) => StatKinds.BonusOf(element) is { } k ? this[k] : 0;
    /// <summary>The resistance for an element via <see cref="StatKinds.ResOf"/>; 0 where it has none.</summary>
    public double Res(int element) => StatKinds.ResOf(element) is { } k ? this[k] : 0;

    /// <summary>Reads any of the flat or percentage fields by <see cref="StatKind"/>.</summary>
    public double this[StatKind kind] => kind switch
    {
        StatKind.Health => Health,
        StatKind.HealthPercent => HealthPercent,
        StatKind.Attack => Attack,
        StatKind.AttackPercent => AttackPercent,
        StatKind.Defense => Defense,
        StatKind.DefensePercent => DefensePercent,
        StatKind.CritRate => CritRate,
        StatKind.CritDamage => CritDamage,
        StatKind.Mastery => Mastery,
        StatKind.PhysicalBonus => PhysicalBonus,
        StatKind.FireBonus => FireBonus,
        StatKind.FrostBonus => FrostBonus,
        StatKind.NatureBonus => NatureBonus,
        StatKind.ArcaneBonus => ArcaneBonus,
        StatKind.PhysicalRes => PhysicalRes,
        StatKind.FireRes => FireRes,
        StatKind.FrostRes => FrostRes,
        StatKind.NatureRes => NatureRes,
        StatKind.ArcaneRes => ArcaneRes,
        StatKind.MoveSpeed => MoveSpeed,
        StatKind.AttackSpeed => AttackSpeed,
        StatKind.Regen => Regen,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "No such stat."),
    };

    /// <summary>A copy of this sheet with <paramref name="amount"/> added to its <see cref="StatKind"/>.</summary>
    public StatSheet Add(StatAmount amount) => amount.Kind switch
    {
        StatKind.Health => this with { Health = Health + amount.Value },
        StatKind.HealthPercent => this with { HealthPercent = HealthPercent + amount.Value },
        StatKind.Attack => this with { Attack = Attack + amount.Value },
        StatKind.AttackPercent => this with { AttackPercent = AttackPercent + amount.Value },
        StatKind.Defense => this with { Defense = Defense + amount.Value },
        StatKind.DefensePercent => this with { DefensePercent = DefensePercent + amount.Value },
        StatKind.CritRate => this with { CritRate = CritRate + amount.Value },
        StatKind.CritDamage => this with { CritDamage = CritDamage + amount.Value },
        StatKind.Mastery => this with { Mastery = Mastery + amount.Value },
        StatKind.PhysicalBonus => this with { PhysicalBonus = PhysicalBonus + amount.Value },
        StatKind.FireBonus => this with { FireBonus = FireBonus + amount.Value },
        StatKind.FrostBonus => this with { FrostBonus = FrostBonus + amount.Value },
        StatKind.NatureBonus => this with { NatureBonus = NatureBonus + amount.Value },
        StatKind.ArcaneBonus => this with { ArcaneBonus = ArcaneBonus + amount.Value },
        StatKind.PhysicalRes => this with { PhysicalRes = PhysicalRes + amount.Value },
        StatKind.FireRes => this with { FireRes = FireRes + amount.Value },
        StatKind.FrostRes => this with { FrostRes = FrostRes + amount.Value },
        StatKind.NatureRes => this with { NatureRes = NatureRes + amount.Value },
        StatKind.ArcaneRes => this with { ArcaneRes = ArcaneRes + amount.Value },
        StatKind.MoveSpeed => this with { MoveSpeed = MoveSpeed + amount.Value },
        StatKind.AttackSpeed => this with { AttackSpeed = AttackSpeed + amount.Value },
        StatKind.Regen => this with { Regen = Regen + amount.Value },
        _ => throw new ArgumentOutOfRangeException(nameof(amount), amount.Kind, "No such stat."),
    };
}
