using System;

namespace InstaPort
{
    // Per-peer limits of a destination stream: the negotiated object cap, the packet
    // ceiling while preparing, and the record burst of one native send.
    internal static class StreamLimits
    {
        internal const int MinimumObjects = 200, MaximumObjects = 16384;
        internal const int QueueCeiling = 131072, PacketScale = 4;
        internal const int Burst = 128, ForegroundBurst = 256, ClearForegroundBurst = 512;

        // Client and server each offer their MaximumRemoteObjects; the lower one holds.
        internal static int Negotiate(int client, int server)
        {
            // The lower offer is then clamped to 200..16384, so offers of 64 and 500 give 200, and
            // any offer pair above 16384 gives 16384.
            return Math.Max(MinimumObjects, Math.Min(MaximumObjects, Math.Min(client, server)));
        }

        // Native 10 KiB ceiling, raised up to four times while the peer's send queue has room.
        internal static int PacketCeiling(int native, int queuedBytes, bool preparing)
        {
            if (!preparing || native <= 0 || queuedBytes < 0 || queuedBytes >= QueueCeiling) return native;
            // Example: native 10240 with 100000 bytes queued gives min(40960, 31072) = 31072, and
            // the result is never below native.
            return Math.Max(native, Math.Min(native * PacketScale, QueueCeiling - queuedBytes));
        }

        internal static int PreparationBurst(bool largeForeground, bool clearBacklog)
        {
            return !largeForeground ? Burst : clearBacklog ? ClearForegroundBurst : ForegroundBurst;
        }
    }
}
