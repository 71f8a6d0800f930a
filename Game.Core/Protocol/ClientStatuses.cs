/*
 * Keeps, per creature id, the element statuses and weapon-mod holds this client has been told of,
 * each stored with the local time it ends. Apply and Hold turn a duration into an end on the
 * caller's clock, replacing an entry of the same element or kind. The readers filter by the clock
 * passed to them, so writes and reads must use the same clock source.
 */
namespace Game.Core.Protocol;

/// <summary>
/// What one client believes any creature's statuses are, given as seconds left.
/// </summary>
/// <remarks>
/// <para>
/// A snapshot every interval says what is running but not how long, and clock
/// offsets differ per client, so each client notes when a status ends and
/// compares only with its own later clock, never with the server's numbers.
/// A status already running is only announced when its time is extended and
/// ends early when it is lifted, so the bar also counts down from the snapshot
/// while nothing changes.
/// </para>
/// <para>
/// A status is local feedback only; sink costs and every success are made by
/// the server.
/// </para>
/// </remarks>
public sealed class ClientStatuses
{
    /// <summary>
    /// Per creature id, each status as its element and local end time; a list holds at most one
    /// entry per element, because Apply removes the old one before adding.
    /// </summary>
    private readonly Dictionary<int, List<(byte, DateTimeOffset)>> _statuses = new();
    private readonly Dictionary<int, List<(Game.Core.Content.WeaponMod, byte, DateTimeOffset)>> _holds = new();

    /// <summary>Adopts a status from when it is received, replacing the one of the same element in time.</summary>
    public void Apply(StatusApplied status, DateTimeOffset localNow)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (!_statuses.TryGetValue(status.EntityId, out var held))
            _statuses[status.EntityId] = held = new List<(byte, DateTimeOffset)>();
        // Drops the entry this one replaces and any already expired. Example: at T, Seconds 4 for
        // element 2 sets an end of T+4s; an update of Seconds 1 at T+2s replaces it with T+3s.
        held.RemoveAll(s => s.Item1 == status.Element || s.Item2 <= localNow);
        // Zero or negative seconds leaves the element lifted; the creature's entry is removed only
        // when nothing else remains, so the dictionary keeps no empty lists.
        if (status.Seconds > 0f)
            held.Add((status.Element, localNow + TimeSpan.FromSeconds(status.Seconds)));
        else if (held.Count == 0)
            _statuses.Remove(status.EntityId);
    }

    /// <summary>Adopts or lifts a weapon mod's hold; a hold's element is local feedback only and never counts a sink's mismatch.</summary>
    public void Hold(int entityId, Game.Core.Content.WeaponMod kind, byte element, float seconds, DateTimeOffset localNow)
    {
        if (!_holds.TryGetValue(entityId, out var held))
            _holds[entityId] = held = new List<(Game.Core.Content.WeaponMod, byte, DateTimeOffset)>();
        // Holds are keyed by mod kind, not element, so a new hold of the same kind replaces the
        // old one even when its element differs.
        held.RemoveAll(h => h.Item1 == kind || h.Item3 <= localNow);
        if (seconds > 0f)
            held.Add((kind, element, localNow + TimeSpan.FromSeconds(seconds)));
        else if (held.Count == 0)
            _holds.Remove(entityId);
    }

    /// <summary>Forgets a creature ended away, without expecting anything to be running.</summary>
    public void End(int entityId) { _statuses.Remove(entityId); _holds.Remove(entityId); }

    /// <summary>Forgets everything, on a change of channel.</summary>
    public void Clear() { _statuses.Clear(); _holds.Clear(); }

    /// <summary>
    /// Every status still running, as one creature's entity and an element; what
    /// the walk speed slows and the weapon wounds are read from per frame, so a
    /// status lifted on time (like one felled with a sink) also lifts on time.
    /// </summary>
    public IEnumerable<(int, byte)> Running(DateTimeOffset localNow)
    {
        // Lazy and read from the live collections when enumerated; entries past their end are
        // skipped here, though they stay stored until the next Apply for that creature, or an End
        // or Clear.
        foreach (var (entityId, held) in _statuses)
            foreach (var (element, end) in held)
                if (end > localNow)
                    yield return (entityId, element);
    }

    /// <summary>Each running status of one creature, with the seconds left to it for a bar.</summary>
    public IEnumerable<(byte Element, double Seconds)> Of(int entityId, DateTimeOffset localNow)
    {
        // Seconds left is end minus now, so an end of T+3s read at T+1s gives 2.0; an unknown
        // creature yields nothing.
        if (_statuses.TryGetValue(entityId, out var held))
            foreach (var (element, end) in held)
                if (end > localNow)
                    yield return (element, (end - localNow).TotalSeconds);
    }

    /// <summary>Every weapon mod still held, as one creature's entity and what it changes.</summary>
    public IEnumerable<(int, Game.Core.Content.WeaponMod)> RunningHolds(DateTimeOffset localNow)
    {
        foreach (var (entityId, held) in _holds)
            foreach (var (kind, _, end) in held)
                if (end > localNow)
                    yield return (entityId, kind);
    }

    /// <summary>Each held mod of one creature, with what it changes and the seconds left to it for a bar.</summary>
    public IEnumerable<(Game.Core.Content.WeaponMod Mod, byte Element, double Seconds)> HoldsOf(int entityId, DateTimeOffset localNow)
    {
        if (_holds.TryGetValue(entityId, out var held))
            foreach (var (kind, element, end) in held)
                if (end > localNow)
                    yield return (kind, element, (end - localNow).TotalSeconds);
    }
}
