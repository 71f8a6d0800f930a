using Game.Core.Content;
using Game.Core.Island;

namespace Game.Core.Progression;

/// <summary>The villager a letter comes from.</summary>
public sealed record LetterSender(string Id, string Name, string Trade);

/// <summary>
/// Mail. A letter is one note from one villager: who it's from, the note itself, the errand behind it,
/// a hint at what to do if the note isn't enough, and what it pays.
/// </summary>
/// <param name="Target">What the objective is aimed at.</param>
/// <param name="Count">How many.</param>
/// <param name="Reward">What you're paid for doing it.</param>
public sealed record Letter(
    string Id,
    LetterSender Sender,
    string Title,
    string Text,
    string Hint,
    LetterObjective Objective,
    string Target,
    int Count,
    ItemAmount[] Reward);

/// <summary>
/// A line of mail: letters that build on one another.
/// </summary>
/// <param name="After">The line that must come first.</param>
public sealed record LetterLine(string Id, string After, IReadOnlyList<Letter> Letters);

/// <summary>
/// The world's letter progress: which letters are done, and how much of each letter's count has been met.
/// </summary>
public sealed class LetterProgress
{
    /// <summary>Ids of the letters that are done.</summary>
    public HashSet<string> Done { get; } = new(StringComparer.Ordinal);

    /// <summary>Progress toward each letter's count, by letter id.</summary>
    public Dictionary<string, int> Counts { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Everything a letter's conditions need to know, looked up at the time.
/// </summary>
public readonly record struct LetterFacts(
    IslandState Island,
    int CombatLevel,
    IReadOnlyDictionary<string, long> Kills,
    int GroupSize);
