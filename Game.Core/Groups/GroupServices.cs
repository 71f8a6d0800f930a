/*
 * The group system's boundary object: it owns one roster book, one trip book and one finder, all
 * built over the same book and random source. Every public call first advances all three to the
 * given time, then hands the request to one of them. Calls that change membership run the result
 * through After, which advances everything once more before the error goes back. Sync takes in the
 * players a client reports, returns the roster view for them, and adds trip and finder views for
 * those same ids only when groups are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Core.Hub;
using Game.Core.Island;
using Game.Core.Social;
using Game.Core.Zones;

namespace Game.Core.Groups
{
    /// <summary>One player as the group system sees them.</summary>
    public sealed record GroupPlayer(string PlayerId, string Name, SocialPlace Place = SocialPlace.Offline);

    /// <summary>One member row in a group's view.</summary>
    public sealed record GroupMemberView(string PlayerId, string Name, bool Online, SocialPlace Place = SocialPlace.Offline);

    /// <summary>What one client sees of one group.</summary>
    public sealed record GroupView(Guid Id, string LeaderId, IReadOnlyList<GroupMemberView> Members);

    /// <summary>One pending invite, from the invited player's side.</summary>
    public sealed record GroupInviteView(uint Id, string TargetId, string InviterName, float SecondsLeft);

    /// <summary>
    /// What one client needs of the group system: membership, invites, the
    /// trips and the recruiting. Trips and Finder are filled only when the
    /// groups are sent.
    /// </summary>
    public sealed record GroupSync(
        long Version,
        IReadOnlyList<GroupView> Groups,
        IReadOnlyList<GroupInviteView> Invites,
        IReadOnlyList<TripView> Trips = null,
        IReadOnlyList<FinderView> Finder = null);

    /// <summary>
    /// The whole group system: the roster, the runs, and who is recruiting.
    /// This is the boundary each shell calls; the authority stays in reach.
    /// </summary>
    public sealed class GroupServices
    {
        /// <summary>
        /// Shared by the finder and by EnterDungeon when it makes a new dungeon address, so a
        /// seeded Random passed in makes both repeatable.
        /// </summary>
        private readonly Random _random;

        // Book is made before Trips so the dissolve link can be wired.
        public GroupServices(
            GroupLimits limits = null,
            TripLimits trips = null,
            FinderRules finder = null,
            Random random = null,
            ZoneRules zones = null)
        {
            _random = random ?? new Random();
            Book = new GroupBook(limits);
            Trips = new TripBook(Book, trips);
            // From here on, every Dissolved the book raises calls Trips.KeepForLast, so the trip
            // book hears about a group's end as it happens, not on a later tick.
            Book.Dissolved += Trips.KeepForLast;
            // The finder is given the same book and trip book, so queues and ready checks work on
            // the same roster and trips as every other call.
            Finder = new GroupFinder(Book, Trips, finder, _random, zones);
        }

        public GroupBook Book { get; }
        public TripBook Trips { get; }
        public GroupFinder Finder { get; }

        /// <summary>
        /// The book is advanced first, so the trip book and then the finder see the roster as it
        /// stands at now.
        /// </summary>
        public void Update(DateTimeOffset now)
        {
            Book.Update(now);
            Trips.Update(now);
            Finder.Update(now);
        }

        /// <summary>
        /// What a client needs to keep its copy in step: the players it reports
        /// go into the roster, and the group state as this client sees it comes back.
        /// </summary>
        public GroupSync Sync(
            string serverId,
            IReadOnlyCollection<GroupPlayer> players,
            long knownVersion,
            DateTimeOffset now)
        {
            // Reporting comes before the tick, so players this client just reported already count
            // in this tick and in the view built from it.
            Book.Report(serverId, players, now);
            Update(now);

            GroupSync sync = Book.View(serverId, knownVersion, now);
            // When the view carries no groups, the sync goes back as it is, with Trips and Finder
            // left null.
            if (sync.Groups == null) return sync;

            // The ids this client holds, for the two later views.
            string[] held = players.Select(p => p.PlayerId).ToArray();
            // The record copy changes only Trips and Finder, each copied into a new list when the
            // sync is built.
            return sync with
            {
                Trips = new List<TripView>(Trips.Views(held, now)),
                Finder = new List<FinderView>(Finder.Views(held, now)),
            };
        }

        /// <summary>Leave the group.</summary>
        public RuleError Leave(string playerId, DateTimeOffset now)
        {
            Update(now);
            // This check runs before Book.Leave, while the player still has a group; a player with
            // no group is never passed to the finder.
            if (Book.GroupOf(playerId) != null) Finder.LeavesGroup(playerId, now);
            return After(Book.Leave(playerId, now), now);
        }

        public RuleError Kick(string leaderId, string memberId, DateTimeOffset now)
        {
            Update(now);
            // The finder is told only when the kick would pass these checks: the caller leads the
            // group and the target is another member of it. Book.Kick still makes the final call
            // and returns its own error.
            if (leaderId != memberId)
            {
                GroupView group = Book.GroupOf(leaderId);
                if (group != null && group.LeaderId == leaderId &&
                    group.Members.Any(m => m.PlayerId == memberId))
                {
                    Finder.LeavesGroup(memberId, now);
                }
            }
            return After(Book.Kick(leaderId, memberId, now), now);
        }

        public RuleError Promote(string leaderId, string memberId, DateTimeOffset now)
        {
            Update(now);
            // Promote does not touch the finder; a leader change leaves queue state to the
            // finder's own update.
            return After(Book.Promote(leaderId, memberId, now), now);
        }

        public RuleError Accept(GroupPlayer player, uint inviteId, DateTimeOffset now, bool hidden = false)
        {
            Update(now);
            // The hidden flag goes unchanged to the book; After ticks once more whether the accept
            // worked or not.
            return After(Book.Accept(player, inviteId, now, hidden), now);
        }

        // ----- Trips -------------------------------------------------------

        /// <summary>Ask the group to go to a zone.</summary>
        public RuleError StartZone(GroupPlayer player, ZoneAddress address, DateTimeOffset now)
        {
            Update(now);
            // Trip requests return the trip book's error as it is, with no second tick through
            // After.
            return Trips.Start(player, TripGoal.Zone(address), now);
        }

        /// <summary>Ask the group to go to somebody's room.</summary>
        public RuleError StartHub(GroupPlayer player, HubAddress address, DateTimeOffset now)
        {
            Update(now);
            return Trips.Start(player, TripGoal.Hub(address), now);
        }

        /// <summary>Ask the group to come home.</summary>
        public RuleError StartIsland(GroupPlayer player, DateTimeOffset now)
        {
            // The null check comes before Update, because the island goal below needs the player's
            // id; StartZone and StartHub have no such check.
            if (player == null) throw new ArgumentNullException(nameof(player));
            Update(now);
            return Trips.Start(player, TripGoal.Island(player.PlayerId), now);
        }

        /// <summary>
        /// The hub a player's trip is asking them to go to, or null when there
        /// is none or they have left it.
        /// </summary>
        public HubAddress? HubAskedFor(string playerId)
        {
            TripGoal goal = Trips.GoalOf(playerId);
            // Any of these gives null: no goal, a goal of another kind, a player who has left the
            // trip, or an instance that does not parse as a hub address.
            if (goal == null || goal.Kind != TripKind.Hub || Trips.HasLeft(playerId) ||
                !HubAddress.TryParse(goal.Instance, out HubAddress address))
            {
                return null;
            }
            return address;
        }

        /// <summary>
        /// The zone a player's trip is asking them to go to at a stage, or null
        /// when there is none or they have left it.
        /// </summary>
        public ZoneAddress? ZoneAskedFor(string playerId, ZoneStage stage)
        {
            TripGoal goal = Trips.GoalOf(playerId);
            if (goal == null || goal.Kind != TripKind.Zone || Trips.HasLeft(playerId) ||
                !ZoneAddress.TryParse(goal.Instance, out ZoneAddress address) ||
                address.Stage != stage)
            {
                return null;
            }
            return address;
        }

        /// <summary>
        /// The run a player is currently asked for at a stage and difficulty, or
        /// null when there is none. This is what lets the whole group land in
        /// the same one instead of each making their own.
        /// </summary>
        public string RunFor(string playerId, ZoneStage stage, int difficulty)
        {
            TripGoal goal = Trips.GoalOf(playerId);
            // Unlike the two methods above, this one ignores whether the player has left;
            // EnterDungeon makes that check itself. Example: a dungeon goal at difficulty 3 asked
            // with difficulty 4 gives null.
            if (goal == null || goal.Kind != TripKind.Dungeon || goal.Stage != stage ||
                goal.Difficulty != difficulty)
            {
                return null;
            }
            return goal.Instance;
        }

        /// <summary>
        /// Ask to enter a dungeon. A player who may not start a trip follows
        /// their group instead; otherwise the player starts a trip to the run
        /// they are asked for, or to a new one.
        /// </summary>
        public RuleError EnterDungeon(
            GroupPlayer player,
            ZoneStage stage,
            int difficulty,
            string from,
            bool runOpen,
            DateTimeOffset now)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            Update(now);

            // A non-default answer from MayStart means this player may not start a trip, so they
            // follow their group's trip at this stage instead.
            if (Trips.MayStart(player.PlayerId) != default)
            {
                return Trips.Follow(player.PlayerId, stage, now);
            }

            // Reuse the run the player is asked for, unless they left it and it
            // is not open; otherwise make a new one.
            TripGoal dungeon = RunFor(player.PlayerId, stage, difficulty) != null &&
                (runOpen || !Trips.HasLeft(player.PlayerId))
                    ? Trips.GoalOf(player.PlayerId)
                    : TripGoal.Dungeon(Dungeons.DungeonAddress.Create(stage, difficulty, _random), from);

            // Example: a player who left a matching run enters again. If runOpen is true, they
            // rejoin that goal; if it is false, a new dungeon address is made from stage,
            // difficulty and _random, with from attached.
            return Trips.Start(player, dungeon, now);
        }

        public RuleError AnswerTrip(string playerId, uint tripId, bool accept, DateTimeOffset now)
        {
            Update(now);
            return Trips.Answer(playerId, tripId, accept, now);
        }

        // ----- Finder ------------------------------------------------------

        public RuleError Queue(GroupPlayer player, Dungeons.DungeonTheme theme, int difficulty, DateTimeOffset now)
        {
            // Finder calls also skip After, so the finder's error comes back from a single tick.
            Update(now);
            return Finder.Queue(player, theme, difficulty, now);
        }

        public RuleError LeaveQueue(string playerId, DateTimeOffset now)
        {
            Update(now);
            return Finder.Leave(playerId, now);
        }

        public RuleError AnswerCheck(string playerId, uint checkId, bool ready, DateTimeOffset now)
        {
            Update(now);
            return Finder.Answer(playerId, checkId, ready, now);
        }

        /// <summary>
        /// This runs even when the error is not the default one, and the error is always returned
        /// unchanged.
        /// </summary>
        private RuleError After(RuleError error, DateTimeOffset now)
        {
            // Tick again so the change takes effect.
            Update(now);
            return error;
        }
    }
}
