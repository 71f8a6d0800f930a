/*
 * Checks one skill record against fixed limits and lists, as readable messages, every value that
 * is out of range or contradicts another. Problems runs the general checks first, then the checks
 * on the lingering zone when one is set, then the reach and size checks that depend on Kind. Every
 * check runs on its own, so one bad field can yield several messages and a sound skill yields
 * none. Problems is an iterator, so nothing is checked until the caller enumerates it, and each
 * new enumeration runs every check again. DamageAt and every check read only the record's values.
 */
using System;
using System.Collections.Generic;

namespace Game.Core.Content;

/// <summary>A player's active skill, as data.</summary>
public sealed record AbilityDef(
    string Id,
    string Name,
    AbilityKind Kind,
    AbilityAnimation Animation,
    double Multiplier,
    float Range,
    float CastSeconds,
    float CooldownSeconds,
    float ArcDegrees = 0f,
    float Radius = 0f,
    float ProjectileSpeed = 0f,
    string? ProjectileModel = null,
    double Chill = 0d,
    float Stun = 0f,
    AbilityZone? Zone = null,
    float Root = 0f,
    float Push = 0f,
    int Pierce = 0,
    int Count = 1,
    float SpreadDegrees = 0f,
    int Stacks = 0,
    double Shield = 0d,
    double Heal = 0d,
    double Chain = 0d)
{
    /// <summary>The most a skill shields its user, % of max health.</summary>
    public const double MaxShield = 25d;

    /// <summary>The most a skill heals its user, % of max health.</summary>
    public const double MaxHeal = 10d;

    /// <summary>The radius the chain reaches, metres, around the enemy it struck.</summary>
    public const float ChainMetres = 4f;

    /// <summary>What a shield lasts, seconds.</summary>
    public const float ShieldSeconds = 4f;

    /// <summary>The most enemies one projectile pierces.</summary>
    public const int MaxPierce = 8;

    /// <summary>The most projectiles one cast flies.</summary>
    public const int MaxCount = 9;

    /// <summary>The most projectiles fan out, degrees between two.</summary>
    public const float MaxSpreadDegrees = 45f;

    /// <summary>The most a hit adds to the user's set stacks.</summary>
    public const int MaxStacks = 5;

    /// <summary>The most a skill stuns, seconds.</summary>
    public const float MaxStunSeconds = 3f;

    /// <summary>The most a skill roots, seconds.</summary>
    public const float MaxRootSeconds = 5f;

    /// <summary>The most a skill pushes its target, metres.</summary>
    public const float MaxPushMetres = 4f;

    /// <summary>The longest a skill casts, seconds.</summary>
    public const float MaxCastSeconds = 3f;

    /// <summary>The longest cooldown between two uses of a skill, seconds.</summary>
    public const float MaxCooldownSeconds = 120f;

    /// <summary>Most any skill reaches, metres.</summary>
    public const float MaxRange = 60f;

    /// <summary>The widest any skill is, metres.</summary>
    public const float MaxRadius = 10f;

    /// <summary>Fastest a skill's projectile flies, metres a second.</summary>
    public const float MaxProjectileSpeed = 60f;

    /// <summary>The most a skill's <see cref="Multiplier"/> may name, % of the attack.</summary>
    public const double MaxMultiplier = 10000d;

    /// <summary>The skill's <see cref="Multiplier"/>, percent of the attack — its damage per hit.</summary>
    public double DamageAt(double attack)
        => attack * Multiplier / 100d;

    /// <summary>Every reason this skill fails as data — empty when it is sound.</summary>
    public IEnumerable<string> Problems()
    {
        // Every message starts with this prefix, so a list gathered from many skills still shows
        // which skill each problem came from.
        string owner = $"Ability '{Id}'";

        // A null, empty or all-whitespace name fails here.
        if (string.IsNullOrWhiteSpace(Name))
        {
            yield return FormattableString.Invariant($"{owner} has no name.");
        }

        // An enum field can hold a value cast from any number, so a value outside the enum's named
        // members is caught here.
        if (!Enum.IsDefined(Kind))
        {
            // The value is printed as its number, since it has no member name to print.
            yield return FormattableString.Invariant($"{owner} has an unknown kind {(byte)Kind}.");
        }

        if (!Enum.IsDefined(Animation))
        {
            yield return FormattableString.Invariant($"{owner} has an unknown animation {(byte)Animation}.");
        }

        // The limit is open at zero and closed at MaxMultiplier, so 0 fails and exactly 10000
        // passes; NaN and infinities fail through the IsFinite test.
        if (!double.IsFinite(Multiplier) || Multiplier is <= 0d or > MaxMultiplier)
        {
            yield return FormattableString.Invariant($"{owner} has a multiplier of {Multiplier} % of the attack (above 0, at most {MaxMultiplier} %).");
        }

        // A cast of zero seconds passes, because InRange includes both of its bounds.
        if (!InRange(CastSeconds, 0f, MaxCastSeconds))
        {
            yield return FormattableString.Invariant($"{owner} casts for {CastSeconds} s (0 to {MaxCastSeconds} s).");
        }

        // InRange alone would let a cooldown of 0 through, so the second test rejects it: a
        // cooldown of 0 s gives this message, while 0.5 s passes.
        if (!InRange(CooldownSeconds, 0f, MaxCooldownSeconds) || CooldownSeconds <= 0f)
        {
            yield return FormattableString.Invariant($"{owner} has a cooldown of {CooldownSeconds} s (above 0, at most {MaxCooldownSeconds} s).");
        }

        // The chill limit of 0.6 is written here rather than held in a constant, and the message
        // repeats it as the same literal.
        if (!double.IsFinite(Chill) || Chill is < 0d or > 0.6)
        {
            yield return FormattableString.Invariant($"{owner} chills by {Chill} (0 to {0.6}).");
        }

        // Example: a 2 s cast with a 1.5 s cooldown gives this message. If either value is NaN the
        // comparison is false, so only the range checks above report it.
        if (CooldownSeconds < CastSeconds)
        {
            yield return FormattableString.Invariant($"{owner} cools down in {CooldownSeconds} s, faster than its {CastSeconds} s cast.");
        }

        if (!InRange(Stun, 0f, MaxStunSeconds))
        {
            yield return FormattableString.Invariant($"{owner} stuns for {Stun} s (0 to {MaxStunSeconds} s).");
        }

        if (!InRange(Root, 0f, MaxRootSeconds))
        {
            yield return FormattableString.Invariant($"{owner} roots for {Root} s (0 to {MaxRootSeconds} s).");
        }

        if (!InRange(Push, 0f, MaxPushMetres))
        {
            yield return FormattableString.Invariant($"{owner} pushes {Push} m (0 to {MaxPushMetres} m).");
        }

        // Pierce and Count are integers, so no finiteness test is needed, only the bounds.
        if (Pierce is < 0 or > MaxPierce)
        {
            yield return FormattableString.Invariant($"{owner} pierces {Pierce} enemies (0 to {MaxPierce}).");
        }

        if (Count is < 1 or > MaxCount)
        {
            yield return FormattableString.Invariant($"{owner} flies {Count} projectiles (1 to {MaxCount}).");
        }

        if (!InRange(SpreadDegrees, 0f, MaxSpreadDegrees))
        {
            yield return FormattableString.Invariant($"{owner} fans out {SpreadDegrees}° apart (0° to {MaxSpreadDegrees}°).");
        }

        // Any skill that is not a projectile must keep Pierce, Count and SpreadDegrees at their
        // defaults of 0, 1 and 0. Changing any one of them gives this message.
        if (Kind != AbilityKind.Projectile && (Pierce is not 0 || Count is not 1 || SpreadDegrees is not 0f))
        {
            yield return FormattableString.Invariant($"{owner} pierces or fans out, which only a projectile does.");
        }

        // This runs for every Kind, so a non-projectile with a spread and a Count of 1 gets both
        // this message and the one above.
        if (Count is 1 && SpreadDegrees is not 0f)
        {
            yield return FormattableString.Invariant($"{owner} fans out a single projectile.");
        }

        if (Stacks is < 0 or > MaxStacks)
        {
            yield return FormattableString.Invariant($"{owner} adds {Stacks} stacks of its set passive (0 to {MaxStacks}).");
        }

        // Shield and Heal are checked against the constants for percent of max health, so 25
        // passes as a shield and 10 passes as a heal.
        if (!double.IsFinite(Shield) || Shield is < 0d or > MaxShield)
        {
            yield return FormattableString.Invariant($"{owner} shields its user for {Shield} % of max health (0 to {MaxShield} %).");
        }

        if (!double.IsFinite(Heal) || Heal is < 0d or > MaxHeal)
        {
            yield return FormattableString.Invariant($"{owner} heals its user for {Heal} % of max health (0 to {MaxHeal} %).");
        }

        // Chain is a percent of the skill's own hit, so its upper bound is a plain 100.
        if (!double.IsFinite(Chain) || Chain is < 0d or > 100d)
        {
            yield return FormattableString.Invariant($"{owner} chains {Chain} % of its hit (0 to 100 %).");
        }

        // Every zone check sits inside this block, so a skill with no zone is never asked about
        // zone fields.
        if (Zone is not null)
        {
            if (Kind is not (AbilityKind.Melee or AbilityKind.GroundArea))
            {
                yield return FormattableString.Invariant($"{owner} leaves a zone, which only a ground area or a melee arc does.");
            }

            // Only a melee skill with a zone has its Radius checked here; a ground area skill's
            // Radius is checked in the switch below.
            if (Kind is AbilityKind.Melee && !InRange(Radius, 0.5f, MaxRadius))
            {
                yield return FormattableString.Invariant($"{owner}'s zone is {Radius} m wide (0.5 to {MaxRadius} m).");
            }

            if (!InRange(Zone.Seconds, 0.1f, AbilityZone.MaxSeconds))
            {
                yield return FormattableString.Invariant($"{owner} leaves a zone for {Zone.Seconds} s (0.1 to {AbilityZone.MaxSeconds} s).");
            }

            // The upper bound is the zone's own Seconds, held to at least 0.1. Example: with
            // Seconds 0.05 the bound becomes 0.1, so an Interval of 0.1 passes even though Seconds
            // fails the check above.
            if (!InRange(Zone.Interval, 0.1f, Math.Max(0.1f, Zone.Seconds)))
            {
                yield return FormattableString.Invariant($"{owner}'s zone works every {Zone.Interval} s (0.1 s to its seconds).");
            }

            // The zone's multiplier may be 0, unlike the skill's own multiplier, because a zone
            // can work by its other effects alone.
            if (!double.IsFinite(Zone.Multiplier) || Zone.Multiplier is < 0d
                || Zone.Multiplier > MaxMultiplier)
            {
                yield return FormattableString.Invariant($"{owner}'s zone deals {Zone.Multiplier} % of the attack (0 to {MaxMultiplier} %).");
            }
            else if (Zone.Multiplier is 0d && Zone is { Slow: 0d, Heal: 0d, Pull: 0d, Burst: 0d, Venom: 0 })
            {
                yield return FormattableString.Invariant($"{owner}'s zone does nothing.");
            }

            if (!double.IsFinite(Zone.Slow) || Zone.Slow is < 0d or > 0.6)
            {
                yield return FormattableString.Invariant($"{owner}'s zone slows by {Zone.Slow} (0 to {0.6}).");
            }

            if (!double.IsFinite(Zone.Heal) || Zone.Heal is < 0d or > MaxHeal)
            {
                yield return FormattableString.Invariant($"{owner}'s zone heals {Zone.Heal} % of max health (0 to {MaxHeal} %).");
            }

            if (!double.IsFinite(Zone.Pull) || Zone.Pull is < 0d or > AbilityZone.MaxPull)
            {
                yield return FormattableString.Invariant($"{owner}'s zone pulls at {Zone.Pull} m/s (0 to {AbilityZone.MaxPull} m/s).");
            }

            if (!double.IsFinite(Zone.Burst) || Zone.Burst is < 0d or > MaxMultiplier)
            {
                yield return FormattableString.Invariant($"{owner}'s zone bursts for {Zone.Burst} % of the attack (0 to {MaxMultiplier} %).");
            }

            // Venom and Shots are whole numbers capped at 5 each interval.
            if (Zone.Venom is < 0 or > AbilityZone.MaxVenom)
            {
                yield return FormattableString.Invariant($"{owner}'s zone stacks {Zone.Venom} venom an interval (0 to {AbilityZone.MaxVenom}).");
            }

            if (Zone.Shots is < 0 or > AbilityZone.MaxShots)
            {
                yield return FormattableString.Invariant($"{owner}'s zone shoots {Zone.Shots} enemies an interval (0 to {AbilityZone.MaxShots}).");
            }
        }

        // A Kind outside the four cases below matches no case, so such a skill gets no reach or
        // size checks at all, only the unknown kind message above.
        switch (Kind)
        {
            case AbilityKind.Melee:
                // A melee arc needs at least 0.5 m of reach; its Radius is not checked here.
                if (!InRange(Range, 0.5f, MaxRange))
                {
                    yield return FormattableString.Invariant($"{owner} is a melee arc of {Range} m (0.5 to {MaxRange} m).");
                }

                // Example: an arc of 5° gives this message, while 10° through a full 360° circle
                // pass.
                if (!InRange(ArcDegrees, 10f, 360f))
                {
                    yield return FormattableString.Invariant($"{owner} is a melee arc {ArcDegrees}° wide (10° to 360°).");
                }

                break;

            case AbilityKind.Projectile:
                if (!InRange(Range, 1f, MaxRange))
                {
                    yield return FormattableString.Invariant($"{owner} flies {Range} m (1 to {MaxRange} m).");
                }

                // A projectile must have a positive size of at least 0.05 m, so the default Radius
                // of 0 always fails for this Kind.
                if (!InRange(Radius, 0.05f, MaxRadius))
                {
                    yield return FormattableString.Invariant($"{owner} has a projectile radius of {Radius} m (0.05 to {MaxRadius} m).");
                }

                if (!InRange(ProjectileSpeed, 1f, MaxProjectileSpeed))
                {
                    yield return FormattableString.Invariant($"{owner} flies at {ProjectileSpeed} m/s (1 to {MaxProjectileSpeed} m/s).");
                }

                // Only null or empty fails here; a model name of spaces passes this test.
                if (string.IsNullOrEmpty(ProjectileModel))
                {
                    yield return FormattableString.Invariant($"{owner} is a projectile without a model.");
                }

                break;

            case AbilityKind.GroundArea:
                // A ground area may land at a range of 0 m, unlike every other Kind, which needs
                // at least 0.5 m or 1 m.
                if (!InRange(Range, 0f, MaxRange))
                {
                    yield return FormattableString.Invariant($"{owner} lands up to {Range} m away (0 to {MaxRange} m).");
                }

                if (!InRange(Radius, 0.5f, MaxRadius))
                {
                    yield return FormattableString.Invariant($"{owner} covers a radius of {Radius} m (0.5 to {MaxRadius} m).");
                }

                break;

            case AbilityKind.Line:
                if (!InRange(Range, 1f, MaxRange))
                {
                    yield return FormattableString.Invariant($"{owner} is a line {Range} m long (1 to {MaxRange} m).");
                }

                if (!InRange(Radius, 0.25f, MaxRadius))
                {
                    yield return FormattableString.Invariant($"{owner} is a line {Radius} m to either side (0.25 to {MaxRadius} m).");
                }

                break;
        }

        // Both bounds are inclusive, and NaN or an infinity always fails. Every float check in
        // Problems goes through this helper, so a non-finite value gets a message and never slips
        // past a bound.
        static bool InRange(float value, float min, float max) => float.IsFinite(value)
            && value >= min && value <= max;
    }
}
