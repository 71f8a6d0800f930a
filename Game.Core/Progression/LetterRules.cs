/*
 * Holds the ordered letter lines and decides which letters are open, how far the settlement is on
 * each, and which one is finished. Open is the shared gate: each line offers its first letter not
 * yet done, and only once the letter named by the line's After is done. Record, Reached and the
 * board all walk that same sequence. CountOf turns a letter's objective into a number, read from
 * the shell's LetterFacts or, for trained letters, from the letter's own tally in LetterProgress.
 * SkipGuide writes into that same progress, marking the first line's letters as done.
 */
namespace Game.Core.Progression;

using Game.Core.Content;
using Game.Core.Island;

/// <summary>All the letter lines — pure: <paramref name="facts"/> come from the shell.</summary>
/// <param name="Lines">The lines, in the order they open.</param>
/// <param name="Closing">What the last letter hands over — the settlement's letter.</param>
public sealed record LetterRules(IReadOnlyList<LetterLine> Lines, string Closing)
{
    /// <summary>Every line the same, nothing closing — the rule-less shape.</summary>
    public static readonly LetterRules None = new([], "");

    /// <summary>The index field the letters resolve against.</summary>
    readonly Dictionary<string, Letter> _letters =
        Lines.SelectMany(line => line.Letters).ToDictionary(letter => letter.Id, StringComparer.Ordinal);

    /// <summary>The Returning line — the first line. Null when there is none.</summary>
    public LetterLine? Guide =>
        Lines.Count == 0 ? null : Lines[0];

    /// <summary>The letter with <paramref name="id"/>. Null when there is none.</summary>
    public Letter? Of(string? id) =>
        id is null ? null : _letters.GetValueOrDefault(id);

    /// <summary>The line that holds the letter with <paramref name="id"/>. Null when none does.</summary>
    public LetterLine? LineOf(string id) =>
        Lines.FirstOrDefault(line => line.Letters.Any(letter => letter.Id == id));

    /// <summary>Whether the Returning line is still walking — it is the one letter set that opens
    /// regardless of where the settlement stands. Settling checks this and no more, so settling
    /// cannot ride on an ordinary letter another line also happens to open.</summary>
    public bool Guided(IReadOnlySet<string> done) =>
        Guide is { } guide && guide.Letters.Any(letter => !done.Contains(letter.Id));

    /// <summary>Hands every Returning letter in as already done, dropping its count: for
    /// the new game, and for the settlement reset.</summary>
    public void SkipGuide(LetterProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // With no lines, Guide is null and the loop runs over an empty list, so the call changes
        // nothing.
        foreach (var letter in Guide?.Letters ?? [])
        {
            progress.Done.Add(letter.Id);
            // The tally is dropped together with the done mark, so no count is left behind for a
            // letter that can no longer open.
            progress.Counts.Remove(letter.Id);
        }
    }

    /// <summary>Each line's current letter — its first not-yet-done letter, the line's succession
    /// held until its predecessor is done — those whose predecessor is. The one definition the
    /// evaluation below, and the board that shows the player their letters, share.</summary>
    public IEnumerable<Letter> Open(LetterProgress progress)
    {
        // Because this is an iterator, the null check runs only when enumeration starts, not when
        // Open is called.
        ArgumentNullException.ThrowIfNull(progress);
        // Lines are visited in list order, and that order decides which letter Reached returns
        // first. A line whose letters are all done yields nothing. A line whose After letter is
        // not yet done yields nothing until it is.
        foreach (var line in Lines)
            if (line.After is null || progress.Done.Contains(line.After))
                if (line.Letters.FirstOrDefault(letter => !progress.Done.Contains(letter.Id)) is { } letter)
                    yield return letter;
    }

    /// <summary>Records <paramref name="objective"/> against every open letter it answers —
    /// restricted by the letter's own target when it has one. Kills do not come through here: a kill
    /// records only for the players in the slain enemy's encounter, which the tally already is.</summary>
    public void Record(LetterProgress progress, LetterObjective objective, string? target = null)
    {
        // A letter matches only when its objective matches and it has no target or the same
        // target. For example, a letter targeting "x" counts Record(p, o, "x") but not Record(p,
        // o). Only Done is read during the walk, so raising Counts inside it does not change which
        // letters are open.
        foreach (var letter in Open(progress))
            if (letter.Objective == objective && (letter.Target is null || letter.Target == target))
                progress.Counts[letter.Id] = progress.Counts.GetValueOrDefault(letter.Id) + 1;
    }

