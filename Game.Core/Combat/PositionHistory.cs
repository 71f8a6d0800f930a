/*
 * Keeps each entity's feet for the last 32 recorded ticks in a reused ring. It answers where an
 * entity stood at a possibly fractional tick by blending the two recorded steps around it. Record
 * needs strictly rising ticks, and once the ring is full each call overwrites the oldest frame, so
 * the oldest tick moves forward.
 */
using System.Numerics;

namespace Game.Core.Combat;

/// <summary>
/// Fixed-memory ring of entity feet over the last <see cref="Capacity"/> ticks.
/// Ticks older than the ring are reported as unavailable by <see cref="TryGet"/>.
/// Frames are reused, so steady play allocates nothing.
/// </summary>
public sealed class PositionHistory
{
    private sealed class Frame
    {
        public uint Tick;
        public readonly Dictionary<int, Vector3> Feet = new();
    }

    public const int Capacity = 32;

    private readonly Frame[] _frames = new Frame[Capacity];
    /// <summary>
    /// Starts at -1 so the first Record lands in slot 0.
    /// </summary>
    private int _newest = -1;
    private int _count;

    public uint? NewestTick => _count == 0 ? null : _frames[_newest].Tick;
    public uint? OldestTick => _count == 0 ? null : _frames[Index(0)].Tick;

    /// <summary>Records one finished step. Ticks must be strictly increasing.</summary>
    public void Record(uint tick, ReadOnlySpan<(int Id, Vector3 Feet)> entities)
    {
        if (_count > 0 && tick <= _frames[_newest].Tick)
            throw new ArgumentException($"Tick {tick} is not newer than the newest recorded tick {_frames[_newest].Tick}.", nameof(tick));

        // Steps to the slot after the newest, which is the oldest frame once the ring is full.
        _newest = (_newest + 1) % Capacity;
        var frame = _frames[_newest] ??= new Frame();
        frame.Tick = tick;
        frame.Feet.Clear();
        foreach (var (id, feet) in entities) frame.Feet[id] = feet;
        _count = Math.Min(_count + 1, Capacity);
    }

    /// <summary>
    /// Feet of <paramref name="entityId"/> at <paramref name="tick"/>, interpolating between
    /// the two neighbouring steps. False when the tick predates the history or the entity
    /// was recorded in neither of them.
    /// </summary>
    public bool TryGet(int entityId, double tick, out Vector3 feet)
    {
        feet = default;
        if (_count == 0 || double.IsNaN(tick) || tick < _frames[Index(0)].Tick) return false;
        // At or past the newest tick the newest frame answers as it is, with no extrapolation.
        if (tick >= _frames[_newest].Tick)
            return _frames[_newest].Feet.TryGetValue(entityId, out feet);

        // Stops at the first frame at or after the tick. It always stops before passing the newest
        // frame, because the tick is below the newest tick here.
        var age = 1;
        while (_frames[Index(age)].Tick < tick) age++;

        var older = _frames[Index(age - 1)];
        var newer = _frames[Index(age)];
        var haveOlder = older.Feet.TryGetValue(entityId, out var a);
        var haveNewer = newer.Feet.TryGetValue(entityId, out var b);

        if (haveOlder && haveNewer)
        {
            // Recorded ticks may have gaps: with the older frame at 10, the newer at 12 and a tick
            // of 11.5, the weight toward the newer feet is 0.75.
            feet = Vector3.Lerp(a, b, (float)((tick - older.Tick) / (newer.Tick - older.Tick)));
            return true;
        }

        // When the entity appears in only one of the two frames, that frame's feet are returned
        // without blending.
        feet = haveOlder ? a : b;
        return haveOlder || haveNewer;
    }

    /// <summary>Slot of the frame <paramref name="age"/> steps after the oldest. Precondition: 0 &lt;= age &lt; _count.</summary>
    private int Index(int age) => (_newest - _count + 1 + age + Capacity) % Capacity;
}
