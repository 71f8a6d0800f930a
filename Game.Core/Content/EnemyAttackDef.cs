/*
 * Holds one boss attack's settings as an immutable record, works out a few derived values from
 * them, and checks them. Problems runs the general checks on name, shape, placement, damage,
 * timings and the warning's size, then hands over to MechanicProblems for shots, pools, leaps,
 * burrows, patterns, roots, pushes and blinks. Both share InRange and only read the record's own
 * fields. The checks yield messages lazily and throw nothing, so a caller must enumerate them to
 * see any, and an empty sequence means every check passed.
 */
using System;
using System.Collections.Generic;

namespace Game.Core.Content
{
    /// <summary>
    /// One attack of one boss. The attacker winds up, warns
    /// where it will land, lands, recovers, and then the attack
    /// is over until its cooldown has passed.
    ///
    /// The warning's shape, where it is placed, and whether it
    /// is telegraphed at all come from the kind of attack. THIS
    /// DEFINITION decides how hard the attack hurts, how far it
    /// reaches, how long the warning is, and which element it
    /// lands as. Three attacks can share a kind and be nothing
    /// alike.
    ///
    /// Past that the definition can say how the attack is
    /// MADE: whether it fires SHOTS - many of them, fanned out at
    /// an angle - or lands where it is WARNED; whether it leaves a
    /// POOL that keeps hurting people in it afterwards; whether the
    /// enemy LEAPS in, or BURROWS instead, to where it is warning;
    /// whether its circles are SCATTERED around the target or laid
    /// in a RING around the boss; whether the attack ROOTS the
    /// player in place for a while; whether it PUSHES the player
    /// away; whether it TELEPORTS the boss somewhere. And whether
    /// the enemy DESTRUCTS once the attack is made.
    ///
    /// The simulation reads these plainly. Every "and here too"
    /// is a new field, not a new kind of attack.
    /// </summary>
    public sealed record EnemyAttackDef(string Name,
                                        TelegraphShape Shape,
                                        TelegraphPlacement Placement,
                                        int Damage,
                                        float Range,
                                        float WindupSeconds,
                                        float RecoverSeconds,
                                        float CooldownSeconds,
                                        float Radius = 0f,
                                        float Length = 0f,
                                        float ArcDegrees = 0f,
                                        float Width = 0f,
                                        bool Dash = false,
                                        byte Element = 0,
                                        float Speed = 0f,
                                        int Count = 1,
                                        float SpreadDegrees = 0f,
                                        float ImpactRadius = 0f,
                                        float PoolSeconds = 0f,
                                        float PoolInterval = 0f,
                                        int PoolDamage = 0,
                                        bool Leap = false,
                                        bool Burrow = false,
                                        TelegraphPattern Pattern = TelegraphPattern.None,
                                        float Spread = 0f,
                                        float StepSeconds = 0f,
                                        float RootSeconds = 0f,
                                        float Push = 0f,
                                        bool SelfDestruct = false,
                                        float Blink = 0f,
                                        bool Roll = false)
    {
        // MinWindupSeconds is the lower bound for WindupSeconds, and MaxDamage caps both Damage
        // and PoolDamage in the checks below.
        public const float MinWindupSeconds = 0.4f;
        public const int MaxDamage = 10000;

        /// <summary>How long a leaping boss is airborne. A leaping
        /// attack lands this much later than its wind-up.</summary>
        public const float LeapSeconds = 0.5f;

        /// <summary>How far a shot is reckoned to travel, as a
        /// multiple of the boss's own range - the reach a warning
        /// is still worth standing ready for.</summary>
        public const float ShotReach = 1.5f;

        /// <summary>The fastest a boss's shot may fly, so a fan is
        /// readable, not a curtain.</summary>
        public const float MaxShotSpeed = 40f;

        /// <summary>How many shots one attack may fire, and how
        /// many circles a pattern may lay - a dozen.</summary>
        public const int MaxCount = 12;

        /// <summary>How long a pool may hurt for, once it is open.</summary>
        public const float MaxPoolSeconds = 20f;

        /// <summary>How long a root may keep the player in place.
        /// Longer than this and "the attack punishes being where
        /// you were told to be" has stopped being the game.</summary>
        public const float MaxRootSeconds = 3f;

        /// <summary>How far a push may throw the player.</summary>
        public const float MaxPush = 6f;

        /// <summary>How far a blink may take the boss. Far enough
        /// to close a gap or open one, not far enough to escape
        /// the arena.</summary>
        public const float MaxBlink = 20f;

        // Only a positive Speed counts as shooting. A negative one is not, but MechanicProblems
        // still reports it because it tests Speed != 0.
        public bool Shoots => Speed > 0f;
        public bool Pools => PoolSeconds > 0f;

        /// <summary>How far a shot is reckoned to travel - the span
        /// the warning is drawn over, and the reach a boss's options
        /// are weighed against.</summary>
        public float ShotRange => Range * ShotReach;

        /// <summary>When the attack lands, in seconds from the
        /// start: the wind-up, plus the leap it lands after if it
        /// is one. The warning finishes then, and any pool there is
        /// is open from then.</summary>
        public float HitSeconds => WindupSeconds + (Leap ? LeapSeconds : 0f);

        // Every check runs on its own, so one bad field can produce several messages. For example,
        // Count 1 with a Ring pattern is accepted by the count check but reported by the
        // pattern-size check.
        public IEnumerable<string> Problems(string owner)
        {
            // Builds the prefix for every message, e.g. owner "Golem" and Name "Slam" give "Golem
            // attack 'Slam'". A null Name concatenates as empty, and the name check just below
            // then reports it.
            owner = owner + " attack '" + Name + "'";

            if (string.IsNullOrWhiteSpace(Name))
                yield return FormattableString.Invariant($"{owner} has no name.");

            // The generic Enum.IsDefined catches values that were cast into the enum without
            // matching a declared member.
            if (!System.Enum.IsDefined(Shape))
                yield return FormattableString.Invariant($"{owner} has an unknown shape {(byte)Shape}.");
            if (!System.Enum.IsDefined(Placement))
                yield return FormattableString.Invariant($"{owner} has an unknown placement {(byte)Placement}.");

            // A damage of 0 passes only when Blink is nonzero. Damage 0 with Blink 5 passes, while
            // Damage 0 with Blink 0 is reported. A NaN Blink also lets 0 pass here, but the blink
            // range check then reports the NaN.
            if (Damage < 0 || Damage > MaxDamage
                || Damage == 0 && !(Blink != 0f))
            {
                yield return FormattableString.Invariant(
                    $"{owner} deals {Damage} damage (1 to {MaxDamage}; 0 only for a blink).");
            }

            // All range checks are inclusive, so 0.5 and 60 themselves pass.
            if (!InRange(Range, 0.5f, 60f))
                yield return FormattableString.Invariant($"{owner} starts within {Range} m (0.5 to 60 m).");

            if (!InRange(WindupSeconds, MinWindupSeconds, 3f))
                yield return FormattableString.Invariant($"{owner} winds up for {WindupSeconds} s ({MinWindupSeconds} to 3 s).");
            if (!InRange(RecoverSeconds, 0f, 3f))
                yield return FormattableString.Invariant($"{owner} recovers for {RecoverSeconds} s (0 to 3 s).");
            // The cooldown's lower bound is the wind-up itself: a 1.2 s wind-up needs a cooldown
            // of at least 1.2 s. A NaN wind-up makes every comparison false, so the cooldown is
            // reported as well.
            if (!InRange(CooldownSeconds, WindupSeconds, 120f))
            {
                yield return FormattableString.Invariant(
                    $"{owner} has a cooldown of {CooldownSeconds} s (its wind-up to 120 s).");
            }

            // Only Circle, Cone and Line have size checks. Any other declared shape falls through
            // with its size fields unchecked, and undeclared shapes were already reported above.
            switch (Shape)
            {
                case TelegraphShape.Circle:
                    if (!InRange(Radius, 0.5f, 10f))
                        yield return FormattableString.Invariant($"{owner} is a circle of {Radius} m (0.5 to 10 m).");
                    break;

                case TelegraphShape.Cone:
                    // Cones and lines must be placed at the enemy, since the checks give them only
                    // a length and no other anchor.
                    if (Placement != TelegraphPlacement.Self)
                        yield return FormattableString.Invariant($"{owner} is a cone that does not start at the enemy.");
                    if (!InRange(Length, 0.5f, 10f))
                        yield return FormattableString.Invariant($"{owner} is a cone {Length} m long (0.5 to 10 m).");
                    // An arc of 360° is accepted, which makes a full circle around the enemy.
                    if (!InRange(ArcDegrees, 10f, 360f))
                        yield return FormattableString.Invariant($"{owner} is a cone {ArcDegrees}° wide (10° to 360°).");
                    break;

                case TelegraphShape.Line:
                    if (Placement != TelegraphPlacement.Self)
                        yield return FormattableString.Invariant($"{owner} is a line that does not start at the enemy.");
                    if (!InRange(Length, 0.5f, 60f))
                        yield return FormattableString.Invariant($"{owner} is a line {Length} m long (0.5 to 60 m).");
                    if (!InRange(Width, 0.25f, 10f))
                        yield return FormattableString.Invariant($"{owner} is a line {Width} m wide (0.25 to 10 m).");
                    break;
            }

            // Dashing requires a line warning, and rolling requires dashing, so a rolling attack
            // must also be a line.
            if (Dash && Shape != TelegraphShape.Line)
                yield return FormattableString.Invariant($"{owner} dashes but is no line.");
            if (Roll && !Dash)
                yield return FormattableString.Invariant($"{owner} rolls but does not dash.");
            // Element is a byte, so only values 0 to 4 pass and negatives are impossible.
            if (Element >= Progression.StatKinds.ElementStats)
                yield return FormattableString.Invariant($"{owner} is of the unknown element {Element}.");

            // Mechanic messages always come after the general ones, because the nested iterator is
            // enumerated last.
            foreach (string problem in MechanicProblems(owner))
                yield return problem;
        }

        // circleOnTarget is computed once and shared by the leap, burrow and scatter checks, which
        // all need a single circle placed on the target.
        IEnumerable<string> MechanicProblems(string owner)
        {
            bool circleOnTarget = Shape == TelegraphShape.Circle
                                  && Placement == TelegraphPlacement.Target;

            // Testing Speed != 0 rather than Shoots means a negative speed is still checked and
            // reported. Shots must travel along a line warning that does not dash.
            if (Speed != 0f)
            {
                if (!InRange(Speed, 4f, MaxShotSpeed))
                {
                    yield return FormattableString.Invariant(
                        $"{owner} fires at {Speed} m/s (4 to {MaxShotSpeed} m/s).");
                }
                if (Shape != TelegraphShape.Line || Dash)
                {
                    yield return FormattableString.Invariant(
                        $"{owner} fires shots, but its warning is no line (or it dashes).");
                }
            }

            // The else-if keeps an out-of-range count to one message. A count above 1 needs shots
            // or a pattern to spread over.
            if (Count < 1 || Count > MaxCount)
                yield return FormattableString.Invariant($"{owner} has a count of {Count} (1 to {MaxCount}).");
            else if (Count > 1 && !Shoots && Pattern == TelegraphPattern.None)
            {
                yield return FormattableString.Invariant(
                    $"{owner} has a count of {Count} but neither fires nor lays a pattern.");
            }
            // Negative or NaN angles fail the range, and any fan wider than 0° is reported when
            // the attack does not shoot.
            if (!InRange(SpreadDegrees, 0f, 120f) || SpreadDegrees > 0f && !Shoots)
                yield return FormattableString.Invariant($"{owner} fans {SpreadDegrees}° (0° to 120°, only shots).");

            // An impact radius is checked only when it is set, and it is valid only for shots.
            if (ImpactRadius != 0f)
            {
                if (!Shoots || !InRange(ImpactRadius, 0.5f, 10f))
                {
                    yield return FormattableString.Invariant(
                        $"{owner} has an impact of {ImpactRadius} m (0.5 to 10 m, only shots).");
                }
            }

            // Setting any one pool field turns on all the pool checks, so a half-configured pool
            // is reported. For example, PoolDamage 5 alone also yields messages for PoolSeconds
            // and PoolInterval.
            if (PoolSeconds != 0f || PoolInterval != 0f || PoolDamage != 0)
            {
                if (!InRange(PoolSeconds, 0.5f, MaxPoolSeconds))
                {
                    yield return FormattableString.Invariant(
                        $"{owner} leaves a pool for {PoolSeconds} s (0.5 to {MaxPoolSeconds} s).");
                }
                // The interval may run from 0.2 s up to the pool's own duration. PoolSeconds 2
                // allows 0.2 to 2 s. When PoolSeconds is below 0.2, the upper bound stays 0.2, so
                // the bound never falls below the minimum.
                if (!InRange(PoolInterval, 0.2f, System.MathF.Max(0.2f, PoolSeconds)))
                {
                    yield return FormattableString.Invariant(
                        $"{owner} has a pool interval of {PoolInterval} s (0.2 s to its pool's time).");
                }
                if (PoolDamage <= 0 || PoolDamage > MaxDamage)
                    yield return FormattableString.Invariant($"{owner} has a pool dealing {PoolDamage} (1 to {MaxDamage}).");
                // Pools from shots open where the shots land, so the shots need an impact radius
                // to size them.
                if (Shoots && ImpactRadius == 0f)
                {
                    yield return FormattableString.Invariant(
                        $"{owner} leaves a pool where its shots land, but they have no impact radius.");
                }
            }

            // Leap and burrow exclude each other, and either one needs a single circle on the
            // target with no pattern. A Scatter pattern therefore fails here too.
            if (Leap && Burrow)
                yield return FormattableString.Invariant($"{owner} both leaps and burrows.");
            if (Leap || Burrow)
            {
                if (!circleOnTarget || Pattern != TelegraphPattern.None)
                    yield return FormattableString.Invariant($"{owner} leaps or burrows, but is no single circle on the target.");
            }

            // Any enum value that is not None, Scatter or Ring falls to default and is reported.
            switch (Pattern)
            {
                // Spread and StepSeconds mean nothing without a pattern, so any nonzero value is
                // reported.
                case TelegraphPattern.None:
                    if (Spread != 0f || StepSeconds != 0f)
                        yield return FormattableString.Invariant($"{owner} has a spread or step but lays no pattern.");
                    break;

                case TelegraphPattern.Scatter:
                    if (!circleOnTarget)
                    {
                        yield return FormattableString.Invariant(
                            $"{owner} scatters circles, but is no circle on the target.");
                    }
                    // Spread sets the radius the scattered circles fall within, from 0.5 to 60 m.
                    if (!InRange(Spread, 0.5f, 60f))
                        yield return FormattableString.Invariant($"{owner} scatters within {Spread} m (0.5 to 60 m).");
                    // Scattered circles land together, so any step time is reported.
                    if (StepSeconds != 0f)
                    {
                        yield return FormattableString.Invariant(
                            $"{owner} scatters circles one after another (only a ring does).");
                    }
                    break;

                // A ring must be circles laid around the enemy, with a spread from 1 to 60 m and
                // up to 1 s between circles.
                case TelegraphPattern.Ring:
                    if (Shape != TelegraphShape.Circle
                        || Placement != TelegraphPlacement.Self)
                    {
                        yield return FormattableString.Invariant($"{owner} lays a ring, but is no circle on the enemy.");
                    }
                    if (!InRange(Spread, 1f, 60f))
                        yield return FormattableString.Invariant($"{owner} lays a ring of {Spread} m (1 to 60 m).");
                    if (!InRange(StepSeconds, 0f, 1f))
                    {
                        yield return FormattableString.Invariant(
                            $"{owner} steps {StepSeconds} s between circles (0 to 1 s).");
                    }
                    // A ring that lays its circles one step at a time cannot also self-destruct,
                    // as the message explains.
                    if (SelfDestruct)
                    {
                        yield return FormattableString.Invariant(
                            $"{owner} lays a ring and destructs (its later circles would die with it).");
                    }
                    break;

                default:
                    yield return FormattableString.Invariant($"{owner} has an unknown pattern {(byte)Pattern}.");
                    break;
            }

            // Patterns need at least two circles. The upper limit of twelve is already enforced by
            // the count check above.
            if (Pattern != TelegraphPattern.None && Count < 2)
            {
                yield return FormattableString.Invariant(
                    $"{owner} lays a pattern of {Count} circles (2 to {MaxCount}).");
            }

            // A value of 0 means no root or push. NaN, negative and oversized values fail the
            // range check.
            if (!InRange(RootSeconds, 0f, MaxRootSeconds))
                yield return FormattableString.Invariant($"{owner} roots for {RootSeconds} s (0 to {MaxRootSeconds} s).");
            if (!InRange(Push, 0f, MaxPush))
                yield return FormattableString.Invariant($"{owner} pushes {Push} m (0 to {MaxPush} m).");

            // A nonzero Blink must be 2 to 20 m. It is allowed only on a plain circle at the
            // enemy, with no shots, leap, burrow, pattern or self-destruction.
            if (Blink != 0f)
            {
                if (!InRange(Blink, 2f, MaxBlink))
                {
                    yield return FormattableString.Invariant($"{owner} blinks {Blink} m (2 to {MaxBlink} m).");
                }
                if (Shape != TelegraphShape.Circle
                    || Placement != TelegraphPlacement.Self || Shoots || Leap || Burrow
                    || Pattern != TelegraphPattern.None || SelfDestruct)
                {
                    yield return FormattableString.Invariant($"{owner} blinks, but is no plain circle on the enemy.");
                }
            }
        }

        // Both ends are inclusive. The IsFinite test rejects NaN and infinities explicitly, before
        // either bound is compared.
        static bool InRange(float value, float min, float max)
        {
            return float.IsFinite(value) && value >= min && value <= max;
        }
    }
}
