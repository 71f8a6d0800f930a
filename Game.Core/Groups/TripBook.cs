/*
 * Keeps at most one trip per group, or per player who is alone, in a dictionary keyed by the group
 * id or by a local solo key. Start or Leave creates the trip. Answer and Update collect the
 * members' replies and depart the trip once everyone has replied or gone offline, or the deadline
 * has passed. Follow or a repeated Start stamps later departures. Seats given back by replaced,
 * cancelled or partly declined trips are queued until TakeReleased collects them. Update has to
 * run on each clock tick and each group change so that keys, expiry and membership keep in step
 * with the group book.
 */
using Game.Core.Island;
using Game.Core.Zones;

namespace Game.Core.Groups;

// Coordinates the MEMBERS OF A GROUP who leave for the same step TOGETHER: the starter sets off, the others confirm
// (when the confirmation window closes the group departs by itself), and each departure is stamped per player.
// A player outside a group travels on his own solo trip.
//
// exemple: a trip book whose group book has one group with players 1 (leader) and 2 sets off for zone "z-s1-w1":
// » var groups = new GroupBook(); groups.Change(groupOf(players: [1, 2], leader: 1), t0, alwaysOnline)
// » var book = new TripBook(groups)
// » book.Start(source(id: 1, name: "u1"), new TripGoal(TripKind.Zone, "z-s1-w1"), t0) -> Ok; book.Update(t0 + Limits.Confirm) -> the trip departs.
public sealed class TripBook
{
    private const string Solo = "solo ";      // prefix of the keys of the LOCAL trips of a solo player

    private readonly GroupBook _groups;
    /// <summary>
    /// Keyed by Key, so all members of a group share one trip, and a new trip under the same key
    /// replaces the old one.
    /// </summary>
    private readonly Dictionary<string, Trip> _trips;
    private readonly List<ReleasedSeats> _released;       // the seats freed since the last Take
    /// <summary>
    /// The last id handed out by NextId, which trip ids and departure ids share. For example, after
    /// 1000 with the clock at 999 the next id is 1001; with the clock at 2000 it jumps to 2000.
    /// </summary>
    private uint _lastId;

    public TripBook(GroupBook groups, TripLimits? limits = null)
    {
        _groups = groups ?? throw new ArgumentNullException(nameof(groups));
        _trips = new Dictionary<string, Trip>(StringComparer.Ordinal);
        _released = [];
        Limits = limits ?? new TripLimits();
    }

    public TripLimits Limits { get; }

    // The departure (goal + gate) of a player's current trip, or nothing
    public TripGoal? GoalOf(string playerId) => _trips.GetValueOrDefault(Key(playerId))?.Goal;

    // Has the player's current trip already departed
    public bool HasLeft(string playerId) => _trips.GetValueOrDefault(Key(playerId))?.DepartedAt is not null;

    // Only the leader may start a trip for the group; a player without a group always may
    public RuleError MayStart(string playerId)
    {
        var group = _groups.GroupOf(playerId);
        return group is not null && group.LeaderId != playerId ? RuleError.NotGroupLeader : RuleError.None;
    }

    // The members (the online ones, plus the player himself) that a trip applies to
    public IReadOnlyList<string> PartyOf(string playerId)
    {
        var group = _groups.GroupOf(playerId);
        // Offline members are left out, but the asking player always stays in. For example, with
        // members 1 online, 2 offline and 3 online, asking for 2 gives [1, 2, 3] and asking for 1
        // gives [1, 3].
        return group is null ? [playerId] : [.. group.Members.Where(m => m.Online || m.PlayerId == playerId).Select(m => m.PlayerId)];
    }

    // Sets off for a goal: if the group already has a trip for the same instance it departs IMMEDIATELY,
    // otherwise the confirmation starts
    public RuleError Start(GroupPlayer player, TripGoal goal, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(goal);
        var mayStart = MayStart(player.PlayerId);
        if (mayStart is not RuleError.None) return mayStart;

        var key = Key(player.PlayerId);
        // An existing trip under this key is either joined, for the same instance, or replaced,
        // for another instance.
        if (_trips.TryGetValue(key, out var live))
        {
            if (live.Goal.Instance == goal.Instance)
            {
                // same instance: a pending trip departs for everyone; a departed one stamps the player's departure again
                if (live.DepartedAt is null) Depart(live, now);
                else live.Depart(now, NextId(now), [player.PlayerId]);
                _groups.Changed();
                return RuleError.None;
            }

            // set off for other instance: the previous trip gives back its seats
            Release(live, live.Seats);
        }

        // Due is the confirmation deadline. For example, with Confirm of 30 seconds and a start at
        // t0, Update departs the trip at t0 + 30 at the latest.
        var trip = new Trip(NextId(now), player, goal, now + Limits.Confirm);
        // Other online members start unanswered (null); the starter is never in Answers and is
        // counted separately by Depart and Views.
        foreach (var member in PartyOf(player.PlayerId).Where(m => m != player.PlayerId)) trip.Answers[member] = null;

        // zone/hub: the asked members hold seats from the start
        if (goal.Kind is TripKind.Zone or TripKind.Hub) trip.Seats.AddRange(trip.Answers.Keys);

        _trips[key] = trip;
        // Answers is empty when the player has no group or every other member is offline.
        if (trip.Answers.Count == 0) Depart(trip, now);      // solo trip: nobody to ask, leaves RIGHT AWAY
        _groups.Changed();
        return RuleError.None;
    }

