/*
 * Paces preview renders at a steady interval and decides whether prepared candidates are kept or
 * replaced.
 */
using System;

namespace InstaPort.Core
{
    public sealed class PreviewPacer
    {
        private double next, previousInterval;
        public bool Due(double now) { return now >= next; }
        public void Rendered(double now, double interval)
        {
            if (!(interval > 0) || double.IsNaN(interval) || double.IsInfinity(interval)) interval = 1d / 12;
            // Steps the deadline by one interval to avoid drift, but re-anchors to now when the
            // interval changes by more than 20% or rendering fell over one interval behind: with
            // interval 0.1 and next at 1.1, a render at 1.25 sets 1.35.
            if (previousInterval == 0 || Math.Abs(previousInterval - interval) > interval * .2 || now - next > interval) next = now + interval;
            else next += interval;
            previousInterval = interval;
        }
        public void Reset() { next = previousInterval = 0; }
    }

    /// <summary>
    /// Receiver-side render selection. Pure and allocation-free.
    /// </summary>
    public static class SelectionRules
    {
        public static bool KeepPrepared(float distanceSquared, float range,
            double invisibleSeconds, bool prepared = false)
        {
            // Prepared entries get 6 more range, capped at 62, and no time limit while unseen;
            // others are dropped after 8 seconds unseen.
            return Rules.Finite(range) && range > 0 && Rules.ValidDistance(distanceSquared, prepared ? Math.Min(62, range + 6) : range) &&
                !double.IsNaN(invisibleSeconds) && !double.IsInfinity(invisibleSeconds) && invisibleSeconds >= 0 &&
                (prepared || invisibleSeconds <= 8);
        }

        public static bool Replace(float currentScore, float candidateScore, double candidateSeconds)
        {
            // A lower score wins only by a clear margin: against 10, a candidate must score under
            // 6.5 and have lasted 0.35.
            return Rules.Finite(candidateScore) &&
                candidateScore < currentScore * .65f && candidateSeconds >= .35d;
        }
    }
}
