/*
 * Table-driven tests of pure decision rules. PreparationState.Assess picks a preparation path from
 * host authority and coverage, and decides when objects and the whole arrival count as ready.
 * RegionStreamingPolicy picks a streaming mode. CrossingRules and BarrierRules decide when a
 * movement step crosses a portal plane or a barrier, and where. ArrivalClearance computes how far
 * an arrival may lift, or be carried, onto the target floor.
 */
using InstaPort.Core;
using Xunit;

namespace InstaPort.Tests
{
    public class SelectionAndReadinessRulesTests
    {
        [Theory]
        [InlineData(true, true, true, PreparationPath.HostLoadedArea)]
        [InlineData(true, true, false, PreparationPath.MeshCoverage)]
        [InlineData(false, true, true, PreparationPath.MeshCoverage)]
        [InlineData(true, false, false, PreparationPath.RemoteManifest)]
        [InlineData(false, false, true, PreparationPath.RemoteManifest)]
        public void Assess_PathFollowsAuthorityThenCoverage_LocalAreaNeedsNoManifest(bool host, bool native,
            bool objects, PreparationPath path)
        {
            var s = new PreparationState();
            s.Assess(10, host, native, objects, false, false, double.NaN);
            Assert.Equal(path, s.Path);
            Assert.Equal(path != PreparationPath.RemoteManifest, s.LocalArea);
            Assert.Equal(objects && s.LocalArea, s.ObjectsReady);
        }

        [Theory]
        [InlineData(true, true, 2.5, true)]
        [InlineData(true, true, 2.51, false)]
        [InlineData(true, true, -0.01, false)]
        [InlineData(true, true, double.NaN, false)]
        [InlineData(false, true, 0, false)]
        [InlineData(true, false, 0, false)]
        public void Assess_RemoteManifestNeedsFullFreshReply(bool full, bool received, double age, bool expected)
        {
            var s = new PreparationState();
            s.Assess(10, false, false, true, full, received, age);
            Assert.Equal(expected, s.ObjectsReady);
        }

        [Fact]
        public void Assess_RemoteReadinessNeedsASecondObservation_LocalAreaIsReadyAtOnce()
        {
            var s = new PreparationState();
            s.Assess(10, false, false, true, true, true, 0);
            Assert.True(s.ObjectsReady);
            // The first remote observation makes objects ready, but Ready waits for a second; at
            // 10.25 it holds with 0.25 s stable, and losing objects at 10.5 drops it back to 0.
            Assert.False(s.Ready);
            s.Assess(10.25, false, false, true, true, true, 0);
            Assert.True(s.Ready);
            Assert.Equal(0.25, s.StableSeconds(10.25), 6);
            s.Assess(10.5, false, false, false, true, true, 0);
            Assert.False(s.Ready);
            Assert.Equal(0, s.StableSeconds(10.5));

            var local = new PreparationState();
            local.Assess(10, false, true, true, false, false, double.NaN);
            Assert.True(local.Ready);
            // A local area is ready on its first observation and is credited with 0.5 s of
            // stability at once.
            Assert.Equal(0.5, local.StableSeconds(10), 6);
        }

        [Theory]
        [InlineData(3.0, true)]
        [InlineData(3.5, false)]
        public void Assess_ReadinessRegainedWithinTwoSecondsCountsAtOnce(double now, bool ready)
        {
            var s = new PreparationState();
            // Verified residency remembered at 1.0 makes readiness count at once at 3.0, two
            // seconds later, but not at 3.5.
            s.RememberVerifiedResidency(1.0);
            s.Assess(now, false, false, true, true, true, 0);
            Assert.Equal(ready, s.Ready);
        }

