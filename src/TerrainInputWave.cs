/*
 * Counts missing inputs per sector. It maps each item to one sector and keeps a per-sector count,
 * so Pending answers in one lookup.
 */
using System.Collections.Generic;

namespace InstaPort
{
    // Missing terrain inputs (terrain records, location proxies) of one readiness probe, counted per packed sector.
    internal sealed class TerrainInputWave<T>
    {
        private readonly Dictionary<T, int> sectors = new Dictionary<T, int>();
        private readonly Dictionary<int, int> counts = new Dictionary<int, int>();

        internal int Count => sectors.Count;

        internal void Add(T item, int sector)
        {
            // Adding an item again with the same sector does nothing. With a new sector, the old
            // sector's count drops first.
            if (sectors.TryGetValue(item, out int previous))
            {
                if (previous == sector) return;
                Drop(previous);
            }
            sectors[item] = sector;
            counts.TryGetValue(sector, out int count);
            counts[sector] = count + 1;
        }

        internal void Remove(T item)
        {
            if (sectors.TryGetValue(item, out int sector)) { sectors.Remove(item); Drop(sector); }
        }

        internal bool Pending(int sector) => counts.ContainsKey(sector);

        internal void Clear() { sectors.Clear(); counts.Clear(); }

        private void Drop(int sector)
        {
            if (!counts.TryGetValue(sector, out int count)) return;
            // A count that reaches zero is removed, so Pending can check for the key alone.
            if (count <= 1) counts.Remove(sector); else counts[sector] = count - 1;
        }
    }
}
