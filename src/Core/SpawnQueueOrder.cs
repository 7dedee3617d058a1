/*
 * Sorts a spawn list in place by turning each item's type and distance into byte digits, then
 * running five stable counting passes over reused parallel arrays. TryOrder fills the items, keys
 * and types arrays, and Pass scatters them into the spare arrays by the digit Digit reads, then
 * swaps each pair. The list is written back only after every item was accepted, so a refusal
 * leaves it untouched.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    // Orders a large spawn queue exactly as ZNetScene.ZDOCompare does (higher object type first,
    // then nearer sort value first) with linear radix passes instead of a comparison sort.
    // Lists it cannot order (null items, NaN distances, unknown types) are refused: native sorting runs.
    internal sealed class SpawnQueueOrder<T>
    {
        /// <summary>
        /// Lists under 512 or over 1,048,576 items stay with the native sort; Types is both the
        /// type range and the bucket count.
        /// </summary>
        internal const int Minimum = 512, Maximum = 1 << 20, Types = 256;
        /// <summary>
        /// Buffers grow to the largest list seen and are reused; after each pass the live and spare
        /// arrays trade roles.
        /// </summary>
        private T[] items = new T[0], spare = new T[0];
        private uint[] keys = new uint[0], spareKeys = new uint[0];
        private byte[] types = new byte[0], spareTypes = new byte[0];
        private readonly int[] counts = new int[Types];

        internal static bool Eligible(int count) { return count >= Minimum && count <= Maximum; }

        internal bool TryOrder(List<T> list, Func<T, int> type, Func<T, float> distance)
        {
            if (list == null || type == null || distance == null || !Eligible(list.Count)) return false;
            int n = list.Count;
            if (items.Length < n) { items = new T[n]; spare = new T[n]; keys = new uint[n]; spareKeys = new uint[n]; types = new byte[n]; spareTypes = new byte[n]; }
            try
            {
                for (int i = 0; i < n; i++)
                {
                    T item = list[i];
                    if (item == null) return false;
                    int t = type(item); float d = distance(item);
                    if (t < 0 || t >= Types || float.IsNaN(d)) return false;
                    uint bits = (uint)BitConverter.SingleToInt32Bits(d);
                    // Storing 255 minus the type makes an ascending pass put type 255 first and
                    // type 0 last.
                    items[i] = item; types[i] = (byte)(Types - 1 - t);
                    // Setting the sign bit of non-negative floats and inverting every bit of
                    // negative ones makes unsigned order follow float order: 1f (0x3F800000)
                    // becomes 0xBF800000, while -1f (0xBF800000) becomes 0x407FFFFF and sorts
                    // first.
                    keys[i] = (bits & 0x80000000u) != 0 ? ~bits : bits | 0x80000000u;
                }
                // Stable least-significant-first passes: four distance bytes, then the (descending) type.
                for (int shift = 0; shift < 32; shift += 8) Pass(n, shift);
                Pass(n, -1);
                for (int i = 0; i < n; i++) list[i] = items[i];
                return true;
            }
            finally { Array.Clear(items, 0, n); Array.Clear(spare, 0, n); }
        }

        private void Pass(int n, int shift)
        {
            Array.Clear(counts, 0, Types);
            for (int i = 0; i < n; i++) counts[Digit(i, shift)]++;
            // When every item shares this digit a stable pass would leave the order as it is, so
            // the scatter and swap are skipped.
            for (int b = 0; b < Types; b++) if (counts[b] == n) return;
            for (int b = 0, sum = 0; b < Types; b++) { int c = counts[b]; counts[b] = sum; sum += c; }
            for (int i = 0; i < n; i++)
            {
                int at = counts[Digit(i, shift)]++;
                spare[at] = items[i]; spareKeys[at] = keys[i]; spareTypes[at] = types[i];
            }
            (items, spare) = (spare, items); (keys, spareKeys) = (spareKeys, keys); (types, spareTypes) = (spareTypes, types);
        }

        private int Digit(int i, int shift) { return shift < 0 ? types[i] : (int)((keys[i] >> shift) & 0xFF); }
    }
}