    // Starts a trip that departs at once, with every other member counted as accepted; the previous trip gives
    // back its seats
    public void Leave(GroupPlayer player, TripGoal goal, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(goal);
        var key = Key(player.PlayerId);

        // Unlike Start, there is no MayStart check, and the current trip is replaced whatever its
        // instance.
        if (_trips.TryGetValue(key, out var live)) Release(live, live.Seats);

        var trip = new Trip(NextId(now), player, goal, now);
        foreach (var member in PartyOf(player.PlayerId).Where(m => m != player.PlayerId)) trip.Answers[member] = true;   // moves without asking
        _trips[key] = trip;
        // This trip holds no seats, so Depart releases nothing here.
        Depart(trip, now);
    }

    // Follows a departed dungeon trip through its gate: only for a departed trip to a dungeon of the same stage,
    // otherwise the error is returned
    public RuleError Follow(string playerId, ZoneStage stage, DateTimeOffset now)
    {
        // Every mismatch, including a missing or still pending trip, returns NotGroupLeader.
        if (!_trips.TryGetValue(Key(playerId), out var trip) || trip.DepartedAt is null
            || trip.Goal.Kind is not TripKind.Dungeon || trip.Goal.Stage != stage) return RuleError.NotGroupLeader;

        // DepartedAt stays as first set; only this player's stamp and departure id are refreshed.
        trip.Depart(now, NextId(now), [playerId]);
        _groups.Changed();
        return RuleError.None;
    }

    // Stamps a player's answer to a pending trip. A non-current or already departed trip: "gone"
    public RuleError Answer(string playerId, uint id, bool accept, DateTimeOffset now)
    {
        var key = Key(playerId);
        // The id must match the current trip, so an answer to a trip that has since been replaced
        // gives TripGone.
        if (!_trips.TryGetValue(key, out var trip) || trip.Id != id || trip.DepartedAt is not null) return RuleError.TripGone;

        if (playerId == trip.Starter.PlayerId)
        {
            // the starter's own answer: accepting departs, declining cancels the trip
            if (accept) Depart(trip, now);
            else Cancel(key, trip);
            return RuleError.None;
        }

        // A player who was never asked, or whom Update removed after he left the group, cannot
        // answer.
        if (!trip.Answers.ContainsKey(playerId)) return RuleError.TripGone;
        trip.Answers[playerId] = accept;
        _groups.Changed();
        Update(now);                                         // everyone already answered → departs right away
        return RuleError.None;
    }

    // The pass to enter a dungeon: a departed trip to a dungeon of the same stage and difficulty gives the goal's
    // instance and origin, and whether the open window is still running. Otherwise nothing
    public DungeonPass? PassFor(string playerId, ZoneStage stage, int difficulty, DateTimeOffset now)
    {
        // A missing trip, a pending trip, another kind, another stage or another difficulty all
        // give null.
        if (!_trips.TryGetValue(Key(playerId), out var trip) || trip.DepartedAt is not { } departedAt
            || trip.Goal is not { Kind: TripKind.Dungeon, Stage: var tripStage, Difficulty: var tripDifficulty } goal
            || tripStage != stage || tripDifficulty != difficulty) return null;

        // The window counts from the trip's first departure, not from the player's own stamp. For
        // example, with OpenWindow of 60 seconds and a departure at t, the pass is open at t+59
        // but not at t+60.
        return new DungeonPass(goal.Instance, goal.From, now - departedAt < Limits.OpenWindow);
    }

    // The zone instance of a player's departed zone trip, or nothing
    public string? ZoneFor(string playerId) => _trips.TryGetValue(Key(playerId), out var trip)
        && trip.DepartedAt is not null && trip.Goal.Kind is TripKind.Zone ? trip.Goal.Instance : null;

