/*
 * A thread-safe, bounded queue of diagnostic lines in which every access to pending is locked.
 * Lines that arrive while the queue is full are counted in Dropped rather than queued, and
 * TakeDropped reads and resets that count in one locked step. DisconnectedPeerPolicy decides when
 * a suspended peer may be dropped.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    public sealed class DiagnosticQueue
    {
        private readonly int capacity;
        private readonly Queue<string> pending = new Queue<string>();

        public DiagnosticQueue(int capacity = 2048)
        {
            this.capacity = Math.Max(1, capacity);
        }

        public int Count { get { lock (pending) return pending.Count; } }
        public int Dropped { get; private set; }

        public void Enqueue(string line)
        {
            lock (pending)
            {
                // New lines are discarded, not old ones, so the earliest diagnostics survive a
                // flood.
                if (pending.Count >= capacity) { Dropped++; return; }
                pending.Enqueue(line);
            }
        }

        public bool TryTake(out string line)
        {
            lock (pending)
            {
                if (pending.Count == 0) { line = null; return false; }
                line = pending.Dequeue();
                return true;
            }
        }

        public int TakeDropped()
        {
            lock (pending)
            {
                int dropped = Dropped;
                Dropped = 0;
                return dropped;
            }
        }

        public void Clear()
        {
            lock (pending)
            {
                pending.Clear();
                Dropped = 0;
            }
        }
    }

    internal static class DisconnectedPeerPolicy
    {
        internal static bool Expired(double suspendedSeconds, double pingAge,
            double grace, bool healthyOther)
        {
            // Dropping requires another healthy peer and a grace period of 10 to 90 s. Both the
            // suspension time and the ping age must reach the grace period, and NaN inputs fail
            // the comparisons, so they never expire.
            return healthyOther && grace >= 10d && grace <= 90d &&
                suspendedSeconds >= grace && pingAge >= grace &&
                !double.IsInfinity(suspendedSeconds) && !double.IsInfinity(pingAge);
        }
    }
}
