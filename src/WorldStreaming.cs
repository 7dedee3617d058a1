/*
 * Hooks native scene object creation through Harmony to time each batch and each creation, and to
 * learn which prefabs are costly (any successful creation of 1 ms or more). It spends the client's
 * spare preparation budget staging upcoming objects through PortalAsync ahead of the native loop.
 * CreateObjects brackets a batch with StartBatch and EndBatch, and the sorted and distant creation
 * hooks track nesting depth and feed their lists into StageNext and CaptureDistant.
 * PrepareExpensive drains the queued candidates one at a time. Tick handles scene changes, pumps
 * async work and terrain look-ahead, and reports every two seconds. Any exception disables staging
 * until Reset, while native creation continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InstaPort;

internal static class WorldStreaming
{
    /// <summary>
    /// Marks when an object was staged and keeps its id, so a later creation is matched only while
    /// the object still carries that id.
    /// </summary>
    private readonly struct StageTiming
    {
        internal readonly ZDOID Id;
        internal readonly float Started;

        internal StageTiming(ZDO z)
        {
            Id = z.m_uid;
            Started = Time.unscaledTime;
        }
    }

    /// <summary>
    /// A queued staging candidate. Id is captured when it is enqueued, so PrepareExpensive can drop
    /// entries whose object id has changed since then. Distant entries come from the distant list
    /// and skip the zone-readiness check.
    /// </summary>
    private readonly struct Candidate
    {
        internal readonly ZDO Data;
        internal readonly ZDOID Id;
        internal readonly bool Distant;

        internal Candidate(ZDO data, bool distant = false)
        {
            Data = data;
            Id = data.m_uid;
            Distant = distant;
        }
    }

    /// <summary>
    /// Keyed by reference identity instead of ZDO equality. The adders cap it at 32 entries, and
    /// Report prunes it.
    /// </summary>
    private static readonly Dictionary<ZDO, StageTiming> timings = new(Core.ReferenceIdentity<ZDO>.Instance);
    private static readonly List<ZDO> expired = new();
    /// <summary>
    /// Prefab hashes whose successful native creation took at least 1 ms. EndCreate caps it at
    /// 2048, and only Reset clears it.
    /// </summary>
    private static readonly HashSet<int> expensivePrefabs = new();
    /// <summary>
    /// Both queues hold at most 16 candidates, a limit enforced by the producers.
    /// </summary>
    private static readonly Queue<Candidate> expensiveUpcoming = new(16);
    private static readonly Queue<Candidate> distantUpcoming = new(16);
    /// <summary>
    /// distantCursor persists between calls, so long distant lists are scanned in rotating windows.
    /// </summary>
    private static int expensiveStaged, distantStaged, distantCursor, distantDepth, distantCreated;
    private static double distantCreateMs;
    private static ZNetScene observedScene;
    private static bool disabled;
    /// <summary>
    /// nativeDepth counts nested CreateObjects calls and sortedDepth counts sorted creation inside
    /// them. batchCreated, consumedThisBatch and nativeSortedLimit reset at the start of each outer
    /// batch.
    /// </summary>
    private static int nativeDepth, sortedDepth, created, batches, staged, stagedCreated, bonusCreated, batchCreated, consumedThisBatch, nativeSortedLimit;
    private static long batchStarted;
    private static int previousTerrainRequests, previousTerrainReady;
    private static double createMs, batchMs, maxCreateMs, stageMs, terrainMs, stageToCreateMs, maxStageToCreateMs;
    private static float nextReport;
    private static string slowestPrefab = "none";
    internal static bool Available = true;
    /// <summary>
    /// Returns false for null, and for any prefab that has not yet been measured as expensive.
    /// </summary>
    internal static bool Expensive(ZDO z) => z != null && expensivePrefabs.Contains(z.GetPrefab());

    /// <summary>
    /// Distant depth is counted only inside a native batch, and EndDistant never takes it below
    /// zero.
    /// </summary>
    internal static void StartDistant() { if (nativeDepth > 0) distantDepth++; }
    internal static void EndDistant() { if (distantDepth > 0) distantDepth--; }

    internal static void CaptureDistant(List<ZDO> objects)
    {
        if (!Active || !Plugin.AsyncPreload.Value || objects == null || objects.Count == 0 || Core.LoadingProgress.LocationTurn(LocationPreparation.HasPendingWork, Time.frameCount)) return;
        long start = Stopwatch.GetTimestamp();
        try
        {
            // Bound the per-frame scan; the cursor restarts whenever the whole
            // list fits into one scan.
            const int maximumScan = 2048, maximumCandidates = 16;
            // Worked case: with 5000 objects, each call scans up to 2048 entries from the saved
            // cursor and wraps to 0 at the end. With 1000 objects, every scan starts at 0.
            if (objects.Count <= maximumScan) distantCursor = 0;
            int count = Math.Min(objects.Count, maximumScan);
            for (int n = 0; n < count && distantUpcoming.Count < maximumCandidates; n++)
            {
                if (distantCursor >= objects.Count) distantCursor = 0;
                ZDO z = objects[distantCursor++];
                // Only uncreated, expensive objects are enqueued, and they are flagged as distant.
                if (z != null && !z.Created && Expensive(z)) distantUpcoming.Enqueue(new(z, true));
            }
        }
        finally { Plugin.Instance?.Client?.SpendPreparation(Elapsed(start)); }
    }

    internal static bool NativePacing => Available && !disabled && Plugin.SmoothWorldLoading.Value && StreamingController.NativePacingActive;

    internal static bool Active => Available && !disabled && (Plugin.Instance?.Running ?? false)
        && Plugin.SmoothWorldLoading.Value && ZNetScene.instance != null && ZNet.instance != null
        && ZoneSystem.instance != null && ZDOMan.instance != null && Player.m_localPlayer != null
        && StreamingController.Active;

    /// <summary>
    /// Wanted only if it is still the manager's live object for its id, is not created, has no
    /// scene instance, and NativeSceneResidency.Keeps accepts it.
    /// </summary>
    internal static bool Wants(ZDO z)
    {
        return Active && z != null && z.m_uid != ZDOID.None && ZDOMan.instance.GetZDO(z.m_uid) == z
            && !z.Created && ZNetScene.instance.FindInstance(z) == null && NativeSceneResidency.Keeps(z);
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds.
    /// </summary>
    private static double Elapsed(long start)
        => (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

    internal static void Tick()
    {
        try
        {
            // A new scene instance discards the previous scene's learned prefabs, counters and
            // staged work.
            if (observedScene != ZNetScene.instance)
            {
                Reset();
                observedScene = ZNetScene.instance;
            }
            if (!Active)
            {
                // While inactive, every call cancels pending world staging and forgets stage
                // timings.
                PortalAsync.CancelWorld();
                timings.Clear();
                return;
            }
            PortalClient client = Plugin.Instance.Client;
            if (client == null) return;
            // Warmup cost is always charged. Under destination priority, or when base joining asks
            // to yield, only reporting continues.
            client.SpendPreparation(PortalAsync.Warmup());
            if (client.DestinationWorkPriority || BaseJoinPacing.YieldOptional)
            {
                if (Time.unscaledTime >= nextReport) Report();
                return;
            }
            if (Plugin.AsyncPreload.Value && client.RemainingSpeculation > .1)
                client.SpendPreparation(PortalAsync.Pump());
            // Terrain look-ahead receives whatever budget remains after the pump.
            double distantAllowance = client.RemainingSpeculation;
            if (distantAllowance > .1)
            {
                WorldTerrainPreparation.Tick(distantAllowance);
                terrainMs += WorldTerrainPreparation.LastCpuMs;
                client.SpendPreparation(WorldTerrainPreparation.LastCpuMs);
            }
            if (Time.unscaledTime >= nextReport) Report();
        }
        catch (Exception ex) { Disable("tick_" + ex.GetType().Name); }
    }

    internal static void StageNext(List<ZDO> sorted, int nativeCreated)
    {
        // Works only inside a native batch, because nativeDepth is zero elsewhere.
        if (!Active || !Plugin.AsyncPreload.Value || sorted == null || nativeDepth == 0) return;
        PortalClient client = Plugin.Instance.Client;
        if (client == null) return;
        bool priority = client.DestinationWorkPriority;
        // Under destination priority nothing is staged here. Instead, the first 128 sorted entries
        // are scanned to refill up to 16 expensive candidates for PrepareExpensive.
        if (priority)
        {
            long capture = Stopwatch.GetTimestamp();
            try
            {
                expensiveUpcoming.Clear();
                int begin = 0;
                int end = Math.Min(sorted.Count - begin, 128);
                for (int n = begin; n < begin + end && expensiveUpcoming.Count < 16; n++)
                {
                    ZDO z = sorted[n];
                    if (z != null && !z.Created && Expensive(z)) expensiveUpcoming.Enqueue(new(z));
                }
            }
            catch (Exception ex) { expensiveUpcoming.Clear(); Disable("capture_" + ex.GetType().Name); }
            finally { client.SpendPreparation(Elapsed(capture)); }
            return;
        }
        // Outside priority the expensive queue is emptied, leaving only distant candidates for
        // PrepareExpensive until the next priority capture.
        expensiveUpcoming.Clear();
        if (client.RemainingSpeculation <= .1) return;
        long start = Stopwatch.GetTimestamp();
        double allowance = client.RemainingSpeculation;
        try
        {
            // Bonus candidates are adjacent to the native continuation.
            int begin = Math.Max(0, Math.Min(sorted.Count, nativeCreated));
            // The start doubles when at least four entries remain past the doubled index. With 10
            // created of 30 sorted, the start is 20. With 10 of 23 it stays at 10. At most 128
            // entries are then examined.
            if (begin * 2L <= sorted.Count - 4) begin *= 2;
            int end = Math.Min(sorted.Count - begin, 128);
            // Stops at the world staging cap or when the measured time reaches the remaining
            // speculation budget.
            for (int n = begin; n < begin + end && PortalAsync.WorldCount < Core.WorldPreparation.MaximumWorld && Elapsed(start) < allowance; n++)
            {
                ZDO z = sorted[n];
                if (priority && !Expensive(z)) continue;
                // Skips objects that are not wanted or whose zone is not ready for their type.
                if (!Wants(z) || !ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type)) continue;
                int before = PortalAsync.WorldCount;
                if (!PortalAsync.StageWorld(z, client.ResidentCount)) continue;
                // Counts the object only when the pending world count grew. A true result without
                // growth is not counted as new staging.
                if (PortalAsync.WorldCount > before)
                {
                    staged++;
                    if (priority) expensiveStaged++;
                }
                // The first timing for an object is kept, and only 32 objects are timed at once.
                if (!timings.ContainsKey(z) && timings.Count < 32) timings.Add(z, new(z));
            }
        }
        catch (Exception ex) { Disable("stage_" + ex.GetType().Name); }
        finally { double elapsed = Elapsed(start); stageMs += elapsed; client.SpendPreparation(elapsed); }
    }

    internal static void PrepareExpensive()
    {
        PortalClient client = Plugin.Instance?.Client;
        if (!Active || !Plugin.AsyncPreload.Value || client == null)
        {
            expensiveUpcoming.Clear();
            distantUpcoming.Clear();
            return;
        }
        // Capped at 0.3 ms, and skipped when under 0.1 ms.
        double allowance = Math.Min(0.3, client.RemainingSpeculation);
        if (allowance <= .1 || (expensiveUpcoming.Count == 0 && distantUpcoming.Count == 0)) return;
        long start = Stopwatch.GetTimestamp();
        try
        {
            while ((expensiveUpcoming.Count > 0 || distantUpcoming.Count > 0) && Elapsed(start) < allowance)
            {
                // Expensive candidates are served before distant ones.
                Candidate candidate = expensiveUpcoming.Count > 0
                    ? expensiveUpcoming.Dequeue() : distantUpcoming.Dequeue();
                ZDO z = candidate.Data;
                // Drops candidates whose id changed or that are no longer wanted. Distant
                // candidates skip the zone-readiness check.
                if (z == null || z.m_uid != candidate.Id || !Wants(z)
                    || (!candidate.Distant && !ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type))) continue;
                int before = PortalAsync.WorldCount;
                if (!PortalAsync.StageWorld(z, client.ResidentCount, candidate.Distant)
                    || PortalAsync.WorldCount <= before) continue;
                staged++;
                if (client.DestinationWorkPriority) expensiveStaged++;
                if (candidate.Distant) distantStaged++;
                // Unlike StageNext, this overwrites an existing timing, restarting the
                // stage-to-create clock.
                if (timings.Count < 32) timings[z] = new(z);
                // At most one object is staged per call. Candidates rejected before it are
                // discarded, not requeued.
                break;
            }
        }
        catch (Exception ex) { Disable("expensive_stage_" + ex.GetType().Name); }
        finally { double elapsed = Elapsed(start); stageMs += elapsed; client.SpendPreparation(elapsed); }
    }

    // Nested base-join calls are harmless; only the outer batch is paced.
    internal static long StartBatch()
    {
        // Returns 0 when inactive, which EndBatch treats as a no-op, so only counted batches are
        // unwound.
        if (!Active) return 0;
        if (nativeDepth == 0)
        {
            // Per-batch state resets only on the outermost entry.
            batchStarted = Stopwatch.GetTimestamp();
            nativeSortedLimit = consumedThisBatch = batchCreated = 0;
        }
        nativeDepth++;
        batches++;
        return Stopwatch.GetTimestamp();
    }

    internal static void EndBatch(long start)
    {
        if (start == 0) return;
        batchMs += Elapsed(start);
        nativeDepth = Math.Max(0, nativeDepth - 1);
    }

    /// <summary>
    /// Returns 0 outside a batch, so EndCreate ignores those creations.
    /// </summary>
    internal static long StartCreate() => nativeDepth > 0 ? Stopwatch.GetTimestamp() : 0;
    internal static void StartSorted() { if (nativeDepth > 0) sortedDepth++; }
    internal static void EndSorted() => sortedDepth = Math.Max(0, sortedDepth - 1);
    /// <summary>
    /// Counts clones consumed during sorted creation inside a batch. NativeLimit passes this count
    /// on.
    /// </summary>
    internal static void CloneConsumed() { if (nativeDepth > 0 && sortedDepth > 0) consumedThisBatch++; }
    internal static int NativeLimit(int native)
    {
        // Records the native limit for EndCreate. Under destination priority that limit stands.
        // Otherwise WorldPreparation.CreationLimit derives one from consumed clones, elapsed batch
        // milliseconds and the remaining speculation budget.
        if (!Active || nativeDepth == 0 || sortedDepth == 0) return native;
        nativeSortedLimit = native;
        if (Plugin.Instance.Client.DestinationWorkPriority) return native;
        return Core.WorldPreparation.CreationLimit(native, consumedThisBatch,
            Elapsed(batchStarted), Plugin.Instance.Client?.RemainingSpeculation ?? 0);
    }

    internal static void EndCreate(long start, GameObject result, ZDO z)
    {
        if (start == 0) return;
        try
        {
            double ms = Elapsed(start);
            createMs += ms;
            if (distantDepth > 0)
            {
                distantCreateMs += ms;
                if (result != null) distantCreated++;
            }
            // A prefab becomes expensive only after a successful creation taking 1 ms or more.
            if (result != null && z != null && ms >= 1 && expensivePrefabs.Count < 2048)
                expensivePrefabs.Add(z.GetPrefab());
            if (ms > maxCreateMs)
            {
                maxCreateMs = ms;
                // Reported as "unknown" when the object is null or its prefab cannot be found.
                slowestPrefab = z == null ? "unknown"
                    : ZNetScene.instance?.GetPrefab(z.GetPrefab())?.name ?? "unknown";
            }
            // Creations beyond the recorded limit are charged to the preparation budget. With a
            // limit of 3, batchCreated is 3 before the fourth creation, so the fourth is charged
            // and, if it succeeds, counted as a bonus.
            if (sortedDepth > 0 && nativeSortedLimit > 0 && batchCreated >= nativeSortedLimit)
            {
                Plugin.Instance?.Client?.SpendPreparation(ms);
                if (result != null) bonusCreated++;
            }
            if (result == null) return;
            if (distantDepth > 0) DistantTreePacing.Created(z, ms);
            created++;
            batchCreated++;
            // A matched timing is always removed, but latency is recorded only if the id is
            // unchanged.
            if (z != null && timings.TryGetValue(z, out StageTiming timing))
            {
                timings.Remove(z);
                if (z.m_uid == timing.Id)
                {
                    // Milliseconds from staging to creation, clamped at zero.
                    double latency = Math.Max(0, (Time.unscaledTime - timing.Started) * 1000);
                    stagedCreated++;
                    stageToCreateMs += latency;
                    maxStageToCreateMs = Math.Max(maxStageToCreateMs, latency);
                }
            }
        }
        catch (Exception ex) { Disable("measurement_" + ex.GetType().Name); }
    }

    private static void Report()
    {
        // The next report is due two seconds of unscaled time later.
        nextReport = Time.unscaledTime + 2;
        // The terrain counters are cumulative, so deltas since the last report are used. A delta
        // is clamped at zero when the terrain counters were reset below the previous snapshot.
        int terrainRequests = Math.Max(0, WorldTerrainPreparation.Requests - previousTerrainRequests);
        int terrainReady = Math.Max(0, WorldTerrainPreparation.Ready - previousTerrainReady);
        previousTerrainRequests = WorldTerrainPreparation.Requests;
        previousTerrainReady = WorldTerrainPreparation.Ready;
        // The event is logged only when something happened or staging is pending, but the counters
        // below reset either way.
        if (created + staged + terrainRequests + terrainReady > 0 || PortalAsync.WorldCount > 0)
        {
            PortalDiagnostics.Event("world_scene_work",
                "created=" + created
                + " native_batches=" + batches
                + " native_create_cpu_ms=" + createMs.ToString("F2")
                + " max_native_create_ms=" + maxCreateMs.ToString("F2")
                + " slowest_prefab=" + slowestPrefab
                + " batch_cpu_ms=" + batchMs.ToString("F2")
                + " distant_created=" + distantCreated
                + " distant_create_cpu_ms=" + distantCreateMs.ToString("F2")
                + " distant_staged=" + distantStaged
                + " staged=" + staged
                + " expensive_staged_while_preparing=" + expensiveStaged
                + " world_pending=" + PortalAsync.WorldCount
                + " stage_cpu_ms=" + stageMs.ToString("F2")
                + " staged_candidates_created=" + stagedCreated
                + " mean_stage_to_create_ms=" + (stagedCreated == 0 ? 0 : stageToCreateMs / stagedCreated).ToString("F2")
                + " max_stage_to_create_ms=" + maxStageToCreateMs.ToString("F2")
                + " terrain_requests=" + terrainRequests
                + " terrain_ready=" + terrainReady
                + " terrain_pending=" + WorldTerrainPreparation.Pending
                + " terrain_cpu_ms=" + terrainMs.ToString("F2")
                + NativeSpawnOrdering.Stats
                + " bonus_created=" + bonusCreated
                + " maximum_bonus_per_batch=4"
                + " frame_ms=" + (Time.unscaledDeltaTime * 1000).ToString("F2"));
        }
        distantStaged = distantCreated = expensiveStaged = 0;
        distantCreateMs = 0;
        bonusCreated = stagedCreated = staged = batches = created = 0;
        maxStageToCreateMs = stageToCreateMs = terrainMs = stageMs = maxCreateMs = batchMs = createMs = 0;
        slowestPrefab = "none";
        expired.Clear();
        // Prunes timings whose object id changed or that PortalAsync no longer holds, so objects
        // that were never created free their slots among the 32.
        foreach (KeyValuePair<ZDO, StageTiming> entry in timings)
            if (entry.Key.m_uid != entry.Value.Id || !PortalAsync.Contains(entry.Key)) expired.Add(entry.Key);
        foreach (ZDO z in expired) timings.Remove(z);
        expired.Clear();
    }

    private static void Disable(string reason)
    {
        // Takes effect once per Reset. Afterwards Active is false, so every hook returns early.
        if (disabled) return;
        disabled = true;
        PortalAsync.CancelWorld();
        WorldTerrainPreparation.Reset();
        timings.Clear();
        expensiveUpcoming.Clear();
        distantUpcoming.Clear();
        distantCursor = distantDepth = 0;
        Plugin.Log.LogWarning("Ordinary-world preparation disabled (" + reason + "); native creation retained.");
    }

    /// <summary>
    /// Clears learned prefabs, counters and pending work, and re-enables staging. observedScene is
    /// left null so that Tick records the current scene.
    /// </summary>
    internal static void Reset()
    {
        DistantTreePacing.Reset();
        expensivePrefabs.Clear();
        expensiveUpcoming.Clear();
        expensiveStaged = 0;
        PortalAsync.CancelWorld();
        WorldTerrainPreparation.Reset();
        observedScene = null; disabled = false;
        bonusCreated = stagedCreated = staged = batches = created = 0;
        sortedDepth = nativeDepth = nativeSortedLimit = consumedThisBatch = batchCreated = 0;
        batchStarted = 0;
        previousTerrainRequests = previousTerrainReady = 0;
        maxStageToCreateMs = stageToCreateMs = terrainMs = stageMs = maxCreateMs = batchMs = createMs = nextReport = 0;
        slowestPrefab = "none";
        timings.Clear(); expired.Clear();
    }
}

[HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
internal static class MeasureWorldStreamingBatch
{
    /// <summary>
    /// The start timestamp travels in __state. The finalizer runs even when the original throws,
    /// keeping nativeDepth balanced, and returns the exception unchanged.
    /// </summary>
    private static void Prefix(out long __state) => __state = WorldStreaming.StartBatch();
    private static Exception Finalizer(long __state, Exception __exception)
    { WorldStreaming.EndBatch(__state); return __exception; }
}

[HarmonyPatch(typeof(ZNetScene), "CreateObject")]
internal static class MeasureWorldStreamingCreation
{
    /// <summary>
    /// Times each creation in the same way. The finalizer receives the created object, or null,
    /// together with the ZDO.
    /// </summary>
    private static void Prefix(out long __state) => __state = WorldStreaming.StartCreate();
    private static Exception Finalizer(long __state, GameObject __result, ZDO zdo, Exception __exception)
    { WorldStreaming.EndCreate(__state, __result, zdo); return __exception; }
}

[HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
internal static class PrepareUpcomingWorldObjects
{
    [HarmonyPrepare]
    private static bool Prepare()
    {
        FieldInfo field = AccessTools.Field(typeof(ZNetScene), "m_tempCurrentObjects2");
        MethodInfo method = AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted",
            new[] { typeof(List<ZDO>), typeof(int), typeof(int).MakeByRefType() });
        WorldStreaming.Available = field != null && field.FieldType == typeof(List<ZDO>)
            && method != null && method.ReturnType == typeof(void);
        if (!WorldStreaming.Available)
            Plugin.Log.LogWarning("Ordinary-world preparation unavailable: native creation-list layout changed. Native creation and portals retained.");
        return WorldStreaming.Available;
    }

    /// <summary>
    /// The entry value of created is kept so the postfix can pass its change across the call, for
    /// example 12 on entry and 15 on exit gives 3.
    /// </summary>
    private static void Prefix(int created, out int __state) { __state = created; WorldStreaming.StartSorted(); }
    /// <summary>
    /// Acts only when the original ran and the native active area is loaded.
    /// </summary>
    private static void Postfix(List<ZDO> ___m_tempCurrentObjects2, int created, int __state, bool __runOriginal)
    { if (__runOriginal && ZoneSystem.instance != null && ZoneSystem.instance.IsActiveAreaLoaded())
      { PortalArrival.ObserveConstruction(___m_tempCurrentObjects2.Count, created - __state); WorldStreaming.StageNext(___m_tempCurrentObjects2, created); } }
    /// <summary>
    /// The finalizer always lowers sortedDepth, even when the original throws.
    /// </summary>
    private static Exception Finalizer(Exception __exception) { WorldStreaming.EndSorted(); return __exception; }
}

[HarmonyPatch(typeof(ZNetScene), "CreateDistantObjects")]
internal static class PrepareUpcomingDistantObjects
{
    /// <summary>
    /// The patch is skipped when no method with this signature exists.
    /// </summary>
    private static bool Prepare()
        => AccessTools.Method(typeof(ZNetScene), "CreateDistantObjects",
            new[] { typeof(List<ZDO>), typeof(int), typeof(int).MakeByRefType() }) != null;
    private static void Prefix() => WorldStreaming.StartDistant();
    private static void Postfix(List<ZDO> objects) => WorldStreaming.CaptureDistant(objects);
    private static Exception Finalizer(Exception __exception) { WorldStreaming.EndDistant(); return __exception; }
}
