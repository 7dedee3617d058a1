using System;

namespace InstaPort
{
    // The first seconds after the local player appears: while a large base is still being
    // built around the player, optional work yields to native creation.
    internal sealed class BaseJoinWindow
    {
        internal const float MaximumSeconds = 30f, QuietSeconds = 2f;
        internal const int BasePieces = 1000;
        private float started = -1f, quietSince = -1f;
        private int lastObjects = -1;
        private bool yielding;

        internal bool Watching { get; private set; } = true;
        internal bool YieldOptional => Watching && yielding;

        internal void Reset()
        {
            Watching = true; yielding = false;
            started = quietSince = -1f; lastObjects = -1;
        }

        // Returns whether optional work yields this frame.
        internal bool Sample(float now, float frameMs, float minFps, int objects, int pieces)
        {
            if (!Watching) return false;
            if (started < 0f || now < started) started = now;
            bool growing = lastObjects >= 0 && objects > lastObjects;
            lastObjects = objects;
            bool slow = frameMs > 0f && minFps > 0f && frameMs > 1000f / minFps;
            bool large = pieces >= BasePieces;
            yielding = large && (growing || slow);
            if (growing || large && slow) quietSince = -1f;
            else if (quietSince < 0f) quietSince = now;
            if (now - started >= MaximumSeconds || quietSince >= 0f && now - quietSince >= QuietSeconds)
            {
                Watching = false; yielding = false;
            }
            return yielding;
        }
    }
}
