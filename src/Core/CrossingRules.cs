/*
 * Geometry for a body passing through an elliptical opening in the plane z = 0, approached from
 * positive z. Crossed tests a point segment, and ReachedOpening adapts it to a sphere by
 * offsetting the plane by the radius. RotateYaw turns vectors about the vertical axis, and
 * DeliberateReturn and Fresh are timing and state gates used around a crossing.
 */
using System;

namespace InstaPort.Core
{
    public static class CrossingRules
    {
        public static bool ReachedOpening(float ax, float ay, float az,
            float bx, float by, float bz, float halfWidth, float halfHeight,
            float radius, out float x, out float y)
        {
            x = y = 0f;
            if (!Rules.Finite(radius) || radius <= 0f || radius > 1f ||
                !Rules.Finite(az) || !Rules.Finite(bz) || az <= 0f ||
                bz >= az - 0.001f) return false;
            float plane = radius + 0.02f;
            if (az > plane)
            {
                // While the start is farther than radius + 0.02 from the plane, the test runs
                // against that offset plane, so x and y come from where the sphere first touches
                // the opening. For example, radius 0.3 gives an offset of 0.32.
                return Crossed(ax, ay, az - plane, bx, by, bz - plane,
                    halfWidth, halfHeight, out x, out y);
            }
            if (!Rules.Finite(ax) || !Rules.Finite(ay) ||
                !Rules.Finite(bx) || !Rules.Finite(by) ||
                !Rules.Finite(halfWidth) || !Rules.Finite(halfHeight) ||
                halfWidth <= 0.2f || halfHeight <= 0f) return false;
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            if (dx * dx + dy * dy + dz * dz > 25f) return false;
            // A start already inside the offset band uses the z = 0 intersection when the end
            // passes the plane, and otherwise the end point.
            float t = bz < 0f ? az / (az - bz) : 1f;
            x = ax + dx * t;
            y = ay + dy * t;
            // The horizontal semi-axis is shrunk by 0.15, which requires halfWidth above 0.2 so
            // that the ellipse keeps a positive width.
            float fw = halfWidth - 0.15f;
            return x * x / (fw * fw) + y * y / (halfHeight * halfHeight) <= 1f;
        }

        public static bool DeliberateReturn(double sinceArrival,
            float previousZ, float currentZ)
        {
            // The body must still be more than 0.05 in front of the plane, at least 0.35 s after
            // arrival, with z decreasing between samples.
            return sinceArrival >= 0.35d && Rules.Finite(previousZ) &&
                Rules.Finite(currentZ) && currentZ > 0.05f &&
                previousZ > currentZ + 0.001f;
        }

        public static bool Crossed(float ax, float ay, float az,
            float bx, float by, float bz, float halfWidth, float halfHeight,
            out float x, out float y)
        {
            x = y = 0f;
            if (!Rules.Finite(ax) || !Rules.Finite(ay) || !Rules.Finite(az) ||
                !Rules.Finite(bx) || !Rules.Finite(by) || !Rules.Finite(bz) ||
                !Rules.Finite(halfWidth) || !Rules.Finite(halfHeight) ||
                az <= 0f || bz > 0f || halfWidth <= 0.2f ||
                halfHeight <= 0f) return false;
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            // Moves longer than 5 units in a single step are rejected as jumps, not crossings.
            if (dx * dx + dy * dy + dz * dz > 25f) return false;
            float t = az / (az - bz);
            x = ax + dx * t;
            y = ay + dy * t;
            float fw = halfWidth - 0.15f;
            return x * x / (fw * fw) +
                y * y / (halfHeight * halfHeight) <= 1f;
        }

        public static void RotateYaw(float x, float y, float z, float degrees,
            out float rx, out float ry, out float rz)
        {
            double radians = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
            // For example, rotating (1, 0, 0) by 90 degrees gives (0, 0, -1).
            rx = c * x + s * z;
            ry = y;
            rz = -s * x + c * z;
        }

        public static bool Fresh(bool complete, bool objectsReady, bool sameLink,
            double replyAge, double stableSeconds)
        {
            // A reply counts only if it is between 0 and 2.5 seconds old.
            return complete && objectsReady && sameLink && replyAge >= 0d &&
                replyAge <= 2.5d && stableSeconds > 0d;
        }
    }
}
