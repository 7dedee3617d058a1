/*
 * Tests whether segment a to b passes through the plane z = 0 inside a rectangle of half-extents
 * width and height. t is the fraction of the way from a to b at the plane, so az 1 and bz -3 give
 * t 0.25.
 */
using System;

namespace InstaPort.Core
{
    public static class BarrierRules
    {
        public static bool Crosses(float ax, float ay, float az, float bx, float by, float bz,
            float width, float height, out float t)
        {
            t = 0f;
            if (!Rules.Finite(ax) || !Rules.Finite(ay) || !Rules.Finite(az) ||
                !Rules.Finite(bx) || !Rules.Finite(by) || !Rules.Finite(bz) ||
                !Rules.Finite(width) || !Rules.Finite(height) ||
                width <= 0f || height <= 0f || Math.Abs(az - bz) < 0.0001f || az * bz > 0f) return false;
            t = az / (az - bz);
            if (t < 0f || t > 1f) return false;
            return Math.Abs(ax + (bx - ax) * t) <= width &&
                Math.Abs(ay + (by - ay) * t) <= height;
        }
    }
}
