/*
 * Checks the plug-in's preparation scheduling helpers: the lane order and promotion of the queue,
 * its read-only copies, bounded deferral, retry backoff, and the predicates that decide when work
 * starts, continues or is in reach. Theory rows sit on each side of a limit, so a change to any
 * boundary fails a specific row. Drain empties a queue into one string, so that the whole take
 * order is compared at once.
 */
using System;
using System.Collections.Generic;
using InstaPort.Core;
using Xunit;

namespace InstaPort.Tests
{
    public class PreparationQueueLaneTests
    {
        /// <summary>
        /// Draining takes until TryTake fails, so the queue is left empty.
        /// </summary>
        static string Drain(PreparationQueue<string> q)
        {
            var taken = new List<string>();
            string item;
            while (q.TryTake(out item)) taken.Add(item);
            return string.Join(" ", taken);
        }

        [Fact]
        public void PreparationQueue_TakesPrerequisiteCompletedUrgentNormal_FifoWithinLane()
        {
            var q = new PreparationQueue<string>();
            q.Enqueue("n1");
            q.Enqueue("u1", true);
            q.EnqueueReady("r1");
            q.EnqueuePrerequisite("p1");
            q.Enqueue("n2");
            q.Enqueue("u2", true);
            q.EnqueuePrerequisite("p2");
            q.EnqueueReady("r2");
            // Lanes are taken in the order prerequisite, ready, urgent, normal. Within a lane,
            // items keep the order they were added in, however the adds are interleaved.
            Assert.Equal("p1 p2 r1 r2 u1 u2 n1 n2", Drain(q));
        }

        [Fact]
        public void PreparationQueue_PromotesToEndOfMoreImportantLaneAndNeverDemotes()
        {
            // Each item is held once. a moves to the end of the urgent lane, behind c and d; b
            // moves to ready; c moves to prerequisite. Later adds into a lower lane (b as normal
            // or urgent, c as ready) are ignored, giving 4 items taken as c b d a.
            var q = new PreparationQueue<string>();
            q.Enqueue("a");
            q.Enqueue("b");
            q.Enqueue("c", true);
            q.Enqueue("d", true);
            q.Enqueue("a", true);
            q.EnqueueReady("b");
            q.Enqueue("b");
            q.Enqueue("b", true);
            q.EnqueuePrerequisite("c");
            q.EnqueueReady("c");
            Assert.Equal(4, q.Count);
            Assert.Equal("c b d a", Drain(q));
        }

        [Fact]
        public void PreparationQueue_CopiesFollowTakeOrderUnstartedSkipsCompleted()
        {
            var q = new PreparationQueue<string>();
            q.Enqueue("n1");
            q.Enqueue("n2");
            q.Enqueue("u", true);
            q.EnqueueReady("r");
            q.EnqueuePrerequisite("p");
            var list = new List<string>();
            // Each copy replaces the list's contents and follows the take order. CopyUnstarted
            // leaves out the ready item r.
            q.CopyUpcoming(list, 10);
            Assert.Equal("p r u n1 n2", string.Join(" ", list));
            q.CopyUnstarted(list, 10);
            Assert.Equal("p u n1 n2", string.Join(" ", list));
            // The count limit of 2 cuts the copy after p r. The extra 3 in the later call cuts it
            // to three items. Neither kind of copy takes anything, so all 5 items remain.
            q.CopyUpcoming(list, 2);
            Assert.Equal("p r", string.Join(" ", list));
            q.CopyUnstarted(list, 10, 3);
            Assert.Equal("p u n1", string.Join(" ", list));
            Assert.Equal(5, q.Count);
        }

