/*
 * Feed holds the upgrade materials chosen to level a gear piece: whetstone stacks and spare pieces
 * used as fodder. It is an immutable record, so With and Toggle return new feeds, and Exp adds up
 * the experience of both lists.
 */
using Game.Core.Combat;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Progression;
namespace Game.Core.Presentation;

/// <summary>
/// The whetstones and spare gear pieces fed to a piece of gear to level it.
/// </summary>
public sealed record Feed(
    IReadOnlyList<ItemStack> Whetstones,
    IReadOnlyList<GearItem> Fodder)
{
    /// <summary>Feeds nothing, which levels nothing.</summary>
    public static Feed None { get; } = new([], []);
    public bool IsEmpty => Whetstones.Count == 0 && Fodder.Count == 0;
    public int Count(ItemId whetstone) => Whetstones.FirstOrDefault(s => s.Item == whetstone).Count;
    public bool Has(Guid id) => Fodder.Any(g => g.Id == id);
    /// <summary>The experience this feed carries.</summary>
    public long Exp(ContentRegistry content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Casting to long before multiplying keeps a large stack times its per-item experience
        // from overflowing int.
        return Whetstones.Sum(s => (long)content[s.Item].Exp * s.Count)
            + Fodder.Sum(g => GearExp.AsFodder(content, g));
    }
    public Feed With(ItemId whetstone, int count)
    {
        var stones = Whetstones.ToList();
        var at = stones.FindIndex(s => s.Item == whetstone);
        // The count replaces any earlier count for that whetstone instead of adding to it. A zero
        // or negative count removes the stack, and an existing stack keeps its position in the
        // list.
        if (count <= 0) { if (at >= 0) stones.RemoveAt(at); }
        else if (at >= 0) stones[at] = new(whetstone, count);
        else stones.Add(new(whetstone, count));
        return this with { Whetstones = stones };
    }
    public Feed Toggle(GearItem piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        // Pieces are matched by Id, so toggling removes every fodder entry with that Id, or
        // appends the piece when none is present.
        return this with { Fodder = Has(piece.Id)
            ? [.. Fodder.Where(g => g.Id != piece.Id)]
            : [.. Fodder, piece] };
    }
}
