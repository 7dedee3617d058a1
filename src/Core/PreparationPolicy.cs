/*
 * Holds per-frame budgeting for preparation work. IntegrationCompletionWindow pairs measured phase
 * time with completions to give a cost-per-completion sample. LoadingProgress turns frame timing
 * into creation limits, time allowances and small pacing decisions. LocationFrameBatch lets
 * several small cache hits share a frame, while other location work gets one per frame.
 */
using System;

namespace InstaPort.Core
{
    public sealed class IntegrationCompletionWindow
    {
        private int lastFrame = -1, completed;
        private double accumulatedMs;
        private bool observedPhase, mixed;
        public int OutsideCompletions { get; private set; }
        public int ObservedCompletions { get; private set; }
        public int UnmeasuredCompletions { get; private set; }
        public int Samples { get; private set; }

        /// <summary>
        /// Completions that arrive outside a phase before any phase timing cannot be tied to
        /// measured time, so they are counted apart and left out of the window.
        /// </summary>
        public void Completion(int frame, bool insidePhase)
        {
            Touch(frame);
            ObservedCompletions++;
            if (!insidePhase) OutsideCompletions++;
            if (!observedPhase && !insidePhase) { UnmeasuredCompletions++; return; }
            completed++;
        }

        public Sample Phase(int frame, double milliseconds, bool hasLocations)
        {
            Touch(frame);
            if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds < 0)
            {
                ClearWindow();
                return new Sample(double.NaN, 0, true);
            }
            observedPhase = true;
            accumulatedMs += milliseconds;
            mixed |= hasLocations;
            // Without a completion yet, time keeps accumulating, and the returned sample has
            // Completed 0, meaning no cost is available.
            if (completed == 0) return new Sample(milliseconds, 0, true);
            // Example: a 3 ms phase, two completions, then a 5 ms phase return 8 ms over 2
            // completions and empty the window.
            var result = new Sample(accumulatedMs, completed, mixed);
            accumulatedMs = 0;
            completed = 0;
            mixed = false;
            Samples++;
            return result;
        }

        private void Touch(int frame)
        {
            // A negative frame, a frame going backwards or a gap of over 120 frames discards
            // partial data, because it no longer describes consecutive work.
            if (frame < 0 || lastFrame >= 0 && (frame < lastFrame || frame - lastFrame > 120)) ClearWindow();
            lastFrame = frame;
        }
        private void ClearWindow()
        {
            completed = 0;
            accumulatedMs = 0;
            mixed = observedPhase = false;
        }