        [Fact]
        public void DeferredPreparation_BoundsWaitingAndWakesFinishedItemsIntoUrgentLane()
        {
            // At most 2 items may wait. Deferring c is refused, while deferring a again is
            // accepted without using room.
            var d = new DeferredPreparation<string>(2);
            Assert.True(d.Defer("a"));
            Assert.True(d.Defer("b"));
            Assert.False(d.Defer("c"));
            Assert.True(d.Defer("a"));
            var q = new PreparationQueue<string>();
            q.Enqueue("n");
            // With the predicate true only for a, it is b that is woken while a keeps waiting. The
            // call with the extra true argument wakes a as well. Both go into the urgent lane
            // ahead of n, in wake order.
            Assert.Equal(1, d.Wake(q, x => x == "a"));
            Assert.True(d.Contains("a"));
            Assert.False(d.Contains("b"));
            Assert.Equal(1, d.Wake(q, x => true, true));
            Assert.Equal(0, d.Count);
            Assert.Equal("b a n", Drain(q));
        }

        [Theory]
        [InlineData(true, 31, true)]
        [InlineData(true, 32, false)]
        [InlineData(false, 23, true)]
        [InlineData(false, 24, false)]
        [InlineData(true, -1, false)]
        public void AsyncPreparation_LookAheadKeepsPrerequisiteReserveUntilZoneReady(bool zoneReady, int pending,
            bool expected)
        {
            // Look-ahead needs fewer than 32 pending items once the zone is ready and fewer than
            // 24 before, which keeps 8 places back until then. A negative count is refused.
            Assert.Equal(expected, AsyncPreparation.CanLookAhead(zoneReady, pending));
        }

        [Fact]
        public void AsyncRetry_BacksOffDoublingFromFiveToThirtyAndOnlyLaterSuccessResets()
        {
            var r = new AsyncRetry();
            double now = 0;
            // Failures at 0, 5, 15, 35 and 65 set delays of 5, 10, 20, 30 and 30, doubling up to a
            // cap of 30. A failure just before RetryAt is not counted.
            foreach (double delay in new[] { 5.0, 10, 20, 30, 30 })
            {
                Assert.False(r.Failed(now - 0.01));
                Assert.True(r.Failed(now));
                Assert.Equal(now + delay, r.RetryAt);
                now += delay;
            }
            // A success at 60 predates the last failure at 65 and leaves the retry at 95, so
            // nothing is due at 94. The success at 70 resets the backoff, so a failure at 80
            // retries at 85, a delay of 5 again.
            r.Succeeded(60);
            Assert.False(r.Due(94));
            r.Succeeded(70);
            Assert.True(r.Failed(80));
            Assert.Equal(85, r.RetryAt);
        }

        [Theory]
        [InlineData(0, false, 874, 0.75, 0.5, false, true)]
        [InlineData(2, false, 0, 1, 1, false, false)]
        [InlineData(2, true, 0, 1, 1, false, true)]
        [InlineData(3, true, 0, 1, 1, false, false)]
        [InlineData(0, false, 875, 1, 1, false, false)]
        [InlineData(0, false, 0, 0.74, 1, false, false)]
        [InlineData(0, false, 0, 1, 0.49, false, false)]
        [InlineData(0, false, 0, 1, 1, true, false)]
        public void NearbyPreparation_StartsOnlyWithFreeSlotRoomIdleAndTime(int dormant, bool reuses, int residents,
            double idle, double remaining, bool busy, bool expected)
        {
            // Starting needs fewer than 2 dormant items (one more is allowed when an item is
            // reused), fewer than 875 residents against 1000, an idle share of at least 0.75, at
            // least 0.5 remaining, and no busy flag.
            Assert.Equal(expected, NearbyPreparation.CanStart(true, dormant, residents, 1000, idle, remaining, busy,
                2, reuses));
        }

        [Theory]
        [InlineData(false, false, 5.9, double.PositiveInfinity, true)]
        [InlineData(false, false, 6.0, double.PositiveInfinity, false)]
        [InlineData(false, false, 29.0, 2.9, true)]
        [InlineData(false, false, 29.0, 3.0, false)]
        [InlineData(false, false, 30.0, 0.0, false)]
        [InlineData(false, false, -1.0, 0.0, false)]
        [InlineData(false, true, 100.0, double.PositiveInfinity, true)]
        [InlineData(true, true, 0.0, 0.0, false)]
        public void NearbyPreparation_KeepsWorkingSixSecondsOrThirtyWhileProgressing(bool intent, bool ready,
            double age, double progressIdle, bool expected)
        {
            // Without intent or readiness, work continues for under 6 s of age, or for under 30 s
            // while progress has been idle for under 3 s. Readiness alone keeps it going; intent
            // together with readiness stops it.
            Assert.Equal(expected, NearbyPreparation.KeepWorking(true, intent, ready, age, progressIdle));
        }

