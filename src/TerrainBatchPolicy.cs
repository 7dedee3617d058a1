using System;

namespace InstaPort
{
    // Which terrain rebuild requests may be combined into one later rebuild.
    internal static class TerrainBatchPolicy
    {
        // Squared horizontal distance from a point (offset dx, dz from the tile centre) to a square tile of half size `half`.
        internal static double EdgeDistanceSquared(float dx, float dz, double half)
        {
            double x = Math.Max(0d, Math.Abs((double)dx) - half), z = Math.Max(0d, Math.Abs((double)dz) - half);
            return x * x + z * z;
        }

        // Only scenery-loading requests for a delayed rebuild of a tile that already shows ground, away
        // from the player's feet and outside a native loading screen; edits and explicit rebuilds stay immediate.
        internal static bool CanBatch(bool loading, int delayed, bool hasMesh, bool nativeTeleport, bool nearPlayer)
        {
            return loading && delayed > 0 && hasMesh && !nativeTeleport && !nearPlayer;
        }
    }
}
