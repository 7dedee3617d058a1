/*
 * Keeps the last 8 timing samples, in milliseconds, and treats them as stale 60 s after the
 * newest. Observe records a sample and recomputes the maximum. It clears the history on non-finite
 * or negative input, or when time goes backwards or the history is stale. CanUse needs at least 4
 * fresh samples with a maximum of 0.2 ms or less. CanProbe allows another measurement while there
 * are fewer than 4 samples or the history has expired.
 */
using System;

namespace InstaPort.Core
{
    public sealed class NativeCreationHistory
    {
        private const int Window = 8;
        private readonly double[] samples = new double[Window];
        private int count, cursor;
        private double sampledAt = double.NegativeInfinity;

        public double MaximumMs { get; private set; }
        public bool Expired(double now)
        {
            return now < sampledAt || now - sampledAt > 60;
        }

        public int Samples { get { return count; } }

        public void Observe(double now, double milliseconds)
        {
            if (!Finite(now) || !Finite(milliseconds) || milliseconds < 0) { Clear(); return; }
            // A clock that goes backwards or a gap over 60 s starts a new history.
            if (now < sampledAt || now - sampledAt > 60) Clear();
            sampledAt = now;
            samples[cursor] = milliseconds;
            cursor = (cursor + 1) % Window;
            count = Math.Min(Window, count + 1);
            MaximumMs = 0;
            // Only the first `count` slots are scanned. Before the ring wraps, these are exactly
            // the filled ones.
            for (int i = 0; i < count; i++) MaximumMs = Math.Max(MaximumMs, samples[i]);
        }

        public bool CanUse(double now, double remainingMs)
        {
            // The remaining budget must be at least four times the worst sample, and never below
            // 0.25. For example, a maximum of 0.1 ms needs 0.4 ms, and a maximum of 0.05 ms needs
            // 0.25 ms.
            return count >= 4 && Finite(now) && now >= sampledAt && now - sampledAt <= 60
                && MaximumMs <= 0.2 && Finite(remainingMs) && remainingMs >= Math.Max(0.25, MaximumMs * 4);
        }

        public bool CanProbe(double now, double remainingMs)
        {
            return count > 0 && Finite(now) && now >= sampledAt && MaximumMs <= 0.2
                && Finite(remainingMs) && remainingMs >= 1 && (count < 4 || Expired(now));
        }

        private void Clear()
        {
            count = cursor = 0;
            sampledAt = double.NegativeInfinity;
            MaximumMs = 0;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
