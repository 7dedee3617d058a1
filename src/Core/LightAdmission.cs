namespace InstaPort.Core
{
    /// <summary>
    /// Keeps the number of active foreground lights finite when many are loaded.
    ///
    /// Given: a light's player distance, the maximum distance and its rank among the lights.
    /// Return: whether that light is rejected in this frame.
    /// </summary>
    public static class LightAdmission
    {
        public static bool Reject(bool lod, double distance, double maximum, int rank, int limit)
        {
            // Without LOD, or with any invalid input, a light is never rejected.
            if (!lod || !Finite(distance) || distance < 0 || !Finite(maximum) || maximum < 0 || rank < 0)
                return false;
            // A light exactly at the maximum distance is rejected. A negative limit disables the
            // rank cutoff.
            return distance >= maximum || limit >= 0 && rank >= limit;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
