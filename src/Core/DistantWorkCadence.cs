using System;

namespace InstaPort.Core
{
    /// <summary>
    /// Shared deadline for distant work that is deliberately not latency critical.
    ///
    /// The measured work cost is converted to a wait of at most a quarter second before the next
    /// distant job is due, so several slow jobs cannot pile up between two frames.
    /// </summary>
    public sealed class DistantWorkCadence
    {
        private double next;
        private double last = double.NegativeInfinity;

        public double Remaining(double now)
        {
            return Finite(now) ? Math.Max(0, next - now) : 0;
        }

        public bool Due(double now)
        {
            // A non-finite time counts as due and forgets the deadline.
            if (!Finite(now))
            {
                Reset();
                return true;
            }

            // A clock that went backwards drops the old deadline, so that deadline cannot hold
            // work back.
            if (now < last)
                Reset();
            last = now;
            return now >= next;
        }

        public void Observe(double now, double milliseconds, double workMs, double minimumFps)
        {
            if (!Finite(now) || !Finite(milliseconds) || milliseconds < 0)
                return;

            if (now < last)
                Reset();
            last = now;

            const double Maximum = 250;
            // workMs is floored at 0.5 and fps is clamped to 20..120, so the divisor is never
            // zero.
            var safeWork = Math.Max(0.5, Finite(workMs) ? workMs : 2);
            var fps = Math.Max(20d, Math.Min(120d, Finite(minimumFps) ? minimumFps : 50));
            // Example: 10 ms of work at workMs 2 and fps 50 gives 10 / (2 * 50) = 0.1 s until the
            // next job is due. Any result above 0.25 s is capped.
            next = now + Math.Min(Maximum / 1000d, Math.Max(0, milliseconds) / (safeWork * fps));
        }

        public void Reset()
        {
            next = 0;
            last = double.NegativeInfinity;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