        public void Idle() { ClearWindow(); }
        public void Reset()
        {
            ClearWindow();
            lastFrame = -1;
            ObservedCompletions = OutsideCompletions = UnmeasuredCompletions = Samples = 0;
        }
        public readonly struct Sample
        {
            public readonly double Milliseconds;
            public readonly int Completed;
            public readonly bool Mixed;
            public Sample(double milliseconds, int completed, bool mixed)
            { Milliseconds = milliseconds; Completed = completed; Mixed = mixed; }
        }
    }

    /// <summary>
    /// Bounds creation work on the main thread per frame.
    ///
    /// Intent: raise throughput only while the measured allowance leaves room for it, so the ordinary
    /// budget stays unchanged otherwise.
    /// </summary>
    public static class LoadingProgress
    {
        public static int CreationLimit(int configured, bool adaptive, double frameMs,
            double baselineMs, double fps, double remainingMs)
        {
            if (configured <= 0) return 0;
            // Only adaptive limits below 24 with valid timing and at least 1 ms remaining are
            // raised.
            if (!adaptive || configured >= 24 || !Finite(frameMs) || !Finite(baselineMs) || !Finite(fps) ||
                fps <= 0 || !Finite(remainingMs) || remainingMs < 1) return configured;
            // Doubling is capped at 24: 8 becomes 16, and 16 becomes 24.
            return PreparationScheduler.Allowance(frameMs, baselineMs, fps, 2) >= 1.9
                ? Math.Max(configured, Math.Min(24, configured * 2))
                : configured;
        }

        public static int ExpandCreationLimit(int currentLimit, int configured, bool enabled,
            int measuredCount, double maxCreateMs, double remainingMs, double frameMs,
            double baselineMs, double fps)
        {
            if (!enabled || currentLimit <= 0 || configured <= 0 || currentLimit >= 64 ||
                measuredCount < 4 || !Finite(maxCreateMs) || maxCreateMs < 0 || maxCreateMs > 0.2 ||
                !Finite(remainingMs) || remainingMs < Math.Max(0.25, 4 * maxCreateMs) ||
                !Finite(frameMs) || frameMs <= 0 || !Finite(baselineMs) || baselineMs <= 0 ||
                !Finite(fps) || fps <= 0)
                return currentLimit;
            // Needs at least 4 measured creations, each at most 0.2 ms, with remaining time of at
            // least max(0.25, four times that maximum). Example: configured 6 gives 24 and 20
            // gives 64; the long cast keeps the product from overflowing.
            return Math.Max(currentLimit, (int)Math.Min(64, (long)configured * 4));
        }

        public static double Allowance(double frameMs, double baselineMs, double fps, double maximumMs,
            bool required, double nativeMs)
        {
            if (!Finite(frameMs) || frameMs <= 0 || !Finite(maximumMs) || maximumMs <= 0) return 0;
            var ordinary = PreparationScheduler.Allowance(frameMs, baselineMs, fps, maximumMs);
            // Time already spent by native work comes out of the ordinary allowance, floored at 0;
            // a required caller still gets 0.5, and the result is capped at maximumMs. Example:
            // ordinary 3, native 1.5 and maximum 2 give 1.5.
            if (Finite(nativeMs) && nativeMs > 0) ordinary = Math.Max(0, ordinary - nativeMs);
            return Math.Min(maximumMs, Math.Max(ordinary, required ? 0.5 : 0));
        }

        public static bool WorkerTimedOut(bool completed, double now, double started)
        {
            return !completed && Finite(now) && Finite(started) && now - started > 15;
        }

        public static bool LocationTurn(bool pending, int frame)
        {
            // Pending location work takes only even frames.
            return pending && (frame & 1) == 0;
        }

        public static bool PreferLocalLocation(bool coldDestination, bool lastWasLocal)
        {
            // For a cold destination, local and other locations alternate; otherwise local is
            // always preferred.
            return !coldDestination || !lastWasLocal;
        }

        public static bool TerrainDue(double now, double first, double last)
        {
            // Due 0.075 after the last update or 0.25 after the first, whichever comes sooner.
            return now - last >= 0.075 || now - first >= 0.25;
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
    /// <summary>
    /// Bounded location work per frame.
    /// Small cache hits may share one frame; all other work keeps exactly one location per frame.
    /// </summary>
    internal sealed class LocationFrameBatch
    {
        internal const int Maximum = 8;
        private int frame = -1, count, identity;
        private bool small;

        internal bool CanStart(int current)
        {
            // A new frame always allows a start; within a frame, a start is allowed only after a
            // small one and while fewer than 8 are recorded.
            return frame != current || (small && count < Maximum);
        }
        internal bool CanStart(int current, int nextIdentity)
        {
            // Additionally requires the same identity as the last recorded start.
            return frame != current || (CanStart(current) && identity == nextIdentity);
        }
        internal int Used(int current)
        {
            return frame == current ? count : 0;
        }
        internal bool CanActivate(int current, bool nextSmall)
        {
            return frame != current || nextSmall && small && count < Maximum;
        }
        internal void Record(int current, bool wasSmall, int nextIdentity = 0)
        {
            // The count restarts on the first record in a new frame.
            if (frame != current) { frame = current; count = 0; }
            count++;
            small = wasSmall;
            identity = nextIdentity;
        }
        internal void Reset()
        {
            frame = -1; count = 0; small = false;
        }
        internal static bool Small(bool cacheHit, int nodes)
        {
            return cacheHit && nodes > 0 && nodes <= 64;
        }
    }
}
