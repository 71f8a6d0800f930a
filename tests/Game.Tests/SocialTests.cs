/*
 * Tests the social book. Servers report their whole online roster through Sync, and players act
 * through Act and Say, which return a RuleError and throw only for out-of-range arguments. Chat
 * lines queue inside the book and come out of later Sync calls for the server holding their
 * recipients. Presence, guild leads and invites change as the time passed to each call moves on.
 * The book's recorded changes are folded by Replay into a snapshot to show that a rebuilt book
 * matches, and the chat limiter, text cleaner and guild name key are checked on their own.
 */
using Game.Core.Island;
using Game.Core.Social;

namespace Game.Tests;

public class SocialTests
{
    /// <summary>
    /// A fixed start instant makes every offset below, such as five minutes or eight days, land on
    /// the same boundaries each run.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The limits are kept small so each cap, like the three-member guild or the two-entry friend
    /// list, is reached in a few calls.
    /// </summary>
    static readonly SocialRules Rules = new(
        new ChatRules(20, 1, 3, 2, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1)),
        new FriendRules(2, 5, 5, 10, TimeSpan.FromMinutes(5)),
        new GuildRules(10, 3, 16, 3, 2, TimeSpan.FromDays(1), TimeSpan.FromDays(7)),
        new VisitRules(TimeSpan.FromMinutes(1)));

    /// <summary>
    /// Display names are the id in capitals, which is why results below show names such as BOB and
    /// why mixed-case lookups still match.
    /// </summary>
    static SocialName N(string id) => new(id, id.ToUpperInvariant());

    static SocialPlayer[] On(params string[] ids) => [.. ids.Select(id => new SocialPlayer(id, id.ToUpperInvariant(), SocialPlace.Island))];

    /// <summary>A book with the players online on server s1.</summary>
    static SocialBook Book(params string[] ids)
    {
        var book = new SocialBook(Rules, SocialSnapshot.Empty, T0);
        book.Sync("s1", On(ids), 0, 0, T0);
        return book;
    }

    /// <summary>
    /// Sync reports a server's whole roster, so the online list matters: anyone left out is no
    /// longer online on that server, which several tests use to take a player offline.
    /// </summary>
    static SocialView View(SocialBook book, string id, DateTimeOffset now, string server = "s1", params string[] online) =>
        book.Sync(server, On(online.Length > 0 ? online : [id]), 0, 0, now).Views.Single(v => v.PlayerId == id);

    /// <summary>The stored rows after applying each change in order, as a store keeps them.</summary>
    static SocialSnapshot Replay(IEnumerable<SocialChange> changes)
    {
        var rows = new Dictionary<object, object>();
        foreach (var change in changes)
        {
            // Each stored row type gets the key a store would use for it, so a later write
            // replaces the earlier row. Other row types key on themselves by record equality, so
            // removing one takes a row equal in every field.
            object key = change.Row switch
            {
                StoredPlayer p => p.PlayerId,
                StoredFriendship f => (f.Low, f.High),
                StoredMember m => (m.PlayerId, m.GuildId),
                StoredInvite i => (i.PlayerId, i.GuildId, 0),
                _ => change.Row,
            };
            if (change.Removed) rows.Remove(key);
            else rows[key] = change.Row;
        }

        IReadOnlyList<T> Of<T>() => [.. rows.Values.OfType<T>()];
        return new(Of<StoredPlayer>(), Of<StoredFriendship>(), Of<StoredBlock>(), Of<StoredGuild>(), Of<StoredMember>(), Of<StoredInvite>());
    }

    // ----- SO1 ----------------------------------------------------------

    [Fact]
    public void SO1_friends_found_a_guild_talk_and_the_stored_rows_rebuild_the_book()
    {
        var book = Book("ann", "bob");
        // The target Bob matches the display name BOB, so name lookup ignores case.
        Assert.Equal(RuleError.None, book.Act(N("ann"), SocialAction.RequestFriend, "Bob", 0, 1, T0));   // by name
        Assert.Equal(RuleError.None, book.Act(N("bob"), SocialAction.AcceptFriend, "ann", 0, 1, T0));
        Assert.Equal(RuleError.None, book.Act(N("ann"), SocialAction.CreateGuild, "Night Owls", 0, 10, T0));
        Assert.Equal(RuleError.None, book.Act(N("ann"), SocialAction.InviteToGuild, "bob", 0, 10, T0));
        var invite = Assert.Single(View(book, "bob", T0, online: ["ann", "bob"]).GuildInvites);
        Assert.Equal(("Night Owls", "ANN"), (invite.GuildName, invite.InviterName));
        Assert.Equal(RuleError.None, book.Act(N("bob"), SocialAction.AcceptGuild, invite.GuildId.ToString(), 0, 1, T0));

        Assert.Equal(new SayResult(RuleError.None), book.Say(N("ann"), ChatChannel.Guild, "", [], "hello", T0));
        // A whisper's result carries the resolved recipient name; the guild line leaves it out.
        Assert.Equal(new SayResult(RuleError.None, new SocialName("bob", "BOB")), book.Say(N("ann"), ChatChannel.Whisper, "bob", [], "psst", T0));
        var lines = book.Sync("s1", On("ann", "bob"), 0, 0, T0).Lines;
        // The guild line reaches both members and the whisper reaches only its target, in the
        // order they were said.
        Assert.Equal([["ann", "bob"], ["bob"]], lines.Select(l => l.Recipients.ToArray()));
        // Passing the last line's sequence as the cursor returns nothing, so only lines after the
        // cursor are delivered.
        Assert.Empty(book.Sync("s1", On("ann", "bob"), 0, lines[^1].Sequence, T0).Lines);

        // bob, a friend and guild member, may visit under the policy a new player starts with.
        Assert.True(book.MayVisit("bob", "ann"));
        Assert.Equal(RuleError.None, book.Act(N("ann"), SocialAction.SetVisits, "", (byte)VisitPolicy.Nobody, 1, T0));
        Assert.False(book.MayVisit("bob", "ann"));

        // The new book starts only from the replayed rows and is viewed from another server, so
        // friends, ranks and the visit policy must come from the stored changes.
        var again = new SocialBook(Rules, Replay(book.TakeChanges()), T0);
        var ann = View(again, "ann", T0, "s2", "ann", "bob");
        Assert.Equal(["bob"], ann.Friends.Select(f => f.PlayerId));
        Assert.Equal([("ann", GuildRank.Leader), ("bob", GuildRank.Member)], ann.Guild!.Members.Select(m => (m.PlayerId, m.Rank)));
        Assert.Equal(VisitPolicy.Nobody, ann.Visits);
    }

    [Fact]
    public void SO1_friend_requests_refuse_self_strangers_repeats_blocks_and_too_many()
    {
        var book = Book("ann", "bob", "cat", "dan");
        // Two hub players whose display names differ only in case make the name eve ambiguous.
        book.Sync("s2", [new SocialPlayer("eve1", "Eve", SocialPlace.Hub), new SocialPlayer("eve2", "EVE", SocialPlace.Hub)], 0, 0, T0);
        RuleError Ask(string from, string to, DateTimeOffset? at = null) => book.Act(N(from), SocialAction.RequestFriend, to, 0, 1, at ?? T0);

        Assert.Equal(RuleError.CannotTargetSelf, Ask("ann", "ann"));
        Assert.Equal(RuleError.NotReachable, Ask("ann", "nobody"));
        Assert.Equal(RuleError.NameAmbiguous, Ask("ann", "eve"));
        Assert.Equal(RuleError.None, Ask("ann", "bob"));
        Assert.Equal(RuleError.AlreadyAsked, Ask("ann", "bob"));
        // Asking someone who already asked you accepts their request instead of adding a second
        // one.
        Assert.Equal(RuleError.None, Ask("bob", "ann"));            // asking back accepts
        Assert.Equal(RuleError.AlreadyFriends, Ask("ann", "bob"));

        // A declined asker waits out the delay.
        Assert.Equal(RuleError.None, Ask("cat", "dan"));
        Assert.Equal(RuleError.None, book.Act(N("dan"), SocialAction.DeclineFriend, "cat", 0, 1, T0));
        Assert.Equal(RuleError.AlreadyAsked, Ask("cat", "dan", T0.AddMinutes(4)));
        // The wait after a decline ends at five minutes inclusive; four minutes in is still
        // refused.
        Assert.Equal(RuleError.None, Ask("cat", "dan", T0.AddMinutes(5)));
        // Accepting from someone who never asked finds no request.
        Assert.Equal(RuleError.RequestGone, book.Act(N("dan"), SocialAction.AcceptFriend, "ann", 0, 1, T0.AddMinutes(5)));

        // Pending requests count against the list.
        Assert.Equal(RuleError.None, Ask("ann", "cat", T0.AddMinutes(5)));
        // With one friend and one pending request the list is full, so a third entry is refused.
        Assert.Equal(RuleError.TooManyFriends, Ask("ann", "dan", T0.AddMinutes(5)));

        // A block ends the request; the blocked one cannot tell it from absence.
        book.Sync("s1", On("ann", "bob", "cat", "dan"), 0, 0, T0.AddMinutes(5));   // still online, so names resolve
        Assert.Equal(RuleError.None, book.Act(N("cat"), SocialAction.Block, "Ann", 0, 1, T0.AddMinutes(5)));
        // Once cat blocks ann, Hidden holds for the pair. The blocker is told YouBlocked, while
        // the blocked one gets NotReachable whether asking or whispering.
        Assert.True(book.Hidden("ann", "cat"));
        Assert.Equal(RuleError.NotReachable, Ask("ann", "cat", T0.AddMinutes(5)));
        Assert.Equal(RuleError.YouBlocked, Ask("cat", "ann", T0.AddMinutes(5)));
        Assert.Equal(RuleError.NotReachable, book.Say(N("ann"), ChatChannel.Whisper, "cat", [], "hi", T0.AddMinutes(5)).Error);
        Assert.Equal(RuleError.None, book.Act(N("cat"), SocialAction.Unblock, "ann", 0, 1, T0.AddMinutes(5)));
        Assert.False(book.Hidden("cat", "ann"));

        // Every attempt counts against the rate, reached or not.
        var later = T0.AddMinutes(10);
        // The ten refused attempts are ignored but still fill the rate, so the eleventh is
        // TooManyRequests; a minute later the name check is reached again.
        for (var i = 0; i < 10; i++) Ask("dan", "nobody", later);
        Assert.Equal(RuleError.TooManyRequests, Ask("dan", "nobody", later));
        Assert.Equal(RuleError.NotReachable, Ask("dan", "nobody", later.AddMinutes(1)));
    }

    [Fact]
    public void SO1_guild_ranks_gate_invites_kicks_and_the_lead()
    {
        var book = Book("ann", "bob", "cat", "dan");
        // Do acts at level 10 unless told otherwise, the lowest level at which a guild may be
        // founded here.
        RuleError Do(string who, SocialAction action, string target = "", byte value = 0, int level = 10) => book.Act(N(who), action, target, value, level, T0);
        Guid Invited(string id) => View(book, id, T0, online: ["ann", "bob", "cat", "dan"]).GuildInvites[0].GuildId;

        Assert.Equal(RuleError.GuildLevelTooLow, Do("ann", SocialAction.CreateGuild, "Night Owls", level: 9));
        Assert.Equal(RuleError.GuildNameNotAllowed, Do("ann", SocialAction.CreateGuild, "Ow"));
        Assert.Equal(RuleError.None, Do("ann", SocialAction.CreateGuild, "Night Owls"));
        // N1ght 0wls shares a key with Night Owls, so the name counts as taken.
        Assert.Equal(RuleError.GuildNameTaken, Do("bob", SocialAction.CreateGuild, "N1ght 0wls"));
        Assert.Equal(RuleError.NotInGuild, Do("bob", SocialAction.InviteToGuild, "cat"));

        Assert.Equal(RuleError.None, Do("ann", SocialAction.InviteToGuild, "bob"));
        Assert.Equal(RuleError.AlreadyAsked, Do("ann", SocialAction.InviteToGuild, "bob"));
        Assert.Equal(RuleError.None, Do("bob", SocialAction.AcceptGuild, Invited("bob").ToString()));
        Assert.Equal(RuleError.GuildRankTooLow, Do("bob", SocialAction.InviteToGuild, "cat"));
        Assert.Equal(RuleError.None, Do("ann", SocialAction.SetGuildRank, "bob", (byte)GuildRank.Officer));
        // Raising bob to Officer is what lets him invite.
        Assert.Equal(RuleError.None, Do("bob", SocialAction.InviteToGuild, "cat"));
        Assert.Equal(RuleError.None, Do("cat", SocialAction.AcceptGuild, Invited("cat").ToString()));
        // Three members fill the guild, so inviting a fourth fails.
        Assert.Equal(RuleError.GuildFull, Do("ann", SocialAction.InviteToGuild, "dan"));
        // An existing member gets TargetInGuild even though the guild is full, so membership is
        // checked before size.
        Assert.Equal(RuleError.TargetInGuild, Do("ann", SocialAction.InviteToGuild, "cat"));

        Assert.Equal(RuleError.GuildRankTooLow, Do("bob", SocialAction.KickFromGuild, "ann"));
        Assert.Equal(RuleError.GuildRankTooLow, Do("bob", SocialAction.HandOverGuild, "cat"));
        // An officer may kick a plain member but may neither kick the leader nor hand over the
        // lead.
        Assert.Equal(RuleError.None, Do("bob", SocialAction.KickFromGuild, "cat"));
        Assert.Equal(RuleError.NotAMember, Do("ann", SocialAction.KickFromGuild, "cat"));
        Assert.Equal(RuleError.CannotTargetSelf, Do("ann", SocialAction.KickFromGuild, "ann"));
        // Setting the Leader rank through SetGuildRank throws instead of returning an error.
        Assert.Throws<ArgumentOutOfRangeException>(() => Do("ann", SocialAction.SetGuildRank, "bob", (byte)GuildRank.Leader));
        Assert.Equal(RuleError.GuildInviteGone, Do("dan", SocialAction.DeclineGuild, Guid.NewGuid().ToString()));

        // The leader leaving hands the lead to the officer; the last one out ends the guild and frees its name.
        Assert.Equal(RuleError.None, Do("ann", SocialAction.LeaveGuild));
        // With the leader gone and cat kicked, bob as the only officer takes the lead and is the
        // single member left.
        Assert.Equal(GuildRank.Leader, Assert.Single(View(book, "bob", T0, online: ["ann", "bob", "cat", "dan"]).Guild!.Members).Rank);
        Assert.Equal(RuleError.None, Do("bob", SocialAction.DisbandGuild));
        Assert.Null(View(book, "bob", T0, online: ["ann", "bob", "cat", "dan"]).Guild);
        Assert.Equal(RuleError.None, Do("dan", SocialAction.CreateGuild, "Night Owls"));
    }

    [Fact]
    public void SO1_presence_follows_the_servers_and_time_moves_the_lead_and_ends_invites()
    {
        var book = Book("ann", "bob");
        Assert.Equal(RuleError.None, book.Act(N("ann"), SocialAction.CreateGuild, "Owls", 0, 10, T0));
        Assert.Equal(RuleError.None, book.Act(N("ann"), SocialAction.InviteToGuild, "bob", 0, 10, T0));
        var guild = View(book, "bob", T0, online: ["ann", "bob"]).GuildInvites[0].GuildId.ToString();
        Assert.Equal(RuleError.None, book.Act(N("bob"), SocialAction.AcceptGuild, guild, 0, 10, T0));

        // bob moves to s2 and keeps his place when s1 lets him go; then s2 falls silent.
        book.Sync("s2", [new SocialPlayer("bob", "BOB", SocialPlace.Hub)], 0, 0, T0);
        book.Sync("s1", On("ann"), 0, 0, T0.AddSeconds(10));
        // s2 still lists bob in the hub, so leaving s1's roster does not take him offline.
        Assert.Equal(SocialPlace.Hub, View(book, "ann", T0.AddSeconds(10)).Guild!.Members.Single(m => m.PlayerId == "bob").Place);
        // s2 last reported at the start, so ten seconds of silence keeps its players present and
        // sixteen seconds marks them offline.
        Assert.Equal(SocialPlace.Offline, View(book, "ann", T0.AddSeconds(16)).Guild!.Members.Single(m => m.PlayerId == "bob").Place);

        // The leader gone a week passes the lead; an invite a day old lapses.
        book.Sync("s1", On("ann", "cat"), 0, 0, T0.AddDays(1));
        Assert.Equal(RuleError.None, book.Act(N("ann"), SocialAction.InviteToGuild, "cat", 0, 10, T0.AddDays(1)));
        book.Sync("s1", On("bob", "cat"), 0, 0, T0.AddDays(1));
        var members = View(book, "bob", T0.AddDays(8), online: ["bob", "cat"]).Guild!.Members;
        // Seven days after ann was last seen, bob takes the lead and ann drops to Officer, with
        // bob listed first.
        Assert.Equal([("bob", GuildRank.Leader), ("ann", GuildRank.Officer)], members.Select(m => (m.PlayerId, m.Rank)));
        // The invite sent one day in has lapsed by day eight.
        Assert.Empty(View(book, "cat", T0.AddDays(8), online: ["bob", "cat"]).GuildInvites);
    }

    [Fact]
    public void SO1_chat_and_visits_reach_only_whom_they_may()
    {
        var book = Book("ann", "bob", "cat");
        book.Sync("s2", On("dan"), 0, 0, T0);
        book.Act(N("dan"), SocialAction.Block, "ann", 0, 1, T0);
        // Guild chat needs a guild, and whispering yourself is refused; Nearby is not a channel
        // Say handles, and it throws.
        Assert.Equal(RuleError.NotInGuild, book.Say(N("ann"), ChatChannel.Guild, "", [], "hi", T0).Error);
        Assert.Equal(RuleError.CannotTargetSelf, book.Say(N("ann"), ChatChannel.Whisper, "ann", [], "hi", T0).Error);
        Assert.Throws<ArgumentOutOfRangeException>(() => book.Say(N("ann"), ChatChannel.Nearby, "", [], "hi", T0));

        // A group line goes to the known, connected and unblocked, one line per server.
        Assert.Equal(RuleError.None, book.Say(N("ann"), ChatChannel.Group, "", ["bob", "dan", "ghost"], "hi", T0).Error);
        // Only bob of the three named receives the line: dan blocked the sender and ghost is
        // unknown.
        Assert.Equal([["bob"]], book.Sync("s1", On("ann", "bob", "cat"), 0, 0, T0).Lines.Select(l => l.Recipients.ToArray()));
        // s2 gets no line at all, since its only candidate, dan, was filtered out.
        Assert.Empty(book.Sync("s2", On("dan"), 0, 0, T0).Lines);
        book.Sync("s1", On("ann", "cat"), 0, 0, T0);
        // Dropping bob from s1's roster makes him unreachable by whisper.
        Assert.Equal(RuleError.NotReachable, book.Say(N("ann"), ChatChannel.Whisper, "bob", [], "hi", T0).Error);

        // Visits follow the owner's policy; one who is hidden never visits.
        book.Act(N("ann"), SocialAction.CreateGuild, "Owls", 0, 10, T0);
        book.Act(N("ann"), SocialAction.InviteToGuild, "cat", 0, 10, T0);
        book.Act(N("cat"), SocialAction.AcceptGuild, View(book, "cat", T0, online: ["ann", "cat"]).GuildInvites[0].GuildId.ToString(), 0, 10, T0);
        book.Act(N("ann"), SocialAction.SetVisits, "", (byte)VisitPolicy.Friends, 1, T0);
        // cat is a guild member but not a friend, so Friends refuses and Guild admits; a block
        // then refuses whatever the policy.
        Assert.False(book.MayVisit("cat", "ann"));
        book.Act(N("ann"), SocialAction.SetVisits, "", (byte)VisitPolicy.Guild, 1, T0);
        Assert.True(book.MayVisit("cat", "ann"));
        book.Act(N("ann"), SocialAction.Block, "cat", 0, 1, T0);
        Assert.False(book.MayVisit("cat", "ann"));
        // A policy byte outside VisitPolicy throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => book.Act(N("ann"), SocialAction.SetVisits, "", 9, 1, T0));

        // A mute only lengthens, and shows in the player's view until lifted.
        book.Mute("ann", T0.AddMinutes(10));
        book.Mute("ann", T0.AddMinutes(5));
        // The shorter second mute does not cut the first, so the view shows the later end.
        Assert.Equal(T0.AddMinutes(10), View(book, "ann", T0, online: ["ann", "cat"]).MutedUntil);
        book.Unmute("ann");
        Assert.Equal(default(DateTimeOffset), book.MutedUntil("ann"));
    }

    [Fact]
    public void SO1_chat_limiter_mutes_a_flood_and_a_repeat_and_refills()
    {
        var limiter = new ChatLimiter(Rules.Chat);
        Assert.True(limiter.IsFresh(T0));
        Assert.Equal(RuleError.None, limiter.Take("a", T0));
        Assert.Equal(RuleError.None, limiter.Take("b", T0));
        Assert.Equal(RuleError.None, limiter.Take("c", T0));
        // Three messages at one instant use up the burst, and the fourth earns a one-minute mute
        // from that instant.
        Assert.Equal(RuleError.Muted, limiter.Take("d", T0));                 // the burst is spent
        Assert.Equal(T0.AddMinutes(1), limiter.MutedUntil);
        Assert.Equal(RuleError.Muted, limiter.Take("d", T0.AddSeconds(59)));
        // The mute ends exactly at one minute; 59 seconds in is still refused.
        Assert.Equal(RuleError.None, limiter.Take("d", T0.AddMinutes(1)));

        var t = T0.AddMinutes(2);
        Assert.Equal(RuleError.None, limiter.Take("spam", t));
        Assert.Equal(RuleError.None, limiter.Take("SPAM", t.AddSeconds(1)));
        // Repeats are compared ignoring case, so three spellings of spam within seconds count as
        // one text said three times.
        Assert.Equal(RuleError.Muted, limiter.Take("Spam", t.AddSeconds(2)));   // a third time within the window
        limiter.Unmute();
        Assert.True(limiter.IsFresh(t.AddSeconds(5)));
        limiter.Mute(t.AddHours(1));
        limiter.Mute(t.AddMinutes(1));
        // As with the book's mute, a shorter mute does not shorten a longer one.
        Assert.Equal(t.AddHours(1), limiter.MutedUntil);

        // Text too long to look at, and names shown with what offends left out.
        Assert.Equal(RuleError.TextTooLong, ChatText.Clean(new string('a', 81), 20, out _));
        // Name trims the text, drops the control character and combining mark, and uses ? for a
        // name with nothing left.
        Assert.Equal(("Ann", "?"), (ChatText.Name(" A\u0007n\u0301n "), ChatText.Name("\u200B")));
    }

    /// <summary>
    /// Each row gives raw text, the expected result and the cleaned text. Runs of spaces,
    /// ideographic ones included, shrink to one and are trimmed, and a letter followed by an accent
    /// mark composes. Up to two marks on a base pass, while a third mark or a leading mark refuses
    /// the text, as do control and zero-width characters. Twenty-one letters exceed the limit of
    /// 20.
    /// </summary>
    [Theory]
    [InlineData("  hello\u3000\u3000 world  ", RuleError.None, "hello world")]
    [InlineData("e\u0301te\u0301", RuleError.None, "\u00e9t\u00e9")]
    [InlineData("x\u0301\u0302", RuleError.None, "x\u0301\u0302")]
    [InlineData("x\u0301\u0302\u0303", RuleError.TextNotAllowed, "")]
    [InlineData("\u0301a", RuleError.TextNotAllowed, "")]
    [InlineData("a\u0007b", RuleError.TextNotAllowed, "")]
    [InlineData("a\u200Bb", RuleError.TextNotAllowed, "")]
    [InlineData("   ", RuleError.TextNotAllowed, "")]
    [InlineData("abcdefghijklmnopqrstu", RuleError.TextTooLong, "")]
    public void SO1_chat_text_is_cleaned_or_refused_whole(string raw, RuleError error, string text)
    {
        Assert.Equal(error, ChatText.Clean(raw, 20, out var clean));
        // A refusal leaves the output empty rather than partly cleaned.
        Assert.Equal(text, clean);
    }

    /// <summary>
    /// Each pair must map to one key despite digit-for-letter swaps, sharp s for ss, rn read as m,
    /// vv read as w, and a dropped accent with a hyphen.
    /// </summary>
    [Theory]
    [InlineData("Night Owls", "N1ght 0wls")]
    [InlineData("Stra\u00dfe", "Strasse")]
    [InlineData("Corn", "Com")]
    [InlineData("Vvolf", "Wolf")]
    [InlineData("\u00c9lan", "E-lan")]
    public void SO1_guild_names_that_read_alike_share_a_key(string a, string b)
    {
        Assert.True(GuildNames.TryKey(a, 3, 16, out var ka));
        Assert.True(GuildNames.TryKey(b, 3, 16, out var kb));
        Assert.Equal(ka, kb);
    }

    /// <summary>
    /// Names that are too short, have doubled or trailing spaces, start with a digit, use a
    /// non-Latin letter or contain punctuation get no key.
    /// </summary>
    [Theory]
    [InlineData("Ow")]
    [InlineData("Two  Spaces")]
    [InlineData("Trailing ")]
    [InlineData("1st Legion")]
    [InlineData("\u03a9mega")]
    [InlineData("Hi there!")]
    public void SO1_guild_names_of_the_wrong_shape_have_no_key(string name) =>
        Assert.False(GuildNames.TryKey(name, 3, 16, out _));
}