        [Theory]
        [InlineData(true, true, true, true, true, false, false, false, StreamingMode.Playing)]
        [InlineData(true, true, true, true, true, false, true, false, StreamingMode.Playing)]
        [InlineData(false, true, true, true, true, false, false, false, StreamingMode.Suspended)]
        [InlineData(true, true, true, false, true, false, false, false, StreamingMode.Suspended)]
        [InlineData(true, true, true, true, false, true, true, false, StreamingMode.Suspended)]
        [InlineData(true, true, true, true, true, true, true, false, StreamingMode.PortalTransit)]
        [InlineData(true, true, true, true, true, false, true, true, StreamingMode.PortalTransit)]
        [InlineData(true, true, true, true, true, true, false, false, StreamingMode.Suspended)]
        public void RegionStreamingMode_SuspendsUnlessLiveAndOnlyPortalTransitStreamsDuringTeleport(bool enabled,
            bool world, bool alive, bool focused, bool ticking, bool teleporting, bool transit, bool pending,
            StreamingMode expected)
        {
            Assert.Equal(expected, RegionStreamingPolicy.Mode(enabled, world, alive, focused, ticking,
                teleporting, transit, pending));
        }

        [Theory]
        [InlineData(0f, 1f, 1f, -3f, 1f, true, 0.25f)]
        [InlineData(0.8f, 1f, 0.8f, -1f, 1f, true, 0.8f)]
        [InlineData(0.9f, 1f, 0.9f, -1f, 1f, false, 0f)]
        [InlineData(0f, 2.4f, 0f, -2.5f, 1f, true, 0f)]
        [InlineData(0f, 2.5f, 0f, -2.5f, 1f, false, 0f)]
        [InlineData(0f, 1f, 0f, 0.01f, 1f, false, 0f)]
        [InlineData(0f, 0f, 0f, -1f, 1f, false, 0f)]
        [InlineData(0f, 1f, 0f, -1f, 0.2f, false, 0f)]
        public void Crossed_HitsNarrowedEllipseOnShortStepThroughPlane(float ax, float az, float bx, float bz,
            float halfWidth, bool expected, float x)
        {
            float hx, hy;
            Assert.Equal(expected, CrossingRules.Crossed(ax, 0f, az, bx, 0.4f, bz, halfWidth, 1f, out hx, out hy));
            if (!expected) return;
            Assert.Equal(x, hx, 4);
            Assert.Equal(0.4f * az / (az - bz), hy, 4);
        }

        [Theory]
        [InlineData(0.48f, 1.5f, 0.4f, 0.7f, false, 0f)]
        [InlineData(0.48f, 1.5f, 0.4f, 0.3f, true, 0.3333f)]
        [InlineData(1.5f, 1.5f, 0.4f, 0.3f, false, 0f)]
        [InlineData(0.48f, 0.4f, 0.3f, 0.2f, true, 0.3f)]
        [InlineData(0.48f, 0.4f, 0.3f, -0.4f, true, 0.15f)]
        [InlineData(0.48f, 0.4f, 0.9f, 0.2f, false, 0f)]
        [InlineData(0.48f, 0.4f, 0.3f, 0.4f, false, 0f)]
        public void ReachedOpening_UsesPlaneOffsetByRadiusAndNearPlaneNeedsApproach(float radius, float az,
            float bx, float bz, bool expected, float x)
        {
            float hx, hy;
            Assert.Equal(expected, CrossingRules.ReachedOpening(0f, 0f, az, bx, 0f, bz, 1f, 1f, radius,
                out hx, out hy));
            if (expected) Assert.Equal(x, hx, 3);
        }

        [Theory]
        [InlineData(0.5f, 1f, 0.5f, -3f, 1f, true, 0.25f)]
        [InlineData(0.5f, 0f, 0.5f, -1f, 1f, true, 0f)]
        [InlineData(0.5f, 1f, 0.5f, 0.5f, 1f, false, 0f)]
        [InlineData(1.5f, 1f, 1.5f, -1f, 1f, false, 0f)]
        [InlineData(0.5f, 1f, 0.5f, -1f, 0f, false, 0f)]
        public void BarrierCrosses_OnlyOppositeSidesWithinHalfExtents(float ax, float az, float bx, float bz,
            float width, bool expected, float t)
        {
            float hit;
            Assert.Equal(expected, BarrierRules.Crosses(ax, 0.2f, az, bx, 0.2f, bz, width, 1f, out hit));
            if (expected) Assert.Equal(t, hit, 5);
        }