    /// <summary>The first open letter the settlement has answered — a letter is not owed the instant
    /// it stands earned, but at the settlement's next opportunity (the Way check, for now):
    /// several land together the run sweeps one behind the next, and the one the player reads first
    /// is the one settling hands: the settlement's own letter rides a run no letter closed, since
    /// Settle rejects one that did. <paramref name="facts"/> are measured where no player's charge
    /// is involved — the open world carries none — so every count reads the stored facts verbatim:
    /// a letter that named "the great tuskhorn" is done once a tuskhorn is held.</summary>
    public Letter? Reached(LetterProgress progress, ContentRegistry content, in LetterFacts facts)
    {
        // Letters are checked in the order Open yields them. Because CountOf clamps at
        // letter.Count, ">=" in practice means "reached the required count".
        foreach (var letter in Open(progress))
            if (CountOf(letter, progress, content, facts) >= letter.Count)
                return letter;

        // Null means no open letter is finished, which includes the case where every line is
        // exhausted or still waiting.
        return null;
    }

    /// <summary>How far the settlement is on <paramref name="letter"/>: standing buildings counted in
    /// bulk from the one settlement-wide object set — no person's charge is involved.</summary>
    public static int CountOf(Letter letter, LetterProgress progress, ContentRegistry content, in LetterFacts facts)
    {
        ArgumentNullException.ThrowIfNull(letter);
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(content);

        // The facts arrive as an in parameter, and a lambda cannot capture one, so the values used
        // inside lambdas are copied into locals first.
        var island = facts.Island;
        // The Keeper case sums kills inside a lambda, which is why kills needs this local copy.
        var kills = facts.Kills;
        // A missing target becomes the empty string, so lookups keyed by target never receive a
        // null key.
        var target = letter.Target ?? "";
        // The value is held as a long before clamping. Maximum-based cases use DefaultIfEmpty(0),
        // so a settlement with no gear or worn pieces reads 0 instead of throwing. Any objective
        // not named in the switch falls through to the letter's recorded tally.
        long count = letter.Objective switch
        {
            LetterObjective.Own =>
                // Worn gear counts with what is held: the letter says got, not held.
                Standing(island, content, target) + (
                    content.TryGetItem(target, out var want)
                        ? island.Bag.Count(want) + island.Storage.Count(want)
                            + island.AllPieces.Count(p => p.Item == want)
                        : 0),
            LetterObjective.Building => Standing(island, content, target),
            LetterObjective.TownHall => island.Level,
            LetterObjective.Bag => island.BagLevel,
            LetterObjective.GearLevel => island.AllGear.Select(g => g.Level).DefaultIfEmpty(0).Max(),
            LetterObjective.Ascended => island.AllGear.Select(g => g.Phase).DefaultIfEmpty(0).Max(),
            LetterObjective.Worn => WornPieces(island).Count(),
            LetterObjective.Set =>
                WornPieces(island).Select(p => content[p.Item].Gear?.Set ?? 0).Where(@set => @set > 0)
                    .GroupBy(set => set).Select(@set => @set.Count()).DefaultIfEmpty(0).Max(),
            LetterObjective.Collected =>
                island.Collected.GetValueOrDefault(target),
            LetterObjective.CollectionTiers =>
                // The sets complete, not the pieces they gather.
                content.Collections.Reached(island.Collected).TiersFulfilled,
            LetterObjective.BestiaryTiers =>
                // The tiers reached over every bestiary row — in order, the next holding out.
                content.Collections.Bestiary.Reached(content, kills).Tier,
            LetterObjective.Talents =>
                // The talent tiers bought across every tree.
                island.Talents.Values.Sum(),
            LetterObjective.CombatLevel =>
                // The shell's measurement: the greatest combat level over the settlement — never
                // a player's charge.
                facts.CombatLevel,
            LetterObjective.Kill =>
                // The enemies the settlement has put down — only where it stands.
                kills.GetValueOrDefault(target),
            LetterObjective.Keeper =>
                // The settlement's balance: every Keeper the players have cast down between them.
                content.Enemies.Where(e => e.Boss).Sum(e => kills.GetValueOrDefault(e.Id)),
            LetterObjective.Group =>
                // The greatest group the settlement has reached — the shell's high-water mark,
                // never one person's group.
                facts.GroupSize,
            _ => // Trained: the letter's own record, counted where markers are passed.
                progress.Counts.GetValueOrDefault(letter.Id),
        };
        // The result is clamped to the range 0 through letter.Count. For example, 7 kills against
        // a letter asking for 5 reads 5, and a negative value reads 0. This keeps progress shown
        // no higher than the goal and keeps the cast within int.
        return (int)Math.Clamp(count, 0, letter.Count);
    }

    /// <summary>The settlement's standing objects of the kind the letter names.</summary>
    static int Standing(IslandState island, ContentRegistry content, string kind) =>
        island.Objects.Values.Count(o => content[o.Kind].Id == kind);

    /// <summary>The pieces actually worn — the slot records, never a gear set's membership.</summary>
    static IEnumerable<GearItem> WornPieces(IslandState island) =>
        island.Worn.Values.Select(id => island.TryGetGear(id, out var piece) ? piece : null).OfType<GearItem>();
}
