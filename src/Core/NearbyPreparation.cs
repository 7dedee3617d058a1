/*
 * Threshold rules for starting and continuing background preparation. HasIntent detects active
 * engagement. CanStart checks readiness, slot counts, a resident reserve, idle time and remaining
 * budget. KeepWorking lets work continue only while there is no intent, within time limits that
 * stretch while progress keeps arriving.
 */
using System;

namespace InstaPort.Core
{
    public static class NearbyPreparation
    {
        public const double IdleSeconds = 0.75;
        public const double AttemptSeconds = 6;
        public const double RetrySeconds = 10;
    public const double ProgressAttemptSeconds = 30;
    public const double ProgressIdleSeconds = 3;

        public static bool HasIntent(bool approaching, bool inOpening, bool hovering, bool resident,
            bool unfinishedNeighbor = false, bool urgent = false)
        {
            // Approaching counts as intent unless the place is resident and also has an unfinished
            // neighbour.
            return hovering || inOpening || (approaching && (!resident || !unfinishedNeighbor)) || urgent;
        }

        public static bool CanStart(bool selectedReady, int dormant, int residents, int limit,
            double idle, double remaining, bool localBusy, int capacity = 2, bool reusesSlot = false)
        {
            // Dormant may equal capacity only when a slot is reused. Residents must stay below the
            // limit minus a reserve of min(128, limit / 8). For example, limit 400 reserves 50, so
            // residents must be under 350. Limit 2000 reserves 128.
            if (!selectedReady || capacity < 1 || capacity > 15
                || dormant < 0 || (dormant > capacity || dormant == capacity && !reusesSlot)
                || residents < 0 || limit < 1
                || residents >= limit - Math.Min(128, limit / 8) || !Finite(idle)
                || idle < IdleSeconds || !Finite(remaining) || remaining < 0.5) return false;
            return !localBusy;
        }

        public static bool KeepWorking(bool valid, bool intent, bool ready, double age,
            double progressIdle = double.PositiveInfinity)
        {
            // Work that is not ready continues for 6 s. It can go on up to 30 s if progress was
            // seen less than 3 s ago.
            return valid && !intent && (ready || (Finite(age) && age >= 0
                && (age < AttemptSeconds || (age < ProgressAttemptSeconds && Finite(progressIdle)
                    && progressIdle >= 0 && progressIdle < ProgressIdleSeconds))));
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
