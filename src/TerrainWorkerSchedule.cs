using System;

namespace InstaPort
{
    // When the single native terrain worker may skip its fixed 10 ms sleep between queued tiles.
    internal static class TerrainWorkerSchedule
    {
        // Headroom: the displayed frame is within the PerformanceGuardFps frame time.
        internal static bool HasHeadroom(double frameMs, float minFps)
        {
            // NaN, zero, negative or infinite inputs fail these checks. With minFps 60 the limit
            // is about 16.7 ms per frame.
            return frameMs > 0d && !double.IsInfinity(frameMs) && minFps > 0f && !float.IsInfinity(minFps)
                && frameMs <= 1000d / minFps;
        }

        // Yield (0 ms) only while portal demand waits on queued tiles; idle and stopping waits stay native.
        internal static int Delay(int nativeMs, bool demand, bool stopping, int queued)
        {
            return demand && !stopping && queued > 0 && nativeMs > 0 ? 0 : nativeMs;
        }
    }
}
