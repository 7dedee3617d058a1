/*
 * Traces the outline of an open region inside a bounding frame of at most 12 by 12, issuing one
 * `solid` query per Step until Done. It first finds a free seed, trying the centre and then eight
 * neighbours offset by 10% of the frame size. For each of the `count` evenly spaced directions, it
 * marches outward in 0.045 steps from radius 0.1 until it hits something, then bisects five times.
 * The boundary point is taken 0.025 beyond the solid end of that interval. Success requires hits
 * on at least 75% of the directions.
 */
using System;

namespace InstaPort.Core
{
    public sealed class OpeningSampler
    {
        private readonly float minX, minY, maxX, maxY, originalX, originalY;
        private float dx, dy;
        private float radius, maximum, low, high;
        private int side, refinement, hits, seedTry;
        public readonly float[] X, Y;
        private bool checkingSeed = true;

        public float SeedX { get; private set; }
        public float SeedY { get; private set; }
        public bool Done { get; private set; }
        public bool Success { get; private set; }
        public string Failure { get; private set; }
        public int Queries { get; private set; }

        public OpeningSampler(float minX, float minY, float maxX, float maxY,
            float seedX, float seedY, int count = 64)
        {
            this.minX = minX; this.minY = minY; this.maxX = maxX; this.maxY = maxY;
            originalX = SeedX = seedX; originalY = SeedY = seedY;
            X = new float[count]; Y = new float[count];
            // The arrays are allocated before validation, so X and Y exist even when construction
            // fails.
            if (count < 16 || !Rules.Finite(minX) || !Rules.Finite(minY) || !Rules.Finite(maxX) || !Rules.Finite(maxY)
                || !Rules.Finite(seedX) || !Rules.Finite(seedY) || minX >= maxX || minY >= maxY || seedX <= minX || seedX >= maxX || seedY <= minY || seedY >= maxY || maxX - minX > 12 || maxY - minY > 12)
                Fail("invalid_frame_bounds");
        }

        public void Step(Func<float, float, bool> solid)
        {
            if (Done) return;
            Queries++;
            if (checkingSeed)
            {
                if (!solid(SeedX, SeedY)) { checkingSeed = false; BeginSide(); return; }
                if (++seedTry > 8) { Fail("opening_centre_blocked"); return; }
                // seedTry 1 to 8 maps to cells 0, 1, 2, 3, 5, 6, 7, 8, skipping cell 4. The
                // offsets are then (cell % 3 - 1, cell / 3 - 1), each in the range -1 to 1.
                int cell = seedTry < 5 ? seedTry - 1 : seedTry; // the eight cells around the centre
                SeedX = originalX + (cell % 3 - 1) * (maxX - minX) * 0.1f;
                SeedY = originalY + (cell / 3 - 1) * (maxY - minY) * 0.1f;
                return;
            }
            if (refinement > 0)
            {
                float middle = (low + high) * 0.5f;
                if (solid(SeedX + dx * middle, SeedY + dy * middle)) high = middle;
                else low = middle;
                // Five halvings shrink the 0.045 bracket to about 0.0014.
                if (--refinement == 0) EndSide(high + 0.025f);
                return;
            }
            if (solid(SeedX + dx * radius, SeedY + dy * radius))
            {
                hits++;
                // The bracket runs from the last free radius to the first solid one.
                low = Math.Max(0, radius - 0.045f);
                high = radius;
                refinement = 5;
                return;
            }
            radius += 0.045f;
            if (radius > maximum)
            {
                // Only rays with dy below -0.65 may end at the frame edge without a hit. Any other
                // ray that misses fails the whole sample.
                if (dy < -0.65f) EndSide(maximum);
                else Fail("frame_has_no_closed_opening");
            }
        }

        private void BeginSide()
        {
            double angle = side * Math.PI * 2 / X.Length;
            dx = (float)Math.Cos(angle); dy = (float)Math.Sin(angle);
            // This is the ray's distance to the frame edge on each axis. A near-zero component
            // uses 100, so the other axis sets the limit.
            float xLimit = Math.Abs(dx) < 0.0001f ? 100f : ((dx > 0 ? maxX : minX) - SeedX) / dx;
            float yLimit = Math.Abs(dy) < 0.0001f ? 100f : ((dy > 0 ? maxY : minY) - SeedY) / dy;
            maximum = Math.Min(xLimit, yLimit);
            radius = 0.1f;
            refinement = 0;
        }

        private void EndSide(float r)
        {
            // Boundary radii under 0.3 reject the whole opening.
            if (r < 0.3f || !Rules.Finite(r)) { Fail("opening_too_small"); return; }
            X[side] = SeedX + dx * r; Y[side] = SeedY + dy * r;
            if (++side < X.Length) BeginSide();
            else { Done = true; Success = hits >= X.Length * 0.75f;
                Failure = Success ? null : "incomplete_frame"; }
        }

        private void Fail(string reason) { Done = true; Success = false; Failure = reason; }
    }
}
