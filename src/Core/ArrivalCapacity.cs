/*
 * Integer helpers that trim an arrival limit for speculative work, size a foreground runway from
 * an observed remote shortfall, and decide when repeated failures should yield.
 */
using System;

namespace InstaPort.Core
{
    internal static class ArrivalCapacity
    {
        internal static int Effective(int limit, bool speculative)
        {
            if (!speculative) return limit;
            // The cut is an eighth of the limit, capped at 128. For example, a limit of 400 keeps
            // 350, and a limit of 2000 keeps 1872.
            return limit - Math.Min(128, limit / 8);
        }

        internal static int ForegroundRunway(int limit, int observedRemoteMissing)
        {
            // The observed count is clamped to 0..1024 and raised to at least 128, then capped at
            // an eighth of the limit.
            return Math.Min(limit / 8, Math.Max(128, Math.Min(1024, Math.Max(0, observedRemoteMissing))));
        }

        internal static bool Yield(int consecutiveFailures)
        {
            return consecutiveFailures >= 8;
        }
    }
}