        [Theory]
        [InlineData(0f, 0, true, 0.04f)]
        [InlineData(0f, 3, true, 0.28f)]
        [InlineData(0f, 4, false, 0f)]
        [InlineData(0.3f, 1, true, 0.42f)]
        [InlineData(0.3f, 2, false, 0f)]
        [InlineData(0.45f, 0, true, 0.49f)]
        [InlineData(0.46f, 0, false, 0f)]
        [InlineData(-1.25f, 0, true, 0.04f)]
        [InlineData(-1.26f, 0, false, 0f)]
        public void ArrivalLift_RisesByStepPerAttemptUpToMaximum(float correction, int attempt, bool ok, float rise)
        {
            float r;
            Assert.Equal(ok, ArrivalClearance.Lift(correction, attempt, out r));
            if (ok) Assert.Equal(rise, r, 4);
        }

        [Theory]
        [InlineData(-1.0f, 1.0f, true, true)]
        [InlineData(-1.5f, 1.5f, true, true)]
        [InlineData(-1.5f, 1.0f, false, false)]
        [InlineData(-1.0f, 0.45f, false, true)]
        [InlineData(-1.8f, 1.75f, false, false)]
        [InlineData(-0.4f, 1.0f, false, true)]
        public void ArrivalClearance_AirborneSourceKeepsItsClearanceWithoutLift(float correction, float clearance,
            bool airborne, bool allowed)
        {
            Assert.Equal(airborne, ArrivalClearance.PreservesAirborneClearance(correction, clearance));
            Assert.Equal(allowed, ArrivalClearance.FloorAllowed(correction, clearance));
            float rise, plain;
            // An airborne source lifts by 0 on attempt 0 and is refused on later attempts;
            // otherwise the clearance overload matches plain Lift.
            if (airborne)
            {
                Assert.True(ArrivalClearance.Lift(correction, 0, clearance, out rise));
                Assert.Equal(0f, rise);
                Assert.False(ArrivalClearance.Lift(correction, 1, clearance, out rise));
                return;
            }
            Assert.Equal(ArrivalClearance.Lift(correction, 1, out plain),
                ArrivalClearance.Lift(correction, 1, clearance, out rise));
            Assert.Equal(plain, rise);
        }

        [Theory]
        [InlineData(0.25f, 20.5f, true, false, 20.0f)]
        [InlineData(-0.0625f, 20.5f, true, false, 19.75f)]
        [InlineData(-0.125f, 20.5f, false, false, 0f)]
        [InlineData(0.5f, 20.5f, false, true, 20.25f)]
        [InlineData(1.75f, 20.5f, false, true, 21.5f)]
        [InlineData(2.0f, 20.5f, false, false, 0f)]
        [InlineData(0.25f, 22.0f, true, false, 20.0f)]
        [InlineData(0.25f, 22.125f, false, false, 0f)]
        public void ProjectFeet_CarriesSourceRiseToTargetFloorNearMappedFeet(float rise, float mapped,
            bool grounded, bool airborne, float expected)
        {
            float g, a;
            Assert.Equal(grounded, ArrivalClearance.ProjectFeet(9.75f + rise, 10f, 20f, 0.25f, mapped, out g));
            Assert.Equal(airborne, ArrivalClearance.ProjectAirborneFeet(9.75f + rise, 10f, 20f, 0.25f, mapped, out a));
            Assert.Equal(grounded ? expected : mapped, g, 4);
            Assert.Equal(airborne ? expected : mapped, a, 4);
        }
    }
}
