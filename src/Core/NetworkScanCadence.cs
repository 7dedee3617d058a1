/*
 * Paces an incremental scan over `count` items. Grant decides how many to inspect now, and Observe
 * reports how many were inspected and how many were offered. A pass ends when `left` reaches zero.
 * If nothing was offered during the pass, Quiet is set and later static scans are spaced out. Live
 * polling runs on its own clock, every 0.1 s in the foreground and every 0.5 s otherwise, and is
 * skipped in the background while busy. Wake resets everything so the next scan is due at once.
 */
using System;

namespace InstaPort.Core
{
    public sealed class NetworkScanCadence
    {
        private int left = -1;
        private bool found;
        private double nextStatic, nextLive;

        public bool Quiet { get; private set; }

        public void Wake()
        {
            left = -1;
            found = Quiet = false;
            nextStatic = nextLive = 0;
        }

        public bool Due(double now, bool foreground, bool busy, bool pending, bool live)
        {
            return pending || now >= nextStatic
                || (live && now >= nextLive && (foreground || !busy));
        }

        public bool PollLive(double now, bool foreground, bool busy)
        {
            if (now < nextLive || (!foreground && busy)) return false;
            nextLive = now + (foreground ? 0.1 : 0.5);
            return true;
        }

        public int Grant(double now, int count, int budget, bool foreground, bool preparing, bool backlog)
        {
            if (now < nextStatic || count <= 0 || budget <= 0) return 0;
            // A new pass starts when none is active or the item count dropped below what was left.
            if (left < 0 || left > count) { left = count; found = false; }
            // Quiet passes are capped at 128 or 64 in the foreground, depending on preparing, and
            // at 32 in the background. Otherwise only background work with a backlog is capped at
            // 32.
            int max = Quiet ? (foreground ? (preparing ? 128 : 64) : 32)
                : (!foreground && backlog ? 32 : budget);
            return Math.Min(left, Math.Min(budget, max));
        }

        public void Observe(double now, int inspected, int offered, bool foreground, bool preparing, bool backlog)
        {
            // Observations before any Grant has started a pass are ignored.
            if (inspected <= 0 || left < 0) return;
            left -= inspected;
            found |= offered > 0;
            if (offered > 0) Quiet = false;
            if (left <= 0)
            {
                Quiet = !found;
                left = -1;
                found = false;
            }
            // Quiet delays range from 0.1 s to 0.75 s. A busy background backlog waits 0.2 s, and
            // in all other cases the next grant is allowed at once.
            if (Quiet) nextStatic = now + (foreground ? (preparing ? 0.1 : 0.25) : (backlog ? 0.75 : 0.5));
            else if (!foreground && backlog) nextStatic = now + 0.2;
            else nextStatic = now;
        }

        public static bool Expand(bool foreground, bool preparing, bool quiet, bool urgent)
        {
            return foreground && (urgent || (preparing && !quiet));
        }
    }
}
