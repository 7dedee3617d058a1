/*
 * Pins down the time, capacity and identity rules of DestinationResidency, a capacity-bounded
 * cache whose entries are stored as verified or partial with a zone and a timestamp. A verified
 * entry lives 300 s and a partial one 10 s. Renewal, eviction, neighbouring-zone leases and Take
 * all read that same stored state. The other tests cover ReturnRetirement, which evicts residents
 * to free unleased sectors, the LocationPrunePlan hierarchy pruner, and the quarter-second release
 * of DistantTreeAdmission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InstaPort.Core;
using Xunit;

namespace InstaPort.Tests
{
    public class ResidencyAndRetirementTests
    {
        /// <summary>
        /// Version serves as the identity witness; changing it makes a stored entry count as gone.
        /// </summary>
        sealed class Destination { public int Version = 1; }

        [Fact]
        public void Residency_VerifiedLastsFiveMinutesPartialTenSeconds()
        {
            var c = new DestinationResidency<string>(capacity: 2);
            Assert.True(c.Store("v", 0, 0, 100, true));
            Assert.True(c.Store("p", 1, 1, 100, false));
            // An entry stored at 100 is not resident at 99, before its store time.
            Assert.False(c.Contains("v", 99));
            Assert.True(c.IsVerified("v", 399.9));
            // Verified: stored at 100, resident to 399.9, gone at 400 (300 s, end excluded).
            // Partial: stored at 100, gone at 110.
            Assert.False(c.Contains("v", 400));
            Assert.True(c.Contains("p", 109.9));
            Assert.False(c.IsVerified("p", 105));
            Assert.False(c.Contains("p", 110));
            // A negative time is refused, and so is any store into a cache with capacity 0.
            Assert.False(c.Store("x", 0, 0, -1, true));
            Assert.False(new DestinationResidency<string>(capacity: 0).Store("x", 0, 0, 1, true));
        }

        [Fact]
        public void Residency_WhenFullEvictsPartialFirstThenOldestAndNeverPartialOverVerified()
        {
            var c = new DestinationResidency<string>(capacity: 2);
            string evicted;
            c.Store("a", 0, 0, 0, true);
            c.Store("b", 0, 0, 1, false);
            // With a verified a and a partial b filling capacity 2, storing verified c evicts b,
            // the partial entry, first.
            Assert.True(c.Store("c", 0, 0, 2, true, out evicted));
            Assert.Equal("b", evicted);
            // Both residents are now verified, so partial d is refused and nothing is evicted.
            Assert.False(c.Store("d", 0, 0, 3, false, out evicted));
            Assert.Null(evicted);
            // Verified e evicts a, the older of the two verified entries (stored at 0, versus c at
            // 2).
            Assert.True(c.Store("e", 0, 0, 4, true, out evicted));
            Assert.Equal("a", evicted);
            Assert.True(c.Contains("c", 5) && c.Contains("e", 5));
        }

        [Fact]
        public void Residency_RenewsOnlyInSecondHalfAndPartialAtMostThirtySecondsFromUse()
        {
            var c = new DestinationResidency<string>(capacity: 2);
            c.Store("v", 0, 0, 0, true);
            // Verified stored at 0 with expiry 300: renewal is refused at 149, allowed at 150
            // (second half of its life), and moves expiry to 150 + 300 = 450.
            Assert.False(c.RenewNearby("v", 149));
            Assert.True(c.RenewNearby("v", 150));
            Assert.True(c.Contains("v", 449.9));
            Assert.False(c.Contains("v", 450));

            c.Store("p", 0, 0, 0, false);
            // Partial stored at 0: renewing at 5, 10, 15 and 20 pushes expiry to 15, 20, 25 and
            // 30; at 4 it is too early, and at 25 expiry would pass 30 s from the store, so it is
            // refused.
            Assert.False(c.RenewNearby("p", 4));
            foreach (double now in new[] { 5.0, 10, 15, 20 })
                Assert.True(c.RenewNearby("p", now));
            Assert.False(c.RenewNearby("p", 25));
            Assert.True(c.Contains("p", 29.9));
            Assert.False(c.Contains("p", 30));
        }

        [Fact]
        public void Residency_LeasesNeighbouringZonesUntilExpiryOrTake()
        {
            var c = new DestinationResidency<string>(capacity: 2);
            c.Store("a", 5, -3, 0, true);
            // Zone (5,-3) leases every zone within one step on each axis, diagonals included, so
            // (4,-4) and (6,-2) hold but (7,-3) and (5,-5) do not.
            Assert.True(c.ContainsZone(4, -4, 1));
            Assert.True(c.ContainsZone(6, -2, 1));
            Assert.False(c.ContainsZone(7, -3, 1));
            Assert.False(c.ContainsZone(5, -5, 1));
            // At 300 the verified entry stored at 0 has expired, so its lease is gone too.
            Assert.False(c.ContainsZone(5, -3, 300));
            bool verified;
            // Take reports whether the entry was verified and removes it along with its zone
            // lease, so a second Take fails.
            Assert.True(c.Take("a", 1, out verified));
            Assert.True(verified);
            Assert.False(c.ContainsZone(5, -3, 1));
            Assert.False(c.Take("a", 1, out verified));
        }

        [Fact]
        public void Residency_EntryWhoseIdentityWitnessChangedIsNotResident()
        {
            var d = new Destination();
            // Keys are matched by reference, and the witness function reads Version.
            var c = new DestinationResidency<Destination>(ReferenceIdentity<Destination>.Instance, 2, x => x.Version);
            c.Store(d, 0, 0, 0, true);
            Assert.True(c.Contains(d, 1));
            d.Version = 2;
            Assert.False(c.Contains(d, 1));
            Assert.False(c.ContainsZone(0, 0, 1));
            // Prune removes the one entry whose witness changed, and returns the count 1.
            Assert.Equal(1, c.Prune(1));
        }

        /// <summary>
        /// Resident a (sector 0,0, stored 0) and b (10,20, stored 1). Sector (1,-1) lies within a's
        /// lease and (20,20) is unleased, so 10 units are free at once. A need of 60 retires a,
        /// freeing 100 + 5 for 115 in total. A need of 1000 also retires b, adding 50 for 165.
        /// </summary>
        [Theory]
        [InlineData(0, 0, "")]
        [InlineData(10, 10, "")]
        [InlineData(60, 115, "a")]
        [InlineData(1000, 165, "a b")]
        public void ReturnRetirement_EvictsOldestUntilUnleasedSectorsCoverNeed(long needed, long total, string retired)
        {
            var c = new DestinationResidency<string>(capacity: 3);
            c.Store("a", 0, 0, 0, true);
            c.Store("b", 10, 20, 1, true);
            var sectors = new Dictionary<int, int> {
                [SectorKey.Pack(0, 0)] = 100, [SectorKey.Pack(1, -1)] = 5,
                [SectorKey.Pack(10, 20)] = 50, [SectorKey.Pack(20, 20)] = 10 };
            // The list starts with "stale"; the expected output shows Choose clears it before
            // listing the retired keys.
            var list = new List<string> { "stale" };
            Assert.Equal(total, ReturnRetirement.Choose(c, sectors, needed, 2, list));
            Assert.Equal(retired, string.Join(" ", list));
        }

        static bool[] Prune(int[] parents, bool[] candidates, Func<int, IEnumerable<int>> references)
            => LocationPrunePlan.Create(parents, candidates, references);

        static IEnumerable<int> References(int node, bool chained)
        {
            if (node == 5) return new[] { -1, 2 };
            if (node == 1 && chained) return new[] { 4 };
            return new int[0];
        }

        [Theory]
        [InlineData(false, "3 4")]
        [InlineData(true, "")]
        public void LocationPrunePlan_ReferencedMemberRestoresItsWholeGroup(bool chained, string pruned)
        {
            // Node 0 is the root; 1, 3 and 5 are its children, 2 sits under 1 and 4 under 3. Nodes
            // 1 to 3 are candidates. Node 5 references 2 (its -1 is accepted), so group 1-2 is
            // kept and 3 with its child 4 is pruned. With chaining, 1 also references 4, which
            // keeps 3-4 as well.
            int[] parents = { -1, 0, 1, 0, 3, 0 };
            bool[] candidates = { false, true, true, true, false, false };
            bool[] plan = Prune(parents, candidates, n => References(n, chained));
            Assert.Equal(pruned, string.Join(" ", Enumerable.Range(0, plan.Length).Where(i => plan[i])));
        }

        [Theory]
        [InlineData(new[] { -1, 0 }, new[] { true, false }, 0, "invalid_root")]
        [InlineData(new[] { 0, 0 }, new[] { false, false }, 0, "invalid_root")]
        [InlineData(new[] { -1, 1 }, new[] { false, false }, 0, "invalid_parent_order")]
        [InlineData(new[] { -1, 0 }, new[] { false, true }, 2, "invalid_reference")]
        public void LocationPrunePlan_RejectsMalformedHierarchy(int[] parents, bool[] candidates, int reference,
            string message)
        {
            var e = Assert.Throws<ArgumentException>(() =>
                Prune(parents, candidates, n => new[] { reference }));
            Assert.Equal(message, e.Message);
        }

        [Fact]
        public void DistantTreeAdmission_DefersForegroundFramesReleasingOneEveryQuarterSecond()
        {
            var a = new DistantTreeAdmission();
            // Frames 1 and 2 are deferred. At 0.25 frame 3 is released, and it stays released when
            // asked again in the same frame. Frame 4 at 0.3 is deferred, and frame 5 is released
            // at 0.5, a quarter second after the last release.
            Assert.True(a.Defer(1, 0, true));
            Assert.True(a.Defer(2, 0.1, true));
            Assert.False(a.Defer(3, 0.25, true));
            Assert.False(a.Defer(3, 0.26, true));
            Assert.True(a.Defer(4, 0.3, true));
            Assert.False(a.Defer(5, 0.5, true));
            // A non-foreground frame is not deferred, and it restarts the pacing: frame 7 at 0.8
            // is deferred, and release waits until 1.05.
            Assert.False(a.Defer(6, 0.8, false));
            Assert.True(a.Defer(7, 0.8, true));
            Assert.False(a.Defer(8, 1.05, true));
            // Time going back to 0.2 restarts the clock too: frame 9 is deferred and release comes
            // at 0.45.
            Assert.True(a.Defer(9, 0.2, true));
            Assert.False(a.Defer(10, 0.45, true));
            // The last argument passes at 256 and fails at 256.01.
            Assert.True(DistantTreeAdmission.Foreground(true, true, false, false, false, 256));
            Assert.False(DistantTreeAdmission.Foreground(true, true, false, false, false, 256.01));
        }
    }
}
