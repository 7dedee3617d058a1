/*
 * Constants and helpers for admitting records during a join. They cover per-kind quotas, a radius
 * test and a wrapping sequence comparison. A round-robin reorder pulls wanted list entries toward
 * the front, and a gate holds back a start while work is pending, for up to three seconds.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    internal static class JoinPolicy
    {
        internal const float Radius = 80f, MaxGate = 3f;
        internal const float PostSeconds = 40f, PreSeconds = 180f;
        internal const int MaxScanned = 32768, MaxRecords = 128;
        internal const int ClientSlice = 768, ServerSlice = 1024;
        internal const int PacketLimit = 4096;
        internal static int Quota(JoinKind k)
        {
            switch (k)
            {
                case JoinKind.Livestock: return 16;
                case JoinKind.Bird: return 80;
                case JoinKind.Stand: return 32;
                default: return 0;
            }
        }
        /// <summary>
        /// ds is a squared distance, so the test is against 6400.
        /// </summary>
        internal static bool Inside(float ds) { return ds >= 0 && ds <= Radius * Radius; }
        /// <summary>
        /// Wrapping comparison: have covers need when it is at most half the uint range ahead, so
        /// have 2 covers need 4294967294.
        /// </summary>
        internal static bool Covers(uint have, uint need) { return unchecked(have - need) < 0x80000000u; }
    }

    internal sealed class JoinListOrder<T>
    {
        private int cursor;
        private int turn;

        internal void Reset() { cursor = turn = 0; }
        internal int Apply(List<T> list, Func<T, bool> want, int slice)
        {
            var count = list.Count;
            if (count < 2 || slice <= 0) return 0;
            if (count == 2)
            {
                if (want(list[1]) && !want(list[0]) && (++turn & 3) == 0) { Move(list, 1, 0); return 1; }
                return 0;
            }
            if (cursor < 0 || cursor >= count - 2) cursor = 0;
            var first = -1; var second = -1;
            var bound = Math.Min(slice, count - 2);
            // Scans at most slice entries from index 2 on, wrapping the cursor, so the first two
            // entries are never examined and a long list is covered over several calls.
            for (var n = 0; n < bound; n++)
            {
                var i = 2 + cursor;
                if (++cursor >= count - 2) cursor = 0;
                if (!want(list[i])) continue;
                if (first < 0) first = i; else { second = i; break; }
            }
            if (first < 0) return 0;
            if (second >= 0 && second < first) { var v = first; first = second; second = v; }
            // Every fourth call moves the first hit to the very front, otherwise to index 2; the
            // second hit moves no further forward than index 5, and the return counts the moves
            // actually made.
            var dest = (++turn & 3) == 0 ? 0 : 2;
            Move(list, first, dest);
            if (second >= 0) Move(list, second, Math.Min(second, 5));
            return (first == dest ? 0 : 1) + (second > 5 ? 1 : 0);
        }
        private static void Move(List<T> list, int from, int to)
        { if (from <= to) return; var v = list[from]; list.RemoveAt(from); list.Insert(to, v); }
    }

    internal sealed class JoinStartGate
    {
        private double firstYes = -1d;
        internal void Reset() { firstYes = -1d; }
        internal bool Decide(bool native, bool scoped, bool pending, double now)
        {
            if (!native || !scoped) return native;
            if (firstYes < 0d) firstYes = now;
            // Allows the start once nothing is pending, three seconds after the first scoped
            // request, or when the clock has gone backwards.
            return !pending || now < firstYes || now - firstYes >= 3d;
        }
    }
}
