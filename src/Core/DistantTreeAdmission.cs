/*
 * Decides once per frame whether foreground tree records are held back, releasing them on at most
 * one frame per quarter second. Foreground supplies the flag passed to Defer, and any
 * non-foreground call resets the schedule, as does time or the frame number running backwards.
 */
namespace InstaPort.Core
{
    /// <summary>
    /// Foreground tree admission with one shared per-frame decision and a fixed release interval.
    ///
    /// Given: the current frame, the time and whether foreground loading is active.
    /// Return: whether new tree records are withheld in this frame.
    /// </summary>
    public sealed class DistantTreeAdmission
    {
        public const double IntervalSeconds = 0.25;
        public const double ForegroundRange = 16;

        private int decisionFrame = -1;
        private double last = double.NegativeInfinity, next;
        private bool initialized, defer;

        public bool Defer(int frame, double now, bool foreground)
        {
            if (!foreground || frame < 0 || double.IsNaN(now) || double.IsInfinity(now))
            {
                Reset();
                return false;
            }

            // After a backwards step the schedule restarts, so the first frame that follows defers
            // again.
            if (now < last || frame < decisionFrame)
                Reset();
            last = now;
            if (frame == decisionFrame)
                return defer;
            decisionFrame = frame;
            // Example: frame 1 at 10.0 defers and sets next to 10.25; frame 2 at 10.1 defers;
            // frame 3 at 10.3 releases and sets next to 10.55.
            if (!initialized)
            {
                initialized = true;
                next = now + IntervalSeconds;
                return defer = true;
            }
            if (now >= next)
            {
                next = now + IntervalSeconds;
                return defer = false;
            }
            return defer = true;
        }

        /// <summary>
        /// The distance arrives squared, so the range check compares it against 256.
        /// </summary>
        public static bool Foreground(bool active, bool cold, bool background,
            bool localDestination, bool travelling, double sourceDistanceSquared) => active && cold && !background &&
                !localDestination && !travelling && !double.IsNaN(sourceDistanceSquared) && !double.IsInfinity(sourceDistanceSquared) &&
                sourceDistanceSquared >= 0d && sourceDistanceSquared <= ForegroundRange * ForegroundRange;

        public void Reset()
        {
            decisionFrame = -1;
            last = double.NegativeInfinity;
            next = 0;
            initialized = defer = false;
        }
    }
}
