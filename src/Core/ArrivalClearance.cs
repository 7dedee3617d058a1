/*
 * Float rules for placing an arriving body relative to a target floor. PreviewLane keeps a lateral
 * offset inside a lane. FloorAllowed and PreservesAirborneClearance judge a vertical floor
 * correction, and the two Project methods carry the body's height above the source floor over to
 * the target floor. The Lift overloads give a stepped rise for attempt 0 up to Attempts - 1, so a
 * caller can try attempts in order until one fails.
 */
using System;

namespace InstaPort.Core
{
    public static class ArrivalClearance
    {
        public const int Attempts = 4;
        public const float Step = 0.08f;
        public const float MaximumRise = 0.49f;
        public const float MaximumFloorProjection = 2f;
        public const float MaximumAirborneClearance = 1.75f;

        public static float PreviewLane(float lateral, float halfWidth, float radius)
        {
            if (!Rules.Finite(lateral) || !Rules.Finite(halfWidth) || !Rules.Finite(radius) ||
                halfWidth <= 0f || radius < 0f) return 0f;
            // The body's radius plus a 0.05 margin is kept off each lane edge, and a lane narrower
            // than that collapses to 0. For example, halfWidth 1 and radius 0.3 give a limit of
            // 0.65, so lateral 0.9 becomes 0.65.
            float limit = Math.Max(0f, halfWidth - radius - 0.05f);
            return Math.Max(-limit, Math.Min(limit, lateral));
        }

        public static bool PreservesAirborneClearance(float floorCorrection, float sourceClearance)
        {
            // The source gap must lie in (0.45, 1.75], and the downward correction must exceed
            // 0.45, be at most 1.75 and overshoot the gap by no more than 0.1. For example, with a
            // gap of 1.0, a correction of -1.05 passes and -1.2 fails.
            return Rules.Finite(floorCorrection) && Rules.Finite(sourceClearance) &&
                sourceClearance > 0.45f && sourceClearance <= MaximumAirborneClearance &&
                floorCorrection < -0.45f && -floorCorrection <= MaximumAirborneClearance &&
                -floorCorrection <= sourceClearance + 0.1f;
        }

        public static bool FloorAllowed(float floorCorrection, float sourceClearance)
        {
            // Ordinary corrections must stay within -1.25..0.45. Anything larger passes only
            // through the airborne rule.
            return Rules.Finite(floorCorrection) && (floorCorrection >= -1.25f &&
                floorCorrection <= 0.45f || PreservesAirborneClearance(floorCorrection, sourceClearance));
        }

        public static bool Lift(float floorCorrection, int attempt, float sourceClearance, out float rise)
        {
            if (PreservesAirborneClearance(floorCorrection, sourceClearance))
            {
                rise = 0f;
                // A body that keeps its airborne gap is placed as mapped, so only the first
                // attempt succeeds and no rise is added.
                return attempt == 0;
            }
            return Lift(floorCorrection, attempt, out rise);
        }

        public static bool ProjectFeet(float sourceFeet, float sourceFloor,
            float targetFloor, float bottom, float mappedFeet, out float projected)
        {
            // On every failure path, projected stays at mappedFeet.
            projected = mappedFeet;
            if (!Rules.Finite(sourceFeet) || !Rules.Finite(sourceFloor) ||
                !Rules.Finite(targetFloor) || !Rules.Finite(bottom) || !Rules.Finite(mappedFeet)) return false;
            // This is the gap between the body's bottom and the source floor. Up to 0.08 of
            // sinking is tolerated, and it is flattened to zero on the target floor.
            float sourceRise = sourceFeet + bottom - sourceFloor;
            if (sourceRise < -0.08f || sourceRise > 0.45f) return false;
            float next = targetFloor + Math.Max(0f, sourceRise) - bottom;
            // The result is rejected when it lands more than 2 from the mapped height, so a
            // distant floor cannot pull the body far.
            if (Math.Abs(next - mappedFeet) > MaximumFloorProjection) return false;
            projected = next;
            return true;
        }

        public static bool ProjectAirborneFeet(float sourceFeet, float sourceFloor,
            float targetFloor, float bottom, float mappedFeet, out float projected)
        {
            projected = mappedFeet;
            if (!Rules.Finite(sourceFeet) || !Rules.Finite(sourceFloor) ||
                !Rules.Finite(targetFloor) || !Rules.Finite(bottom) || !Rules.Finite(mappedFeet)) return false;
            float sourceRise = sourceFeet + bottom - sourceFloor;
            // Only gaps above the grounded range and up to 1.75 are accepted, and the full gap is
            // kept at the target.
            if (sourceRise <= 0.45f || sourceRise > MaximumAirborneClearance) return false;
            float next = targetFloor + sourceRise - bottom;
            if (Math.Abs(next - mappedFeet) > MaximumFloorProjection) return false;
            projected = next;
            return true;
        }

        public static bool Lift(float floorCorrection, int attempt, out float rise)
        {
            rise = 0f;
            if (!Rules.Finite(floorCorrection) || floorCorrection > 0.45f ||
                floorCorrection < -1.25f || attempt < 0 || attempt >= Attempts) return false;
            // Negative corrections add no rise. Each attempt adds 0.08 to a base of 0.04, and the
            // tiny epsilon absorbs float rounding at the 0.49 ceiling. For example, correction 0.2
            // at attempt 3 gives 0.48, which passes. Correction 0.3 at attempt 2 gives 0.5, which
            // fails.
            rise = Math.Max(0f, floorCorrection) + 0.04f + attempt * Step;
            return rise <= MaximumRise + 0.00001f;
        }
    }
}
