/*
 * Keeps the live floating damage numbers and yields how each should be drawn at a given time. Add
 * either folds a hit into a matching recent number or starts a new one with its own drift
 * direction. Update drops numbers older than Seconds. Shown computes each number's position, age
 * and scale from the time passed in, and never changes the stored state.
 */
using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>Floating damage numbers: hits on the same target that arrive close together are merged,
/// and each number rises, drifts aside and pops when it grows.</summary>
public sealed class DamageNumbers
{
    /// <summary>How long a number stays on screen.</summary>
    public const double Seconds = 1.0;

    /// <summary>Hits within this time of a number's start are added to it.</summary>
    public const double MergeSeconds = 0.2;

    /// <summary>How long the pop after a new or merged hit lasts.</summary>
    public const double PopSeconds = 0.08;

    public const float RiseMetres = 0.8f;
    public const float DriftMetres = 0.3f;
    public const float PopScale = 1.4f;
    public const float HeavyScale = 1.35f;
    public const float CritScale = 1.6f;
    public const float TickScale = 0.6f;

    /// <summary>
    /// Each new number turns its drift direction by this many radians from the previous one, so
    /// numbers on one target spread in different directions.
    /// </summary>
    const float GoldenAngle = 2.3999631f;

    readonly List<Number> _numbers = [];
    int _added;

    public int Count => _numbers.Count;

    public void Add(int targetId, Vector3 position, int amount, bool own, bool heavy, double now,
        bool critical = false, byte element = 0, bool tick = false, string? label = null)
    {
        foreach (Number number in _numbers)
        {
            // A hit merges only when every visible property matches. The window counts from the
            // number's Start, not from Last, so a steady stream of hits cannot keep one number
            // open past MergeSeconds. Only the first match takes the hit.
            if (number.Target == targetId && number.Own == own && number.Critical == critical && number.Element == element
                && number.Tick == tick && number.Label == label && now - number.Start <= MergeSeconds)
            {
                number.Amount += amount;
                number.Heavy |= heavy;
                // Resetting Last restarts the pop, so each merged hit makes the number swell
                // again.
                number.Last = now;
                return;
            }
        }

        float angle = _added++ * GoldenAngle;
        _numbers.Add(new Number(targetId, position, new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * DriftMetres, own, now, critical, element, tick, label)
        {
            Amount = amount,
            Heavy = heavy,
            Last = now,
        });
    }

    /// <summary>
    /// Shown clamps age at 1, so numbers that are not removed here stay drawn at their final
    /// position.
    /// </summary>
    public void Update(double now) => _numbers.RemoveAll(n => now - n.Start >= Seconds);

    public void Clear() => _numbers.Clear();

    public IEnumerable<FloatingNumber> Shown(double now)
    {
        foreach (Number number in _numbers)
        {
            float age = (float)Math.Clamp((now - number.Start) / Seconds, 0, 1);
            // Drift eases out while the rise stays linear: at age 0.5 drift is 75% done and the
            // rise is 0.4 m.
            float eased = 1 - (1 - age) * (1 - age);
            // The scale is 1.4 at the moment of the hit, 1.2 after 0.04 s, and 1 from 0.08 s on.
            float pop = 1 + (PopScale - 1) * (float)Math.Max(0, 1 - (now - number.Last) / PopSeconds);
            // Tick wins over Critical, and Critical wins over Heavy; the kind scale multiplies the
            // pop.
            float kind = number.Tick ? TickScale : number.Critical ? CritScale : number.Heavy ? HeavyScale : 1;
            yield return new FloatingNumber(number.Position + number.Drift * eased + new Vector3(0, RiseMetres * age, 0),
                number.Amount, age, pop * kind, number.Own, number.Heavy, number.Critical, number.Element, number.Tick, number.Label);
        }
    }

    /// <summary>
    /// Number is a class so that Add can change Amount, Heavy and Last in place while looping over
    /// the list.
    /// </summary>
    sealed class Number(int target, Vector3 position, Vector3 drift, bool own, double start, bool critical, byte element, bool tick, string? label)
    {
        public string? Label { get; } = label;
        public int Target { get; } = target;
        public Vector3 Position { get; } = position;
        public Vector3 Drift { get; } = drift;
        public bool Own { get; } = own;
        public double Start { get; } = start;
        public bool Critical { get; } = critical;
        public byte Element { get; } = element;
        public bool Tick { get; } = tick;
        public int Amount { get; set; }
        public bool Heavy { get; set; }
        public double Last { get; set; }
    }
}