        [Theory]
        [InlineData(true, 4096f, 576f, true)]
        [InlineData(true, 4097f, 0f, false)]
        [InlineData(true, 0f, 577f, false)]
        [InlineData(true, -1f, 0f, false)]
        [InlineData(false, 0f, 0f, false)]
        public void OnwardPreparation_RootWithin64AndExitWithin24OfDistinctSource(bool distinct, float playerSq,
            float exitSq, bool expected)
        {
            // The squared distances must be at most 4096 (64²) to the player and 576 (24²) to the
            // exit, with a distinct source. A negative player distance is refused.
            Assert.Equal(expected, OnwardPreparation.Reachable(true, distinct, playerSq, exitSq));
        }

        [Fact]
        public void LifecycleQueue_BoundedFifoWithDuplicateSuppression()
        {
            // At most 2 items are held. Re-adding a held item succeeds without using room. null
            // and any add beyond 2 are refused, and a second Remove of the same item fails.
            var q = new LifecycleQueue<string>(2);
            Assert.True(q.Enqueue("a"));
            Assert.True(q.Enqueue("b"));
            Assert.True(q.Enqueue("a"));
            Assert.False(q.Enqueue("c"));
            Assert.False(q.Enqueue(null));
            Assert.True(q.Remove("a"));
            Assert.False(q.Remove("a"));
            Assert.True(q.Enqueue("c"));
            Assert.False(q.Enqueue("a"));
            string item;
            Assert.True(q.TryTake(out item));
            Assert.Equal("b", item);
            Assert.True(q.TryTake(out item));
            Assert.Equal("c", item);
            Assert.False(q.TryTake(out item));
        }

        [Fact]
        public void ArrivalOrder_HigherPriorityThenNearerThenInsertion()
        {
            var o = new ArrivalOrder<string>();
            void Add(string item, int priority, float distance) => o.Add(item, priority, distance);
            var output = new List<string>();
            void Write() => o.Write(output);
            var ties = new List<string>();
            // Twenty-four items with equal priority and distance check that ties keep their
            // insertion order.
            for (int i = 0; i < 24; i++)
            {
                Add("t" + i, 1, 10f);
                ties.Add("t" + i);
            }
            Add("far-low", 0, 50f);
            Add("near-low", 0, 5f);
            Add("far-high", 2, 80f);
            Add("near-mid", 1, 3f);
            // Higher priority comes first, then nearer distance. Write also empties the order, so
            // a second Write outputs nothing.
            Write();
            Assert.Equal("far-high near-mid " + string.Join(" ", ties) + " near-low far-low", string.Join(" ", output));
            Write();
            Assert.Empty(output);
        }

        [Theory]
        [InlineData(6, true, 10.0, 1.0, 12)]
        [InlineData(16, true, 10.0, 1.0, 24)]
        [InlineData(6, false, 10.0, 1.0, 6)]
        [InlineData(6, true, 10.0, 0.9, 6)]
        [InlineData(6, true, 16.0, 5.0, 6)]
        [InlineData(0, true, 10.0, 1.0, 0)]
        public void LoadingProgress_DoublesCreationsUpTo24OnlyWithFullAllowance(int configured, bool adaptive,
            double frameMs, double remaining, int expected)
        {
            // The configured count doubles, up to 24, only with the adaptive flag, a 10 ms frame
            // and a remaining allowance of at least 1. A 16 ms frame or 0.9 remaining keeps the
            // configured count, and 0 stays 0.
            Assert.Equal(expected, LoadingProgress.CreationLimit(configured, adaptive, frameMs, 10, 60, remaining));
        }
    }
}
