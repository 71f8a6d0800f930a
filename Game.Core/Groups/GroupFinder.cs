/*
 * Keeps a board of raid tickets, one per party, and turns compatible tickets into calls that start
 * a dungeon trip once every member says yes. Queue, Leave and Answer change the board and then run
 * Match. Update is the clock tick: it expires end notices, brings tickets in line with their
 * groups and with who is online, times out unanswered calls, and matches again. Each ended ticket
 * leaves a reason per player in _ended, which Views reports until Update drops it after EndShown.
 * Every board change bumps TicketVersion and notifies the group book.
 */
using Game.Core.Dungeons;
using Game.Core.Island;
using Game.Core.Zones;

namespace Game.Core.Groups;

/// <summary>
/// Queues groups for dungeon raids by theme and difficulty. A lone player and a
/// whole group are the same ticket. Tickets of the same theme and difficulty are
/// called together as soon as they fill a raid of six. A ticket left unmatched
/// past <see cref="FinderRules.Wait"/> is called with whatever fits. Once every
/// member of a call is ready, the leader is sent on a <see cref="TripGoal.Dungeon"/> trip.
/// </summary>
public sealed class GroupFinder(GroupBook groups, TripBook trips,
    FinderRules? rules = null, Random? random = null, ZoneRules? zones = null)
{
    /// <summary>
    /// Optional; without it, Start sends the raid to stage 1 of the theme's biome.
    /// </summary>
    readonly ZoneRules? _zones = zones;
    private readonly GroupBook _groups = groups ?? throw new ArgumentNullException(nameof(groups));
    private readonly TripBook _trips = trips ?? throw new ArgumentNullException(nameof(trips));
    /// <summary>
    /// Handed to DungeonAddress.Create when a raid starts.
    /// </summary>
    private readonly Random _random = random ?? new();

    /// <summary>How long a finished ticket's end stays shown to its members.</summary>
    private static readonly TimeSpan EndShown = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The board, in queue order, with each player on at most one ticket. Queue keeps that rule by
    /// refusing a second ticket, and Follow keeps it by removing the others. Board order decides
    /// which ticket leads a match and how a call lists its parties.
    /// </summary>
    private readonly List<Ticket> _tickets = [];
    /// <summary>
    /// Open calls; CheckOf finds the one a ticket sits in.
    /// </summary>
    private readonly List<Check> _checks = [];
    /// <summary>
    /// The last end reason per player, with the ended ticket (for its theme and difficulty) and the
    /// time. A later end overwrites it; a new Queue or EndShown clears it.
    /// </summary>
    private readonly Dictionary<string, (FinderEnd Why, Ticket Ticket, DateTimeOffset At)> _ended =
        new(StringComparer.Ordinal);
    /// <summary>
    /// When FollowPresence first saw each queued player offline. A player listed here is not
    /// Callable, even if they are back online before the next Update clears them.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _offlineSince = new(StringComparer.Ordinal);
    /// <summary>
    /// The last call id handed out; Match keeps ids strictly rising.
    /// </summary>
    private uint _lastCheck;

    public FinderRules Rules { get; } = rules ?? new FinderRules();

    /// <summary>Increments whenever a ticket list changed, so pollers cache until then.</summary>
    public long TicketVersion { get; private set; }

    /// <summary>The tickets still waiting, in the board's order: first asked, first found.</summary>
    public IReadOnlyList<FinderTicket> Tickets => [.. _tickets.Select(t =>
        new FinderTicket(t.GroupId, t.Members.ToArray(), t.Theme, t.Difficulty, t.QueuedAt))];

    /// <summary>Puts back tickets recorded before a restart.</summary>
    public void Restore(IEnumerable<FinderTicket> tickets)
    {
        ArgumentNullException.ThrowIfNull(tickets);
        // Restored tickets come back without calls and are not matched here; the next Match from
        // Queue, Leave, Answer or Update picks them up.
        _tickets.AddRange(tickets.Select(t =>
            new Ticket(t.GroupId, t.Members, t.Theme, t.Difficulty, t.QueuedAt)));
    }

    /// <summary>
    /// Asks for a raid with the player's party: they and everyone in their group
    /// go together. Refused as the trip book would refuse the player, and when
    /// anyone of them already holds a ticket or is offline.
    /// </summary>
    public RuleError Queue(GroupPlayer player, DungeonTheme theme, int difficulty,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(player);
        // Only the asking player is checked against the trip book, and its refusal is returned
        // unchanged.
        var mayGo = _trips.MayStart(player.PlayerId);
        if (mayGo != RuleError.None) return mayGo;

        var group = _groups.GroupOf(player.PlayerId);
        // Group members are copied with their own place. A player without a group queues
        // alone under a null group id.
        GroupPlayer[] members = group == null
            ? [player]
            : [.. group.Members.Select(m =>
                new GroupPlayer(m.PlayerId, m.Name, m.Place))];

        // Checked before presence, so a party already on the board gets AlreadyQueued even if
        // someone in it is offline.
        if (members.Any(m => TicketOf(m.PlayerId) != null)) return RuleError.AlreadyQueued;
        if (members.Any(m => !_groups.IsOnline(m.PlayerId)))
            return RuleError.MemberOffline;

        foreach (var member in members) _ended.Remove(member.PlayerId);
        _tickets.Add(new Ticket(group?.Id, members, theme, difficulty, now));
        TicketsChanged();
        // Matching at once lets a party that completes a raid of six get its call without waiting
        // for Update.
        Match(now);
        return RuleError.None;
    }

    /// <summary>Takes the player's whole party back off the board, during an open hour or a call.</summary>
    public RuleError Leave(string playerId, DateTimeOffset now)
    {
        var ticket = TicketOf(playerId);
        if (ticket == null) return RuleError.NotQueued;
        // Remove also closes any call the ticket sat in, so the other parties of that call return
        // to waiting and Match may call them again straight away.
        Remove(ticket, now, member => member == playerId ? FinderEnd.Left : FinderEnd.GroupChanged);
        Match(now);
        return RuleError.None;
    }

    /// <summary>Records one member's answer to a call; declining takes the whole party off the board.</summary>
    public RuleError Answer(string playerId, uint checkId, bool ready, DateTimeOffset now)
    {
        var check = _checks.Find(c => c.Id == checkId);
        // Only players listed in the call may answer; a closed call, or a player not in it, gets
        // CheckGone.
        if (check == null || !check.Ready.ContainsKey(playerId)) return RuleError.CheckGone;

        if (!ready)
        {
            // Declining takes the player's whole party off the board; the others
            // are told their group changed.
            Remove(TicketOf(playerId), now, member =>
                member == playerId ? FinderEnd.Declined : FinderEnd.GroupChanged);
            // Removing the decliner's ticket closed the whole call, so Match may regroup the
            // parties that remain.
            Match(now);
            return RuleError.None;
        }

        check.Ready[playerId] = true;
        _groups.Changed();
        // The last yes starts the raid at once. For example, a call of parties of 2 and 4 starts
        // on the sixth yes.
        if (check.Ready.Values.All(r => r)) Start(check, now);
        return RuleError.None;
    }

    /// <summary>Called when a player leaves their group, to keep their ticket in step.</summary>
    public void LeavesGroup(string playerId, DateTimeOffset now)
    {
        var ticket = TicketOf(playerId);
        // Only grouped tickets are trimmed here; solo tickets are left unchanged.
        if (ticket == null || ticket.GroupId == null) return;
        // Any open call is closed, because its Ready list named the leaving player.
        EndCheck(ticket);
        ticket.Members.RemoveAll(m => m.PlayerId == playerId);
        End(playerId, ticket, FinderEnd.GroupChanged, now);
        // The remaining members keep their QueuedAt; no Match runs here, so they wait for the next
        // one.
        if (ticket.Members.Count == 0) _tickets.Remove(ticket);
        TicketsChanged();
    }

    /// <summary>Follows time: group changes, presence, closing windows, and due checks.</summary>
    public void Update(DateTimeOffset now)
    {
        // Notices older than EndShown are dropped, and the group book is told so that views lose
        // them.
        foreach (var id in _ended.Where(e => now - e.Value.At >= EndShown).Select(e => e.Key).ToList())
        {
            _ended.Remove(id);
            _groups.Changed();
        }

        // Each ticket catches up with its group first, then with its members' presence.
        foreach (var ticket in _tickets.ToList()) Follow(ticket, now);
        FollowPresence(now);

        foreach (var check in _checks.Where(c => now >= c.Due).ToList())
        {
            // Holds every player who has not said yes; a call where everyone said yes would
            // already have started in Answer.
            var late = check.Ready.Where(r => !r.Value).Select(r => r.Key)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var ticket in check.Tickets.Where(t =>
                t.Members.Any(m => late.Contains(m.PlayerId))).ToList())
            {
                // Only parties with a late member are removed: TimedOut for the late ones,
                // GroupChanged for their party mates. The first removal closes the call, so
                // punctual parties stay queued for the final Match. For example, parties A (3
                // ready) and B (3, one late) lose only B.
                Remove(ticket, now, member => late.Contains(member)
                    ? FinderEnd.TimedOut : FinderEnd.GroupChanged);
            }
        }
        Match(now);
    }

    /// <summary>What each of the players sees of the finder: their ticket and call, or how their last ticket ended.</summary>
    public IEnumerable<FinderView> Views(IEnumerable<string> players, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(players);
        // A player with neither a ticket nor a recent end yields no view.
        foreach (var player in players)
        {
            var ticket = TicketOf(player);
            if (ticket != null)
            {
                var check = CheckOf(ticket);
                // While queued, the count is what Fill would gather now; in a call, it is the
                // call's head count. Waited and remaining seconds are clamped at zero.
                yield return new FinderView(player,
                    check != null ? FinderPhase.Ready : FinderPhase.Queued,
                    ticket.Theme, ticket.Difficulty,
                    (float)Math.Max(0d, (now - ticket.QueuedAt).TotalSeconds),
                    (check?.Tickets ?? Fill(ticket)).Sum(t => t.Members.Count),
                    check?.Id ?? 0u,
                    check != null ? (float)Math.Max(0d, (check.Due - now).TotalSeconds) : 0f,
                    check != null && check.Ready[player],
                    check?.Ready.Values.Count(r => r) ?? 0,
                    default);
            }
            else if (_ended.TryGetValue(player, out var ended))
            {
                // An ended view carries only the reason and the old theme and difficulty; its
                // phase is the default.
                yield return new FinderView(player, default, ended.Ticket.Theme, ended.Ticket.Difficulty,
                    0f, 0, 0u, 0f, false, 0, ended.Why);
            }
        }
    }

    /// <summary>
    /// Because each player is on at most one ticket, the first match is the only one.
    /// </summary>
    private Ticket? TicketOf(string playerId) =>
        _tickets.Find(t => t.Members.Any(m => m.PlayerId == playerId));

    private Check? CheckOf(Ticket ticket) => _checks.Find(c => c.Tickets.Contains(ticket));

    private void Follow(Ticket ticket, DateTimeOffset now)
    {
        var id = ticket.GroupId;
        if (id == null)
        {
            // A solo ticket whose player has since joined a group is dropped rather than merged.
            if (_groups.GroupOf(ticket.Members[0].PlayerId) != null)
                Remove(ticket, now, _ => FinderEnd.GroupChanged);
            return;
        }
        // The ticket keeps the members of its group as the book now sees it; if the
        // group is gone, it keeps a single ungrouped member, online ones first.
        var group = ticket.Members.Select(m => _groups.GroupOf(m.PlayerId))
            .FirstOrDefault(g => g != null && g.Id == id);
        var members = group == null
            ? [.. ticket.Members.Where(m => _groups.GroupOf(m.PlayerId) == null)
                .OrderBy(m => _groups.IsOnline(m.PlayerId) ? 0 : 1).Take(1)]
            : group.Members.Select(m =>
                new GroupPlayer(m.PlayerId, m.Name, m.Place)).ToArray();

        // Member order counts too: the same set in a new order is rewritten and loses its call.
        if (group != null && members.Select(m => m.PlayerId).SequenceEqual(
            ticket.Members.Select(m => m.PlayerId), StringComparer.Ordinal))
            return;

        // Any call is closed, because its Ready list may no longer match the ticket.
        EndCheck(ticket);
        foreach (var left in ticket.Members.Where(m => members.All(n => n.PlayerId != m.PlayerId)).ToList())
            End(left.PlayerId, ticket, FinderEnd.GroupChanged, now);

        // Members who still hold another ticket give up their place on it.
        foreach (var other in members.Select(m => TicketOf(m.PlayerId))
            .OfType<Ticket>().Where(t => t != ticket).Distinct().ToList())
        {
            // For example, a player who queued alone and then joined this group loses their solo
            // ticket and is carried in this one.
            EndCheck(other);
            other.Members.RemoveAll(m => members.Any(n => n.PlayerId == m.PlayerId));
            if (other.Members.Count == 0) _tickets.Remove(other);
        }

        ticket.Members.Clear();
        ticket.Members.AddRange(members);
        // With its group gone, the ticket becomes a solo ticket of the member kept, and Follow
        // later treats it as solo.
        ticket.GroupId = group?.Id;
        // The list is empty only when the group vanished and every member joined some other group.
        if (members.Length == 0) _tickets.Remove(ticket);
        TicketsChanged();
    }

    private void FollowPresence(DateTimeOffset now)
    {
        var queued = _tickets.SelectMany(t => t.Members).Select(m => m.PlayerId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var player in queued)
        {
            // The first offline sighting is kept, so staying offline does not reset the clock;
            // coming back online clears it.
            if (_groups.IsOnline(player)) _offlineSince.Remove(player);
            else _offlineSince.TryAdd(player, now);
        }
        // Players no longer queued are forgotten, so a later ticket starts a fresh clock.
        foreach (var player in _offlineSince.Keys.Where(p => !queued.Contains(p)).ToList())
            _offlineSince.Remove(player);

        // For example, with Rules.Offline at 30 seconds, a member first seen offline at time t
        // drops the party's ticket at the first Update at or after t plus 30 seconds.
        foreach (var player in _offlineSince.Where(o => now - o.Value >= Rules.Offline)
            .Select(o => o.Key).ToList())
        {
            // The ticket may already be gone when two members of one party went offline.
            if (TicketOf(player) is { } ticket)
                Remove(ticket, now, member => member == player ? FinderEnd.Offline : FinderEnd.GroupChanged);
        }
    }

    private void Match(DateTimeOffset now)
    {
        // The first pass calls only full raids; the second calls whatever has
        // waited past Rules.Wait.
        foreach (var fullOnly in new[] { true, false })
        {
            // Tickets are tried in board order. A ticket taken into a call stops being Callable
            // and is skipped for the rest of both passes.
            foreach (var first in _tickets.ToList())
            {
                if (!Callable(first)) continue;
                if (!fullOnly && now - first.QueuedAt < Rules.Wait) continue;
            var parties = Fill(first);
            // In the first pass, a ticket is called only when Fill reaches six players; in the
            // second, a ticket past Rules.Wait is called with any count, even alone.
            if (fullOnly && parties.Sum(t => t.Members.Count) < 6) continue;

            // Each id is at least one above the last and never below the current Unix second. For
            // example, a last id of 100 gives 101 at second 100, but 500 at second 500.
            _lastCheck = Math.Max(_lastCheck + 1, (uint)now.ToUnixTimeSeconds());
            // Members must answer within Rules.Ready; after that, Update times out those who have
            // not.
            _checks.Add(new Check(_lastCheck, parties, now + Rules.Ready));
            _groups.Changed();
            }
        }
    }

    /// <summary>A ticket that does not yet sit in a call and whose members are all reachable.</summary>
    private bool Callable(Ticket ticket) =>
        _tickets.Contains(ticket) && CheckOf(ticket) == null
        && ticket.Members.All(m => !_offlineSince.ContainsKey(m.PlayerId) && _groups.IsOnline(m.PlayerId));

    /// <summary>The groups the raid fills with: the first, then any other of the same theme and difficulty, in board order, while they fit.</summary>
    private List<Ticket> Fill(Ticket first)
    {
        List<Ticket> parties = [first];
        var players = first.Members.Count;
        // The fill is greedy in board order: a ticket that would pass six is skipped, and later,
        // smaller ones may still fit. For example, a first ticket of 3 followed by tickets of 4, 2
        // and 1 gives 3, skips the 4, then reaches 5 and 6. Earlier tickets are scanned too, so
        // after sorting, first need not lead the list.
        foreach (var ticket in _tickets)
        {
            if (ticket == first) continue;
            if (ticket.Theme != first.Theme || ticket.Difficulty != first.Difficulty) continue;
            if (!Callable(ticket) || players + ticket.Members.Count > 6) continue;
            parties.Add(ticket);
            players += ticket.Members.Count;
        }
        // The board's order, so the players are in the order the call listed them.
        return [.. parties.OrderBy(_tickets.IndexOf)];
    }

    private void Start(Check check, DateTimeOffset now)
    {
        _checks.Remove(check);
        // The first ticket gives the raid its theme, difficulty and leader, who
        // stands first among the players.
        var first = check.Tickets.Find(t => t.Members.Any(m =>
            _groups.GroupOf(m.PlayerId)?.LeaderId == m.PlayerId)) ?? check.Tickets[0];
        // The chosen ticket is one holding its group's leader, or else the call's first ticket.
        // Its group's leader leads, or its first member if it has no group. When the leader is
        // among the players, the stable sort puts them first and keeps everyone else in call
        // order.
        var leader = _groups.GroupOf(first.Members[0].PlayerId)?.LeaderId
            ?? first.Members[0].PlayerId;
        var players = check.Tickets.SelectMany(t => t.Members)
            .OrderBy(m => m.PlayerId == leader ? 0 : 1).ToList();
        foreach (var ticket in check.Tickets)
        {
            // Each member gets a Started end, which Views reports until EndShown passes.
            _tickets.Remove(ticket);
            foreach (var member in ticket.Members) End(member.PlayerId, ticket, FinderEnd.Started, now);
        }
        TicketsChanged();

        // A matched party of more than one player is formed into a group.
        if (players.Count > 1) _groups.Form(players);

        var stage = _zones?.BossLevelOf(DungeonAddress.BiomeOf(first.Theme))
            ?? new ZoneStage(DungeonAddress.BiomeOf(first.Theme), 1);
        // Only players[0] is sent on the trip here.
        _trips.Leave(players[0], TripGoal.Dungeon(DungeonAddress.Create(stage, first.Difficulty, _random), null), now);
    }

    private void Remove(Ticket? ticket, DateTimeOffset now, Func<string, FinderEnd> why)
    {
        // A null ticket is accepted, so callers can pass TicketOf's result straight through.
        if (ticket == null) return;
        // The call is closed before the board check, so even a ticket already off the board
        // releases its call.
        EndCheck(ticket);
        // Removing the same ticket a second time records no new ends.
        if (!_tickets.Remove(ticket)) return;
        foreach (var member in ticket.Members) End(member.PlayerId, ticket, why(member.PlayerId), now);
        TicketsChanged();
    }

    private void EndCheck(Ticket ticket)
    {
        var check = CheckOf(ticket);
        if (check != null) _checks.Remove(check);
    }

    private void End(string playerId, Ticket ticket, FinderEnd why, DateTimeOffset now) =>
        _ended[playerId] = (why, ticket, now);

    private void TicketsChanged()
    {
        TicketVersion++;
        _groups.Changed();
    }

    /// <summary>A group queued for dungeons, with when and for which theme it asked.</summary>
    private sealed class Ticket(Guid? groupId, IEnumerable<GroupPlayer> members,
        DungeonTheme theme, int difficulty, DateTimeOffset queuedAt)
    {
        /// <summary>
        /// Settable because Follow turns a group ticket into a solo one when its group is gone.
        /// </summary>
        public Guid? GroupId { get; set; } = groupId;
        /// <summary>
        /// A mutable copy, because Follow and LeavesGroup edit members in place.
        /// </summary>
        public List<GroupPlayer> Members { get; } = [.. members];
        public DungeonTheme Theme { get; } = theme;
        public int Difficulty { get; } = difficulty;
        public DateTimeOffset QueuedAt { get; } = queuedAt;
    }

    /// <summary>An open window in which the listed groups answer a raid's call.</summary>
    private sealed class Check(uint id, List<Ticket> tickets, DateTimeOffset due)
    {
        public uint Id { get; } = id;
        /// <summary>
        /// The parties in board order, as Fill returned them.
        /// </summary>
        public List<Ticket> Tickets { get; } = tickets;
        public DateTimeOffset Due { get; } = due;
        /// <summary>
        /// Built once from the members at call time; any change to a member list closes the call
        /// instead of editing this. Each player must appear only once, or ToDictionary throws.
        /// </summary>
        public Dictionary<string, bool> Ready { get; } =
            tickets.SelectMany(t => t.Members).ToDictionary(m => m.PlayerId, _ => false, StringComparer.Ordinal);
    }
}
