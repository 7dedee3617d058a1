using System;

namespace InstaPort
{
    // Readiness of one sector for native structural support after an activation (arrival or first sight).
    // Support is released only on a fresh successful probe; pieces already standing there also wait out
    // the activation grace, pieces placed since the activation do not. Expiry never releases support.
    internal sealed class StructuralReadiness
    {
        internal const float GraceSeconds = 30f, ProbeInterval = 0.25f;
        private bool dirty = true;

        internal float ActivatedAt { get; private set; }
        internal double LastProbe { get; private set; } = double.NegativeInfinity;
        internal double EvidenceAt { get; private set; } = double.NegativeInfinity;
        internal bool Complete { get; private set; }
        // Changes whenever earlier evidence stops counting; pieces drop their cached support once per generation.
        internal int Generation { get; private set; }

        internal StructuralReadiness(float now) { ActivatedAt = now; }

        internal void Activate(float now)
        {
            ActivatedAt = now; LastProbe = EvidenceAt = double.NegativeInfinity;
            Complete = false; dirty = true; Generation++;
        }

        internal void Invalidate()
        {
            Complete = false; dirty = true; Generation++;
        }

        internal bool ProbeDue(float now)
        {
            return !Complete && (dirty || double.IsNegativeInfinity(LastProbe) || now < LastProbe || now - LastProbe >= ProbeInterval);
        }

        // evidenceAt: the oldest observation the probe relied on; evidence from before the activation does not count.
        internal void Observe(float now, bool ready, double evidenceAt)
        {
            LastProbe = now; EvidenceAt = evidenceAt; dirty = false;
            Complete = ready && evidenceAt >= ActivatedAt && evidenceAt <= now;
        }

        internal bool Allow(float now, bool placedThisArrival)
        {
            return Complete && now >= ActivatedAt && (placedThisArrival || now - ActivatedAt >= GraceSeconds);
        }

        internal string Reason(float now, bool placedThisArrival)
        {
            if (!Complete) return double.IsNegativeInfinity(LastProbe) ? "unprobed" : "not_ready";
            if (now < ActivatedAt) return "clock";
            return !placedThisArrival && now - ActivatedAt < GraceSeconds ? "activation_grace" : "ready";
        }
    }
}
