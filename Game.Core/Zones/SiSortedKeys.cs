/*
 * A read-only list of keys held in sorted order, so two lists built from the same keys in any
 * order are equal element by element. Strings sort ordinally, the same in every culture.
 */
using System.Collections.ObjectModel;

namespace Game.Core.Zones;

/// <summary>Keys, sorted once when the list is made.</summary>
public sealed class SiSortedKeys<T>(IEnumerable<T> keys) : ReadOnlyCollection<T>(
    keys.Order(typeof(T) == typeof(string) ? (IComparer<T>)StringComparer.Ordinal : Comparer<T>.Default).ToList());
