/*
 * Tracks dungeon runs by address id, each pinned to one hosting server and holding a set of
 * present players plus seat reservations with expiry times. Place seats an arrival, opening a run
 * on the server the caller's picker returns when none exists, and reserves the seat until the
 * instance confirms the player. Report merges a server's whole instance list: the players it names
 * replace the member set, those it dropped get a fresh reservation, and its unnamed runs are
 * removed. Expire runs at the start of every time-aware call and drops lapsed reservations, then
 * any run left with neither players nor reservations.
 */
namespace Game.Core.Dungeons;

/// <summary>The outcome of placing a player in a dungeon run.</summary>
/// <remarks>Placed is terminal. Over: the run is finished, or it is not this caller's to open. Full: no seat
/// is left. NoServer: no world could host a new run.</remarks>
public enum DungeonSeatStatus
{
    /// <summary>
    /// Only Placed comes back from Place with a ServerId; every other status leaves it null.
    /// </summary>
    Placed,
    Full,
    Over,
    NoServer
}

/// <param name="ServerId">The world that took the caller.</param>
public readonly record struct DungeonSeat(DungeonSeatStatus Status, string? ServerId = null);

/// <summary>The runs, each pinned to the world running it, and the seats in them.</summary>
/// <remarks>Owns runs and seats only: not which instance is resolved, not who's online, not which
/// servers are up.</remarks>
public sealed class DungeonBook
{
    /// <summary>The default number of seats in a run.</summary>
    public const int DefaultMaxPlayers = 6;

    /// <summary>
    /// Ordinal keys, so run ids differing only in case are separate runs.
    /// </summary>
    private readonly Dictionary<string, Run> _runs = new(StringComparer.Ordinal);
    private int _maxPlayers;

    public DungeonBook(TimeSpan reservationLifetime, int maxPlayers = DefaultMaxPlayers)
    {
        // The cap applies to Seats, players and reservations together, and only when Place admits
        // someone not already seated.
        _maxPlayers = maxPlayers;
        ReservationLifetime = reservationLifetime;
    }

    /// <summary>How long a placed arrival keeps its seat before the instance reports them.</summary>
    public TimeSpan ReservationLifetime { get; }

    /// <summary>How many runs live on that world.</summary>
    public int RunsOn(string serverId) => _runs.Values.Count(r => r.ServerId == serverId);

    /// <summary>Every run and its lineup — the admin verb's view.</summary>
    public IReadOnlyList<(DungeonAddress Address, string ServerId, int Players)> Runs(DateTimeOffset now)
    {
        // Expiring first keeps lapsed reservations out of the counts, which are Seats, so a
        // reserved but absent player still counts.
        Expire(now);
        return _runs.Values.OrderBy(r => r.Address.Id, StringComparer.Ordinal)
            .Select(r => (r.Address, r.ServerId, r.Seats.Count())).ToArray();
    }

