/*
 * Checks the pacing arithmetic. SendBudget is a token bucket set by a rate and a burst.
 * ArrivalWorkBudget tracks per-frame milliseconds and creations. ArrivalCapacity derives reserve
 * and runway sizes. IntegrationTimeLease caps a time value during work and hands it back
 * afterwards. CloneDispatchAdmission decides whether a clone may be dispatched.
 */
using System;
using InstaPort.Core;
using Xunit;

namespace InstaPort.Tests
{
    public class SendAndWorkBudgetTests
    {
        static int Drain(SendBudget b, double now)
        {
            int n = 0;
            while (n < 1000 && b.Take(now)) n++;
            return n;
        }

        [Fact]
        public void SendBudget_SpendsBurstThenRefillsAtRateNeverAboveBurst()
        {
            var b = new SendBudget(10, 3);
            Assert.Equal(3, Drain(b, 0));
            // At rate 10, 0.1 s refills one token; a refund of 10 is capped at the burst of 3.
            Assert.Equal(1, Drain(b, 0.1));
            b.Refund(10);
            Assert.Equal(3, Drain(b, 0.1));
            Assert.Equal(3, Drain(b, 100));
            b.Refund(-5);
            // A negative refund still leaves the full burst available half a second later.
            Assert.Equal(3, Drain(b, 100.5));
        }

        [Fact]
        public void SendBudget_SetLimitsAccruesAtOldRateClampsToNewBurstAndIgnoresInvalid()
        {
            var b = new SendBudget(10, 4);
            Assert.Equal(4, Drain(b, 0));
            // The 0.2 s elapsed accrue at the old rate, 10 × 0.2 = 2, before the new rate applies.
            b.SetLimits(0.2, 100, 8);
            Assert.Equal(2, Drain(b, 0.2));
            b.SetLimits(1.0, 100, 3);
            // At 100 per second, 0.8 s would give 80, but this is clamped to the new burst of 3.
            Assert.Equal(3, Drain(b, 1.0));
            b.SetLimits(1.0, 0, 50);
            b.SetLimits(1.0, double.NaN, 50);
            b.SetLimits(1.0, 100, 0);
            // A rate of 0, a NaN rate and a burst of 0 are all ignored, so 0.02 s at 100 per
            // second yields 2.
            Assert.Equal(2, Drain(b, 1.02));
        }

        [Fact]
        public void ArrivalWorkBudget_ResetsOnNewFrameOnlyAndReportsDirectlyPreviousFrame()
        {
            var w = new ArrivalWorkBudget();
            w.Begin(5);
            w.Spend(1.5, true);
            // Calling Begin with the same frame keeps its totals; only a new frame number resets
            // them.
            w.Begin(5);
            Assert.Equal(1.5, w.SpentMs);
            Assert.Equal(1, w.Created);
            Assert.Equal(1.5, w.PreviousMs(6));
            w.Begin(6);
            Assert.Equal(0, w.SpentMs);
            Assert.Equal(1.5, w.PreviousMs(6));
            // A negative spend is ignored, so the total becomes 0.75.
            w.Spend(-2, false);
            w.Spend(0.75, false);
            Assert.Equal(0.75, w.SpentMs);
            w.Begin(8);
            // Frame 7 was skipped, so frame 6 is not directly previous to 8 and PreviousMs reports
            // 0.
            Assert.Equal(0, w.PreviousMs(8));
        }

        [Theory]
        [InlineData(1.0, 0, 5.0, false, false)]
        [InlineData(1.0, 1, 1.0, false, true)]
        [InlineData(1.0, 1, 0.5, false, false)]
        [InlineData(1.0, 1, -5.0, false, false)]
        [InlineData(2.0, 0, 0.0, true, true)]
        [InlineData(0.5, 3, 0.0, true, true)]
        public void ArrivalWorkBudget_SharedLimitCountsPreparationOnlyOnceSomethingWasCreated(double ms, int created,
            double preparation, bool exhausted, bool shared)
        {
            var w = new ArrivalWorkBudget();
            w.Begin(0);
            w.Spend(ms, false);
            for (int i = 0; i < created; i++) w.Spend(0, true);
            Assert.Equal(exhausted, w.Exhausted(2.0, 3));
            Assert.Equal(shared, w.SharedExhausted(2.0, 3, preparation));
        }