    // Tears down EVERY trip that was set for an instance that vanished
    public void End(string instance)
    {
        // The keys are copied with ToList before the removal, because a Dictionary can't be
        // changed while it is enumerated. The seats of removed trips are not queued.
        foreach (var key in _trips.Where(t => t.Value.Goal.Instance == instance).Select(t => t.Key).ToList())
        {
            _trips.Remove(key);
            _groups.Changed();
        }
    }

    // The last member of a group on a departed DUNGEON trip: the group's trip becomes his own SOLO trip, with the
    // same id, goal and departure instant, keeping his departure stamp
    public void KeepForLast(Guid group, GroupPlayer last)
    {
        ArgumentNullException.ThrowIfNull(last);
        // Only a departed dungeon trip stored under this group's id is converted; anything else is
        // left alone.
        if (!_trips.TryGetValue(group.ToString(), out var trip) || trip.DepartedAt is not { } departedAt
            || trip.Goal.Kind is not TripKind.Dungeon) return;

        _trips.Remove(group.ToString());
        // Due is copied as well, but Seats is not, so the solo trip starts with none.
        var solo = new Trip(trip.Id, last, trip.Goal, trip.Due);
        // With no players this sets DepartedAt without stamping anyone, so the 0 id is never
        // stored.
        solo.Depart(departedAt, 0, []);               // keeps the original departure instant
        // The last member's stamp is carried over only if he had one.
        if (trip.Leaving.TryGetValue(last.PlayerId, out var stamp)) solo.Leaving[last.PlayerId] = stamp;
        _trips[Solo + last.PlayerId] = solo;
        _groups.Changed();
    }

    // Departs the finished confirmations, drops the expired trips and those whose key no longer matches the starter:
    // call it when a clock fires and whenever the group book changes
    public void Update(DateTimeOffset now)
    {
        // Iterates a copy because entries are removed and re-added during the loop.
        foreach (var (key, trip) in _trips.ToList())
        {
            var startKey = Key(trip.Starter.PlayerId);
            // a SOLO trip whose starter's key changed moves to his current key, if he may still start it
            if (key != startKey && key.StartsWith(Solo, StringComparison.Ordinal))
            {
                _trips.Remove(key);
                // MayStart drops the trip if the player has joined a group as a non-leader, and
                // TryAdd keeps any trip already stored under the new key.
                if (MayStart(trip.Starter.PlayerId) is RuleError.None) _trips.TryAdd(startKey, trip);
                _groups.Changed();
                continue;
            }

            // a group trip whose starter left the group is cancelled while pending, or once the group is gone
            if (key != startKey && (trip.DepartedAt is null || !_groups.Exists(key)))
            {
                // A departed group trip whose starter has left stays as long as the group exists,
                // and then expires only by Lifetime below.
                Cancel(key, trip);
                continue;
            }

            if (trip.DepartedAt is { } departedAt)
            {
                // For example, with a Lifetime of 10 minutes, a trip that departed at t is removed
                // by the first Update at or after t+10 minutes.
                if (now - departedAt >= Limits.Lifetime) { _trips.Remove(key); _groups.Changed(); }
                continue;
            }

            // who left the group is out of the trip, too — right away, not only when the trip dies
            foreach (var member in trip.Answers.Keys.Where(m => Key(m) != key).ToList())
            {
                // This member's key no longer matches, so he has left or changed group. Any seat
                // he holds stays in Seats until Depart or Cancel releases it.
                trip.Answers.Remove(member);
                _groups.Changed();
            }

            // Accepted and declined answers both count as given, and offline members are not
            // waited for. With no answers left, All is true and the trip departs at once.
            if (now >= trip.Due || trip.Answers.All(a => a.Value.HasValue || !_groups.IsOnline(a.Key))) Depart(trip, now);
        }
    }