    /// <summary>Who's in a run — the admin verb's drill-down.</summary>
    public IReadOnlyList<string> PlayersIn(string instanceId) =>
        _runs.TryGetValue(instanceId, out var run)
            ? run.Players.OrderBy(id => id, StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
    
    /// <summary>Whether a run takes arrivals — resolved, live, not over.</summary>
    public bool IsOpen(string instanceId, DateTimeOffset now)
    {
        Expire(now);
        // A run missing from the book reads as closed, just like a finished one.
        return _runs.TryGetValue(instanceId, out var run) && !run.Finished;
    }
    
    /// <summary>
    /// Seats the player — into the open run where one waits, else into a fresh one on the world
    /// <paramref name="pickServer"/> names. A player not yet in the run gets a reservation, and
    /// re-placing the same player is harmless. <c>Over</c> marks a finished run or one the caller may
    /// not open; <c>Full</c> a run with no seat left; <c>NoServer</c> a first arrival nobody could host.
    /// </summary>
    /// <param name="mayOpen">Whether the caller may open a run at this address when none exists.</param>
    public DungeonSeat Place(
        DungeonAddress address, string playerId, bool mayOpen, DateTimeOffset now, Func<string?> pickServer)
    {
        ArgumentException.ThrowIfNullOrEmpty(playerId);
        ArgumentNullException.ThrowIfNull(pickServer);

        // Expiring before the lookup means a run kept alive only by lapsed reservations is gone,
        // and the next arrival opens a fresh one.
        Expire(now);
        if (!_runs.TryGetValue(address.Id, out var run))
        {
            // Without permission a missing run reads as Over, and pickServer is never called.
            if (!mayOpen)
                return new DungeonSeat(DungeonSeatStatus.Over);
            var server = pickServer();
            if (server is null)
                return new DungeonSeat(DungeonSeatStatus.NoServer);
            // If the checks below turn the player away, this empty run stays only until the next
            // Expire.
            _runs.Add(address.Id, run = new Run(address, server));
        }

        if (run.Finished)
            return new DungeonSeat(DungeonSeatStatus.Over);

        // A full run admits no stranger. A member keeps her seat across the disconnect and into the
        // takeover's grace — her reservation expiring frees the seat by the clock alone.
        if (!run.Seats.Contains(playerId) && run.Seats.Count() >= _maxPlayers)
            return new DungeonSeat(DungeonSeatStatus.Full);

        // A returner holds no reservation; renewing one would strand a live member as a lapsable
        // stranger should the instance refuse her and she step back out.
        if (!run.Players.Contains(playerId))
            run.Reserved[playerId] = now + ReservationLifetime;
        return new DungeonSeat(DungeonSeatStatus.Placed, run.ServerId);
    }
    
    /// <summary>
    /// Folds a world's truth in: its whole-set report. Whoever the instance says is in has arrived;
    /// whoever it no longer names has left and gets a reservation. Claims only the runs pinned to that
    /// world, and removes the ones it no longer names unless they only hold reservations.
    /// </summary>
    public void Report(string serverId, IReadOnlyList<Zones.ZoneInstanceReport> instances, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverId);
        ArgumentNullException.ThrowIfNull(instances);

        var named = new HashSet<string>(StringComparer.Ordinal);
        foreach (var instance in instances)
        {
            if (!DungeonAddress.TryParse(instance.InstanceId, out var address))
                continue;
            named.Add(address.Id);

            // A missing run, or one pinned to another server, is replaced by a fresh run on the
            // reporting server, which discards its old players and reservations.
            if (!_runs.TryGetValue(address.Id, out var run) || run.ServerId != serverId)
                _runs[address.Id] = run = new Run(address, serverId);

            run.Finished = instance.Finished;
            // Example: members {a,b} and a report naming {b,c} give a a reservation from now;
            // Players becomes {b,c}, and any reservations for b and c go.
            foreach (var left in run.Players.Except(instance.Players, StringComparer.Ordinal))
                run.Reserved[left] = now + ReservationLifetime;
            // A member's reservation is dropped once the run names her: never expired.
            run.Players.Clear();
            foreach (var id in instance.Players)
            {
                run.Players.Add(id);
                run.Reserved.Remove(id);
            }
        }

        // An unnamed run survives only when it has no players but some reservations, as when seats
        // were placed before the instance came up.
        foreach (var id in _runs.Values
            .Where(r => r.ServerId == serverId && !named.Contains(r.Address.Id)
                && (r.Players.Count > 0 || r.Reserved.Count == 0))
            .Select(r => r.Address.Id)
            .ToList())
        {
            _runs.Remove(id);
        }

        // Reservations just granted to leavers lapse here at once only when ReservationLifetime is
        // zero or negative.
        Expire(now);
    }

    /// <summary>
    /// Drops every run a downed world hosted. Its seats re-place on the next arrival, elsewhere.
    /// </summary>
    public void RemoveServer(string serverId)
    {
        foreach (var id in _runs.Values.Where(r => r.ServerId == serverId).Select(r => r.Address.Id).ToList())
            _runs.Remove(id);
    }
    
    private void Expire(DateTimeOffset now)
    {
        // Both loops iterate over ToList copies because the dictionaries are changed while being
        // walked.
        foreach (var run in _runs.Values.ToList())
        {
            foreach (var (id, expires) in run.Reserved.ToList())
            {
                // A reservation expiring exactly at now counts as lapsed.
                if (expires <= now)
                    run.Reserved.Remove(id);
            }

            // A finished run is dropped too once it holds nobody.
            if (run.Players.Count == 0 && run.Reserved.Count == 0)
                _runs.Remove(run.Address.Id);
        }
    }

    private sealed class Run(DungeonAddress address, string serverId)
    {
        public DungeonAddress Address { get; } = address;
        public string ServerId { get; } = serverId;
        public HashSet<string> Players { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, DateTimeOffset> Reserved { get; } = new(StringComparer.Ordinal);
        public bool Finished { get; set; }

        /// <summary>
        /// The ordinal Union counts a present player who also holds a reservation only once, and it
        /// is recomputed on each access.
        /// </summary>
        public IEnumerable<string> Seats => Players.Union(Reserved.Keys, StringComparer.Ordinal);
    }
}
