using System.Collections.Concurrent;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// A thread-safe set, kept as the keys of a concurrent dictionary.
/// </summary>
public class ConcurrentHashSet<T>
{
    private readonly ConcurrentDictionary<T, byte> _items = new();

    public int Count => _items.Count;

    /// <summary>False when the item was already in the set.</summary>
    public bool Add(T item) => _items.TryAdd(item, 0);

    /// <summary>False when the item was not in the set.</summary>
    public bool Remove(T item) => _items.TryRemove(item, out _);

    public bool Contains(T item) => _items.ContainsKey(item);
}
