/*
 * Holds the whole social state in memory: players with their friend, request and block sets,
 * guilds with ranked members and pending invitations, and which game server currently reports each
 * player. Game servers call Sync with the full list of who they see; that updates presence, runs
 * the timed housekeeping in Update, drops chat lines the server has acknowledged and returns views
 * of its players that changed since the version it last got. Player actions enter through Act and
 * chat through Say, which queues lines per server for the next Sync. Every change stamps the
 * affected players with a rising version and appends storage rows that a caller drains with
 * TakeChanges; the constructor rebuilds the same state from such rows.
 */
using Game.Core.Island;

namespace Game.Core.Social;

/// <summary>Who knows whom, who sits with whom and on what guild the hand is.</summary>
public sealed class SocialBook
{
    /// <summary>
    /// A server whose last report is more than this old is dropped by Update, and each of its
    /// players either moves to another server that still lists them or goes offline.
    /// </summary>
    public static readonly TimeSpan PresenceTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Invitation expiry and leader succession run in Update at most once per this interval, so
    /// either can happen up to a minute after it became due.
    /// </summary>
    private static readonly TimeSpan AwayCheck = TimeSpan.FromMinutes(1);

    /// <summary>Longest backlog of chat lines kept for one server.</summary>
    public const int MaxWaiting = 2_000;


    private readonly SocialRules _rules;
    /// <summary>
    /// Players by id; Known adds an empty-named placeholder for any id first met, so ids reached
    /// through it resolve here without a guard.
    /// </summary>
    private readonly Dictionary<string, Player> _players = new(StringComparer.Ordinal);
    /// <summary>
    /// This and _guildNames hold the same Guild objects, one by id and one by the key from
    /// GuildNames.TryKey; both are filled together and emptied together in End.
    /// </summary>
    private readonly Dictionary<Guid, Guild> _guilds = [];
    private readonly Dictionary<string, Guild> _guildNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Servers by id, created on their first Sync and removed by Update after a silence longer than
    /// PresenceTimeout.
    /// </summary>
    private readonly Dictionary<string, Server> _servers = new(StringComparer.Ordinal);

    // A declined request cannot be repeated until its delay has run out, and
    // asking is limited per minute.
    private readonly Dictionary<(string Asker, string Target), DateTimeOffset> _declined = [];
    /// <summary>
    /// For each asker, the times of attempts within the last minute; Addressed appends and Update
    /// prunes entries a minute old and drops empty lists.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _asked = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts at the default, the earliest possible time, so the first Update always runs the
    /// once-a-minute checks.
    /// </summary>
    private DateTimeOffset _nextAwayCheck;
    /// <summary>
    /// Counter behind Touch; each player's Changed holds its value at the player's last change, and
    /// Sync compares against it.
    /// </summary>
    private long _version;
    /// <summary>
    /// Sequence for queued chat lines, shared by all servers, so the lines in any one server's
    /// queue are strictly increasing.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Storage rows since the last TakeChanges, in the order the changes happened; the flag in each
    /// SocialChange is true for a removal.
    /// </summary>
    private List<SocialChange> _changes = [];

    /// <summary>
    /// Rebuilds in-memory state from stored rows without recording any changes, since Befriend, Ask
    /// and direct set updates add nothing to _changes.
    /// </summary>
    public SocialBook(SocialRules rules, SocialSnapshot stored, DateTimeOffset now)
    {
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        ArgumentNullException.ThrowIfNull(stored);

        // Both counters start at the construction time in ticks instead of zero, so versions and
        // line numbers a server kept from a book started earlier stay below what this one hands
        // out, as long as that book did not count past this start.
        _version = _sequence = now.UtcTicks;

        // Loaded players have no server until a Sync lists them.
        foreach (var row in stored.Players)
            _players[row.PlayerId] = new Player(row.PlayerId, row.Name)
            {
                Visits = row.Visits,
                SeenAt = row.SeenAt,
            };

        // Rows name the ordinal-smaller id as Low; a null RequestedBy means an accepted
        // friendship, otherwise a pending request from RequestedBy to the other id.
        foreach (var row in stored.Friendships)
        {
            var a = Known(row.Low);
            var b = Known(row.High);
            if (row.RequestedBy is null)
                Befriend(a, b);
            else
                Ask(row.RequestedBy == a.Id ? a : b, row.RequestedBy == a.Id ? b : a);
        }

        // Blocks are kept on both sides, Blocks on the blocker and BlockedBy on the blocked, so
        // Hidden can answer from one player's record.
        foreach (var row in stored.Blocks)
        {
            Known(row.PlayerId).Blocks.Add(row.BlockedId);
            Known(row.BlockedId).BlockedBy.Add(row.PlayerId);
        }

        foreach (var row in stored.Guilds)
            _guilds[row.Id] = _guildNames[row.Key] = new(row.Id, row.Name, row.Key);

        // Loading in join order leaves each Members list oldest first; Ordered sorts stably by
        // rank, so among equal ranks the earliest joiner stays first, which succession relies on.
        foreach (var row in stored.Members.OrderBy(m => m.JoinedAt))
        {
            var guild = _guilds[row.GuildId];
            guild.Members.Add(new(row.PlayerId, row.JoinedAt) { Rank = row.Rank });
            Known(row.PlayerId).Guild = guild;
        }

        // Invites are keyed by guild id, so a player holds at most one invite per guild.
        foreach (var row in stored.Invites)
            Known(row.PlayerId).Invites[row.GuildId] = (row.InviterId, row.At);
    }

