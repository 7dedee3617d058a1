/*
 * Spreads MaterialVariationWorld.Update calls over frames and times native ZNetScene.CreateObject
 * per prefab. A prefix queues each updating component in arrival order and lets only the queue
 * head run, and only while less than one millisecond of update time has been spent this frame.
 * Other components skip their Update and retry on their next call. The finalizer adds the elapsed
 * time to the frame's total. MeasuredNativeCreation brackets CreateObject and feeds successful
 * durations into a per-prefab history of at most 512 entries, which CanUse and CanProbe consult.
 * Both parts reset when ZNetScene.instance changes and report counters every five seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace InstaPort
{
    static class MaterialUpdatePacing
    {
        /// <summary>
        /// When this many components are queued, a new one runs unqueued and untimed and counts as
        /// overflow.
        /// </summary>
        const int Capacity = 4096;
        static readonly Queue<MaterialVariationWorld> waiting = new Queue<MaterialVariationWorld>();
        /// <summary>
        /// Mirrors waiting for fast membership, so a component retrying each frame keeps its one
        /// original place in line.
        /// </summary>
        static readonly HashSet<MaterialVariationWorld> queued = new HashSet<MaterialVariationWorld>();
        static readonly MethodInfo update = AccessTools.Method(typeof(MaterialVariationWorld), "Update");
        static ZNetScene scene; static int frame = -1, prunedThisFrame, pruneFrame = -1;
        static bool failed, compatible;
        static double spent, totalMs, maxCall;
        static int ran, deferred, peak, overflow;
        static float nextReport;
        /// <summary>
        /// The budget is soft because it is checked before a call. With 0.9 ms spent, a 3 ms update
        /// still runs, making 3.9 ms, and every later caller defers until the next frame.
        /// </summary>
        const double BudgetMs = 1;
        /// <summary>
        /// Returns true to run the native Update and false to skip it. start is nonzero only when
        /// this call took the queue head, so End times only paced runs.
        /// </summary>
        internal static bool Begin(MaterialVariationWorld item, out long start)
        {
            start = 0;
            // While pacing is off the queue is emptied, so stale entries never resume later.
            if (Plugin.Instance == null || Plugin.PaceMaterialUpdates?.Value != true || Application.isBatchMode) { ClearQueue(); return true; }
            try
            {
                if (scene != ZNetScene.instance) { Reset(); scene = ZNetScene.instance; }
                if (frame != Time.frameCount)
                {
                    frame = Time.frameCount; spent = 0;
                    var patch = Harmony.GetPatchInfo(update);
                    // If another owner patches Update, pacing steps aside for that frame rather
                    // than skip its code.
                    compatible = patch == null || patch.Owners.All(x => x == "com.lorvofen.instaport" ||
                        x == "com.lorvofen.instaport.scripts" || x == "com.lorvofen.instaport.detail" ||
                        x == "com.lorvofen.instaport.timings" ||
                        x == "com.lorvofen.instaport.activation_diagnostics");
                }
                if (failed || !compatible || scene == null || item == null) { ClearQueue(); return true; }
                if (!queued.Contains(item))
                {
                    if (queued.Count >= Capacity) { ++overflow; return true; }
                    queued.Add(item); waiting.Enqueue(item); peak = Math.Max(peak, waiting.Count);
                }
                // Pruning follows waiting order, not hash order.
                if (pruneFrame != frame) { pruneFrame = frame; prunedThisFrame = 0; }
                // Up to 64 dead or disabled heads are dropped per frame. Unity's overloaded ==
                // treats destroyed objects as null, which this check catches.
                while (waiting.Count > 0 && prunedThisFrame < 64 && (waiting.Peek() == null || !waiting.Peek().isActiveAndEnabled))
                { var old = waiting.Dequeue(); queued.Remove(old); ++prunedThisFrame; }
                // With queue [A, B], a call from B defers. A call from A runs if budget remains,
                // and then B becomes the head.
                if (waiting.Count == 0 || waiting.Peek() != item || spent >= BudgetMs) { ++deferred; return false; }
                waiting.Dequeue(); queued.Remove(item); start = Stopwatch.GetTimestamp(); ++ran; return true;
            }
            catch (Exception e) { ClearQueue(); failed = true; Plugin.Log?.LogWarning("Material pacing disabled; original updates retained: " + e.GetType().Name); return true; }
        }
        internal static void End(long start)
        {
            // A zero start means Begin did not take the queue head, so nothing is added to the
            // budget.
            if (start == 0) return;
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            spent += ms; totalMs += ms; maxCall = Math.Max(maxCall, ms);
        }
        static void ClearQueue() { waiting.Clear(); queued.Clear(); }
        internal static void Report()
        {
            if (Time.unscaledTime < nextReport) return; nextReport = Time.unscaledTime + 5f;
            if ((Plugin.Timings?.Value ?? false) && ran + deferred + overflow > 0)
                PortalDiagnostics.Event("material_update_budget", "native_updates=" + ran + " deferred_callbacks=" + deferred + " queued=" + waiting.Count + " peak_queued=" + peak + " native_ms=" + totalMs.ToString("F2") + " max_native_ms=" + maxCall.ToString("F2") + " overflow_native=" + overflow + " external_patch=" + (!compatible) + " soft_budget_ms=1 fair_queue=true material_selection=native");
            // Window counters restart whether or not an event was written. The queue and this
            // frame's spent time are kept.
            overflow = peak = deferred = ran = 0; totalMs = maxCall = 0;
        }
        internal static void Reset() { ClearQueue(); scene = null; frame = -1; pruneFrame = -1; prunedThisFrame = 0; failed = compatible = false; spent = totalMs = maxCall = 0; overflow = peak = deferred = ran = 0; nextReport = 0; }
    }

    [HarmonyPatch(typeof(MaterialVariationWorld), "Update")]
    static class PaceNativeMaterialUpdates
    {
        /// <summary>
        /// A false result skips the native Update for this call. The component is retried when
        /// Unity next calls it.
        /// </summary>
        [HarmonyPriority(Priority.Last)] static bool Prefix(MaterialVariationWorld __instance, out long __state) => MaterialUpdatePacing.Begin(__instance, out __state);
        /// <summary>
        /// This runs even when Update throws, so the time still counts against the budget, and the
        /// exception is passed on unchanged.
        /// </summary>
        static Exception Finalizer(long __state, Exception __exception) { MaterialUpdatePacing.End(__state); return __exception; }
    }

    static class MeasuredNativeCreation
    {
        /// <summary>
        /// A zero Started marks a call that is not measured, and End ignores it.
        /// </summary>
        internal struct Sample { internal long Started; internal GameObject Prefab; internal ZNetScene Scene; }
        static readonly Dictionary<GameObject, Core.NativeCreationHistory> history = new Dictionary<GameObject, Core.NativeCreationHistory>();
        static readonly Queue<GameObject> rotation = new Queue<GameObject>(512);
        static ZNetScene scene; static int accepted, observed, slowRevoked, probes, probeFrame = -1; static float nextReport;
        static void EnsureScene()
        {
            // Histories belong to one scene and are dropped with it.
            if (scene != ZNetScene.instance) { history.Clear(); rotation.Clear(); scene = ZNetScene.instance; accepted = observed = slowRevoked = probes = 0; probeFrame = -1; }
        }
        internal static bool CanProbe(GameObject prefab)
        {
            EnsureScene();
            // At most one automatic probe per frame.
            return Plugin.Instance?.Running == true && Plugin.MeasuredFastPath.Value && prefab != null && probeFrame != Time.frameCount && history.TryGetValue(prefab, out var item) && item.CanProbe(Time.unscaledTime, Plugin.Instance.Client.RemainingPreparation);
        }
        internal static bool CanUse(GameObject prefab, bool allowProbe = false)
        {
            EnsureScene(); Core.NativeCreationHistory item;
            bool measured = Plugin.Instance?.Running == true && Plugin.MeasuredFastPath.Value && prefab != null &&
                history.TryGetValue(prefab, out item) && item.CanUse(Time.unscaledTime, Plugin.Instance.Client.RemainingPreparation);
            if (measured) ++accepted;
            // A probe is used only when the history does not already allow creation. Recording the
            // frame makes any second probe in that frame fail CanProbe.
            if (allowProbe && !measured && CanProbe(prefab)) { probeFrame = Time.frameCount; ++probes; return true; }
            return measured;
        }
        internal static Sample Begin(ZDO z)
        {
            // ZDOs known to PortalAsync are left unmeasured.
            if (Plugin.Instance?.Running != true || !Plugin.MeasuredFastPath.Value || z == null || PortalAsync.Contains(z)) return new Sample();
            EnsureScene();
            var prefab = scene?.GetPrefab(z.GetPrefab());
            // The ZDO is borrowed and is never cached or used after return.
            if (prefab == null) return new Sample();
            if (history.Count >= 512 && !history.ContainsKey(prefab))
            {
                // Fixed sampled purging keeps the history bounded.
                for (int i = 0; i < 4 && rotation.Count > 0; ++i)
                {
                    // When the table is full, up to four entries are taken from the front of
                    // rotation. The first expired one is removed, and live ones move to the back.
                    // If none has expired, the new prefab goes unmeasured.
                    var key = rotation.Dequeue(); if (history[key].Expired(Time.unscaledTime)) { history.Remove(key); break; }
                    rotation.Enqueue(key);
                }
                if (history.Count >= 512) return new Sample();
            }
            return new Sample { Started = Stopwatch.GetTimestamp(), Prefab = prefab, Scene = scene };
        }
        internal static void End(Sample sample, GameObject result, Exception error)
        {
            // Only successful creations in the same scene are recorded. Errors, null results and
            // scene changes discard the sample.
            if (sample.Started == 0 || error != null || result == null || sample.Scene != ZNetScene.instance || sample.Prefab == null) return;
            double ms = (Stopwatch.GetTimestamp() - sample.Started) * 1000.0 / Stopwatch.Frequency;
            if (!history.TryGetValue(sample.Prefab, out var item))
            {
                if (history.Count >= 512) return;
                history.Add(sample.Prefab, item = new Core.NativeCreationHistory()); rotation.Enqueue(sample.Prefab);
            }
            // A prefab that was already usable but took over 0.2 ms this time counts as a slow
            // revocation. The sample is observed either way.
            if (item.CanUse(Time.unscaledTime, 2.0) && ms > 0.2) ++slowRevoked;
            item.Observe(Time.unscaledTime, ms); ++observed;
        }
        internal static void Tick()
        {
            EnsureScene();
            if (Time.unscaledTime < nextReport) return; nextReport = Time.unscaledTime + 5f;
            if (accepted + observed > 0) PortalDiagnostics.Event("native_fast_path", "eligible_decisions=" + accepted + " full_native_samples=" + observed + " slow_revocations=" + slowRevoked + " prefab_histories=" + history.Count + " maximum_sample_ms=0.20 minimum_samples=4 freshness_s=60 calibration_probes=" + probes + " max_probes_per_frame=1 probe_min_budget_ms=1 shared_budget_unchanged=true");
            accepted = observed = slowRevoked = probes = 0;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    static class MeasureCompleteNativeConstruction
    {
        /// <summary>
        /// First-priority prefix and last-priority finalizer make the measurement cover the other
        /// patches on CreateObject as well.
        /// </summary>
        [HarmonyPriority(Priority.First)] static void Prefix(ZDO zdo, out MeasuredNativeCreation.Sample __state) => __state = MeasuredNativeCreation.Begin(zdo);
        [HarmonyPriority(Priority.Last)]
        static Exception Finalizer(MeasuredNativeCreation.Sample __state, GameObject __result, Exception __exception) { MeasuredNativeCreation.End(__state, __result, __exception); return __exception; }
    }
}
