/*
 * A short-lived cache of up to Capacity destinations, each tagged with integer grid coordinates
 * and a verified flag. Verified entries live 300 s and partial entries 10 s. An optional identity
 * function records a witness object per key, and an entry whose witness no longer matches is
 * treated as absent and pruned. ContainsZone answers whether a grid cell lies within one cell of
 * any live entry, using an expiry map that is rebuilt lazily after changes.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    public readonly struct ResidencyEntry<T> where T : class
    {
        public readonly T Key;
        public readonly int X;
        public readonly int Y;
        public readonly bool Verified;
        /// <summary>
        /// This carries the entry's Used time, meaning when it was last stored.
        /// </summary>
        public readonly double LastUsed;
        public readonly double Expires;

        internal ResidencyEntry(T key, int x, int y, bool verified,
            double lastUsed, double expires)
        {
            Key = key;
            X = x;
            Y = y;
            Verified = verified;
            LastUsed = lastUsed;
            Expires = expires;
        }
    }

    public sealed class DestinationResidency<T> where T : class
    {
        public const int MaximumEntries = 15;
        public const double LifetimeSeconds = 300d;
        public const double PartialLifetimeSeconds = 10d;
        public const double NearbyPartialMaximumSeconds = 30d;
        private readonly List<Entry> entries;
        private readonly IEqualityComparer<T> comparer;
        private readonly Func<T, object> witness;
        private readonly Dictionary<long, double> zoneExpires;
        private bool zonesDirty;
        private double zoneBuiltAt;
        private double zoneNextChange;

        public static double Lifetime(bool verified)
        {
            return verified ? LifetimeSeconds : PartialLifetimeSeconds;
        }

        public DestinationResidency(IEqualityComparer<T> comparer = null, int capacity = 2,
            Func<T, object> identity = null)
        {
            entries = new List<Entry>(MaximumEntries);
            zoneExpires = new Dictionary<long, double>();
            zonesDirty = true;
            this.comparer = comparer ?? EqualityComparer<T>.Default;
            witness = identity;
            // Capacity is clamped to 0..15. With 0, Store always fails.
            Capacity = Math.Max(0, Math.Min(MaximumEntries, capacity));
        }

        public int Count { get { return entries.Count; } }
        public int Capacity { get; }
        public bool HasPartial { get { return entries.Exists(delegate(Entry entry) { return !entry.Verified; }); } }

        public bool Contains(T key, double now)
        {
            if (key == null || !ValidTime(now)) return false;
            foreach (Entry entry in entries)
                if (comparer.Equals(entry.Key, key) && Same(entry) && now >= entry.Renewed && now < entry.Expires) return true;
            return false;
        }

        public bool IsVerified(T key, double now)
        {
            if (key == null || !ValidTime(now)) return false;
            foreach (Entry entry in entries)
                if (comparer.Equals(entry.Key, key) && Same(entry) && entry.Verified &&
                    now >= entry.Renewed && now < entry.Expires) return true;
            return false;
        }

        public bool RenewNearby(T key, double now)
        {
            if (key == null || !ValidTime(now) || !ValidTime(now + LifetimeSeconds) ||
                now + LifetimeSeconds <= now) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (!comparer.Equals(entry.Key, key) || !Same(entry)) continue;
                double lifetime = Lifetime(entry.Verified);
                // A renewal is allowed only once at most half the lifetime remains.
                if (now < entry.Renewed || now >= entry.Expires || entry.Expires - now > lifetime * 0.5d) return false;
                // Verified entries get a full new lifetime. Partial entries cannot outlive Used +
                // 30 s. For example, a partial entry stored at 100 renewed at 106 expires at 116,
                // and by repeated renewals it is eventually held at 130.
                double expiry = entry.Verified ? now + lifetime :
                    Math.Min(now + lifetime, entry.Used + NearbyPartialMaximumSeconds);
                // A renewal that would not push the expiry later is refused.
                if (expiry <= entry.Expires) return false;
                entry.Expires = expiry;
                entry.Renewed = now;
                entries[i] = entry;
                InvalidateZones();
                return true;
            }
            return false;
        }

        public bool Store(T key, int x, int y, double now, bool verified)
        {
            T evicted;
            return Store(key, x, y, now, verified, out evicted);
        }

        public bool Store(T key, int x, int y, double now, bool verified, out T evicted)
        {
            evicted = null;
            double lifetimeSeconds = Lifetime(verified);
            if (Capacity == 0 || key == null || !ValidTime(now) ||
                !ValidTime(now + lifetimeSeconds) || now + lifetimeSeconds <= now) return false;
            // Pruning first frees slots held by expired or witness-mismatched entries before the
            // capacity check.
            Prune(now);
            Entry replacement = new Entry { Key = key, Witness = witness?.Invoke(key), X = x, Y = y,
                Used = now, Renewed = now, Expires = now + lifetimeSeconds, Verified = verified };
            for (int i = 0; i < entries.Count; i++)
                if (comparer.Equals(entries[i].Key, key)) { entries[i] = replacement; InvalidateZones(); return true; }
            if (entries.Count >= Capacity)
            {
                // A partial entry never displaces a full set of verified entries.
                if (!verified && entries.TrueForAll(delegate(Entry entry) { return entry.Verified; })) return false;
                EvictOldest(out evicted);
            }
            entries.Add(replacement);
            InvalidateZones();
            return true;
        }

        public bool Take(T key, double now, out bool verified)
        {
            verified = false;
            if (key == null || !ValidTime(now)) return false;
            Prune(now);
            for (int i = 0; i < entries.Count; i++)
                if (comparer.Equals(entries[i].Key, key)) { verified = entries[i].Verified; entries.RemoveAt(i); InvalidateZones(); return true; }
            return false;
        }

        public bool ContainsZone(int x, int y, double now)
        {
            if (!ValidTime(now)) return false;
            // The map is rebuilt when entries changed, when the clock ran back past the last
            // build, or when a future-renewed entry becomes current. Expiry is checked on lookup,
            // so passing an expiry needs no rebuild.
            if (zonesDirty || now < zoneBuiltAt || now >= zoneNextChange) BuildZones(now);
            double expires;
            return zoneExpires.TryGetValue(ZoneKey(x, y), out expires) && now < expires;
        }

        public void CopyTo(List<ResidencyEntry<T>> destination, double now)
        {
            // Pruning here means the snapshot holds only live entries.
            if (destination == null) throw new ArgumentNullException("destination");
            destination.Clear();
            Prune(now);
            foreach (Entry entry in entries)
                destination.Add(new ResidencyEntry<T>(entry.Key, entry.X, entry.Y,
                    entry.Verified, entry.Used, entry.Expires));
        }

        public int Prune(double now, Predicate<T> valid = null)
        {
            int before = entries.Count;
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry entry = entries[i];
                // An invalid time removes every entry. Iterating backwards keeps indices valid
                // across RemoveAt.
                if (!ValidTime(now) || !Same(entry) || now < entry.Renewed || now >= entry.Expires ||
                    valid != null && !valid(entry.Key)) entries.RemoveAt(i);
            }
            if (before != entries.Count) InvalidateZones();
            return before - entries.Count;
        }

        public bool EvictOldest()
        {
            T evicted;
            return EvictOldest(out evicted);
        }

        public bool EvictOldest(out T key) { return EvictExcept(null, out key); }

        internal bool EvictExcept(T protect, out T key)
        {
            key = null;
            int candidate = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (protect != null && comparer.Equals(protect, entries[i].Key)) continue;
                // Partial entries are evicted before verified ones. Within the same flag, the one
                // with the earliest Used goes first. The protect key is never chosen.
                if (candidate < 0 || !entries[i].Verified && entries[candidate].Verified ||
                    entries[i].Verified == entries[candidate].Verified && entries[i].Used < entries[candidate].Used)
                    candidate = i;
            }
            if (candidate < 0) return false;
            key = entries[candidate].Key;
            entries.RemoveAt(candidate);
            InvalidateZones();
            return true;
        }

        public void Clear()
        {
            entries.Clear();
            zoneExpires.Clear();
            InvalidateZones();
        }

        private bool Same(Entry entry)
        {
            // Witnesses are compared with object.Equals, so two null witnesses match.
            return witness == null || Equals(entry.Witness, witness(entry.Key));
        }

        /// <summary>
        /// y is widened as unsigned so a negative y cannot sign-extend over x. For example, x 1 and
        /// y -1 pack to 0x00000001FFFFFFFF.
        /// </summary>
        private static long ZoneKey(int x, int y) { return (long)x << 32 | (uint)y; }
        private void InvalidateZones() { zonesDirty = true; }

        private void BuildZones(double now)
        {
            zoneExpires.Clear();
            zoneBuiltAt = now;
            zoneNextChange = double.PositiveInfinity;
            zonesDirty = false;
            foreach (Entry entry in entries)
            {
                if (!Same(entry)) continue;
                if (now < entry.Renewed)
                {
                    // Entries that are not yet current set the time of the next forced rebuild
                    // instead of marking any cells.
                    zoneNextChange = Math.Min(zoneNextChange, entry.Renewed);
                    continue;
                }
                if (now >= entry.Expires) continue;
                // long counters avoid overflow at int edges, and cells outside the int range are
                // skipped.
                for (long x = entry.X - 1L; x <= entry.X + 1L; x++)
                    for (long y = entry.Y - 1L; y <= entry.Y + 1L; y++)
                    {
                        if (x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue) continue;
                        long key = ZoneKey((int)x, (int)y);
                        double expires;
                        // Where neighbourhoods overlap, a cell keeps the latest expiry.
                        if (!zoneExpires.TryGetValue(key, out expires) || expires < entry.Expires)
                            zoneExpires[key] = entry.Expires;
                    }
            }
        }

        private struct Entry
        {
            internal T Key;
            internal object Witness;
            internal int X, Y;
            internal double Expires;
            internal double Used;
            internal double Renewed;
            internal bool Verified;
        }

        private static bool ValidTime(double now) { return now >= 0d && !double.IsNaN(now) && !double.IsInfinity(now); }
    }
}
