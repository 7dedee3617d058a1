/*
 * Admission and pacing rules for clone dispatch. CanDispatch combines time and capacity checks,
 * and CloneThroughput learns per-clone integration and activation costs to lift the per-frame
 * limit above a fallback once enough samples exist. ColdReadinessProbe throttles repeated
 * readiness probes while both backlogs are large.
 */
using System;

namespace InstaPort.Core
{
    public static class CloneDispatchAdmission
    {
        public static bool CanDispatch(double remaining, int pending, int started,
            int genericLimit, int resident, int cap)
        {
            // The widening to long keeps resident + pending from overflowing. genericLimit + 1 is
            // passed as the start ceiling, so a genericLimit of 7 admits up to eight started
            // dispatches.
            return !double.IsNaN(remaining) && !double.IsInfinity(remaining) &&
                remaining > 0d && genericLimit >= 0 && genericLimit <= 31 && resident >= 0 && cap > 0 &&
                (long)resident + pending < cap &&
                PrerequisiteCapacity.CanStartGeneric(pending, started, genericLimit + 1) &&
                AsyncPreparation.CanReserve(resident, pending, cap, started, genericLimit + 1);
        }
    }

    public sealed class CloneThroughput
    {
        private int integrationSamples;
        private int activationSamples;
        private int lastFrame = -1;
        private int blockedUntil = -1;
        private double integrationCost;
        private double activationCost;

        public int IntegrationSamples { get { return integrationSamples; } }

        public double EstimatedMs
        {
            // The cost of one clone is doubled as headroom, with a floor of 0.05 ms so it is never
            // zero.
            get { return Math.Max(0.05d, 2d * (integrationCost + activationCost)); }
        }

        public void Integration(int frame, double milliseconds, int completed, bool mixed)
        {
            // A frame that goes backwards, or an invalid timing, discards everything learned.
            if (frame < lastFrame) { Reset(); return; }
            if (!Finite(milliseconds) || milliseconds < 0d) { Reset(); return; }
            // Samples older than 120 frames are stale, so learning restarts.
            if (lastFrame >= 0 && frame - lastFrame > 120) Reset();
            // Any batch of 2 ms or more blocks the raised limit for the next 8 frames, even when
            // the batch is mixed.
            if (milliseconds >= 2d) blockedUntil = frame + 8;
            // Mixed or empty batches cannot be split into a per-clone cost. They add no sample and
            // do not advance lastFrame.
            if (mixed || completed <= 0) return;
            double per = milliseconds / completed;
            // The average decays by 10% toward each new sample but never falls below that sample,
            // so a spike takes effect at once while improvements arrive slowly.
            integrationCost = integrationSamples == 0 ? per : Math.Max(per, integrationCost * 0.9d + per * 0.1d);
            integrationSamples = Math.Min(64, integrationSamples + completed);
            lastFrame = frame;
        }

        public void Activation(double milliseconds)
        {
            if (!Finite(milliseconds) || milliseconds < 0d) { activationSamples = 0; activationCost = 0d; return; }
            activationCost = activationSamples == 0 ? milliseconds :
                Math.Max(milliseconds, activationCost * 0.9d + milliseconds * 0.1d);
            activationSamples = Math.Min(64, activationSamples + 1);
        }

        public int Limit(int fallback, int frame, double frameMs, double baselineMs,
            double minimumFps, double remainingMs, int backlog, bool enabled, bool required, bool locations, int maximum = 8)
        {
            // The fallback is kept until both costs have at least 16 samples, integration data is
            // under 120 frames old, no block is active, the backlog is at least 8, locations is
            // false, and the timings are sane.
            if (!enabled || !required || locations || backlog < 8 || integrationSamples < 16 ||
                activationSamples < 16 || frame < lastFrame || frame - lastFrame > 120 || frame < blockedUntil ||
                !Finite(frameMs) || frameMs <= 0d || !Finite(baselineMs) || baselineMs <= 0d ||
                !Finite(minimumFps) || minimumFps <= 0d || !Finite(remainingMs) || remainingMs < 0.25d) return fallback;
            // For example, costs of 0.1 and 0.05 give 0.3 ms per clone. With 2 ms remaining, only
            // 1 ms is used, which gives floor(3.33) = 3, never less than fallback and never more
            // than min(32, maximum).
            return Math.Max(fallback, Math.Min(Math.Min(32, maximum),
                (int)Math.Floor(Math.Min(1d, remainingMs) / EstimatedMs)));
        }

        public void Reset()
        {
            integrationSamples = activationSamples = 0;
            lastFrame = blockedUntil = -1;
            integrationCost = activationCost = 0d;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    public static class ColdReadinessProbe
    {
        public const int LargeBacklog = 256;
        public const double IntervalSeconds = 0.75d;

        public static bool MayDefer(bool force, bool ready, bool objectsReady,
            int missing, int queued, double now, double lastProbe)
        {
            // A probe is skipped only when nothing is ready and both backlogs reach 256, with the
            // last probe under 0.75 s ago. For example, a last probe at 10.0 defers at 10.5 but
            // not at 10.8.
            return !force && !ready && !objectsReady && missing >= LargeBacklog &&
                queued >= LargeBacklog && !double.IsNaN(now) && !double.IsInfinity(now) &&
                !double.IsNaN(lastProbe) && !double.IsInfinity(lastProbe) &&
                now >= lastProbe && now - lastProbe < IntervalSeconds;
        }
    }
}
