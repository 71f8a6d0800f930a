/*
 * The group roster: which players sit together, who leads each group, the invites still open and
 * which game server reports whom. Servers call Report with everyone they see; a player no live
 * server lists is offline, and a member first seen offline more than SeatGrace ago loses the seat.
 * A group left with one member ends, and Dissolved names that last member. Every change bumps
 * Version, and View sends a server's groups and invites only when the version it knows is stale.
 */
using Game.Core.Island;
using Game.Core.Social;

namespace Game.Core.Groups;

/// <summary>
/// Who sits in which group, who leads it, and the invites between players. The trip book and the
/// finder read the roster through it and call <see cref="Changed"/> when their own views change.
/// </summary>
public sealed class GroupBook(GroupLimits? limits = null)
{
    private readonly Dictionary<Guid, Group> _groups = [];
    private readonly Dictionary<string, Group> _groupOf = new(StringComparer.Ordinal);
    /// <summary>
    /// The latest name and place per player: Report overwrites, Form, Accept and Invite only add.
    /// </summary>
    private readonly Dictionary<string, GroupPlayer> _players = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Server> _servers = new(StringComparer.Ordinal);
    /// <summary>When Update first saw each seated player offline; back online clears it.</summary>
    private readonly Dictionary<string, DateTimeOffset> _offlineSince = new(StringComparer.Ordinal);
    private readonly List<Pending> _invites = [];
    /// <summary>Per inviter, the invites sent while they still count for the window or the repeat delay.</summary>
    private readonly Dictionary<string, List<(string Target, DateTimeOffset At)>> _sent = new(StringComparer.Ordinal);
    /// <summary>The last invite id handed out; ids start at 1, as 0 names no invite.</summary>
    private uint _lastInvite;

    public GroupLimits Limits { get; } = limits ?? new GroupLimits();

    /// <summary>Rises with every change; starts at 1 so a client that knows 0 gets its first view.</summary>
    public long Version { get; private set; } = 1;

    /// <summary>A group shrank to one member and ended; the id it had and that last member.</summary>
    public event Action<Guid, GroupPlayer>? Dissolved;

    /// <summary>Marks the views stale, so the next View sends them again.</summary>
    public void Changed() => Version++;

    /// <summary>Listed by a server that has reported within <see cref="GroupLimits.PresenceTimeout"/>.</summary>
    public bool IsOnline(string playerId) => _servers.Values.Any(s => s.Players.Contains(playerId));

    /// <summary>Whether the key, a group id as <see cref="Guid.ToString()"/> writes it, names a live group.</summary>
    public bool Exists(string groupKey) => Guid.TryParse(groupKey, out var id) && _groups.ContainsKey(id);

    public GroupView? GroupOf(string playerId) =>
        _groupOf.TryGetValue(playerId, out var group) ? View(group) : null;

    /// <summary>One server's complete list of the players it sees right now.</summary>
    public void Report(string serverId, IReadOnlyCollection<GroupPlayer> players, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverId);
        ArgumentNullException.ThrowIfNull(players);
        if (!_servers.TryGetValue(serverId, out var server)) _servers[serverId] = server = new();
        server.LastReport = now;

