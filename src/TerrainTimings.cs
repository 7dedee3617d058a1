/*
 * Times a fixed set of terrain methods with a Harmony prefix and finalizer, collecting CPU
 * milliseconds per patched method into entries. TerrainTimings.Tick reports and clears those
 * totals every five seconds, together with a capped sample of terrain state within 128 m of the
 * local player, read through reflection. The second class rewrites the heightmap builder thread's
 * single 10 ms sleep into a call to Wait. Tick opens a one-second allowance that Wait reads on the
 * worker thread through Interlocked, so the allowance must be renewed regularly or the worker
 * falls back to the native delay.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using InstaPort.Core;
using Splatform;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InstaPort
{
    [HarmonyPatch]
    internal static class TerrainTimings
    {
        /// <summary>
        /// One entry per patched method object, so overloads that share a name get separate
        /// counters under the same label; filled while Harmony enumerates TargetMethods.
        /// </summary>
        private static readonly Dictionary<System.Reflection.MethodBase, Entry> entries = new Dictionary<System.Reflection.MethodBase, Entry>();
        /// <summary>
        /// Private game fields and lists read by reflection for the state sample and the builder
        /// queue counts.
        /// </summary>
        private static readonly System.Reflection.FieldInfo compInstances = AccessTools.Field(typeof(TerrainComp), "s_instances");
        private static readonly System.Reflection.FieldInfo operations = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly System.Reflection.FieldInfo heightMask = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly System.Reflection.FieldInfo paintMask = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly System.Reflection.FieldInfo modifierInstances = AccessTools.Field(typeof(TerrainModifier), "s_instances");
        private static readonly System.Reflection.FieldInfo builderInstance = AccessTools.Field(typeof(HeightmapBuilder), "m_instance");
        private static readonly System.Reflection.FieldInfo builderLock = AccessTools.Field(typeof(HeightmapBuilder), "m_lock");
        private static readonly System.Reflection.FieldInfo builderPending = AccessTools.Field(typeof(HeightmapBuilder), "m_toBuild");
        private static readonly System.Reflection.FieldInfo builderReady = AccessTools.Field(typeof(HeightmapBuilder), "m_ready");
        /// <summary>
        /// Throttle deadlines in unscaled seconds: the report, the slow-work event, the regenerate
        /// stack sample and the request stack sample.
        /// </summary>
        private static float next, nextSlow, nextOrigin, nextRequestOrigin;
        /// <summary>
        /// Round-robin position into the modifier list, kept across ticks so successive samples
        /// cover different modifiers.
        /// </summary>
        private static int modifierCursor;
        // Once the state sample has failed, it is not retried.
        private static bool stateUnavailable;

        /// <summary>
        /// Running totals for one method, cleared after each report so every report covers only the
        /// last interval.
        /// </summary>
        private sealed class Entry
        {
            internal string Name;
            internal int Calls, Local, Remote;
            internal double Total, Maximum, LocalMs, RemoteMs;
        }

        /// <summary>
        /// Harmony calls this to pick the methods to patch; each yielded overload is registered in
        /// entries before it is returned, so the finalizer always finds its entry.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(Heightmap), typeof(TerrainComp), typeof(TerrainModifier), typeof(HeightmapBuilder) })
            {
                // The last branch is the default and applies to HeightmapBuilder, the only
                // remaining type in the array.
                string[] wanted = type == typeof(Heightmap)
                    ? new[] { "Regenerate", "Generate", "ApplyModifiers", "RebuildCollisionMesh", "RebuildRenderMesh", "Poke" }
                    : type == typeof(TerrainComp) ? new[] { "Load", "CheckLoad", "ComputePaintMaskHash", "ApplyToHeightmap", "DoOperation", "InternalDoOperation" }
                    : type == typeof(TerrainModifier) ? new[] { "GetModifiers", "PokeHeightmaps" } : new[] { "RequestTerrainSync", "RequestTerrain" };
                foreach (string name in wanted)
                    foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                        if (method.Name == name && !method.IsAbstract && !method.ContainsGenericParameters)
                        {
                            // Overloads of one name all get the label "Type.Method", so the report
                            // can list the same label more than once.
                            entries[method] = new Entry { Name = type.Name + "." + method.Name };
                            yield return method;
                        }
            }
        }

        /// <summary>
        /// Holds the start value in __state for the finalizer; a value of 0 makes the finalizer
        /// skip timing for that call.
        /// </summary>
        private static void Prefix(System.Reflection.MethodBase __originalMethod, object __instance, out long __state)
        {
            __state = CpuBreakdown.Begin();
            if (__instance is Heightmap instrumentedMap && __originalMethod.Name == "Regenerate")
            {
                // Regenerate on a heightmap also opens a rebuild-diagnostics record; failures are
                // swallowed so diagnostics never stop the game method.
                try { TerrainRebuildDiagnostics.Begin(instrumentedMap); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Notes a rebuild request and, with detailed timings on, logs at most one request stack
        /// sample every 10 seconds with the map's sector and whether it is locally active.
        /// </summary>
        internal static void TraceRequest(Heightmap map, int delayed, bool paintOnly)
        {
            try { TerrainRebuildDiagnostics.Request(map, delayed); } catch (Exception) { }
            if (!DetailedTimings.Active || Time.unscaledTime < nextRequestOrigin || map == null) return;
            nextRequestOrigin = Time.unscaledTime + 10f;
            try
            {
                // File info is not requested, which keeps the stack capture cheaper.
                StackTrace trace = new StackTrace(fNeedFileInfo: false);
                var callers = new System.Text.StringBuilder();
                StackFrame[] frames = trace.GetFrames();
                if (frames != null)
                    for (int i = 0, written = 0; i < frames.Length && written < 8; i++)
                    {
                        System.Reflection.MethodBase method = frames[i].GetMethod();
                        // Frames from this class are dropped, so the sample begins at the real
                        // caller and holds up to 8 frames, innermost first, joined by "<-".
                        if (method == null || method.DeclaringType == typeof(TerrainTimings)) continue;
                        if (written++ > 0) callers.Append("<-");
                        callers.Append(method.DeclaringType?.FullName ?? "dynamic").Append('.').Append(method.Name);
                    }
                Vector2s zone = ZoneSystem.GetZone(map.transform.position);
                // Spaces become underscores because the event text separates its key=value fields
                // with spaces.
                PortalDiagnostics.Event("terrain_request_origin", "frame=" + Time.frameCount + " sector_x=" + zone.x +
                    " sector_y=" + zone.y + " local=" + PortalClient.NormallyActive(map.transform.position) +
                    " delayed=" + delayed + " paint_only=" + paintOnly + " sampled_stack=" + callers.ToString().Replace(' ', '_'));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Harmony runs this even when the original throws; returning __exception unchanged
        /// rethrows it, so timing never hides or swallows a game error.
        /// </summary>
        private static Exception Finalizer(System.Reflection.MethodBase __originalMethod, object __instance, long __state, Exception __exception)
        {
            try
            {
                if (__state != 0L && entries.TryGetValue(__originalMethod, out Entry entry))
                {
                    // Converts Stopwatch ticks to milliseconds; with a 10,000,000 Hz frequency,
                    // 25,000 ticks give 2.5 ms.
                    double cpuMs = (Stopwatch.GetTimestamp() - __state) * 1000d / Stopwatch.Frequency;
                    entry.Calls++; entry.Total += cpuMs; entry.Maximum = Math.Max(entry.Maximum, cpuMs);
                    if (__instance is Heightmap finishedMap && __originalMethod.Name == "Regenerate")
                        TerrainRebuildDiagnostics.End(finishedMap, cpuMs, __exception);
                    if (DetailedTimings.Active && __instance is Heightmap map && map)
                    {
                        // The local and remote split is kept only for Regenerate and Poke, decided
                        // by whether the map's position counts as normally active.
                        if (__originalMethod.Name == "Regenerate" || __originalMethod.Name == "Poke")
                        {
                            if (PortalClient.NormallyActive(map.transform.position)) { entry.Local++; entry.LocalMs += cpuMs; }
                            else { entry.Remote++; entry.RemoteMs += cpuMs; }
                        }
                    }
                    // A 2.5 ms Regenerate qualifies here (at least 2 ms) but not for the slow-work
                    // event below (at least 4 ms); at most one sample every 10 seconds.
                    if (DetailedTimings.Active && __originalMethod.Name == "Regenerate" && cpuMs >= 2 && Time.unscaledTime >= nextOrigin)
                    {
                        nextOrigin = Time.unscaledTime + 10f;
                        StackTrace trace = new StackTrace(fNeedFileInfo: false);
                        var callers = new System.Text.StringBuilder();
                        StackFrame[] frames = trace.GetFrames();
                        if (frames != null)
                            for (int i = 0, written = 0; i < frames.Length && written < 8; i++)
                            {
                                System.Reflection.MethodBase method = frames[i].GetMethod();
                                if (method == null || method.DeclaringType == typeof(TerrainTimings)) continue;
                                if (written++ > 0) callers.Append("<-");
                                callers.Append(method.DeclaringType?.FullName ?? "dynamic").Append('.').Append(method.Name);
                            }
                        PortalDiagnostics.Event("terrain_origin", "frame=" + Time.frameCount + " cpu_ms=" + cpuMs.ToString("F2") +
                            " sampled_stack=" + callers.ToString().Replace(' ', '_'));
                    }
                    // Applies to any instance method on a Component taking 4 ms or more, limited
                    // to one event every 2 seconds; static calls have no instance and are skipped.
                    if (cpuMs >= 4 && __instance is Component comp && comp && Time.unscaledTime >= nextSlow)
                    {
                        nextSlow = Time.unscaledTime + 2f;
                        Vector2s zone = ZoneSystem.GetZone(comp.transform.position);
                        PortalDiagnostics.Event("terrain_slow_work", "method=" + entry.Name +
                            " cpu_ms=" + cpuMs.ToString("F2") + " sector_x=" + zone.x + " sector_y=" + zone.y +
                            " player_distance_m=" + (Player.m_localPlayer == null ? -1f : Vector3.Distance(Player.m_localPlayer.transform.position, comp.transform.position)).ToString("F1"));
                    }
                }
            }
            catch (Exception) { }
            return __exception;
        }

        /// <summary>
        /// Reads the builder's pending and ready counts under its own lock; TryEnter keeps the main
        /// thread from blocking while the worker holds the lock, and -1 means no count could be
        /// taken.
        /// </summary>
        private static void Queues(out int pending, out int ready)
        {
            pending = ready = -1;
            object builder = builderInstance.GetValue(null);
            if (builder == null) return;
            object gate = builderLock.GetValue(builder);
            if (gate == null || !Monitor.TryEnter(gate)) return;
            try
            {
                pending = ((System.Collections.ICollection)builderPending.GetValue(builder)).Count;
                ready = ((System.Collections.ICollection)builderReady.GetValue(builder)).Count;
            }
            finally { Monitor.Exit(gate); }
        }

        internal static void Tick()
        {
            // Runs only when the timings setting is on and a local player exists, at most once
            // every 5 seconds.
            if (Plugin.Timings?.Value != true || !Player.m_localPlayer || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 5f;
            try { TerrainRebuildDiagnostics.Report(); }
            catch (Exception failure)
            {
                // A failed rebuild report clears the diagnostics state so the next interval starts
                // fresh.
                TerrainRebuildDiagnostics.Reset();
                PortalDiagnostics.Event("terrain_detail_unavailable", "cause=" + failure.GetType().Name);
            }
            foreach (Entry entry in entries.Values)
            {
                if (entry.Calls > 0) PortalDiagnostics.Event("terrain_cpu_work", "method=" + entry.Name + " calls=" + entry.Calls + " total_ms=" + entry.Total.ToString("F2") +
                    " max_ms=" + entry.Maximum.ToString("F2") +
                    " local_calls=" + entry.Local + " remote_calls=" + entry.Remote +
                    " local_ms=" + entry.LocalMs.ToString("F2") + " remote_ms=" + entry.RemoteMs.ToString("F2"));
                // Totals are cleared even for methods with no calls, so each report stands alone.
                entry.Calls = entry.Local = entry.Remote = 0; entry.Total = entry.Maximum = entry.LocalMs = entry.RemoteMs = 0;
            }
            // After one failed state sample, later ticks skip it entirely.
            if (stateUnavailable) return;

            // Bounded active-state sample.
            try
            {
                // Measures the sample itself, reported as sample_cpu_ms.
                Stopwatch probe = Stopwatch.StartNew();
                Vector3 origin = Player.m_localPlayer.transform.position;
                int heightmaps = 0, queued = 0, compilers = 0, legacyLocal = 0;
                long operationsTotal = 0;
                int modifiedHeight = 0, modifiedPaint = 0;
                List<Heightmap> allMaps = Heightmap.GetAllHeightmaps();
                // Distances are compared squared against 128 × 128 = 16384 to avoid a square root
                // per map.
                foreach (Heightmap map in allMaps)
                    if (map && (map.transform.position - origin).sqrMagnitude <= 128f * 128f)
                    {
                        heightmaps++;
                        if (map.HaveQueuedRebuild()) queued++;
                    }
                var allModifiers = (System.Collections.Generic.List<TerrainModifier>)modifierInstances.GetValue(null);
                // At most 1024 modifiers per tick; with 2500, successive ticks inspect indices
                // 0–1023, 1024–2047, 2048–2499 and then 0–571.
                int inspectCount = Math.Min(1024, allModifiers.Count);
                for (int i = 0; i < inspectCount; i++)
                {
                    // The wrap check sits inside the loop, so it also handles a list that has
                    // shrunk since the last tick.
                    if (modifierCursor >= allModifiers.Count) modifierCursor = 0;
                    TerrainModifier modifier = allModifiers[modifierCursor++];
                    if (modifier && (modifier.transform.position - origin).sqrMagnitude <= 128f * 128f) legacyLocal++;
                }
                var comps = (System.Collections.Generic.List<TerrainComp>)compInstances.GetValue(null);
                foreach (TerrainComp comp in comps)
                {
                    if (!comp || (comp.transform.position - origin).sqrMagnitude > 128f * 128f) continue;
                    // At most 64 nearby compilers are inspected, but the loop keeps going over the
                    // rest without doing any work on them.
                    if (compilers >= 64) continue;
                    compilers++;
                    operationsTotal += (int)operations.GetValue(comp);
                    // Each true entry in the height and paint masks counts as one modified cell.
                    bool[] changedHeight = (bool[])heightMask.GetValue(comp);
                    if (changedHeight != null) foreach (bool changed in changedHeight) if (changed) modifiedHeight++;
                    bool[] changedPaint = (bool[])paintMask.GetValue(comp);
                    if (changedPaint != null) foreach (bool changed in changedPaint) if (changed) modifiedPaint++;
                }
                Queues(out int pending, out int ready);
                PortalDiagnostics.Event("terrain_state", "heightmaps=" + allMaps.Count + " nearby_heightmaps=" + heightmaps +
                    " nearby_queued_rebuilds=" + queued + " compilers=" + comps.Count + " nearby_compilers=" + compilers +
                    " legacy_modifiers=" + allModifiers.Count + " legacy_modifiers_inspected=" + inspectCount +
                    " nearby_legacy_modifiers_in_sample=" + legacyLocal + " nearby_operations=" + operationsTotal +
                    " modified_height_cells=" + modifiedHeight + " modified_paint_cells=" + modifiedPaint +
                    " builder_pending=" + pending + " builder_ready=" + ready + " sample_cpu_ms=" + (probe.ElapsedTicks * 1000d / Stopwatch.Frequency).ToString("F2"));
            }
            catch (Exception failure) { stateUnavailable = true; PortalDiagnostics.Event("terrain_state_unavailable", "cause=" + failure.GetType().Name); }
        }
    }

    /// <summary>Replaces the terrain builder thread's fixed sleep with a paced wait. Native
    /// waits are kept on a layout change, a patch conflict or a sampling failure. Only the
    /// AccelerateTerrain accelerated-client path can change its behaviour.</summary>
    [HarmonyPatch]
    internal static class TerrainWorkerPacing
    {
        /// <summary>
        /// Reflection handles into the builder thread; Prepare checks them before any patching
        /// happens.
        /// </summary>
        private static readonly System.Reflection.MethodInfo target = AccessTools.Method(typeof(HeightmapBuilder), "BuildThread");
        private static readonly System.Reflection.FieldInfo queue = AccessTools.Field(typeof(HeightmapBuilder), "m_toBuild");
        private static readonly System.Reflection.FieldInfo gate = AccessTools.Field(typeof(HeightmapBuilder), "m_lock");
        private static readonly System.Reflection.FieldInfo stop = AccessTools.Field(typeof(HeightmapBuilder), "m_stop");
        /// <summary>
        /// allowedUntil is a Stopwatch timestamp written by the main-thread Tick and read by the
        /// worker in Wait; 0 closes the allowance.
        /// </summary>
        private static long allowedUntil, nextOwnerCheck, nextReport;
        /// <summary>
        /// failed is a 0/1 flag that nothing in this class resets once set; avoided and idle count
        /// Wait outcomes between reports.
        /// </summary>
        private static int failed, avoided, idle;
        /// <summary>
        /// available is set by the transpiler; compatible is rechecked once per second for foreign
        /// patches.
        /// </summary>
        private static bool available, compatible;

        /// <summary>
        /// Returning false makes Harmony skip this patch when any field is missing or has an
        /// unexpected type.
        /// </summary>
        private static bool Prepare()
        {
            bool shapeAvailable =
                target != null && queue != null && typeof(System.Collections.ICollection).IsAssignableFrom(queue.FieldType) &&
                gate?.FieldType == typeof(object) && stop?.FieldType == typeof(bool);
            if (!shapeAvailable)
                Plugin.Log.LogWarning("Terrain worker pacing unavailable: native layout changed; native waits retained.");
            return shapeAvailable;
        }

        private static System.Reflection.MethodBase TargetMethod() => target;

        /// <summary>
        /// A conflict is any patch owner on BuildThread other than this plugin's own id.
        /// </summary>
        private static bool OtherOwner()
        {
            Patches info = Harmony.GetPatchInfo(target);
            return info != null && System.Linq.Enumerable.Any(info.Owners, owner => owner != Plugin.Id);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = System.Linq.Enumerable.ToList(instructions);
            System.Reflection.MethodInfo sleep = AccessTools.Method(typeof(System.Threading.Thread), "Sleep", new[] { typeof(int) });
            var sites = new List<int>();
            // Finds calls to Thread.Sleep(int) whose argument is the constant 10; anything other
            // than exactly one match leaves the method unchanged.
            for (int i = 1; i < code.Count; i++)
                if (code[i].Calls(sleep) && code[i - 1].LoadsConstant(10L)) sites.Add(i);
            if (sites.Count != 1 || OtherOwner())
            {
                Plugin.Log.LogWarning("Terrain worker pacing unavailable: sleep pattern or patch conflict; native waits retained.");
                available = false; Reset(); return code;
            }
            int site = sites[0];
            // Inserting ldarg_0 after the constant leaves the stack as (10, builder), which
            // matches Wait(int, HeightmapBuilder) once the call target is switched.
            var state = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            // Labels and exception blocks move to the inserted load, so a branch that once
            // targeted the call still pushes the builder before the call runs.
            state.labels.AddRange(code[site].labels);
            code[site].labels.Clear();
            state.blocks.AddRange(code[site].blocks);
            code[site].blocks.Clear();
            code[site].operand = AccessTools.Method(typeof(TerrainWorkerPacing), nameof(Wait));
            code.Insert(site, state);
            available = compatible = true;
            Plugin.Log.LogInfo("Terrain worker pacing available: bounded portal demand, native idle waits and single worker retained.");
            return code;
        }

        internal static void Tick()
        {
            long now = Stopwatch.GetTimestamp();
            // The owner check costs a Harmony lookup, so it runs at most once per Stopwatch
            // second.
            if (available && now >= nextOwnerCheck)
            {
                nextOwnerCheck = now + Stopwatch.Frequency;
                compatible = !OtherOwner();
            }
            PortalClient active = Plugin.Instance?.Client;
            Player player = Player.m_localPlayer;
            // Every condition must hold, from terrain acceleration being on and the client needing
            // destination preparation to a live, focused, non-teleporting player and enough frame
            // headroom.
            bool allow = available && compatible && Volatile.Read(ref failed) == 0 &&
                (Plugin.Instance?.Running ?? false) && Plugin.AccelerateTerrain.Value && active != null && active.NeedsDestinationPreparation &&
                Application.isFocused && Time.timeScale > 0f && player && !player.IsDead() && !player.IsTeleporting() &&
                TerrainWorkerSchedule.HasHeadroom(active.DisplayFrameMs, Plugin.MinimumFps.Value);
            // Grants the worker one second of pacing, or closes it at once; if Tick stops running,
            // the allowance expires on its own.
            Interlocked.Exchange(ref allowedUntil, allow ? now + Stopwatch.Frequency : 0L);
            if (now < nextReport) return;
            nextReport = now + 5L * Stopwatch.Frequency;
            int skipped = Interlocked.Exchange(ref avoided, 0), requested = Interlocked.Exchange(ref idle, 0);
            if (skipped + requested > 0 || Volatile.Read(ref failed) != 0)
                PortalDiagnostics.Event("terrain_worker_pacing", "active=" + allow + " compatible=" + compatible +
                    " skipped_sleeps=" + skipped + " nominal_sleep_ms_avoided=" + (skipped * 10L) +
                    " idle_sleeps_during_demand=" + requested + " failed=" + Volatile.Read(ref failed) + " workers=1");
        }

        /// <summary>
        /// Called by the rewritten builder thread in place of the native sleep, with nativeMs as
        /// the original 10.
        /// </summary>
        private static void Wait(int nativeMs, HeightmapBuilder builder)
        {
            int ms = nativeMs;
            // Without a live allowance, or after a failure, the worker sleeps the native time.
            if (Volatile.Read(ref failed) == 0 && Stopwatch.GetTimestamp() < Interlocked.Read(ref allowedUntil))
            {
                try
                {
                    object monitor = gate.GetValue(builder);
                    // The stop flag and queue count are read under the builder's own lock, so they
                    // agree with what the worker loop sees.
                    if (monitor != null) lock (monitor) { ms = TerrainWorkerSchedule.Delay(nativeMs, true, (bool)stop.GetValue(builder), ((System.Collections.ICollection)queue.GetValue(builder)).Count); }
                }
                catch { Interlocked.Exchange(ref failed, 1); Interlocked.Exchange(ref allowedUntil, 0); }
                // A zero delay counts as an avoided sleep; any other value, including the native
                // one after a failure, counts as idle.
                if (ms == 0) Interlocked.Increment(ref avoided); else Interlocked.Increment(ref idle);
            }
            System.Threading.Thread.Sleep(ms);
        }

        /// <summary>
        /// Closes the allowance immediately; the next Tick may open it again.
        /// </summary>
        internal static void Reset() => Interlocked.Exchange(ref allowedUntil, 0L);
    }
}
