/*
 * Checks the manifest delta helpers and the ownership-baseline rules through their boolean
 * results. Build turns a before and an after list into removed keys and new-or-changed items, and
 * Apply rebuilds a manifest from them. The tests pin the limits: 128 removed-plus-changed entries
 * per delta and 16384 items per manifest. The last two tests cover the reply-queue budget and the
 * revision checks that decide whether an owner reply is sent or applied.
 */
using System.Collections.Generic;
using System.Linq;
using InstaPort.Core;
using Xunit;
using Item = (int Key, string Value);

namespace InstaPort.Tests
{
    public class ManifestDeltaTests
    {
        /// <summary>
        /// Baseline manifest of three items with keys 1 to 3, shared by the Build and Apply tests.
        /// </summary>
        static readonly Item[] Before = { (1, "a"), (2, "b"), (3, "c") };

        /// <summary>
        /// Items are keyed by Key, and two items with the same key count as unchanged when their
        /// Values are equal.
        /// </summary>
        static bool Build(IReadOnlyList<Item> before, IReadOnlyList<Item> after, List<int> removed, List<Item> changed)
            => ManifestDelta.Build(before, after, x => x.Key, (x, y) => x.Value == y.Value, removed, changed);

        /// <summary>
        /// Makes consecutive keys all valued "n", so Items(1000, 3) gives keys 1000, 1001 and 1002.
        /// </summary>
        static Item[] Items(int from, int count) => Enumerable.Range(from, count).Select(k => (k, "n")).ToArray();

        [Fact]
        public void Build_ListsRemovedAndNewOrChanged_ApplyRebuildsAfter_DuplicateKeysRejected()
        {
            // Against Before, key 1 is dropped, key 2 is kept as is, key 3 changes from "c" to "C"
            // and key 4 is new.
            Item[] after = { (2, "b"), (3, "C"), (4, "d") };
            // The list starts with 99, so the next asserts show that Build clears the output lists
            // instead of appending to them.
            var removed = new List<int> { 99 };
            var changed = new List<Item>();
            Assert.True(Build(Before, after, removed, changed));
            Assert.Equal(new[] { 1 }, removed);
            // Only new versions are listed; the unchanged (2, "b") is left out.
            Assert.Equal(new Item[] { (3, "C"), (4, "d") }, changed);
            Item[] result;
            // The total passed is the expected size of the rebuilt manifest, here the three items
            // of after.
            Assert.True(ManifestDelta.Apply(Before, removed, changed, 3, x => x.Key, out result));
            // Sorting first means the test checks the contents of Apply's result but not their
            // order.
            Assert.Equal(after, result.OrderBy(x => x.Key));
            // A repeated key in either the before or the after list makes Build fail.
            Item[] dup = { (1, "a"), (1, "b") };
            Assert.False(Build(dup, after, removed, changed));
            Assert.False(Build(Before, dup, removed, changed));
        }

        [Theory]
        [InlineData(128, 0, true)]
        [InlineData(129, 0, false)]
        [InlineData(100, 28, true)]
        [InlineData(100, 29, false)]
        public void Build_AllowsAtMost128RemovedPlusChanged(int added, int dropped, bool expected)
        {
            // Before holds the dropped keys from 1000 up and after holds the added keys from 0 up,
            // so every item is either removed or changed; 100 + 28 = 128 passes and 100 + 29
            // fails.
            Assert.Equal(expected, Build(Items(1000, dropped), Items(0, added), new List<int>(), new List<Item>()));
        }

        [Theory]
        [InlineData(new[] { 1 }, new[] { 2, 4 }, 3, true)]
        [InlineData(new[] { 9 }, new int[0], 3, false)]
        [InlineData(new[] { 1, 1 }, new int[0], 2, false)]
        [InlineData(new[] { 1 }, new[] { 1 }, 3, false)]
        [InlineData(new int[0], new[] { 4, 4 }, 4, false)]
        [InlineData(new[] { 1 }, new int[0], 3, false)]
        [InlineData(new[] { 1, 2, 3 }, new int[0], 0, false)]
        public void Apply_RejectsInconsistentDelta(int[] removed, int[] changed, int total, bool expected)
        {
            Item[] result;
            // Reading the rows: removing 1 and changing 2 and 4 leaves {2, 3, 4}, which matches 3.
            // The failing rows are an unknown key, a duplicate removal, a key both removed and
            // changed, a duplicate change, a count mismatch (2 left, 3 claimed) and a delta that
            // empties the manifest, even with total 0.
            Assert.Equal(expected, ManifestDelta.Apply(Before, removed, changed.Select(k => (Item)(k, "n")).ToArray(),
                total, x => x.Key, out result));
            // The result is non-null exactly when Apply succeeds.
            Assert.Equal(expected, result != null);
        }

        [Theory]
        [InlineData(16384, true)]
        [InlineData(16385, false)]
        public void Apply_CapsManifestAt16384Items(int total, bool expected)
        {
            Item[] result;
            // Total minus one existing items plus one new key gives exactly the total, so the cap
            // is tested alone with a one-entry delta.
            Assert.Equal(expected, ManifestDelta.Apply(Items(0, total - 1), new int[0], Items(total - 1, 1), total,
                x => x.Key, out result));
        }

        [Theory]
        [InlineData(9680, 256, true)]
        [InlineData(9681, 256, false)]
        [InlineData(16336, 0, true)]
        [InlineData(0, 257, false)]
        [InlineData(-1, 0, false)]
        public void OwnershipBaseline_ReplyQueueStaysWithin16KiB(int queued, int count, bool expected)
        {
            // 9680 queued with 256 items is the largest backlog accepted and 9681 is refused; with
            // no items 16336 still fits, while 257 items or a negative backlog is refused
            // outright.
            Assert.Equal(expected, OwnershipBaseline.CanQueueReply(queued, count));
        }

        [Fact]
        public void OwnershipBaseline_OnlyStrictlyNewerOwnerOfSameDataIsRepliedAndApplied()
        {
            // The first and third arguments must match, and the second must be strictly greater
            // than the fourth; an equal value, as in the next line, is refused.
            Assert.True(OwnershipBaseline.CanReply(5, 3, 5, 2));
            Assert.False(OwnershipBaseline.CanReply(5, 3, 5, 3));
            Assert.False(OwnershipBaseline.CanReply(6, 3, 5, 2));
            // The flag must be true, the second and third values must both be 5, and the sixth (3)
            // must exceed the fourth (2); each line below breaks one of these.
            Assert.True(OwnershipBaseline.CanApply(true, 5, 5, 2, 5, 3));
            Assert.False(OwnershipBaseline.CanApply(false, 5, 5, 2, 5, 3));
            Assert.False(OwnershipBaseline.CanApply(true, 4, 5, 2, 5, 3));
            Assert.False(OwnershipBaseline.CanApply(true, 5, 4, 2, 5, 3));
            Assert.False(OwnershipBaseline.CanApply(true, 5, 5, 3, 5, 3));
        }
    }
}
