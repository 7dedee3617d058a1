/*
 * Computes and applies a bounded, key-based delta between two lists. Build checks `before` and
 * `after` by key: an item is changed when its key is new or `same` rejects it, and a key is
 * removed when it is absent from `after`. Apply rebuilds the full set from `before` plus that
 * delta and checks the item count against `total`. Both fail on duplicate keys or when removals
 * plus changes exceed MaximumChanges.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    public static class ManifestDelta
    {
        public const int MaximumChanges = 128;
        public static bool Build<T, TKey>(IReadOnlyList<T> before, IReadOnlyList<T> after,
            Func<T, TKey> key, Func<T, T, bool> same, List<TKey> removed, List<T> changed)
        {
            // Caller-owned output lists are reused, so they are emptied first. On a false return
            // they may hold a partial delta.
            removed.Clear(); changed.Clear();
            Dictionary<TKey, T> old = new Dictionary<TKey, T>();
            HashSet<TKey> seen = new HashSet<TKey>();
            foreach (T item in before)
            {
                TKey k = key(item);
                // A repeated key in `before` makes the delta ambiguous, so the whole build fails.
                if (old.ContainsKey(k)) return false;
                old.Add(k, item);
            }
            foreach (T item in after)
            {
                TKey k = key(item);
                if (!seen.Add(k)) return false;
                T previous;
                // Example: before {a,b,c}, after {a,b2,d}, with b2 not `same` as b: changed
                // becomes [b2,d] and removed becomes [c].
                if (!old.TryGetValue(k, out previous) || !same(previous, item)) changed.Add(item);
                if (changed.Count > MaximumChanges) return false;
            }
            foreach (KeyValuePair<TKey, T> pair in old)
            {
                if (!seen.Contains(pair.Key)) removed.Add(pair.Key);
                // This is checked after each removal, so a delta stops as soon as the combined
                // count reaches 129.
                if (removed.Count + changed.Count > MaximumChanges) return false;
            }
            return true;
        }
        public static bool Apply<T, TKey>(IReadOnlyList<T> before, IReadOnlyList<TKey> removed,
            IReadOnlyList<T> changed, int total, Func<T, TKey> key, out T[] result)
        {
            result = null;
            // `total` must be 1 to 16384.
            if (before == null || total < 1 || total > 16384
                || removed.Count + changed.Count > MaximumChanges) return false;
            Dictionary<TKey, T> merged = new Dictionary<TKey, T>();
            foreach (T item in before)
            {
                TKey k = key(item);
                if (merged.ContainsKey(k)) return false;
                merged.Add(k, item);
            }
            HashSet<TKey> removedKeys = new HashSet<TKey>(), changedKeys = new HashSet<TKey>();
            foreach (TKey k in removed)
                if (!removedKeys.Add(k) || !merged.Remove(k)) return false;
            foreach (T item in changed)
            {
                TKey k = key(item);
                // A changed key may replace an existing item or add a new one, but it cannot also
                // appear in `removed`.
                if (!changedKeys.Add(k) || removedKeys.Contains(k)) return false;
                merged[k] = item;
            }
            // Tracing the example above: {a,b,c} minus c, then b2 and d set, gives 3 entries,
            // which must equal `total`.
            if (merged.Count != total) return false;
            result = new T[total];
            // The result follows the dictionary's enumeration order, not the order of `before` or
            // `changed`.
            merged.Values.CopyTo(result, 0);
            return true;
        }
    }
}
