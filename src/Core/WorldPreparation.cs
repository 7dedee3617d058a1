using System;

namespace InstaPort.Core
{
    // Limits of speculative ordinary-world staging (PrepareWorldOnApproach): it uses what the
    // portal preparation leaves and never makes native creation wait.
    internal static class WorldPreparation
    {
        internal const int MaximumWorld = 16, WorldStartsPerFrame = 4, MaximumDistant = 4;
        internal const int PortalWorld = 4, MaximumBonus = 4;
        internal const float UnusedSeconds = 4f;

        internal static bool CanStage(int worldCount, int startedThisFrame)
        {
            // Negative counts are refused as well as full ones, so staging needs 0-15 world
            // objects and 0-3 starts already made this frame.
            return worldCount >= 0 && worldCount < MaximumWorld && startedThisFrame >= 0 && startedThisFrame < WorldStartsPerFrame;
        }

        internal static bool CanStageDistant(int distantCount)
        {
            return distantCount >= 0 && distantCount < MaximumDistant;
        }

        // While a destination is being prepared only known-expensive world objects, one per frame, a few at a time.
        internal static bool CanStageDuringPortal(bool expensive, int worldCount, int startedThisFrame)
        {
            return expensive && worldCount >= 0 && worldCount < PortalWorld && startedThisFrame == 0;
        }

        // Each staged clone consumed by the native batch pays for one extra creation, at most four per batch,
        // while speculative allowance remains and the batch so far has taken less than that allowance.
        internal static int CreationLimit(int native, int consumed, double elapsedMs, double remainingMs)
        {
            // Any non-finite or negative timing, or an allowance of 0.1 ms or less, leaves the
            // native count unchanged.
            if (native <= 0 || consumed <= 0 || double.IsNaN(elapsedMs) || double.IsInfinity(elapsedMs) || elapsedMs < 0d
                || double.IsNaN(remainingMs) || remainingMs <= 0.1 || elapsedMs >= remainingMs) return native;
            // For example, native 10 and consumed 7 with 2 ms taken of 5 ms gives 10 + min(4, 7) =
            // 14.
            return native + Math.Min(MaximumBonus, consumed);
        }

        // A finished speculative clone that native creation has not taken is dropped after a few seconds.
        internal static bool RetireUnused(bool unselectedWorld, bool cloneReady, float ageSeconds)
        {
            // A NaN or negative age retires at once, so an unreadable clock never keeps an unused
            // clone alive.
            return unselectedWorld && cloneReady && (float.IsNaN(ageSeconds) || ageSeconds < 0f || ageSeconds >= UnusedSeconds);
        }
    }
}
