/*
 * Keeps an in-memory map from instance id to one copy of a stage, with its hosting server, the
 * players its server last reported in it, and timed reservations for players still on their way.
 * Place and PlaceParty first drop lapsed reservations and empty copies. They then pick a copy by
 * return address, by existing membership or by fullness with room, and call pickServer to open a
 * copy only when nothing fits. Report replaces a server's headcounts and spends the reservations
 * of players who arrived, while Release and RemoveServer take entries out. All state sits in plain
 * collections with no locking.
 */
namespace Game.Core.Zones;

/// <summary>A player and the position he stands at.</summary>
public readonly record struct ZonePlayerSpot(string PlayerId, System.Numerics.Vector3 Position);

/// <summary>
/// Which server owns which copy of a stage, and who is in each copy.
/// </summary>
/// <remarks>
/// A player asking to play a stage is answered with a server and an instance address, and a seat is reserved
/// for him there until he arrives or the reservation lapses.
///
/// Each stage may run in a number of copies. A new arrival goes to a copy that already has him, otherwise to
/// the most-filled copy that still has room; only when none has room is a new copy opened on a server the
/// caller picks. Filling rather than balancing keeps people who walk in at different times in the same copy,
/// and a copy nobody stands or is booked in is forgotten.
/// </remarks>
public sealed class ZoneMatchmaker
{
    /// <summary>
    /// Random is used only by Open to draw addresses. The lifetime is not checked: with a zero span
    /// a reservation's deadline equals now, so Seats never counts it and the next Expire drops it.
    /// </summary>
    public ZoneMatchmaker(Random random, TimeSpan reservationLifetime, int maxPlayers = DefaultMaxPlayers)
    {
        _random = random ?? throw new ArgumentNullException(nameof(random));
        // At least one seat, so a freshly opened copy can always take the single player Place puts
        // there.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPlayers, 1, nameof(maxPlayers));
        ReservationLifetime = reservationLifetime;
        MaxPlayers = maxPlayers;
    }

    public const int DefaultMaxPlayers = 16;

    private readonly Random _random;
    /// <summary>
    /// Keyed by ZoneAddress.Id with ordinal comparison. Open, Returning and Report all add each
    /// copy under its own Address.Id.
    /// </summary>
    private readonly Dictionary<string, Instance> _instances = new(StringComparer.Ordinal);

    /// <summary>
    /// How many players a copy of a stage may hold before another is opened for one that reaches it.
    /// </summary>
    /// <remarks>
    /// The count of a copy includes the players reserved into it that have not arrived yet.
    /// </remarks>
    public int MaxPlayers { get; }

    public TimeSpan ReservationLifetime { get; }

    /// <summary>Every copy on the network as of <paramref name="now"/>, in a stable order.</summary>
    public IReadOnlyList<(ZoneAddress Address, string ServerId, int Seats)> Instances(DateTimeOffset now) =>
    [
        .. _instances.Values
            .OrderBy(i => i.Address.Id, StringComparer.Ordinal)
            .Select(i => (i.Address, i.ServerId, Seats: i.Seats(now)))
    ];

    /// <summary>Which players are standing in an instance, as last reported by its server.</summary>
    public IReadOnlyList<string> PlayersIn(string instanceId) =>
        _instances.TryGetValue(instanceId, out var instance)
            ? [.. instance.Players.Order(StringComparer.Ordinal)]
            : [];

    /// <summary>How many copies the server named holds.</summary>
    public int InstancesOn(string serverId) => _instances.Values.Count(i => i.ServerId == serverId);

