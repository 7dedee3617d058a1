/*
 * Rate-limits sending a pending map update. Mark flags work, and Due allows a send 0.25 s after
 * the last one, or 0.05 s if any mark was urgent. Because `sent` starts at negative infinity, the
 * first mark is due at once.
 */
namespace InstaPort.Core
{
    internal sealed class MapSendGate
    {
        internal const double Interval = 0.25, UrgentInterval = 0.05;
        private bool pending, urgent;
        private double sent = double.NegativeInfinity;
        internal void Mark(bool immediate) { pending = true; urgent |= immediate; }
        internal bool Due(double now) { return pending && now - sent >= (urgent ? UrgentInterval : Interval); }
        internal void Sent(double now) { pending = urgent = false; sent = now; }
    }
}
