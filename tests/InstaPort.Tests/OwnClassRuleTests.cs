/*
 * Checks the rules of the plug-in's small helper classes by calling them directly with boundary
 * inputs and comparing the results with fixed expectations. The login test is the exception: it
 * loads the plug-in into a running world through PluginWorld and reads a private static field by
 * reflection. The ordering test also uses reflection, to take the game's own private comparer as
 * the source of the expected order. StructuralReadiness, BaseJoinWindow and TemporarySetting keep
 * state, so within those tests each assertion depends on every call made before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using InstaPort.Core;
using UnityEngine;
using Xunit;

namespace InstaPort.Tests
{
    // The rules the plug-in's own helper classes give their callers.
    public class OwnClassRuleTests
    {
        [Fact]
        public void LoginPopulation_AcceptsOnlyTheCurrentRequestsTokenAndSector()
        {
            var at = new Vector3(10f, 0f, 10f);
            // The game waits with no player to spawn: the first spawn goes on.
            using var w = new PluginWorld(world => { Game.instance.m_playerPrefab = null; ZNet.instance.SetReferencePosition(at); });
            // The current request number is private, so the test reads the static field directly
            // and compares it before and after a move.
            FieldInfo field = typeof(LoginPopulation).GetField("token", BindingFlags.NonPublic | BindingFlags.Static);
            // Sixty frames give the game's first spawn time to issue a login request, after which
            // the token must be above zero.
            w.Frames(60);
            int token = (int)field.GetValue(null);
            Vector2s sector = ZoneSystem.GetZone(at);
            Assert.True(token > 0, "no login request during the first spawn");
            // Accepts needs both parts to match: a token one higher, or the sector one step along
            // x, is refused on its own.
            Assert.True(LoginPopulation.Accepts(token, sector));
            Assert.False(LoginPopulation.Accepts(token + 1, sector));
            Assert.False(LoginPopulation.Accepts(token, new Vector2s(sector.x + 1, sector.y)));

            // Moving the reference point 200 m along x and running more frames makes the plug-in
            // issue a new request.
            ZNet.instance.SetReferencePosition(at + new Vector3(200f, 0f, 0f));
            w.Frames(60);
            int next = (int)field.GetValue(null);
            Vector2s moved = ZoneSystem.GetZone(at + new Vector3(200f, 0f, 0f));
            Assert.NotEqual(token, next);
            // Once a newer token exists, the old pair is refused even with its own sector, so only
            // the latest request is accepted.
            Assert.False(LoginPopulation.Accepts(token, sector));
            Assert.True(LoginPopulation.Accepts(next, moved));
        }

        [Fact]
        public void StreamLimits_LowerCapHolds_PacketsGrowOnlyIntoQueueRoom_BurstFollowsForegroundBacklog()
        {
            // Negotiate keeps the lower of the two values in either argument order. These cases
            // also raise 50 to 200 and hold 90000 against 100000 down to 16384, so the result
            // stays between 200 and 16384.
            Assert.Equal(3000, StreamLimits.Negotiate(5000, 3000));
            Assert.Equal(3000, StreamLimits.Negotiate(3000, 5000));
            Assert.Equal(200, StreamLimits.Negotiate(50, 3000));
            Assert.Equal(16384, StreamLimits.Negotiate(90000, 100000));
            // With growth off, the ceiling is the base size. With growth on and nothing queued, it
            // is 4 × 10240 = 40960.
            Assert.Equal(10240, StreamLimits.PacketCeiling(10240, 0, false));
            Assert.Equal(40960, StreamLimits.PacketCeiling(10240, 0, true));
            // Here 131072 is the queue's size and the second argument is what is already queued.
            // 131072 − 20000 queued leaves 20000 of room, so the packet grows only to 20000.
            Assert.Equal(20000, StreamLimits.PacketCeiling(10240, 131072 - 20000, true));
            // When the room, here 4000, is below the base, the ceiling falls back to the base size
            // 10240 and never below it. A full queue gives the same result.
            Assert.Equal(10240, StreamLimits.PacketCeiling(10240, 131072 - 4000, true));
            Assert.Equal(10240, StreamLimits.PacketCeiling(10240, 131072, true));
            // The burst is 128 with only the second flag set, 256 with only the first, and 512
            // with both.
            Assert.Equal(128, StreamLimits.PreparationBurst(false, true));
            Assert.Equal(256, StreamLimits.PreparationBurst(true, false));
            Assert.Equal(512, StreamLimits.PreparationBurst(true, true));
        }

        [Fact]
        public void SpawnQueueOrder_OrdersAsTheGamesComparer_RefusesWhatItCannotOrder()
        {
            // The game's ZDOCompare is private and static, so it is bound through reflection into
            // a Comparison<ZDO>. The expected order then comes from the game's own rule.
            var compare = (Comparison<ZDO>)Delegate.CreateDelegate(typeof(Comparison<ZDO>),
                typeof(ZNetScene).GetMethod("ZDOCompare", BindingFlags.NonPublic | BindingFlags.Static));
            Func<ZDO, int> type = z => (int)z.Type;
            Func<ZDO, float> distance = z => z.m_tempSortValue;
            // A fixed seed of 7 makes every run build the same lists.
            var random = new System.Random(7);
            // Both signed zeros, both infinities, a tiny value and a huge negative value go into
            // every 50th item, cycling through this array.
            float[] special = { 0f, -0f, -1.5f, float.PositiveInfinity, float.NegativeInfinity, 1e-30f, -1e30f };
            // Types are drawn from 0 to 3. Other values are (r − 0.3) × 4000, which lies in
            // [−1200, 2800). For two items in three this is scaled by 0.001 to [−1.2, 2.8), which
            // gives many close values and negatives.
            List<ZDO> Make(int n) => Enumerable.Range(0, n).Select(i => new ZDO
            {
                Type = (ZDO.ObjectType)random.Next(4),
                m_tempSortValue = i % 50 == 0 ? special[i / 50 % special.Length] : (float)((random.NextDouble() - 0.3) * 4000 * (i % 3 == 0 ? 1 : 0.001))
            }).ToList();
            // A single instance is reused for every call below, including the refused ones.
            var order = new SpawnQueueOrder<ZDO>();
            // 512 is the smallest size that is ordered: the list of 511 below is refused.
            foreach (int n in new[] { 700, 3000, 512 })
            {
                List<ZDO> list = Make(n), expected = new List<ZDO>(list);
                expected.Sort(compare);
                Assert.True(order.TryOrder(list, type, distance));
                // List.Sort is not stable, so items with equal keys may differ in position. The
                // order is therefore compared by (type, value) pairs, and the next line checks
                // that the same objects are present.
                Assert.Equal(expected.Select(z => (z.Type, z.m_tempSortValue)), list.Select(z => (z.Type, z.m_tempSortValue)));
                Assert.Equal(expected.ToHashSet(), list.ToHashSet());
            }
            List<ZDO> small = Make(511);
            Assert.False(order.TryOrder(small, type, distance));
            // Each spoiler breaks item 300 in one way: a NaN distance, a null entry, or a type of
            // 300, outside the values drawn above.
            foreach (Action<List<ZDO>> spoil in new Action<List<ZDO>>[] { l => l[300].m_tempSortValue = float.NaN, l => l[300] = null, l => l[300].Type = (ZDO.ObjectType)300 })
            {
                List<ZDO> list = Make(600); spoil(list);
                // The copy taken before the call proves that a refused call leaves every element
                // in its original place.
                var before = list.ToArray();
                Assert.False(order.TryOrder(list, type, distance));
                Assert.Equal(before, list);
            }
        }

        [Fact]
        public void StructuralReadiness_ReleasesOnlyOnFreshProbe_AfterGraceForStandingPieces()
        {
            // The constructor's time of 10 starts the first activation; a probe is due at once and
            // the reason reads unprobed.
            var s = new StructuralReadiness(10f);
            Assert.True(s.ProbeDue(10f));
            Assert.Equal("unprobed", s.Reason(10f, true));
            // An observation stamped 9.9 predates the activation at 10, so it does not complete
            // readiness.
            s.Observe(10.1f, true, 9.9);
            Assert.False(s.Complete);
            Assert.Equal("not_ready", s.Reason(10.1f, true));
            // After the observation at 10.1, the next probe is not due at 10.2 but is due at
            // 10.35.
            Assert.False(s.ProbeDue(10.2f));
            Assert.True(s.ProbeDue(10.35f));
            // A stamp of 10.4, after the activation, completes readiness and stops further probes.
            s.Observe(10.4f, true, 10.4f);
            Assert.True(s.Complete);
            Assert.False(s.ProbeDue(11f));
            // Without the second argument set, release waits out a grace period of about 30 s from
            // activation. At 10.5 it is refused; at 40, which is 10 + 30, it is allowed.
            Assert.False(s.Allow(10.5f, false));
            Assert.Equal("activation_grace", s.Reason(10.5f, false));
            Assert.True(s.Allow(10.5f, true));
            Assert.True(s.Allow(40f, false));
            // Invalidate changes Generation and drops completion, so even a call with the second
            // argument set is refused until a new probe completes.
            int generation = s.Generation;
            s.Invalidate();
            Assert.NotEqual(generation, s.Generation);
            Assert.False(s.Allow(40f, true));
            // A negative probe result neither completes readiness nor makes the next probe due 0.1
            // s later. Only Invalidate makes a probe due again at once.
            s.Observe(40f, false, 40f);
            Assert.False(s.ProbeDue(40.1f));
            Assert.False(s.Allow(1000f, false));
            s.Invalidate();
            Assert.True(s.ProbeDue(40.1f));
            // Activate restarts the grace period: after Activate(50), 79 is refused and 80.1 is
            // allowed.
            s.Activate(50f);
            s.Observe(50.1f, true, 50.1f);
            Assert.False(s.Allow(79f, false));
            Assert.True(s.Allow(80.1f, false));
        }

        [Fact]
        public void TerrainBatchPolicy_OnlyLoadingDelayedMeshedTilesAwayFromPlayer_EdgeDistanceToTile()
        {
            // This is the squared distance from the point to a square of half-size 32 centred on
            // the origin. (−20, 31) lies inside, giving 0; (−40, 0) is 8 past the edge, giving 64;
            // (35, −36) is (3, 4) past the corner, giving 9 + 16 = 25.
            Assert.Equal(0d, TerrainBatchPolicy.EdgeDistanceSquared(-20f, 31f, 32d));
            Assert.Equal(64d, TerrainBatchPolicy.EdgeDistanceSquared(-40f, 0f, 32d));
            Assert.Equal(25d, TerrainBatchPolicy.EdgeDistanceSquared(35f, -36f, 32d));
            // Batching needs the first flag true, a count above zero, the third flag true, and the
            // last two flags false. Each case below flips one of these.
            Assert.True(TerrainBatchPolicy.CanBatch(true, 1, true, false, false));
            Assert.False(TerrainBatchPolicy.CanBatch(false, 1, true, false, false));
            Assert.False(TerrainBatchPolicy.CanBatch(true, 0, true, false, false));
            Assert.False(TerrainBatchPolicy.CanBatch(true, 1, false, false, false));
            Assert.False(TerrainBatchPolicy.CanBatch(true, 1, true, true, false));
            Assert.False(TerrainBatchPolicy.CanBatch(true, 1, true, false, true));
        }

        [Fact]
        public void WorldPreparation_StagingCaps_BonusPaidByConsumedClones_UnusedClonesRetire()
        {
            // Staging is allowed only while the first count is below 16 and the second is below 4.
            Assert.True(WorldPreparation.CanStage(15, 3));
            Assert.False(WorldPreparation.CanStage(16, 0));
            Assert.False(WorldPreparation.CanStage(0, 4));
            Assert.True(WorldPreparation.CanStageDistant(3));
            Assert.False(WorldPreparation.CanStageDistant(4));
            Assert.True(WorldPreparation.CanStageDuringPortal(true, 3, 0));
            Assert.False(WorldPreparation.CanStageDuringPortal(false, 0, 0));
            Assert.False(WorldPreparation.CanStageDuringPortal(true, 4, 0));
            Assert.False(WorldPreparation.CanStageDuringPortal(true, 0, 1));
            // The cases give a bonus equal to the second argument, capped so that 10 rises to at
            // most 14. There is no bonus when the second argument is 0, when the third reaches the
            // fourth (5 against 5), or for (0, 0.1).
            Assert.Equal(12, WorldPreparation.CreationLimit(10, 2, 1, 5));
            Assert.Equal(14, WorldPreparation.CreationLimit(10, 9, 1, 5));
            Assert.Equal(10, WorldPreparation.CreationLimit(10, 0, 1, 5));
            Assert.Equal(10, WorldPreparation.CreationLimit(10, 2, 5, 5));
            Assert.Equal(10, WorldPreparation.CreationLimit(10, 2, 0, 0.1));
            // Retiring needs both flags and a time of at least 4; 3.9 is refused.
            Assert.True(WorldPreparation.RetireUnused(true, true, 4f));
            Assert.False(WorldPreparation.RetireUnused(true, true, 3.9f));
            Assert.False(WorldPreparation.RetireUnused(false, true, 10f));
            Assert.False(WorldPreparation.RetireUnused(true, false, 10f));
        }

        [Fact]
        public void TerrainWorkerSchedule_SkipsSleepOnlyForQueuedDemandWithinFrameBudget()
        {
            // 33.3 ms fits within a 30 fps frame, since 1000 / 30 ≈ 33.33. 33.4 ms does not. A
            // frame time of 0 is treated as having no headroom.
            Assert.True(TerrainWorkerSchedule.HasHeadroom(33.3, 30f));
            Assert.False(TerrainWorkerSchedule.HasHeadroom(33.4, 30f));
            Assert.False(TerrainWorkerSchedule.HasHeadroom(0, 30f));
            // The configured sleep of 10 is skipped only when the first flag is true, the second
            // is false and the last count is above zero. Each other case keeps 10.
            Assert.Equal(0, TerrainWorkerSchedule.Delay(10, true, false, 3));
            Assert.Equal(10, TerrainWorkerSchedule.Delay(10, true, true, 3));
            Assert.Equal(10, TerrainWorkerSchedule.Delay(10, true, false, 0));
            Assert.Equal(10, TerrainWorkerSchedule.Delay(10, false, false, 3));
        }

        [Fact]
        public void TemporarySetting_LowersOnlyWhenAllowed_NeverAboveRestore_KeepsExternalChange()
        {
            // The calls below form one sequence on a single instance. Lowering Normal to Low sets
            // Normal as the restore value. Later targets are capped at it, so High gives Normal.
            // Passing false for the first argument restores Normal. After that, a Low value that
            // was not set by the instance is kept. When a value it had lowered is found changed
            // (Low changed to Normal), that change is kept and later restores do not return to
            // High.
            var l = new TemporarySetting<ThreadPriority>();
            Assert.Equal(ThreadPriority.Low, l.Adjust(true, ThreadPriority.Normal, ThreadPriority.Low, true));
            Assert.Equal(ThreadPriority.BelowNormal, l.Adjust(true, ThreadPriority.Low, ThreadPriority.BelowNormal, false));
            Assert.Equal(ThreadPriority.Normal, l.Adjust(true, ThreadPriority.BelowNormal, ThreadPriority.High, false));
            Assert.Equal(ThreadPriority.BelowNormal, l.Adjust(true, ThreadPriority.Normal, ThreadPriority.BelowNormal, false));
            Assert.Equal(ThreadPriority.Normal, l.Adjust(false, ThreadPriority.BelowNormal, ThreadPriority.Low, false));
            Assert.Equal(ThreadPriority.Low, l.Adjust(true, ThreadPriority.Low, ThreadPriority.BelowNormal, false));
            Assert.Equal(ThreadPriority.Low, l.Adjust(false, ThreadPriority.Low, ThreadPriority.Low, false));
            Assert.Equal(ThreadPriority.Low, l.Adjust(true, ThreadPriority.High, ThreadPriority.Low, true));
            Assert.Equal(ThreadPriority.Normal, l.Adjust(true, ThreadPriority.Normal, ThreadPriority.Low, true));
            Assert.Equal(ThreadPriority.Normal, l.Adjust(false, ThreadPriority.Normal, ThreadPriority.Low, false));
            Assert.Equal(ThreadPriority.Low, l.Adjust(true, ThreadPriority.Normal, ThreadPriority.Low, true));
        }

        [Fact]
        public void BaseJoinWindow_YieldsWhileLargeBaseGrowsOrFramesSlow_EndsAfterQuietOrCap()
        {
            var w = new BaseJoinWindow();
            // The first sample only sets a baseline. Growth from 100 to 200 at 1 s, or a 50 ms
            // frame against a 30 ms budget at 1.5 s, makes the window yield.
            Assert.False(w.Sample(0f, 10f, 30f, 100, 1500));
            Assert.True(w.Sample(1f, 10f, 30f, 200, 1500));
            Assert.True(w.YieldOptional);
            Assert.True(w.Sample(1.5f, 50f, 30f, 200, 1500));
            Assert.False(w.Sample(2f, 10f, 30f, 200, 1500));
            Assert.False(w.Sample(3.9f, 10f, 30f, 200, 1500));
            Assert.True(w.Watching);
            // At 4 s, three seconds after the count last grew at 1 s, watching stops. The slow
            // frame at 1.5 s does not extend it. After that, neither growth nor slow frames yield.
            w.Sample(4f, 10f, 30f, 200, 1500);
            Assert.False(w.Watching);
            Assert.False(w.Sample(4.1f, 50f, 30f, 300, 1500));

            w.Reset();
            // With the last argument at 10, neither a slow frame nor growth yields, although the
            // window keeps watching.
            Assert.False(w.Sample(0f, 50f, 30f, 100, 10));
            Assert.False(w.Sample(1f, 50f, 30f, 200, 10));
            Assert.True(w.Watching);
            w.Reset();
            Assert.False(w.Sample(0f, 10f, 30f, 100, 1500));
            // The count grows every 0.5 s, so every sample yields until the 30 s mark. There both
            // watching and the optional yield end although growth continues.
            for (int i = 1; i < 60; i++) Assert.True(w.Sample(i * 0.5f, 10f, 30f, 100 + i, 1500));
            Assert.True(w.Watching);
            Assert.False(w.Sample(30f, 10f, 30f, 500, 1500));
            Assert.False(w.Watching || w.YieldOptional);
        }

        [Fact]
        public void WindowPolygon_ConcaveOutline_ContainsOverlapsEncloses_FromUvInvertsTexturePoint()
        {
            // A U-shaped outline: a bottom bar from y 0 to 3 and two arms, with a notch at x 3 to
            // 7 above y 3.
            float[] xs = { 0, 10, 10, 7, 7, 3, 3, 0 }, ys = { 0, 0, 10, 10, 3, 3, 10, 10 };
            var p = new WindowPolygon(64) { Count = xs.Length };
            for (int i = 0; i < xs.Length; i++) p.Set(i, xs[i], ys[i]);
            Assert.True(p.Contains(5f, 1f));
            Assert.True(p.Contains(1f, 8f));
            Assert.False(p.Contains(5f, 5f));
            Assert.False(p.Contains(11f, 5f));
            // Rectangles are given as min x, min y, max x, max y. The strip from −1 to 11 at y 4
            // to 5 has no corner inside the outline, yet it overlaps because it crosses both arms.
            Assert.False(p.Overlaps(4f, 4f, 6f, 6f));
            Assert.True(p.Overlaps(4f, 2f, 6f, 4f));
            Assert.True(p.Overlaps(-1f, 4f, 11f, 5f));
            Assert.True(p.Overlaps(-1f, -1f, 11f, 11f));
            Assert.False(p.Overlaps(11f, 0f, 12f, 10f));
            // To be enclosed, a rectangle must lie entirely within the outline. Reaching up into
            // the notch, spanning across it, or sitting in it all fail.
            Assert.True(p.Encloses(1f, 1f, 9f, 2f));
            Assert.False(p.Encloses(1f, 1f, 9f, 5f));
            Assert.False(p.Encloses(1f, 4f, 9f, 5f));
            Assert.False(p.Encloses(4f, 4f, 6f, 6f));
            float w = 1.2f, h = 2f, x = 0.4f, y = -1.1f;
            // FromUv inverts u = 0.5 − x / (2w) and v = 0.5 + y / (2h). Here u ≈ 0.3333 and v =
            // 0.225, which give back x = 0.4 and y = −1.1 to four places.
            WindowPolygon.FromUv(.5f - x / (w * 2), .5f + y / (h * 2), w, h, out float lx, out float ly);
            Assert.Equal(x, lx, 4);
            Assert.Equal(y, ly, 4);
        }
    }
}
