/*
 * Decides which hub world a player or a party joins, and holds each assigned seat as a timed
 * reservation. Each channel keeps the players its server last reported as settled, plus the
 * reservations handed out by Place and PlaceParty. Report overwrites a server's settled lists,
 * Release drops reservations early, and RemoveServer forgets a server's channels. Every call that
 * takes a time also runs Expire, which drops lapsed reservations and removes channels holding
 * nobody, freeing their numbers for Open.
 */
using Game.Core.Zones;

namespace Game.Core.Hub;

/// <summary>
/// Where a matchmaking server puts people: which hub world, on which server, a
/// player or a party should go to.
///
/// <list type="bullet">
/// <item>A player names a channel or does not. Named, the channel must exist and have
/// the room. Unnamed, the matchmaker chooses: the world the player already holds a
/// reservation in, then the world the player is settled in, then the world with room
/// holding the most of the player's group (the fullest on a tie), then a new
/// channel.</item>
/// <item>A new channel needs a server; no world is promised without one.</item>
/// <item>Seats are assigned, not found: the players of a world are reported by the
/// servers that host them, so an assignment is held as a reservation of its own
/// until the server reports the arrival or the reservation lapses.</item>
/// </list>
/// </summary>
public sealed class HubMatchmaker
{
    /// <summary>
    /// Only Open uses it, to draw each new world's nonce.
    /// </summary>
    private readonly System.Random _random;
    /// <summary>
    /// Keyed by the full Address.Id, the same string Report parses and Place receives as a named
    /// channel. Two worlds sharing a channel number with different nonces are therefore separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Channel> _channels = new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="reservationLifetime"/> is how long a seat assigned to a player
    /// is held while that player moves — until then the destination server has not
    /// reported the arrival, and nothing else would know the seat is taken.
    /// </summary>
    public HubMatchmaker(System.Random random, TimeSpan reservationLifetime, int maxPlayers)
    {
        _random = random ?? throw new ArgumentNullException(nameof(random));
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPlayers, 1);
        ReservationLifetime = reservationLifetime;
        MaxPlayers = maxPlayers;
    }

    /// <summary>
    /// How many people may hold a seat in one world, settled or reserved together —
    /// because a world with someone moving into it is full, whatever its report
    /// count says.
    /// </summary>
    public int MaxPlayers { get; }

    /// <summary>How long an assigned seat is held (see <see cref="Place"/>).</summary>
    public TimeSpan ReservationLifetime { get; }

    /// <summary>Every channel and how inhabited it is, in channel order — the picker's data.</summary>
    public IReadOnlyList<HubChannel> Channels(DateTimeOffset now)
    {
        // Expiring first keeps lapsed reservations out of the seat counts and drops channels that
        // have emptied.
        Expire(now);
        List<HubChannel> list = [];
        foreach (var channel in Ordered)
            list.Add(new HubChannel(channel.Address, channel.ServerId, channel.Seats));
        return list;
    }

    /// <summary>
    /// Who is settled in <paramref name="instanceId"/>, in ordinal order. A world
    /// not tracked is empty.
    /// </summary>
    public IReadOnlyList<string> PlayersIn(string instanceId) =>
        _channels.TryGetValue(instanceId, out var channel)
            ? System.Linq.Enumerable.ToList(channel.Players.Order(StringComparer.Ordinal))
            : Array.Empty<string>();

    /// <summary>How many channels <paramref name="serverId"/> hosts.</summary>
    public int ChannelsOn(string serverId) =>
        _channels.Values.Count(c => c.ServerId == serverId);

    /// <summary>
    /// Sorts by channel number, with the id as a tiebreak for worlds sharing a number, so the
    /// first-match searches in Place are deterministic.
    /// </summary>
    private IEnumerable<Channel> Ordered =>
        _channels
            .Values.OrderBy(channel => channel.Address.Channel)
            .ThenBy(channel => channel.Address.Id, StringComparer.Ordinal);

    /// <summary>
    /// Chooses <paramref name="playerId"/>'s channel, whether it named one (a seat
    /// in it) or not, and reserves the seat. <c>null</c> when the named channel is
    /// missing or full, or when a new channel is needed and no server would host it.
    /// </summary>
    public HubSeat? Place(
        string playerId,
        IReadOnlyCollection<string> group,
        string? channel,
        DateTimeOffset now,
        Func<string?> pickServer
    )
    {
        ArgumentException.ThrowIfNullOrEmpty(playerId);
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(pickServer);

        // Expiring before choosing means a lapsed reservation neither binds a player to a world
        // nor fills a seat.
        Expire(now);
        Channel? target;
        if (channel is not null)
        {
            target = _channels.GetValueOrDefault(channel);
            // Takes counts only newcomers, so a player already seated here passes even when the
            // world is full. With MaxPlayers 4 and 4 seats taken, 4 + 0 <= 4.
            if (target is null || !Takes(target, [playerId]))
                return null;
        }
        else
        {
            // The first two matches skip the room check because the player already holds a seat
            // there. The tuple compares group members first and seats second, so a world with 2 of
            // the group and 10 seats beats one with 1 of the group and 30. Only when no world has
            // room is pickServer called.
            target =
                Ordered.FirstOrDefault(c => c.Reserved.ContainsKey(playerId))
                ?? Ordered.FirstOrDefault(c => c.Players.Contains(playerId))
                ?? Ordered
                    .Where(c => Takes(c, [playerId]))
                    .MaxBy(c => (group.Count(c.Has), c.Seats))
                ?? Open(pickServer());
        }
        // Seat renews the reservation's lapse time on every placement. For a freshly opened
        // channel, that reservation keeps the otherwise empty channel alive past the next Expire.
        return target is null
            ? default(HubSeat?)
            : new HubSeat(target.Address, Seat(target, [playerId], now + ReservationLifetime).ServerId);
    }

    /// <summary>
    /// The channel a whole party moves together to. Unlike a
    /// <see cref="Place"/> with no preference it needs a channel with room for all
    /// of them at once — splitting a party across channels is never the answer —
    /// and where there are options the one already holding the first member is
    /// taken, then the fullest, then a new channel.
    /// No channel and no server means <c>null</c>: the party stays put. <paramref name="players"/>
    /// is not empty.
    /// </summary>
    public HubSeat? PlaceParty(
        IReadOnlyList<string> players,
        DateTimeOffset now,
        Func<string?> pickServer
    )
    {
        ArgumentNullException.ThrowIfNull(players);
        // An empty list is refused because the choice below reads players[0].
        ArgumentOutOfRangeException.ThrowIfZero(players.Count);
        ArgumentNullException.ThrowIfNull(pickServer);

        // A party needs one channel with room for every member at once, and none
        // is opened just to fail to fit them — a party larger than the
        // maximum can never move together.
        if (players.Count > MaxPlayers)
            return null;

        // A bool key orders false before true, so among worlds with room for everyone, one holding
        // the first member wins and seats decide between equals. With worlds at 8 and 3 seats, the
        // 3-seat one holding players[0] is chosen.
        Expire(now);
        Channel? target =
            Ordered
                .Where(c => Takes(c, players))
                .MaxBy(c => (c.Has(players[0]), c.Seats))
            ?? Open(pickServer());
        return target is null
            ? default(HubSeat?)
            : new HubSeat(
                target.Address,
                Seat(target, players, now + ReservationLifetime).ServerId
            );
    }

    /// <summary>
    /// Frees <paramref name="players"/>' reserved seats in <paramref name="instanceId"/>.
    /// Frees the slots, not the world: the instance is still running.
    /// </summary>
    public void Release(
        string instanceId,
        IEnumerable<string> players,
        DateTimeOffset now
    )
    {
        ArgumentNullException.ThrowIfNull(players);

        // An unknown instance returns before Expire runs, so nothing lapses on this call.
        if (!_channels.TryGetValue(instanceId, out var channel))
            return;

        foreach (string player in players)
            channel.Reserved.Remove(player);
        // Expiring afterwards removes the channel at once if the released players were its only
        // occupants.
        Expire(now);
    }

    /// <summary>
    /// The worlds' current populations, as a server reports them — its whole
    /// truth at this moment: the reported players are settled, and channels of
    /// <paramref name="serverId"/> the report does not name are read as empty.
    /// </summary>
    public void Report(
        string serverId,
        IReadOnlyList<ZoneInstanceReport> instances,
        DateTimeOffset now
    )
    {
        ArgumentException.ThrowIfNullOrEmpty(serverId);
        ArgumentNullException.ThrowIfNull(instances);

        // Collects the hub ids this report names, so the pass below can empty this server's other
        // channels.
        HashSet<string> named = new(StringComparer.Ordinal);
        foreach (var instance in instances)
        {
            if (!HubAddress.TryParse(instance.InstanceId, out var hub))
                continue;
            named.Add(hub.Id);
            // A channel the matchmaker has not seen, or one held under this id by another server,
            // is replaced by a fresh one on this server with no reservations.
            if (!_channels.TryGetValue(hub.Id, out var channel) || channel.ServerId != serverId)
                _channels[hub.Id] = channel = new Channel(hub, serverId);
            // Reported players are settled, so their reservations are done with.
            channel.Players.Clear();
            // Arrivals lose their reservation, so Seats counts each of them once.
            foreach (string player in instance.Players)
            {
                channel.Players.Add(player);
                channel.Reserved.Remove(player);
            }
        }
        // Only settled players are cleared here and reservations stay. A world someone is still
        // moving into therefore survives until Expire finds it with neither.
        foreach (var channel in _channels.Values.Where(c =>
            c.ServerId == serverId && !named.Contains(c.Address.Id)
        ))
            channel.Players.Clear();
        Expire(now);
    }

    /// <summary>
    /// A server left: the channels it hosted are forgotten.
    /// </summary>
    public void RemoveServer(string serverId)
    {
        // The ids are copied to a list first because removing from the dictionary while
        // enumerating its values would throw.
        foreach (string id in _channels
            .Values.Where(c => c.ServerId == serverId)
            .Select(c => c.Address.Id)
            .ToList())
            _channels.Remove(id);
    }

    /// <summary>Whether <paramref name="channel"/> could take <paramref name="players"/>'s newcomers.</summary>
    private bool Takes(Channel channel, IReadOnlyCollection<string> players) =>
        channel.Seats + players.Count(p => !channel.Has(p)) <= MaxPlayers;

    /// <summary>
    /// Opens a new channel on <paramref name="server"/>, with the lowest free
    /// number. Null when there is no server or no free number: no world without a
    /// server.
    /// </summary>
    private Channel? Open(string? server)
    {
        // A null from pickServer is what makes Place and PlaceParty return no seat.
        if (server is null)
            return null;
        // Scans 1 to MaxChannel for the lowest unused number; with 1, 2 and 4 taken, it picks 3.
        // When all are used, FirstOrDefault yields 0, which no channel can have.
        int number = Enumerable.Range(
                1,
                HubAddress.MaxChannel
            ).FirstOrDefault(n => _channels.Values.All(c => c.Address.Channel != n));
        if (number == 0) // all the channels are in use; nothing to open
            return null;
        // The number is free, so no existing id can match and Add cannot collide.
        Channel channel = new(HubAddress.Create(number, _random), server);
        _channels.Add(channel.Address.Id, channel);
        return channel;
    }

    /// <summary>Holds each of <paramref name="players"/>' seats in <paramref name="channel"/> until <paramref name="until"/>.</summary>
    private static HubSeat Seat(
        Channel channel,
        IEnumerable<string> players,
        DateTimeOffset until
    )
    {
        // Settled players need no reservation. Others get one, and any existing reservation is
        // overwritten with the new lapse time.
        foreach (string player in players)
            if (!channel.Players.Contains(player))
                channel.Reserved[player] = until;
        return new HubSeat(channel.Address, channel.ServerId);
    }

    private void Expire(DateTimeOffset now)
    {
        // Both loops walk copies because they remove from the collections they read. A reservation
        // lapses once its time is reached, including the exact instant.
        foreach (var channel in _channels.Values.ToList())
        {
            foreach (var (player, until) in channel.Reserved.ToList())
                if (until <= now)
                    channel.Reserved.Remove(player);
            // An empty channel frees its number.
            if (channel.Players.Count == 0 && channel.Reserved.Count == 0)
                _channels.Remove(channel.Address.Id);
        }
    }

    /// <summary>
    /// Seats counts a player who is both settled and reserved only once: with Players {a, b} and
    /// Reserved {b, c}, Seats is 3.
    /// </summary>
    private sealed class Channel(HubAddress address, string serverId)
    {
        public HubAddress Address { get; } = address;
        public string ServerId { get; } = serverId;

        /// <summary>Settled members, per the servers.</summary>
        public HashSet<string> Players { get; } = new(StringComparer.Ordinal);

        /// <summary>Reserved arrivals, and when each reservation lapses.</summary>
        public Dictionary<string, DateTimeOffset> Reserved { get; } = new(StringComparer.Ordinal);

        /// <summary>How many seats are taken, the reserved ones included.</summary>
        public int Seats => Players.Count + Reserved.Keys.Count(p => !Players.Contains(p));

        /// <summary>Whether <paramref name="player"/> has a seat here — settled or incoming.</summary>
        public bool Has(string player) => Players.Contains(player) || Reserved.ContainsKey(player);
    }
}