    /// <summary>
    /// Where a player should go to play <paramref name="stage"/>.
    /// </summary>
    /// <param name="stage">
    /// The stage to play; every copy of it is the same stage underneath.
    /// </param>
    /// <param name="pickServer">
    /// Chooses the server to open a copy on, which is the host's business and not this class's. Returning
    /// <see langword="null"/> means none will take it, and then no seat is returned.
    /// </param>
    /// <param name="returnTo">
    /// The copy the player came from. A copy that is still known is taken if it has room or already holds
    /// him; one that is no longer known is opened again under the same address on a server picked for it.
    /// </param>
    /// <param name="onlyThere">
    /// Return no seat rather than placing the player anywhere but the copy <paramref name="returnTo"/> names.
    /// </param>
    public ZoneSeat? Place(
        ZoneStage stage, string playerId, DateTimeOffset now,
        Func<string> pickServer, ZoneAddress? returnTo = null, bool onlyThere = false)
    {
        if (!stage.IsValid)
            throw new ArgumentOutOfRangeException(nameof(stage), stage, "Not a valid stage.");
        ArgumentException.ThrowIfNullOrEmpty(playerId);
        ArgumentNullException.ThrowIfNull(pickServer);

        // Lapsed reservations go first, so they neither take a seat nor keep an empty copy alive
        // while a copy is chosen below.
        Expire(now);

        // Sorting by id makes the choice below repeatable. The sort used for fullness is stable,
        // so of two copies with 5 seats each, the one with the smaller id wins.
        var copies = _instances.Values
            .Where(i => i.Address.Stage == stage)
            .OrderBy(i => i.Address.Id, StringComparer.Ordinal)
            .ToList();

        // Going back where they came from takes precedence over the player already holding a seat
        // elsewhere; only a return to the same stage counts as one.
        var back = returnTo?.Stage == stage ? returnTo : null;
        // Returning yields null for a known copy that is full and lacks the player, or for an
        // unknown one when pickServer gives null. Either case falls through to the normal choice
        // unless onlyThere is set.
        Instance? chosen = back is not null ? Returning(back.Value, playerId, now, pickServer) : null;

        if (chosen is null && onlyThere)
            return null;

        // A copy that already holds or books the player beats fullness, so asking twice keeps one
        // seat. Otherwise, with MaxPlayers 16 and copies at 15, 16 and 9 seats, the one at 15 is
        // taken.
        chosen ??= copies.Find(i => i.Players.Contains(playerId) || i.Reserved.ContainsKey(playerId))
            ?? copies.Where(i => i.Seats(now) < MaxPlayers).OrderByDescending(i => i.Seats(now)).FirstOrDefault();

        if (chosen is null)
        {
            // The server is asked for only when no copy can take the player. Open then draws a
            // fresh, unused address.
            var server = pickServer();
            if (server is null)
                return null;
            chosen = Open(stage, server);
        }

        // A player already standing in the copy has his place and needs no reservation.
        if (!chosen.Players.Contains(playerId))
            chosen.Reserved[playerId] = now + ReservationLifetime;

        // Reserved holds one entry per player, so a repeated call for a booked player only moves
        // his deadline forward.
        return new ZoneSeat(chosen.Address, chosen.ServerId);
    }

    /// <summary>
    /// A seat in one copy for everyone of a group that wants to play together.
    /// </summary>
    /// <remarks>
    /// This is all or none: a copy is taken only if it has seats for every member it does not already hold,
    /// preferring one that already holds the first of them, then the most filled. When none fits, a new copy
    /// is opened for the whole group.
    /// </remarks>
    public ZoneSeat? PlaceParty(
        ZoneStage stage, IReadOnlyList<string> players, DateTimeOffset now, Func<string> pickServer)
    {
        if (!stage.IsValid)
            throw new ArgumentOutOfRangeException(nameof(stage), stage, "Not a valid stage.");
        ArgumentNullException.ThrowIfNull(players);
        // An empty group has no first member to prefer, and a group larger than MaxPlayers would
        // not fit even in a new copy.
        ArgumentOutOfRangeException.ThrowIfZero(players.Count, nameof(players));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(players.Count, MaxPlayers, nameof(players));
        ArgumentNullException.ThrowIfNull(pickServer);

        Expire(now);

        // A copy fits when its seats plus the members it neither holds nor books stay within
        // MaxPlayers. For example, 12 seats and a party of 5, one of them already booked there,
        // give 12 + 4 = 16, which fits at 16. Ties go to the copy holding players[0], then the
        // fuller copy, then the smaller id.
        var chosen = _instances.Values
            .Where(i => i.Address.Stage == stage
                        && i.Seats(now) + players.Count(p => !i.Has(p)) <= MaxPlayers)
            .OrderByDescending(i => i.Has(players[0]))
            .ThenByDescending(i => i.Seats(now))
            .ThenBy(i => i.Address.Id, StringComparer.Ordinal)
            .FirstOrDefault();

        if (chosen is null)
        {
            var server = pickServer();
            if (server is null)
                return null;
            chosen = Open(stage, server);
        }

        // Members already standing in the copy keep their place. Every other member, including one
        // already booked, gets a fresh deadline.
        foreach (var player in players.Where(p => !chosen.Players.Contains(p)))
            chosen.Reserved[player] = now + ReservationLifetime;

        return new ZoneSeat(chosen.Address, chosen.ServerId);
    }

    /// <summary>
    /// Give back the reservations the players named hold in a copy.
    /// </summary>
    /// <remarks>
    /// A try that came to nothing returns its seats rather than holding them until their lifetime lapses,
    /// since reservations count towards a copy's seats and would otherwise keep others out of it.
    /// </remarks>
    public void Release(string instanceId, IEnumerable<string> players, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(players);
        // An unknown instance id is ignored, and names with no reservation there are no-ops.
        if (!_instances.TryGetValue(instanceId, out var instance))
            return;
        foreach (var player in players)
            instance.Reserved.Remove(player);
        // If the released seats were all that kept an empty copy, this Expire forgets it.
        Expire(now);
    }

