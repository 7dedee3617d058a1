/*
 * The delay is half the scan's milliseconds, taken as seconds and clamped to 1 to 5. For example,
 * a 4 ms scan gives 2.
 */
using System;

namespace InstaPort.Core
{
    public static class OccupancyScanCadence
    {
        public static double DelaySeconds(double scanMilliseconds)
        {
            if (double.IsNaN(scanMilliseconds) || double.IsInfinity(scanMilliseconds)) return 1;
            return Math.Max(1, Math.Min(5, scanMilliseconds * 0.5));
        }
    }
}