    /// <summary>
    /// Hands over the collected rows and starts a fresh list; rows must be applied in order, since
    /// the same friendship row can be added and removed within one batch.
    /// </summary>
    public IReadOnlyList<SocialChange> TakeChanges()
    {
        var taken = _changes;
        _changes = [];
        return taken;
    }



    /// <summary>One server has sent us everyone it can see right now.</summary>
    public SocialSync Sync(string serverId, IReadOnlyCollection<SocialPlayer> players, long knownVersion, long lastLine, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverId);
        ArgumentNullException.ThrowIfNull(players);

        // An unknown server id is registered on its first report.
        if (!_servers.TryGetValue(serverId, out var server))
            _servers[serverId] = server = new();

        // Set before Update runs, so the reporting server itself cannot time out during this call.
        server.LastReport = now;

        // The list is complete, so whoever is missing has gone.
        foreach (var gone in server.Players.Except(players.Select(p => p.PlayerId), StringComparer.Ordinal).ToList())
        {
            // Leave either moves the player to another server still listing them or marks them
            // offline; it does nothing when the player is attributed to another server.
            server.Players.Remove(gone);
            Leave(gone, serverId, now);
        }

        // Departures are handled first, then each reported player is registered and their place
        // updated.
        foreach (var reported in players)
            Arrive(server, serverId, reported, now);

        // Servers that timed out lose their players here; a player this server also lists is
        // handed to it by Leave instead of going offline.
        Update(now);

        // lastLine is the highest sequence the server has already received. Example: the queue
        // holds 41, 42 and 43 and lastLine is 42, so only 43 remains and is sent again until
        // acknowledged.
        while (server.Lines.TryPeek(out var spoken) && spoken.Sequence <= lastLine)
            server.Lines.Dequeue();