    private Instance Open(ZoneStage stage, string server)
    {
        // Addresses are drawn until the id is unused, so a new copy never overwrites a known one.
        ZoneAddress address;
        do
            address = ZoneAddress.Create(stage, _random);
        while (_instances.ContainsKey(address.Id));

        var instance = new Instance(address, server);
        _instances.Add(address.Id, instance);
        return instance;
    }

    /// <summary>The copy a player is returning to, if it can take him, or the same copy opened again.</summary>
    private Instance? Returning(ZoneAddress address, string playerId, DateTimeOffset now, Func<string> pickServer)
    {
        if (_instances.TryGetValue(address.Id, out var known))
            return known.Seats(now) < MaxPlayers || known.Has(playerId) ? known : null;

        // It is not known any more; open it again under the same address on a server picked for it.
        var server = pickServer();
        if (server is null)
            return null;
        // The reopened copy keeps the caller's address, so the player lands at the same instance
        // id. Place then books his seat.
        var instance = new Instance(address, server);
        _instances.Add(address.Id, instance);
        return instance;
    }

    /// <summary>Accept one server's account of the copies it is running, and retire the ones it no longer names.</summary>
    /// <remarks>
    /// A copy named in the report takes the players listed as its headcount, and their reservations are spent.
    /// A copy of this server that the report leaves out loses its players, and is forgotten unless someone is
    /// still booked into it. Reports whose instance id cannot be parsed are skipped.
    /// </remarks>
    public void Report(string serverId, IReadOnlyList<ZoneInstanceReport> zones, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverId);
        ArgumentNullException.ThrowIfNull(zones);

        var named = new HashSet<string>(StringComparer.Ordinal);
        foreach (var report in zones)
        {
            if (!ZoneAddress.TryParse(report.InstanceId, out var address))
                continue;

            named.Add(address.Id);
            // A copy that is unknown, or known under another server, is replaced by a fresh entry
            // for the reporting server. This drops the other entry's players and reservations.
            if (!_instances.TryGetValue(address.Id, out var instance) || instance.ServerId != serverId)
                _instances[address.Id] = instance = new Instance(address, serverId);

            // The report is the whole headcount, so the old list is cleared rather than merged.
            instance.Players.Clear();
            foreach (var player in report.Players)
            {
                instance.Players.Add(player);
                // Standing in the copy is being there: the reservation is spent.
                instance.Reserved.Remove(player);
            }
        }

        // The matches are copied to a list because the loop removes entries from the dictionary it
        // would otherwise be enumerating.
        foreach (var instance in _instances.Values.Where(i => i.ServerId == serverId && !named.Contains(i.Address.Id)).ToList())
        {
            instance.Players.Clear();
            // A copy someone is still booked into is kept until that booking runs out.
            if (instance.Reserved.Count == 0)
                _instances.Remove(instance.Address.Id);
        }

        // Expire then drops lapsed bookings. It also removes any copy left with no players and no
        // live reservations, including one just reported empty.
        Expire(now);
    }

    /// <summary>Forget every copy a server holds.</summary>
    public void RemoveServer(string serverId)
    {
        // The copies leave with their reservations, so players booked there must be placed again.
        foreach (var id in _instances.Values.Where(i => i.ServerId == serverId).Select(i => i.Address.Id).ToList())
            _instances.Remove(id);
    }

    private void Expire(DateTimeOffset now)
    {
        // Both loops walk snapshots because entries are removed during the pass.
        foreach (var instance in _instances.Values.ToList())
        {
            foreach (var (player, until) in instance.Reserved.ToList())
            {
                // A reservation lapses at the instant its deadline is reached. This matches Seats,
                // which counts only deadlines after now.
                if (until <= now)
                    instance.Reserved.Remove(player);
            }

            // A copy with nobody standing and nobody booked is forgotten. Returning can still
            // reopen its address later.
            if (instance.Players.Count == 0 && instance.Reserved.Count == 0)
                _instances.Remove(instance.Address.Id);
        }
    }

    /// <summary>
    /// One copy's mutable record: Report replaces Players wholesale, and Reserved maps each booked
    /// player to the instant his booking lapses.
    /// </summary>
    private sealed class Instance(ZoneAddress address, string serverId)
    {
        public ZoneAddress Address { get; } = address;
        public string ServerId { get; } = serverId;
        public HashSet<string> Players { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, DateTimeOffset> Reserved { get; } = new(StringComparer.Ordinal);

        /// <summary>True for a player in it, whether or not he has arrived.</summary>
        public bool Has(string player) => Players.Contains(player) || Reserved.ContainsKey(player);

        /// <summary>Players in it plus those reserved into it that have not arrived yet and are still inside their lifetime.</summary>
        public int Seats(DateTimeOffset now) =>
            Players.Count + Reserved.Count(r => r.Value > now && !Players.Contains(r.Key));
    }
}
