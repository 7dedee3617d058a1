/*
 * Stores up to a fixed number of screen-space vertices and tests axis-aligned rectangles against
 * them; callers set Count first and then fill each point with Set. Overlaps and Encloses each
 * combine three checks: polygon vertices strictly inside the rectangle, rectangle corners inside
 * the polygon by the even-odd rule in Contains, and proper edge crossings found by Crosses through
 * Segments.
 */
using System;

namespace InstaPort
{
    // The portal opening's outline projected to screen pixels; tests label rectangles against it.
    internal sealed class WindowPolygon
    {
        private readonly float[] x, y;
        private int count;

        internal WindowPolygon(int capacity) { x = new float[capacity]; y = new float[capacity]; }

        internal int Count
        {
            get { return count; }
            // Set accepts only indices below Count, so Count is chosen first; the arrays keep
            // their earlier values when Count changes.
            set { if (value < 0 || value > x.Length) throw new ArgumentOutOfRangeException(nameof(value)); count = value; }
        }

        internal void Set(int index, float px, float py)
        {
            if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index));
            x[index] = px; y[index] = py;
        }

        // Inverse of the aperture texture mapping (u = .5 - x / 2w, v = .5 + y / 2h): viewport uv to local opening metres.
        internal static void FromUv(float u, float v, float halfWidth, float halfHeight, out float localX, out float localY)
        {
            // Example: u = 0.25 with halfWidth 2 gives localX = 0.25 × 2 × 2 = 1, while u = 0.5
            // maps to the centre, 0.
            localX = (0.5f - u) * 2f * halfWidth;
            localY = (v - 0.5f) * 2f * halfHeight;
        }

        // Even-odd rule.
        internal bool Contains(float px, float py)
        {
            bool inside = false;
            // j trails i, starting at the last vertex, so the closing edge is tested too; an edge
            // counts only if it straddles py, which also keeps horizontal edges out of the
            // division.
            for (int i = 0, j = count - 1; i < count; j = i++)
                if ((y[i] > py) != (y[j] > py) && px < (x[j] - x[i]) * (py - y[i]) / (y[j] - y[i]) + x[i]) inside = !inside;
            return inside;
        }

        // The rectangle and the polygon share some area.
        internal bool Overlaps(float left, float bottom, float right, float top)
        {
            // The negated comparisons make NaN or zero-area rectangles, and polygons with fewer
            // than three vertices, return false.
            if (count < 3 || !(right > left) || !(top > bottom)) return false;
            for (int i = 0; i < count; i++)
                if (x[i] > left && x[i] < right && y[i] > bottom && y[i] < top) return true;
            // The corner tests catch a rectangle lying inside the polygon; Crosses catches edges
            // that pass through with no vertex or corner of either shape inside the other.
            if (Contains(left, bottom) || Contains(right, bottom) || Contains(right, top) || Contains(left, top)) return true;
            return Crosses(left, bottom, right, top);
        }

        // The rectangle lies wholly inside the polygon.
        internal bool Encloses(float left, float bottom, float right, float top)
        {
            if (count < 3 || !(right >= left) || !(top >= bottom)) return false;
            if (!Contains(left, bottom) || !Contains(right, bottom) || !Contains(right, top) || !Contains(left, top)) return false;
            for (int i = 0; i < count; i++)
                if (x[i] > left && x[i] < right && y[i] > bottom && y[i] < top) return false;
            return !Crosses(left, bottom, right, top);
        }

        private bool Crosses(float left, float bottom, float right, float top)
        {
            for (int i = 0, j = count - 1; i < count; j = i++)
                if (Segments(x[j], y[j], x[i], y[i], left, bottom, right, bottom) || Segments(x[j], y[j], x[i], y[i], right, bottom, right, top)
                    || Segments(x[j], y[j], x[i], y[i], right, top, left, top) || Segments(x[j], y[j], x[i], y[i], left, top, left, bottom))
                    return true;
            return false;
        }

        // Proper crossing of two segments (touching endpoints do not count).
        private static bool Segments(float ax, float ay, float bx, float by, float cx, float cy, float dx, float dy)
        {
            float d1 = Cross(cx, cy, dx, dy, ax, ay), d2 = Cross(cx, cy, dx, dy, bx, by);
            float d3 = Cross(ax, ay, bx, by, cx, cy), d4 = Cross(ax, ay, bx, by, dx, dy);
            // Zero cross products fail the strict tests, so collinear or merely touching segments
            // do not count as crossing.
            return (d1 > 0f && d2 < 0f || d1 < 0f && d2 > 0f) && (d3 > 0f && d4 < 0f || d3 < 0f && d4 > 0f);
        }

        private static float Cross(float ox, float oy, float ax, float ay, float bx, float by)
        {
            return (ax - ox) * (by - oy) - (ay - oy) * (bx - ox);
        }
    }
}