        [Fact]
        public void ArrivalCapacity_ReservesEighthUpTo128_RunwayIn128To1024_YieldsFromEighthFailure()
        {
            Assert.Equal(1000, ArrivalCapacity.Effective(1000, false));
            // The reserve is an eighth, capped at 128: 1000 gives 875, and 2048 gives 2048 - 128 =
            // 1920.
            Assert.Equal(875, ArrivalCapacity.Effective(1000, true));
            Assert.Equal(1920, ArrivalCapacity.Effective(2048, true));
            // Runway is the request clamped to 128 to 1024, then limited to an eighth of the
            // total: -5 becomes 128, 600 is cut to 4096 / 8 = 512, and 512 / 8 gives 64.
            Assert.Equal(128, ArrivalCapacity.ForegroundRunway(4096, -5));
            Assert.Equal(512, ArrivalCapacity.ForegroundRunway(4096, 600));
            Assert.Equal(1024, ArrivalCapacity.ForegroundRunway(16384, 5000));
            Assert.Equal(64, ArrivalCapacity.ForegroundRunway(512, 5000));
            Assert.False(ArrivalCapacity.Yield(7));
            Assert.True(ArrivalCapacity.Yield(8));
        }

        [Fact]
        public void IntegrationTimeLease_CapsDuringWorkAndRestoresOriginal()
        {
            var l = new IntegrationTimeLease();
            Assert.Equal(2f, l.Adjust(true, 3f, 2f));
            // The first value, 3, is capped to 2 and then to the default 1; ending work returns 3.
            Assert.Equal(1f, l.Adjust(true, 2f));
            Assert.Equal(3f, l.Adjust(false, 1f));
            Assert.Equal(1f, l.Adjust(true, 1.5f, 1.5f));
            Assert.Equal(1.5f, l.Adjust(true, 1f, 2f));
            Assert.Equal(1.5f, l.Adjust(false, 1.5f));
            Assert.Equal(0.5f, l.Adjust(true, 0.5f));
            Assert.Equal(0.7f, l.Adjust(false, 0.7f));
        }

        [Fact]
        public void IntegrationTimeLease_ExternalChangeAbandonsLeaseUntilWorkEnds()
        {
            var l = new IntegrationTimeLease();
            // Capping 3 to 1 starts the lease; seeing 0.5 instead of the 1 it set abandons the
            // lease, so 0.5 and 4 pass through, ending work restores nothing, and the next work
            // starts a fresh cap.
            Assert.Equal(1f, l.Adjust(true, 3f));
            Assert.Equal(0.5f, l.Adjust(true, 0.5f));
            Assert.Equal(4f, l.Adjust(true, 4f));
            Assert.Equal(4f, l.Adjust(false, 4f));
            Assert.Equal(1f, l.Adjust(true, 4f));
        }

        [Theory]
        [InlineData(1.0, 0, 6, 7, 0, 100, true)]
        [InlineData(1.0, 0, 7, 7, 0, 100, false)]
        [InlineData(1.0, 30, 0, 7, 0, 100, true)]
        [InlineData(1.0, 31, 0, 7, 0, 100, false)]
        [InlineData(1.0, 10, 0, 7, 89, 100, true)]
        [InlineData(1.0, 10, 0, 7, 90, 100, false)]
        [InlineData(1.0, 0, 30, 31, 0, 100, true)]
        [InlineData(1.0, 0, 0, 32, 0, 100, false)]
        [InlineData(0.0, 0, 0, 7, 0, 100, false)]
        [InlineData(double.NaN, 0, 0, 7, 0, 100, false)]
        public void CloneDispatch_KeepsOneStartAndOnePendingSlotForLocationsAndStaysUnderCap(double remaining,
            int pending, int started, int genericLimit, int resident, int cap, bool expected)
        {
            Assert.Equal(expected, CloneDispatchAdmission.CanDispatch(remaining, pending, started, genericLimit,
                resident, cap));
        }
    }
}
