/*
 * Records how many candidates are still uncreated at the last observation time, and predicts from
 * a position and velocity whether a point reaches the z = 0 line soon and within a half-width
 * band, for scoring and urgency checks.
 */
namespace InstaPort.Core;

public sealed class ArrivalBacklog
{
    /// <summary>
    /// Starts at negative infinity, so ObservationAge is positive infinity until the first Observe.
    /// </summary>
    private double observed = double.NegativeInfinity;
    public int Missing { get; private set; }
    public double ObservationAge(double now) => now - observed;

    public void Observe(double now, int candidates, int created)
    {
        observed = now;
        // Negative inputs count as zero and the result never goes below zero: candidates 5 and
        // created 2 give 3, while candidates 5 and created 7 give 0.
        Missing = System.Math.Max(0, System.Math.Max(0, candidates) - System.Math.Max(0, created));
    }

    public void Reset() { observed = double.NegativeInfinity; Missing = 0; }
}

public static class ApproachPreparation
{
    public const float DefaultRange = 48f, MaximumRange = 56f, ServerRange = 64f;

    public static bool OnCourse(float x, float z, float velocityX, float velocityZ, float halfWidth)
    {
        if (!Rules.Finite(x) || !Rules.Finite(z) || !Rules.Finite(velocityX) || !Rules.Finite(velocityZ) || !Rules.Finite(halfWidth) || halfWidth <= 0f) return false;
        // Requires the point to be more than 0.1 from the line and closing on it faster than 0.75
        // per second, which also keeps the division below away from zero.
        if (!(z > .1f && velocityZ < -.75f) && !(z < -.1f && velocityZ > .75f)) return false;
        // Time to reach z = 0. For example, z = 6 and velocityZ = -2 give 3 seconds, and then x +
        // velocityX * 3 must lie within halfWidth plus 1.
        float seconds = -z / velocityZ;
        return seconds <= 12f && System.Math.Abs(x + velocityX * seconds) <= halfWidth + 1f;
    }

    public static float Score(float distanceSquared, float screenOffset, bool onCourse, bool visible)
        => onCourse ? distanceSquared * .1f : distanceSquared + screenOffset * 5f + (visible ? 0 : 10000);

    public static bool Urgent(float x, float z, float velocityX, float velocityZ, float halfWidth)
        => OnCourse(x, z, velocityX, velocityZ, halfWidth) && -z / velocityZ <= 2.5f && System.Math.Abs(x + velocityX * (-z / velocityZ)) < System.Math.Max(.1f, halfWidth - .15f);
}
