/*
 * Holds one optional value per worn slot as an immutable struct, with reads and copies by slot and
 * a mapping that keeps empty slots empty.
 */
using Game.Core.Content;

namespace Game.Core.Island;

/// The five worn slots, one value per slot.
public readonly record struct WornGear<T>(
    T? Helmet,
    T? Chest,
    T? Boots,
    T? Ring,
    T? Amulet)
    where T : unmanaged
{
    /// Every slot, in order.
    public static IReadOnlyList<GearSlot> Slots { get; } =
        [GearSlot.Helmet, GearSlot.Chest, GearSlot.Boots, GearSlot.Ring, GearSlot.Amulet];

    /// The filled slots' values in <see cref="Slots"/> order.
    public T[] Values => [.. new T?[] { Helmet, Chest, Boots, Ring, Amulet }.OfType<T>()];

    /// <summary>
    /// Compares only filled values using default equality, so an empty slot never matches.
    /// </summary>
    public bool Contains(T value) => Array.IndexOf(Values, value) >= 0;

    /// Maps every filled slot; the rest stay empty.
    public WornGear<TOut> Select<TOut>(Func<T, TOut?> map) where TOut : unmanaged
    {
        ArgumentNullException.ThrowIfNull(map);
        // A map that returns null leaves that slot empty as well.
        TOut? Map(T? value) => value is { } v ? map(v) : null;
        return new(Map(Helmet), Map(Chest), Map(Boots), Map(Ring), Map(Amulet));
    }

    /// <summary>
    /// A slot outside the five reads as empty.
    /// </summary>
    public T? this[GearSlot slot] => slot switch
    {
        GearSlot.Helmet => Helmet,
        GearSlot.Chest => Chest,
        GearSlot.Boots => Boots,
        GearSlot.Ring => Ring,
        GearSlot.Amulet => Amulet,
        _ => default,
    };

    /// <summary>
    /// A slot outside the five returns the gear unchanged, and a null value empties the slot.
    /// </summary>
    public WornGear<T> With(GearSlot slot, T? value) => slot switch
    {
        GearSlot.Helmet => this with { Helmet = value },
        GearSlot.Chest => this with { Chest = value },
        GearSlot.Boots => this with { Boots = value },
        GearSlot.Ring => this with { Ring = value },
        GearSlot.Amulet => this with { Amulet = value },
        _ => this,
    };
}