        // Only players on this server whose Changed exceeds knownVersion get a fresh view.
        // Example: knownVersion 100, touches since stamped 101 and 102, so those two players are
        // sent and 102 is returned for the server to pass back next time.
        return new(_version, [.. server.Players
            .Select(p => _players[p])
            .Where(p => p.Changed > knownVersion)
            .Select(View)], [.. server.Lines]);
    }



    /// <summary>
    /// Registers one reported player on a server. A server newly listing a player takes them over;
    /// a server that keeps listing a player now attributed elsewhere only updates the name, so the
    /// most recent server to pick someone up wins.
    /// </summary>
    private void Arrive(Server server, string serverId, SocialPlayer reported, DateTimeOffset now)
    {
        var player = Known(reported.PlayerId);
        var added = server.Players.Add(reported.PlayerId);
        // A newly listed player is touched so this server receives their full view.
        if (added)
            Touch(player);

        // The name is normalized by ChatText.Name before comparing, so only a real change stores
        // and touches.
        var name = ChatText.Name(reported.Name);
        if (player.Name != name)
        {
            player.Name = name;
            player.SeenAt = now;
            Store(player);
            // Friends and guild members display this name, so their views are marked changed too.
            TouchOthers(player);
        }

        if (!added && player.Server != serverId)
            return;

        // Captured before Server and Place are overwritten, to tell whether the player is coming
        // online.
        var wasOffline = player.Place == SocialPlace.Offline;
        if (player.Server == serverId && player.Place == reported.Place)
            return;

        (player.Server, player.Place) = (serverId, reported.Place);

        // Coming online stamps SeenAt and stores the player; a move between places or servers only
        // touches.
        if (wasOffline)
            Seen(player, now);

        TouchOthers(player);
    }

    /// <summary>
    /// If this server no longer has the player and none of the others does,
    /// the player is gone without having said so.
    /// </summary>
    private void Leave(string playerId, string serverId, DateTimeOffset now)
    {
        var player = _players[playerId];
        // A server dropping a player who is attributed to another server changes nothing.
        if (player.Server != serverId)
            return;

        // FirstOrDefault on a dictionary yields a default pair with a null Key when no other
        // server lists the player, which leads to offline below; on a move Place is kept as it
        // was.
        player.Server = _servers.FirstOrDefault(s => s.Key != serverId && s.Value.Players.Contains(playerId)).Key;
        if (player.Server is not null)
            return;

        player.Place = SocialPlace.Offline;
        Seen(player, now);
        TouchOthers(player);
    }

    /// <summary>
    /// Stamps the last-seen time and records the player row, on coming online and on going offline;
    /// Away measures from this time.
    /// </summary>
    private void Seen(Player player, DateTimeOffset now)
    {
        player.SeenAt = now;
        Store(player);
    }


    /// <summary>
    /// Everything that nobody has to ask for, checked when something arrives.
    /// </summary>
    public void Update(DateTimeOffset now)
    {
        // Servers are removed from _servers before their players leave, so Leave cannot hand a
        // player back to the silent one. Example: last report at t, Update at t+16s, so 16s is
        // over 15s and the server goes; at exactly t+15s it stays.
        foreach (var (id, server) in _servers.Where(s => now - s.Value.LastReport > PresenceTimeout).ToList())
        {
            _servers.Remove(id);
            foreach (var playerId in server.Players)
                Leave(playerId, id, now);
        }

        // Declines whose delay has run out are forgotten, so the asker may request again.
        foreach (var pair in _declined.Where(d => now >= d.Value).Select(d => d.Key).ToList())
            _declined.Remove(pair);

        foreach (var (asker, sent) in _asked.ToList())
        {
            // Attempts a full minute old no longer count. Example: attempts at t, t+20s and t+50s
            // with now at t+60s, so the first goes and two remain.
            sent.RemoveAll(t => now - t >= TimeSpan.FromMinutes(1));
            if (sent.Count == 0)
                _asked.Remove(asker);
        }

        if (now < _nextAwayCheck)
            return;

        _nextAwayCheck = now + AwayCheck;

        // An invite expires once its age reaches InviteLifetime; since this block runs at most
        // once per AwayCheck, expiry can lag by up to a minute.
        foreach (var player in _players.Values.Where(p => p.Invites.Count > 0))
            foreach (var guildId in player.Invites.Where(i => now - i.Value.At >= _rules.Guilds.InviteLifetime).Select(i => i.Key).ToList())
                EndInvite(player, guildId);

        foreach (var guild in _guilds.Values)
            SucceedLeader(guild, now);
    }

    /// <summary>
    /// Offline and not seen for the whole allowance.
    /// </summary>
    private bool Away(Player player, DateTimeOffset now) =>
        player.Place == SocialPlace.Offline && now - player.SeenAt >= _rules.Guilds.LeaderAway;

    /// <summary>
    /// Gives a guild a new leader when the current one is Away; if every other member is away too,
    /// the lead stays where it is.
    /// </summary>
    private void SucceedLeader(Guild guild, DateTimeOffset now)
    {
        var leader = guild.Leader;
        if (!Away(_players[leader.PlayerId], now))
            return;

        // The next one in line, by rank and then age.
        var successor = guild.Ordered.FirstOrDefault(m => m != leader && !Away(_players[m.PlayerId], now));
        // HandOver makes the absent leader an Officer, so a returning leader does not get the lead
        // back by itself.
        if (successor is not null)
            HandOver(guild, leader, successor);
    }


    /// <summary>
    /// Applies one player action after housekeeping. Only RequestFriend and InviteToGuild pass
    /// through Addressed and its rate limit; Block also accepts an online name, the guild-accepting
    /// and declining arms read target as a guild id, and the rest need an exact player id. value
    /// carries a visit policy or a rank.
    /// </summary>
    public RuleError Act(SocialName player, SocialAction action, string target, byte value, int level, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(target);
        Update(now);

        // The acting player may be new; Known creates them and a placeholder then gets its name
        // here without a stored row.
        var self = Known(player.PlayerId);
        if (self.Name.Length == 0)
            (self.Name, self.SeenAt) = (ChatText.Name(player.Name), now);

        // Arm order matters for DeclineGuild: the guarded arm succeeds only when the invite
        // existed, and the arm after it catches both an unparsable id and a missing invite. Kick
        // needs the actor's rank to be strictly above the target's.
        return action switch
        {
            SocialAction.RequestFriend => Addressed(self, target, now, o => RequestFriend(self, o, now)),
            SocialAction.AcceptFriend => AcceptFriend(self, target),
            SocialAction.DeclineFriend => DeclineFriend(self, target, now),
            SocialAction.RemoveFriend => RemoveFriend(self, target),
            SocialAction.Block => Block(self, target),
            SocialAction.Unblock => Unblock(self, target),
            SocialAction.SetVisits => SetVisits(self, (VisitPolicy)value),
            SocialAction.CreateGuild => CreateGuild(self, target, level, now),
            SocialAction.InviteToGuild => Addressed(self, target, now, o => InviteToGuild(self, o, now)),
            SocialAction.AcceptGuild => AcceptGuild(self, target, now),
            SocialAction.DeclineGuild when Guid.TryParse(target, out var id) && EndInvite(self, id) => RuleError.None,
            SocialAction.DeclineGuild => RuleError.GuildInviteGone,
            SocialAction.LeaveGuild => LeaveGuild(self),
            SocialAction.KickFromGuild => Ruled(self, target, (g, me, other) => me.Rank <= other.Rank ? RuleError.GuildRankTooLow : RemoveMember(g, other)),
            SocialAction.SetGuildRank => Ruled(self, target, (g, me, other) => SetRank(g, me, other, (GuildRank)value)),
            SocialAction.HandOverGuild => Ruled(self, target, (g, me, other) => me.Rank == GuildRank.Leader ? HandOver(g, me, other) : RuleError.GuildRankTooLow),
            SocialAction.DisbandGuild => DisbandGuild(self),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Unknown social action."),
        };
    }


    /// <summary>
    /// True when either player has blocked the other; both come from a's record because BlockedBy
    /// mirrors the other side's Blocks. False when a has no record.
    /// </summary>
    public bool Hidden(string a, string b) =>
        _players.TryGetValue(a, out var player) && (player.Blocks.Contains(b) || player.BlockedBy.Contains(b));

    /// <summary>Whether someone with a connection may step into someone's island.</summary>
    public bool MayVisit(string visitor, string owner) =>
        _players.TryGetValue(owner, out var player) && View(player).Welcomes(visitor);


    /// <summary>
    /// Resolves a target as an exact player id, offline players included, or else as a
    /// case-insensitive name among online players; returns null with NotReachable for no match and
    /// NameAmbiguous for two or more.
    /// </summary>
    private Player Find(string target, out RuleError error)
    {
        error = RuleError.None;

        // An exact identifier first, then a name among those online.
        if (_players.TryGetValue(target, out var player))
            return player;

        // Two results are enough to tell one match from many.
        var matches = _players.Values.Where(p => p.Place != SocialPlace.Offline && string.Equals(p.Name, target, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();

        if (matches.Count == 1)
            return matches[0];

        error = matches.Count == 0 ? RuleError.NotReachable : RuleError.NameAmbiguous;

        return null;
    }

    /// <summary>
    /// Shared front for requests aimed at another player: applies the per-minute limit, resolves
    /// the target, refuses self and blocked targets, then calls ask.
    /// </summary>
    private RuleError Addressed(Player self, string target, DateTimeOffset now, Func<Player, RuleError> ask)
    {
        // The limit counts every attempt, whether or not it reaches anyone.
        if (!_asked.TryGetValue(self.Id, out var sent))
            _asked[self.Id] = sent = [];

        // Example: RequestsPerMinute at 5 with five attempts in the last minute, so the sixth is
        // refused and not recorded; it passes again once Update has pruned the oldest.
        if (sent.Count >= _rules.Friends.RequestsPerMinute)
            return RuleError.TooManyRequests;

        sent.Add(now);

        var other = Find(target, out var error);
        if (other is null)
            return error;

        if (ReferenceEquals(other, self))
            return RuleError.CannotTargetSelf;

        if (self.Blocks.Contains(other.Id))
            return RuleError.YouBlocked;

        // Naming someone who has blocked you is the same as unknown. Otherwise
        // a block could be tested by asking.
        return other.Blocks.Contains(self.Id) ? RuleError.NotReachable : ask(other);
    }

    private RuleError RequestFriend(Player self, Player other, DateTimeOffset now)
    {
        if (self.Friends.Contains(other.Id))
            return RuleError.AlreadyFriends;

        // A request to someone who already asked you accepts theirs.
        if (self.Incoming.Contains(other.Id))
            return AcceptFriend(self, other.Id);

        // A declined asker is held off until Update clears the entry, and gets the same
        // AlreadyAsked as for a pending request.
        if (self.Outgoing.Contains(other.Id) || _declined.ContainsKey((self.Id, other.Id)))
            return RuleError.AlreadyAsked;

        // Pending outgoing requests count against the friend limit.
        if (self.Friends.Count + self.Outgoing.Count >= _rules.Friends.Max)
            return RuleError.TooManyFriends;

        // A full incoming list on the other side is reported as NotReachable.
        if (other.Incoming.Count >= _rules.Friends.MaxRequests)
            return RuleError.NotReachable;

        Ask(self, other);
        // The row carries self as requester, so the constructor rebuilds it as a request.
        Store(self, other, requestedBy: self.Id);
        Touch(self);
        Touch(other);

        return RuleError.None;
    }

    /// <summary>
    /// target must be an exact id among incoming requests; being friends already succeeds, so a
    /// repeated accept changes nothing. Both sides are checked against Friends.Max.
    /// </summary>
    private RuleError AcceptFriend(Player self, string target)
    {
        if (self.Friends.Contains(target))
            return RuleError.None;

        if (!self.Incoming.Contains(target))
            return RuleError.RequestGone;

        var other = _players[target];

        if (self.Friends.Count >= _rules.Friends.Max)
            return RuleError.TooManyFriends;

        if (other.Friends.Count >= _rules.Friends.Max)
            return RuleError.TheirListFull;

        // Requests are cleared both ways, then the same Low/High row is written again with no
        // requester, marking a friendship.
        EndRequests(self, other);
        Befriend(self, other);
        Store(self, other, requestedBy: null);
        Touch(self);
        Touch(other);

        return RuleError.None;
    }
    /// <summary>
    /// Handles both refusing an incoming request and withdrawing one's own outgoing one.
    /// </summary>
    private RuleError DeclineFriend(Player self, string target, DateTimeOffset now)
    {
        var asIncoming = self.Incoming.Contains(target);

        if (!asIncoming && !self.Outgoing.Contains(target))
            return RuleError.RequestGone;

        var other = _players[target];
        EndRequests(self, other);

        // Only a declined incoming request holds the asker off for a while.
        if (asIncoming)
            _declined[(target, self.Id)] = now + _rules.Friends.RepeatDelay;

        // The pair's row is removed either way.
        Unstore(self, other);
        Touch(self);
        Touch(other);

        return RuleError.None;
    }

    private RuleError RemoveFriend(Player self, string target)
    {
        // Not being friends counts as success.
        if (!self.Friends.Remove(target))
            return RuleError.None;

        var other = _players[target];
        other.Friends.Remove(self.Id);

        Unstore(self, other);
        Touch(self);
        Touch(other);

        return RuleError.None;
    }

    /// <summary>
    /// Accepts an id or an online name through Find; blocking someone already blocked succeeds
    /// without change.
    /// </summary>
    private RuleError Block(Player self, string target)
    {
        var other = Find(target, out var error);
        if (other is null) return error;

        if (ReferenceEquals(other, self)) return RuleError.CannotTargetSelf;
        if (self.Blocks.Contains(other.Id)) return RuleError.None;
        if (self.Blocks.Count >= _rules.Friends.MaxBlocked) return RuleError.TooManyBlocked;

        // Blocking removes the relationship and every way of reaching over it.
        if (self.Friends.Contains(other.Id) || self.Incoming.Contains(other.Id) || self.Outgoing.Contains(other.Id))
        {
            self.Friends.Remove(other.Id); other.Friends.Remove(self.Id);
            EndRequests(self, other);
            Unstore(self, other);
        }
        // Invitations either player sent the other end whether or not they were friends.
        EndInvitesBetween(self, other);

        self.Blocks.Add(other.Id);
        other.BlockedBy.Add(self.Id);
        _changes.Add(new(new StoredBlock(self.Id, other.Id), false));
        Touch(self); Touch(other);

        return RuleError.None;
    }

    private RuleError Unblock(Player self, string target)
    {
        // target must be an exact id; an absent block counts as success.
        if (!self.Blocks.Remove(target)) return RuleError.None;
        var other = _players[target];
        other.BlockedBy.Remove(self.Id);
        _changes.Add(new(new StoredBlock(self.Id, target), true));
        Touch(self); Touch(other);

        return RuleError.None;
    }

    private RuleError SetVisits(Player self, VisitPolicy visits)
    {
        // The byte from Act is cast to VisitPolicy, so an undefined number can arrive and throws
        // instead of returning a rule error.
        if (!Enum.IsDefined(visits))
            throw new ArgumentOutOfRangeException(nameof(visits), visits, "Unknown visit policy.");

        if (self.Visits == visits)
            return RuleError.None;

        self.Visits = visits;
        Store(self);
        Touch(self);

        return RuleError.None;
    }

    private RuleError CreateGuild(Player self, string name, int level, DateTimeOffset now)
    {
        // Asking twice is repeating yourself.
        var current = self.Guild;
        if (current is not null)
            return current.Name == name && current.Leader.PlayerId == self.Id ? RuleError.None : RuleError.AlreadyInGuild;

        if (level < _rules.Guilds.CreateLevel)
            return RuleError.GuildLevelTooLow;

        // TryKey applies the length bounds and yields the key used for uniqueness, while the guild
        // keeps the name as typed; two names with the same key conflict.
        if (!GuildNames.TryKey(name, _rules.Guilds.MinNameLength, _rules.Guilds.MaxNameLength, out var key))
            return RuleError.GuildNameNotAllowed;

        if (_guildNames.ContainsKey(key)) return RuleError.GuildNameTaken;

        // The guild row is recorded before its first member row.
        var guild = new Guild(Guid.NewGuid(), name, key);
        _guilds[guild.Id] = _guildNames[key] = guild;
        _changes.Add(new(new StoredGuild(guild.Id, name, key), false));
        // AddMember also ends every invitation the founder held.
        AddMember(guild, self, GuildRank.Leader, now);

        return RuleError.None;
    }

    private RuleError InviteToGuild(Player self, Player other, DateTimeOffset now)
    {
        var guild = self.Guild;
        if (guild is null) return RuleError.NotInGuild;

        // Invites need at least Officer.
        if (guild.Of(self.Id).Rank < GuildRank.Officer)
            return RuleError.GuildRankTooLow;

        if (other.Guild is not null)
            return RuleError.TargetInGuild;

        // Membership is checked now and again on accept, since an invite reserves no place.
        if (guild.Members.Count >= _rules.Guilds.MaxMembers)
            return RuleError.GuildFull;

        if (other.Invites.ContainsKey(guild.Id))
            return RuleError.AlreadyAsked;

        if (other.Invites.Count >= _rules.Guilds.MaxInvites)
            return RuleError.NotReachable;

        // Only the invited player is touched, as pending invites show only in that player's own
        // view.
        other.Invites[guild.Id] = (self.Id, now);
        _changes.Add(new(new StoredInvite(other.Id, guild.Id, self.Id, now), false));
        Touch(other);

        return RuleError.None;
    }

    private RuleError AcceptGuild(Player self, string target, DateTimeOffset now)
    {
        if (!Guid.TryParse(target, out var guildId)) return RuleError.GuildInviteGone;

        var current = self.Guild;
        // Accepting the guild one already belongs to succeeds without change.
        if (current is not null)
            return current.Id == guildId ? RuleError.None : RuleError.AlreadyInGuild;

        if (!self.Invites.ContainsKey(guildId)) return RuleError.GuildInviteGone;

        var guild = _guilds[guildId];
        if (guild.Members.Count >= _rules.Guilds.MaxMembers) return RuleError.GuildFull;
        AddMember(guild, self, GuildRank.Member, now);

        return RuleError.None;
    }

    private RuleError LeaveGuild(Player self)
    {
        var guild = self.Guild;
        // A leaving leader passes the lead on in RemoveMember, and the last one out ends the
        // guild.
        return guild is null ? RuleError.NotInGuild : RemoveMember(guild, guild.Of(self.Id));
    }

    /// <summary>
    /// Frame for actions on another member: target must be an exact id in the actor's own guild;
    /// operation gets the guild, the actor's member and the target's.
    /// </summary>
    private RuleError Ruled(Player self, string target, Func<Guild, Member, Member, RuleError> operation)
    {
        var guild = self.Guild;
        if (guild is null) return RuleError.NotInGuild;
        if (target == self.Id) return RuleError.CannotTargetSelf;

        var other = guild.Members.Find(m => m.PlayerId == target);
        return other is null ? RuleError.NotAMember : operation(guild, guild.Of(self.Id), other);
    }

    private RuleError SetRank(Guild guild, Member me, Member other, GuildRank rank)
    {
        // Leader and undefined ranks throw rather than return a rule error; the lead moves only
        // through HandOver.
        if (rank is not (GuildRank.Member or GuildRank.Officer))
            throw new ArgumentOutOfRangeException(nameof(rank), rank, "The lead is handed over, not given as a rank.");

        if (me.Rank != GuildRank.Leader) return RuleError.GuildRankTooLow;
        if (other.Rank == rank) return RuleError.None; // Already where it was asked for.

        other.Rank = rank; Store(guild, other); Touch(guild);

        return RuleError.None;
    }

    /// <summary>The outgoing lead steps back to Officer and the successor takes over — one succession.</summary>
    private RuleError HandOver(Guild guild, Member leader, Member successor)
    {
        leader.Rank = GuildRank.Officer; successor.Rank = GuildRank.Leader;
        // Both rank rows are stored, and touching the guild sends the new ranks to every member.
        Store(guild, leader); Store(guild, successor); Touch(guild);

        return RuleError.None;
    }

    private RuleError DisbandGuild(Player self)
    {
        var guild = self.Guild;
        if (guild is null) return RuleError.NotInGuild;
        if (guild.Of(self.Id).Rank != GuildRank.Leader) return RuleError.GuildRankTooLow;

        // Touched before members are dropped, since after Clear the guild has nobody left to
        // touch.
        Touch(guild);
        // Each removal row keeps the rank held at the time; Members is cleared only afterwards
        // because the loop enumerates it.
        foreach (var member in guild.Members) DropMember(guild, member);
        guild.Members.Clear(); End(guild);

        return RuleError.None;
    }


    private void AddMember(Guild guild, Player player, GuildRank rank, DateTimeOffset now)
    {
        // The invites to every guild die when you join one.
        foreach (var guildId in player.Invites.Keys.ToList())
            EndInvite(player, guildId);

        // JoinedAt is now, so the newcomer comes last among equal ranks in Ordered.
        var member = new Member(player.Id, now) { Rank = rank };
        guild.Members.Add(member);
        player.Guild = guild;
        Store(guild, member);
        Touch(guild);
    }

    private RuleError RemoveMember(Guild guild, Member member)
    {
        // Touched while the leaving member is still listed, so they too get a view without the
        // guild.
        Touch(guild);
        guild.Members.Remove(member);
        DropMember(guild, member);

        if (guild.Members.Count is 0)
            End(guild);
        else if (member.Rank is GuildRank.Leader)
        {
            // Ordered puts the highest rank first and, among equal ranks, the earliest joiner.
            // Example: officers joined at t1 and t2 with t1 earlier, so the t1 officer leads;
            // everyone was touched above.
            var successor = guild.Ordered.First();
            successor.Rank = GuildRank.Leader;
            Store(guild, successor);
        }

        return RuleError.None;
    }

    private void DropMember(Guild guild, Member member)
    {
        // Clears the player's guild and records the membership's removal; the Members list is left
        // to the caller.
        _players[member.PlayerId].Guild = null;
        _changes.Add(new(new StoredMember(member.PlayerId, guild.Id, member.Rank, member.JoinedAt), true));
    }

    private void End(Guild guild)
    {
        // EndInvite changes only the player's own Invites, not _players, so enumerating
        // _players.Values stays valid.
        foreach (var player in _players.Values.Where(p => p.Invites.ContainsKey(guild.Id)))
            EndInvite(player, guild.Id);

        _guilds.Remove(guild.Id);
        _guildNames.Remove(guild.Key);
        // Frees the name key and records the guild's removal after its invitations are gone.
        _changes.Add(new(new StoredGuild(guild.Id, guild.Name, guild.Key), true));
    }

    /// <summary>Drops an invitation; false when there was none.</summary>
    private bool EndInvite(Player player, Guid guild)
    {
        // Removing with out gives the inviter and time needed for the removal row.
        if (!player.Invites.Remove(guild, out var invite))
            return false;

        _changes.Add(new(new StoredInvite(player.Id, guild, invite.InviterId, invite.At), true));
        Touch(player);

        return true;
    }

    /// <summary>Blocking ends the guild invitations that came with that relationship — both directions.</summary>
    private void EndInvitesBetween(Player a, Player b)
    {
        // First the invites a received from b, then those b received from a.
        foreach (var (from, inviter) in new[] { (a, b), (b, a) })
            foreach (var guildId in from.Invites.Where(i => i.Value.InviterId == inviter.Id).Select(i => i.Key).ToList())
                EndInvite(from, guildId);
    }


    /// <summary>
    /// Sends a chat line after housekeeping. Whisper resolves target like Find and returns the
    /// recipient's id and name; Guild goes to every member, the author included; Group goes to the
    /// ids the caller supplies, skipping unknown ones. Queue then keeps only connected recipients
    /// outside any block with the sender.
    /// </summary>
    public SayResult Say(SocialName sender, ChatChannel channel, string target, IReadOnlyCollection<string> recipients, string text, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(recipients);
        ArgumentException.ThrowIfNullOrEmpty(text);
        Update(now);

        // They choose what their character is called, after signing in.
        var author = Known(sender.PlayerId);
        // The display name is normalized from this call; the stored Name is left as it is.
        var speaker = new SocialName(author.Id, ChatText.Name(sender.Name));

        switch (channel)
        {
            case ChatChannel.Whisper:
                var one = Find(target, out var error);
                if (one is null)
                    return new(error, null);
                if (ReferenceEquals(one, author))
                    return new(RuleError.CannotTargetSelf, null);
                if (author.Blocks.Contains(one.Id))
                    return new(RuleError.YouBlocked, null);
                // Offline and blocked-by-recipient give the same NotReachable, as in Addressed.
                if (one.Place == SocialPlace.Offline || one.Blocks.Contains(author.Id))
                    return new(RuleError.NotReachable, null);
                Queue(channel, speaker, [one], text);
                return new(RuleError.None, new(one.Id, one.Name));
            case ChatChannel.Guild:
                var guild = author.Guild;
                if (guild is null)
                    return new(RuleError.NotInGuild, null);
                Queue(channel, speaker, guild.Members.Select(m => _players[m.PlayerId]), text);
                return new(RuleError.None, null);
            case ChatChannel.Group:
                Queue(channel, speaker, recipients.Select(r => _players.GetValueOrDefault(r)).OfType<Player>(), text);
                return new(RuleError.None, null);
            default:
                throw new ArgumentOutOfRangeException(nameof(channel), channel, "The backend does not carry that channel.");
        }
    }

    /// <summary>
    /// Holds this player from writing until the deadline, whichever world it is in.
    /// The book keeps nothing of how much time has run out — only of the deadline —
    /// so the check needs neither the server nor somebody awake to ask it.
    /// </summary>
    public void Mute(string playerId, DateTimeOffset until)
    {
        var player = Known(playerId);
        // Only a later deadline replaces the current one. Example: muted until t+10min, a new mute
        // until t+5min is ignored.
        if (until <= player.MutedUntil)
            return;

        player.MutedUntil = until;
        // The touch puts the deadline into the player's next view.
        Touch(player);
    }

    /// <summary>You are allowed to speak again.</summary>
    public void Unmute(string playerId)
    {
        ArgumentException.ThrowIfNullOrEmpty(playerId);

        // An unknown or unmuted player changes nothing.
        if (!_players.TryGetValue(playerId, out var player) || player.MutedUntil == default)
            return;

        player.MutedUntil = default;
        Touch(player);
    }

    /// <summary>Until when this player may not write — <see langword="default" /> when never muted or unmuted.</summary>
    public DateTimeOffset MutedUntil(string playerId) => _players.TryGetValue(playerId, out var player)
        ? player.MutedUntil
        : default;

    /// <summary>
    /// Example: a guild line with three members on server X, two on Y and one offline yields two
    /// lines, sequence n+1 in X's queue and n+2 in Y's, each listing its own recipients.
    /// </summary>
    private void Queue(ChatChannel channel, SocialName sender, IEnumerable<Player> recipients, string text)
    {
        // Only connected recipients outside any block with the sender, one line per server.
        foreach (var group in recipients.Where(r => r.Server is not null && !Hidden(sender.PlayerId, r.Id)).GroupBy(r => r.Server, StringComparer.Ordinal))
        {
            var queue = _servers[group.Key].Lines;
            queue.Enqueue(new(++_sequence, channel, sender, [.. group.Select(r => r.Id)], text));

            // Past MaxWaiting the oldest line is dropped, so a server that acknowledges too slowly
            // never receives it.
            if (queue.Count > MaxWaiting)
                queue.Dequeue();
        }
    }

    /// <summary>
    /// Returns the player, creating one with an empty name; Act fills the name on the player's own
    /// first action and Arrive on the first report.
    /// </summary>
    private Player Known(string playerId)
    {
        ArgumentException.ThrowIfNullOrEmpty(playerId);

        if (!_players.TryGetValue(playerId, out var player))
            _players[playerId] = player = new(playerId, "");

        return player;
    }

    private static void Befriend(Player a, Player b) { a.Friends.Add(b.Id); b.Friends.Add(a.Id); }
    /// <summary>
    /// Sets both sides of a pending request; Outgoing and Incoming stay mirrored because every path
    /// updates them together.
    /// </summary>
    private static void Ask(Player from, Player to) { from.Outgoing.Add(to.Id); to.Incoming.Add(from.Id); }
    /// <summary>
    /// Clears requests both ways regardless of who asked.
    /// </summary>
    private static void EndRequests(Player a, Player b)
    {
        a.Incoming.Remove(b.Id); a.Outgoing.Remove(b.Id);
        b.Incoming.Remove(a.Id); b.Outgoing.Remove(a.Id);
    }



    private void Store(Player player) => _changes.Add(new(new StoredPlayer(player.Id, player.Name, player.Visits, player.SeenAt), false));

    private void Store(Player a, Player b, string? requestedBy) => _changes.Add(new(Row(a, b, requestedBy), false));

    /// <summary>
    /// Removes the pair's row; the requester plays no part in its key.
    /// </summary>
    private void Unstore(Player a, Player b) => _changes.Add(new(Row(a, b, null), true));

    /// <summary>
    /// Ordinal order puts the smaller id first, so a pair always maps to the same row. Example: ids
    /// "b7" and "a3" give Low "a3", High "b7".
    /// </summary>
    private static StoredFriendship Row(Player a, Player b, string? requestedBy) => string.CompareOrdinal(a.Id, b.Id) < 0
        ? new(a.Id, b.Id, requestedBy)
        : new(b.Id, a.Id, requestedBy);

    private void Store(Guild guild, Member member) => _changes.Add(new(new StoredMember(member.PlayerId, guild.Id, member.Rank, member.JoinedAt), false));

    /// <summary>Marks the player as changed for the next sync.</summary>
    private void Touch(Player player) => player.Changed = ++_version;
    /// <summary>
    /// Marks every member, so each of their views picks up the guild's new state.
    /// </summary>
    private void Touch(Guild guild)
    {
        foreach (var member in guild.Members)
            Touch(_players[member.PlayerId]);
    }

    /// <summary>
    /// Everyone whose view shows this player: friends, and guild members including the player.
    /// </summary>
    private void TouchOthers(Player player)
    {
        foreach (var friendId in player.Friends)
            Touch(_players[friendId]);

        if (player.Guild is { } guild)
            Touch(guild);
    }

    /// <summary>
    /// Builds the full snapshot a server gets for one player: friends sorted by name ignoring case
    /// then by id, request and block names, both block directions joined for hiding, guild members
    /// in rank-then-join order, invitations oldest first, and the mute deadline.
    /// </summary>
    private SocialView View(Player player) => new(
        player.Id,
        [.. player.Friends.Select(f => _players[f]).Select(f => new FriendView(f.Id, f.Name, f.Place)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.PlayerId, StringComparer.Ordinal)],
        Names(player.Incoming),
        Names(player.Outgoing),
        Names(player.Blocks),
        player.Blocks.Union(player.BlockedBy).ToHashSet(StringComparer.Ordinal),
        player.Visits,
        player.Guild is { } guild ? new(guild.Id, guild.Name, [.. guild.Ordered.Select(m => (Member: m, Player: _players[m.PlayerId])).Select(m => new GuildMemberView(m.Player.Id, m.Player.Name, m.Member.Rank, m.Player.Place, m.Player.SeenAt))]) : null,
        [.. player.Invites.OrderBy(i => i.Value.At).Select(i => new GuildInviteView(i.Key, _guilds[i.Key].Name, _players[i.Value.InviterId].Name))],
        player.MutedUntil
    );

    /// <summary>
    /// Same ordering as friends: name ignoring case, then id for equal names.
    /// </summary>
    private List<SocialName> Names(IEnumerable<string> ids) => [.. ids.Select(id => new SocialName(id, _players[id].Name)).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ThenBy(n => n.PlayerId, StringComparer.Ordinal)];

    /// <summary>
    /// Mutable per-player record; Server is null while no live server lists the player.
    /// </summary>
    private sealed class Player(string id, string name)
    {
        public string Id { get; } = id;
        public string Name { get; set; } = name;
        public VisitPolicy Visits { get; set; } = VisitPolicy.FriendsAndGuild;
        public DateTimeOffset SeenAt { get; set; }
        public HashSet<string> Friends { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Incoming { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Outgoing { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Blocks { get; } = new(StringComparer.Ordinal);
        public HashSet<string> BlockedBy { get; } = new(StringComparer.Ordinal);
        public Guild Guild { get; set; }
        public Dictionary<Guid, (string InviterId, DateTimeOffset At)> Invites { get; } = [];
        public string Server { get; set; }
        public SocialPlace Place { get; set; }
        public DateTimeOffset MutedUntil { get; set; }
        /// <summary>
        /// Version from the player's last Touch; Sync sends players above the server's known
        /// version.
        /// </summary>
        public long Changed { get; set; }
    }

    private sealed class Guild(Guid id, string name, string key)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public string Key { get; } = key;
        public List<Member> Members { get; } = [];
        public Member Leader => Members.Find(m => m.Rank is GuildRank.Leader);
        /// <summary>
        /// OrderByDescending is stable, so equal ranks keep list order, which is join order.
        /// </summary>
        public IEnumerable<Member> Ordered => Members.OrderByDescending(m => m.Rank);
        /// <summary>
        /// Null when the id is not a member.
        /// </summary>
        public Member Of(string playerId) => Members.Find(m => m.PlayerId == playerId);
    }

    private sealed class Member(string playerId, DateTimeOffset joinedAt)
    {
        public string PlayerId { get; } = playerId;
        public GuildRank Rank { get; set; }
        public DateTimeOffset JoinedAt { get; } = joinedAt;
    }

    /// <summary>
    /// Players is the last full list this server reported; Lines holds its chat until Sync sees it
    /// acknowledged.
    /// </summary>
    private sealed class Server
    {
        public DateTimeOffset LastReport { get; set; }
        public HashSet<string> Players { get; } = new(StringComparer.Ordinal);
        public Queue<SocialLine> Lines { get; } = new();
    }
}