        var listed = players.Select(p => p.PlayerId).ToHashSet(StringComparer.Ordinal);
        // Only a real change in who is listed, or in a name or place, makes the views stale.
        var changed = !server.Players.SetEquals(listed);
        server.Players = listed;
        foreach (var player in players.Where(p => _players.GetValueOrDefault(p.PlayerId) != p))
        {
            _players[player.PlayerId] = player;
            changed = true;
        }
        if (changed) Changed();
    }

    /// <summary>Drops silent servers, lapsed invites and seats held offline past the grace.</summary>
    public void Update(DateTimeOffset now)
    {
        foreach (var id in _servers.Where(s => now - s.Value.LastReport > Limits.PresenceTimeout).Select(s => s.Key).ToList())
        {
            _servers.Remove(id);
            Changed();
        }

        if (_invites.RemoveAll(i => now - i.At >= Limits.InviteLifetime) > 0) Changed();
        foreach (var (inviter, sent) in _sent.ToList())
        {
            sent.RemoveAll(s => now - s.At >= Limits.InviteWindow && now - s.At >= Limits.RepeatDelay);
            if (sent.Count == 0) _sent.Remove(inviter);
        }

        // The grace counts from the first Update that sees the member offline.
        foreach (var member in _groupOf.Keys.ToList())
        {
            if (IsOnline(member)) { _offlineSince.Remove(member); continue; }
            _offlineSince.TryAdd(member, now);
            // An earlier leave in this loop may have ended the member's group already.
            if (now - _offlineSince[member] >= Limits.SeatGrace && _groupOf.ContainsKey(member)) Remove(member);
        }
    }

    /// <summary>
    /// What one server's players see: their groups and the invites they hold. Both lists are null
    /// when the server already knows this version.
    /// </summary>
    public GroupSync View(string serverId, long knownVersion, DateTimeOffset now)
    {
        if (knownVersion == Version) return new GroupSync(Version, null!, null!);
        var seen = _servers.GetValueOrDefault(serverId)?.Players ?? [];
        return new GroupSync(Version,
            [.. seen.Where(_groupOf.ContainsKey).Select(p => _groupOf[p]).Distinct().Select(View)],
            [.. _invites.Where(i => seen.Contains(i.TargetId)).Select(i => new GroupInviteView(i.Id, i.TargetId, i.InviterName,
                (float)Math.Max(0d, (Limits.InviteLifetime - (now - i.At)).TotalSeconds)))]);
    }

    /// <summary>Seats the players as one new group led by the first; each leaves any group they were in.</summary>
    public void Form(IReadOnlyList<GroupPlayer> players)
    {
        ArgumentNullException.ThrowIfNull(players);
        foreach (var player in players)
        {
            if (_groupOf.ContainsKey(player.PlayerId)) Remove(player.PlayerId);
            _players.TryAdd(player.PlayerId, player);
        }
        var group = New(players[0].PlayerId);
        foreach (var player in players.Skip(1)) Seat(group, player.PlayerId);
        Changed();
    }

    /// <summary>
    /// Asks <paramref name="targetId"/> into the inviter's group, or into a new one the inviter
    /// will lead. Only a leader, or a player without a group, may ask.
    /// </summary>
    public RuleError Invite(GroupPlayer inviter, string targetId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(inviter);
        if (inviter.PlayerId == targetId) return RuleError.CannotInviteSelf;
        var group = _groupOf.GetValueOrDefault(inviter.PlayerId);
        if (group != null && group.LeaderId != inviter.PlayerId) return RuleError.NotGroupLeader;
        if (group?.Members.Count >= GroupLimits.MaxMembers) return RuleError.GroupFull;
        if (_groupOf.ContainsKey(targetId)) return RuleError.TargetInGroup;

        if (!_sent.TryGetValue(inviter.PlayerId, out var sent)) _sent[inviter.PlayerId] = sent = [];
        // A pending invite, or one sent to the same target within RepeatDelay, is not sent again.
        if (_invites.Any(i => i.InviterId == inviter.PlayerId && i.TargetId == targetId)
            || sent.Any(s => s.Target == targetId && now - s.At < Limits.RepeatDelay)) return RuleError.AlreadyInvited;
        if (sent.Count(s => now - s.At < Limits.InviteWindow) >= Limits.MaxInvitesPerWindow) return RuleError.TooManyRequests;
        if (_invites.Count(i => i.TargetId == targetId) >= Limits.MaxPendingPerTarget) return RuleError.TooManyInvites;

        _players.TryAdd(inviter.PlayerId, inviter);
        _invites.Add(new Pending(++_lastInvite, inviter.PlayerId, inviter.Name, targetId, now));
        sent.Add((targetId, now));
        Changed();
        return RuleError.None;
    }

    /// <summary>
    /// Takes up an invite: the player joins the inviter's group, or a new one the inviter leads.
    /// <paramref name="hidden"/> says a block stands between the player and the inviter; the invite
    /// then reads as gone and is dropped.
    /// </summary>
    public RuleError Accept(GroupPlayer player, uint inviteId, DateTimeOffset now, bool hidden)
    {
        ArgumentNullException.ThrowIfNull(player);
        var invite = _invites.Find(i => i.Id == inviteId && i.TargetId == player.PlayerId && now - i.At < Limits.InviteLifetime);
        if (invite == null) return RuleError.InviteGone;
        if (hidden)
        {
            _invites.Remove(invite);
            Changed();
            return RuleError.InviteGone;
        }
        if (_groupOf.ContainsKey(player.PlayerId)) return RuleError.AlreadyInGroup;
        var group = _groupOf.GetValueOrDefault(invite.InviterId);
        if (group?.Members.Count >= GroupLimits.MaxMembers) return RuleError.GroupFull;

        _invites.Remove(invite);
        _players.TryAdd(player.PlayerId, player);
        Seat(group ?? New(invite.InviterId), player.PlayerId);
        Changed();
        return RuleError.None;
    }

    public RuleError Leave(string playerId, DateTimeOffset now)
    {
        if (!_groupOf.ContainsKey(playerId)) return RuleError.NotInGroup;
        Remove(playerId);
        return RuleError.None;
    }

    public RuleError Kick(string leaderId, string memberId, DateTimeOffset now)
    {
        var error = Led(leaderId, memberId, out _);
        if (error == RuleError.None) Remove(memberId);
        return error;
    }

    /// <summary>Hands the lead to another member.</summary>
    public RuleError Promote(string leaderId, string memberId, DateTimeOffset now)
    {
        var error = Led(leaderId, memberId, out var group);
        if (error != RuleError.None) return error;
        group.LeaderId = memberId;
        Changed();
        return RuleError.None;
    }

    /// <summary>The checks of an act on another member: the caller leads, and the target is another member of the same group.</summary>
    private RuleError Led(string leaderId, string memberId, out Group group)
    {
        if (!_groupOf.TryGetValue(leaderId, out group!)) return RuleError.NotInGroup;
        if (group.LeaderId != leaderId) return RuleError.NotGroupLeader;
        if (leaderId == memberId) return RuleError.CannotTargetSelf;
        return group.Members.Contains(memberId) ? RuleError.None : RuleError.NotAMember;
    }

    private Group New(string leaderId)
    {
        var group = new Group(Guid.NewGuid(), leaderId);
        _groups[group.Id] = group;
        Seat(group, leaderId);
        return group;
    }

    private void Seat(Group group, string playerId)
    {
        group.Members.Add(playerId);
        _groupOf[playerId] = group;
    }

    /// <summary>
    /// Takes a member out. A leaving leader hands the lead to the first member online, else the
    /// first; a group left with one member ends.
    /// </summary>
    private void Remove(string playerId)
    {
        var group = _groupOf[playerId];
        Unseat(playerId);
        group.Members.Remove(playerId);
        if (group.LeaderId == playerId) group.LeaderId = group.Members.FirstOrDefault(IsOnline) ?? group.Members[0];
        if (group.Members.Count == 1)
        {
            var last = group.Members[0];
            Unseat(last);
            _groups.Remove(group.Id);
            Dissolved?.Invoke(group.Id, _players[last]);
        }
        Changed();
    }

    private void Unseat(string playerId)
    {
        _groupOf.Remove(playerId);
        _offlineSince.Remove(playerId);
    }

    private GroupView View(Group group) => new(group.Id, group.LeaderId, [.. group.Members.Select(id =>
    {
        var online = IsOnline(id);
        return new GroupMemberView(id, _players[id].Name, online, online ? _players[id].Place : SocialPlace.Offline);
    })]);

    private sealed class Group(Guid id, string leaderId)
    {
        public Guid Id { get; } = id;
        public string LeaderId { get; set; } = leaderId;
        /// <summary>In the order they joined; the leader stands where they joined.</summary>
        public List<string> Members { get; } = [];
    }

    private sealed class Server
    {
        public DateTimeOffset LastReport { get; set; }
        public HashSet<string> Players { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed record Pending(uint Id, string InviterId, string InviterName, string TargetId, DateTimeOffset At);
}
