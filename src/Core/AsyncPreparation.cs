/*
 * Scheduling limits and bookkeeping for asynchronous clone preparation. AsyncCloneLease guards a
 * single result so it is claimed once and consumed once, unless it was cancelled. AsyncRetry
 * spaces retries with capped exponential backoff. AsyncStageQueue is an ordered set that removes
 * items in constant time.
 */
using System;

namespace InstaPort.Core
{
    public static class AsyncPreparation
    {
        public const int MaximumPending = 32;
        public const int StartsPerFrame = 8;
        public const int IntegrationsPerFrame = 4;
        public const int PrerequisiteReserve = 8;
        public const double MaximumWaitSeconds = 1.5;

        public static bool CanLookAhead(bool zoneReady, int pending)
        {
            // Look-ahead may fill all 32 pending slots only when the zone is ready. Otherwise it
            // stops at 24.
            return pending >= 0 && pending < MaximumPending && (zoneReady || pending < 24);
        }

        public static int IntegrationLimit(double frameMs, double baselineMs,
            double minimumFps, double remainingMs)
        {
            // Eight integrations are allowed when PreparationScheduler.Allowance, called with 2d,
            // yields at least 1.9 and a full millisecond remains. Otherwise the limit is four.
            return PreparationScheduler.Allowance(frameMs, baselineMs, minimumFps, 2d) >= 1.9 &&
                remainingMs >= 1d ? StartsPerFrame : IntegrationsPerFrame;
        }

        public static bool CanReserve(int resident, int pending, int cap, int started, int maximumStarts = StartsPerFrame)
        {
            // Starts per frame are bounded by the smaller of maximumStarts and MaximumPending, and
            // resident plus pending must stay below cap.
            return resident >= 0 && pending >= 0 && pending < MaximumPending && resident + pending < cap &&
                started >= 0 && started < Math.Min(MaximumPending, maximumStarts);
        }

        public static bool Expired(double now, double started)
        {
            // Non-finite timestamps and a clock that runs backwards both count as expired, so a
            // broken wait ends instead of hanging.
            return double.IsNaN(now) || double.IsNaN(started) || double.IsInfinity(now) ||
                double.IsInfinity(started) || now < started || now - started >= MaximumWaitSeconds;
        }

        public static bool Accept(bool sameWorld, bool sameIdentity, bool samePrefab,
            bool stillWanted, bool nativeAlreadyCreated)
        {
            return sameWorld && sameIdentity && samePrefab && stillWanted &&
                !nativeAlreadyCreated;
        }
    }

    public sealed class AsyncCloneLease
    {
        public bool ResultClaimed { get; private set; }
        public bool Cancelled { get; private set; }
        public bool Consumed { get; private set; }

        public bool TryClaimResult(bool done)
        {
            // A claim needs a finished operation and succeeds only once. Cancellation does not
            // block it, but it does block the later consume.
            if (!done || ResultClaimed || Consumed) return false;
            ResultClaimed = true;
            return true;
        }

        public bool TryConsume()
        {
            if (!ResultClaimed || Cancelled || Consumed) return false;
            Consumed = true;
            return true;
        }

        public bool Cancel()
        {
            // Cancel succeeds until the result has been consumed, whether or not it was claimed.
            if (Consumed) return false;
            Cancelled = true;
            return true;
        }
    }

    public sealed class AsyncRetry
    {
        private int failures;
        private double lastFailure = double.NegativeInfinity;
        public double RetryAt { get; private set; }

        public bool Failed(double now)
        {
            // Failures reported while a retry is still pending are ignored, so one outage raises
            // the backoff only once.
            if (!Due(now)) return false;
            lastFailure = now;
            failures = Math.Min(4, failures + 1);
            // The waits are 5, 10, 20 and then 30 seconds. The fourth step would be 40 but is
            // capped, and failures stops growing at 4.
            RetryAt = now + Math.Min(30d, 5d * Math.Pow(2d, failures - 1));
            return true;
        }

        public bool Due(double now)
        {
            return now >= RetryAt;
        }

        public void Succeeded(double started)
        {
            // A success from an attempt started at or before the last failure does not clear the
            // backoff.
            if (started <= lastFailure) return;
            failures = 0;
            RetryAt = 0d;
            lastFailure = double.NegativeInfinity;
        }
    }

    public sealed class AsyncStageQueue<T>
    {
        private readonly System.Collections.Generic.LinkedList<T> order = new System.Collections.Generic.LinkedList<T>();
        private readonly System.Collections.Generic.Dictionary<T, System.Collections.Generic.LinkedListNode<T>> entries =
            new System.Collections.Generic.Dictionary<T, System.Collections.Generic.LinkedListNode<T>>();

        public int Count { get { return entries.Count; } }

        public void Add(T item)
        {
            // Duplicates are ignored, so an item keeps its first insertion position.
            if (!entries.ContainsKey(item)) entries.Add(item, order.AddLast(item));
        }

        public void Remove(T item)
        {
            System.Collections.Generic.LinkedListNode<T> node;
            // The stored node lets the item be unlinked without scanning the list.
            if (!entries.TryGetValue(item, out node)) return;
            order.Remove(node);
            entries.Remove(item);
        }

        public void CopyTo(System.Collections.Generic.List<T> output)
        {
            // The output is replaced, not appended to, and is listed in insertion order.
            output.Clear();
            foreach (T item in order) output.Add(item);
        }

        public void Clear()
        {
            order.Clear();
            entries.Clear();
        }
    }
}
