/*
 * Caches one computed value per key object and reuses it while the language, quality and source
 * match the stored ones. Warm fills the cache in budgeted batches across several calls, using a
 * cursor the caller keeps.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Crafting;

public sealed class OperationCacheRules<T>
{
    private readonly System.Collections.Generic.Dictionary<object, (int, int, object, T)> entries = new System.Collections.Generic.Dictionary<object, (int, int, object, T)>();
    public T Get(object item, int language, int quality, object source, Func<T> read)
    {
        // Source is compared by reference; any mismatch re-reads the value and overwrites the
        // entry.
        if (entries.TryGetValue(item, out var cached) && cached.Item1 == language && cached.Item2 == quality && cached.Item3 == source) return cached.Item4;
        var value = read(); entries[item] = (language, quality, source, value); return value;
    }

    public void Clear() => entries.Clear();

    /// <summary>
    /// Processes at most budget items starting at next and advances the caller's cursor. Ten items
    /// with a budget of 4 take three calls, and only the third returns true. Warmed entries use
    /// quality 0.
    /// </summary>
    public bool Warm<TKey>(IList<TKey> items, ref int next, Func<TKey, object> key, int language, object source, Func<TKey, T> read, int budget)
    {
        int stop = Math.Min(items.Count, next + budget);
        while (next < stop) { var item = items[next]; Get(key(item), language, 0, source, () => read(item)); next++; }
        return next == items.Count;
    }
}