    // The trip view of a set of players: nothing if they have no trip in progress; waiting or asked while
    // confirming, go or open after it departs
    public IEnumerable<TripView> Views(IEnumerable<string> players, DateTimeOffset now)
    {
        // As an iterator, this check and the whole body run only when the result is enumerated,
        // and they read the trips as they are at that moment.
        ArgumentNullException.ThrowIfNull(players);
        foreach (var player in players)
        {
            if (!_trips.TryGetValue(Key(player), out var trip)) continue;
            var answer = player == trip.Starter.PlayerId || trip.Answers.GetValueOrDefault(player) == true;
            // On a pending trip, the starter and the accepters see Waiting, unanswered members see
            // Asked, and decliners get None and are skipped. After departure, a player stamped
            // within GoWindow sees Go and everyone else under the key sees Open.
            var phase = trip.DepartedAt is not null
                ? (trip.Leaving.TryGetValue(player, out var leaving) && now - leaving.At < Limits.GoWindow ? TripPhase.Go : TripPhase.Open)
                : answer ? TripPhase.Waiting
                : trip.Answers.TryGetValue(player, out var answered) && answered is null ? TripPhase.Asked
                : TripPhase.None;
            if (phase is TripPhase.None) continue;

            // The seconds left until Due, clamped at zero, and zero once the trip has departed.
            var seconds = trip.DepartedAt is null ? Math.Max(0, (float)(trip.Due - now).TotalSeconds) : 0;
            // Both counts include the starter, so two accepted out of three asked gives 3 of 4. A
            // player with no stamp gets departure 0 from the default tuple.
            yield return new TripView(player, trip.Id, trip.Goal, phase, trip.Starter.Name, seconds, 1 + trip.Answers.Values.Count(a => a == true), 1 + trip.Answers.Count, trip.Leaving.GetValueOrDefault(player).Departure);
        }
    }

    // The seats freed since the last call
    public IReadOnlyList<ReleasedSeats> TakeReleased()
    {
        // The batches are copied before the clear, so each released batch is returned once only.
        var released = _released.ToArray();
        _released.Clear();
        return released;
    }

    // The key of the player's current trip: his group's id, or a LOCAL one when he is alone
    private string Key(string playerId) => _groups.GroupOf(playerId) is { } group ? group.Id.ToString() : Solo + playerId;

    // Strictly increasing and never before the Unix seconds of the moment
    private uint NextId(DateTimeOffset now) => _lastId = Math.Max(_lastId + 1, (uint)now.ToUnixTimeSeconds());

    // Departs the starter and every member who accepted; the seats of the others are freed
    private void Depart(Trip trip, DateTimeOffset now)
    {
        // The starter and every accepter share one departure id; DepartedAt is set only on the
        // first call.
        trip.Depart(now, NextId(now), [trip.Starter.PlayerId, .. trip.Answers.Where(a => a.Value == true).Select(a => a.Key)]);
        // Seats of decliners and of unanswered members are given back, while accepters keep
        // theirs. For example, seats [2, 3] with only 2 accepted releases [3].
        Release(trip, trip.Seats.Where(s => trip.Answers.GetValueOrDefault(s) != true).ToArray());
        _groups.Changed();
    }

    // The trip ends; a pending one gives back its seats
    private void Cancel(string key, Trip trip)
    {
        _trips.Remove(key);
        // After departure, Seats holds only the players who went, and these are not queued.
        if (trip.DepartedAt is null) Release(trip, trip.Seats);
        _groups.Changed();
    }

    // Queues for the caller the given seats of this trip, then takes them out of its seats
    private void Release(Trip trip, IReadOnlyList<string> players)
    {
        // The players are copied before they leave Seats, which matters when the caller passes
        // trip.Seats itself.
        if (players.Count > 0) _released.Add(new ReleasedSeats(trip.Goal.Instance, [.. players]));
        trip.Seats.RemoveAll(players.ToArray().Contains);
    }

    // The state of a trip: until answered by its players, after that in transit
    private sealed class Trip(uint id, GroupPlayer starter, TripGoal goal, DateTimeOffset due)
    {
        public uint Id { get; } = id;
        public GroupPlayer Starter { get; } = starter;
        public TripGoal Goal { get; } = goal;
        public DateTimeOffset Due { get; } = due;

        /// <summary>
        /// Null means asked but not yet answered, true accepted and false declined.
        /// </summary>
        public Dictionary<string, bool?> Answers { get; } = new(StringComparer.Ordinal);

        // The players holding a seat in the goal's instance
        public List<string> Seats { get; } = [];

        /// <summary>
        /// Null while the trip is pending; once set, it never changes.
        /// </summary>
        public DateTimeOffset? DepartedAt { get; private set; }

        // The instant each player departed at and the departure id stamped with it
        public Dictionary<string, (DateTimeOffset At, uint Departure)> Leaving { get; } = new(StringComparer.Ordinal);

        public void Depart(DateTimeOffset now, uint departure, params IEnumerable<string> players)
        {
            // The null-coalescing assignment keeps the first departure instant when later calls
            // stamp more players.
            DepartedAt ??= now;
            foreach (var player in players) Leaving[player] = (now, departure);
        }
    }
}
