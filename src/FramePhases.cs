/*
 * Times named player-loop phases by inserting Marker systems before and after them, whose
 * delegates call Begin and End with the phase's slot. Without deep profiling only
 * UpdateAsyncInstantiate is wrapped, and its markers also open and close the portal integration
 * window and charge the client's preparation budget. Timings go into per-slot totals, reported
 * every five seconds, and into a four-frame ring used to attribute hitch frames. Tick installs the
 * markers once per loading context, and Reset strips them and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.LowLevel;

namespace InstaPort {
    internal static class FramePhases {
        /// <summary>
        /// Marks inserted systems so Rewrite can find and remove them again.
        /// </summary>
        private sealed class Marker {}
        /// <summary>
        /// A phase's index here is its slot in every array below; indices 8 to 15 are the top-level
        /// loop phases that ReportFrame and the periodic report treat separately.
        /// </summary>
        private static readonly string[] names = {
            "ScriptRunBehaviourFixedUpdate","PhysicsFixedUpdate","ScriptRunBehaviourUpdate","ScriptRunDelayedTasks",
            "ScriptRunBehaviourLateUpdate","UpdateAllRenderers","UpdateAllSkinnedMeshes","FinishFrameRendering","TimeUpdate","Initialization","EarlyUpdate","FixedUpdate",
            "PreUpdate","Update","PreLateUpdate","PostLateUpdate","WaitForLastPresentationAndUpdateTime",
            "AsyncUploadTimeSlicedUpdate","ExecuteMainThreadJobs","UpdatePreloading","UpdateContentLoading",
            "UpdateAsyncInstantiate","UpdateStreamingManager","UpdateTextureStreamingManager",
            "ScriptRunDelayedStartupFrame","PhysicsUpdate","PhysicsLateUpdate","AIUpdate","AIUpdatePostScript",
            "DirectorUpdateAnimationBegin","DirectorUpdateAnimationEnd","ParticleSystemBeginUpdateAll",
            "ParticleSystemEndUpdateAll","UpdateRectTransform","PlayerUpdateCanvases","UpdateAudio","UpdateVideo",
            "UpdateSubstance","UpdateCustomRenderTextures","ProcessWebSendMessages","BatchModeUpdate",
            "PlayerEmitCanvasGeometry","EndGraphicsJobsAfterScriptLateUpdate","UpdateLightProbeProxyVolumes",
            "PhysicsSkinnedClothBeginUpdate","PhysicsSkinnedClothFinishUpdate","MemoryFrameMaintenance",
            "TriggerEndOfFrameCallbacks","GUIClearEvents","UIElementsUpdatePanels","ScriptRunDelayedDynamicFrameRate",
            "ScriptRunDelayedFixedFrameRate","PresentAfterDraw","EndGraphicsJobsAfterScriptUpdate",
            "DirectorDeferredEvaluate","ConstraintManagerUpdate","EnlightenRuntimeUpdate"
        };
        /// <summary>
        /// Start timestamp per slot; 0 means the slot is not being timed this pass.
        /// </summary>
        private static readonly long[] began = new long[names.Length];
        private static readonly int asyncSlot = Array.IndexOf(names, "UpdateAsyncInstantiate");
        private static readonly double[] total = new double[names.Length], maximum = new double[names.Length];
        private static readonly int[] calls = new int[names.Length], peakFrames = new int[names.Length];
        private static readonly bool[] found = new bool[names.Length];
        /// <summary>
        /// Four frames of history per slot at slot * 4 + (frame &amp; 3), with frameIds recording
        /// which frame owns each entry; slot 13 in frame 1002 uses index 54.
        /// </summary>
        private static readonly double[] frameTotals = new double[names.Length*4]; private static readonly int[] frameIds = new int[names.Length*4];
        private static bool attempted, installed, asyncWork;
        private static float next, nextHitch;
        /// <summary>
        /// True only when markers are in the loop and the async instantiation phase was actually
        /// found.
        /// </summary>
        internal static bool IntegrationTracked { get { return installed && found[asyncSlot]; } }
        private static bool Capture {
            get { return (Plugin.DetailedDiagnostics?.Value ?? false) || (Plugin.HitchCapture?.Value ?? false); }
        }
        private static bool LoadingContext {
            get { return (Plugin.Instance?.Running ?? false) && (Player.m_localPlayer != null || StreamingController.InitialLoading); }
        }
        private static void Begin(int slot) {
            bool loading = LoadingContext;
            bool diagnostic = (Plugin.Timings?.Value ?? false) && Capture;
            // Runs at the start of async instantiation: samples the display frame, and opens an
            // integration window only while loading with clone or location operations pending.
            if (slot == asyncSlot) { Plugin.Instance?.Client?.SampleDisplayFrame(); asyncWork = loading && (PortalAsync.PendingOperations > 0 || LocationPreparation.PendingOperations > 0); if (asyncWork) PortalAsync.BeginIntegration();
                if (loading && (Plugin.Timings?.Value ?? false)) AsyncIntegrationDiagnostics.Begin(Time.frameCount);
            }
            // A timestamp is taken only when the result will be used, either for diagnostics or to
            // charge async work; otherwise 0 tells End to skip.
            began[slot] = (loading && (diagnostic || (slot == asyncSlot && asyncWork))) ? Stopwatch.GetTimestamp() : 0L;
        }
        private static void End(int slot) {
            // The start is cleared before use, so a later End without its own Begin finds 0 rather
            // than a stale time.
            long start = began[slot]; began[slot] = 0L;
            if (start == 0L) return;
            // Ticks become milliseconds; 20000 ticks at a frequency of 10000000 give 2 ms.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (slot == asyncSlot) {
                if (asyncWork) Plugin.Instance?.Client?.SpendPreparation(ms);
                if (asyncWork) PortalAsync.EndIntegration(ms);
                AsyncIntegrationDiagnostics.End(ms, asyncWork);
            }
            if (Plugin.Timings?.Value != true || !Capture) return;
            // The peak frame is the frame of the longest single call; totals and call counts
            // accumulate until the next five-second report.
            total[slot] += ms; if (ms > maximum[slot]) { maximum[slot] = ms; peakFrames[slot] = Time.frameCount; } calls[slot]++;
            int frame = Time.frameCount; int d = slot * 4 + (frame & 3);
            // An entry still holding a frame from four frames back is reset before this frame's
            // time is added.
            if (frameIds[d] != frame) { frameIds[d] = frame; frameTotals[d] = 0.0; }
            frameTotals[d] += ms;
        }
        // Existing markers are dropped and counted; without deep profiling only the async instantiation phase is wrapped.
        private static int Rewrite(ref PlayerLoopSystem parent, bool add, bool deep) {
            if (parent.subSystemList == null) return 0;
            List<PlayerLoopSystem> list = new List<PlayerLoopSystem>(); int count = 0;
            foreach (PlayerLoopSystem child in parent.subSystemList) {
                if (child.type == typeof(Marker)) { count++; continue; }
                PlayerLoopSystem current = child;
                count += Rewrite(ref current, add, deep);
                int slot = add ? Array.IndexOf(names, current.type?.Name) : -1;
                if (slot != asyncSlot && !deep) slot = -1;
                // slot is declared inside the loop, so each Begin and End closure keeps its own
                // phase index.
                if (slot >= 0) { found[slot] = true; list.Add(new PlayerLoopSystem { type = typeof(Marker), updateDelegate = delegate { Begin(slot); } }); }
                list.Add(current);
                if (slot >= 0) { list.Add(new PlayerLoopSystem { type = typeof(Marker), updateDelegate = delegate { End(slot); } }); count += 2; }
            }
            parent.subSystemList = list.ToArray(); return count;
        }
        internal static void Tick() {
            // When neither timings nor async preload is on, or outside a loading context,
            // installed markers are torn down and nothing else runs.
            if (((Plugin.Timings?.Value != true) && Plugin.AsyncPreload?.Value != true) || !LoadingContext) { if (installed) Reset(); return; }
            try {
                // attempted makes installation one-shot until Reset; the available and missing
                // phase names are reported once.
                if (!attempted) { attempted = true; var loop = PlayerLoop.GetCurrentPlayerLoop(); int markers = Rewrite(ref loop, true, Plugin.ProfileHotPaths); if (markers > 0) { PlayerLoop.SetPlayerLoop(loop); installed = true; } var ownedPhases = new List<string>(); var missingPhases = new List<string>(); for (int n = 0; n < names.Length; n++) (found[n] ? ownedPhases : missingPhases).Add(names[n]); PortalDiagnostics.Event("frame_phases_available", "markers=" + markers + " nested_totals=True phases=" + string.Join(",", ownedPhases) + " missing=" + string.Join(",", missingPhases)); }
                if (Plugin.Timings?.Value != true) return;
                // Hitch capture fires for a focused, unpaused frame of at least 50 ms, at most
                // once per half second, and only when detailed diagnostics are off.
                if ((Plugin.HitchCapture?.Value ?? false) && Plugin.DetailedDiagnostics?.Value != true && Application.isFocused && Time.timeScale > 0f && Time.unscaledDeltaTime >= 0.05f && Time.unscaledTime >= nextHitch) {
                    nextHitch = Time.unscaledTime + 0.5f;
                    PortalDiagnostics.Event("hitch_frame", "frame=" + (Time.frameCount - 1) + " frame_ms=" + (Time.unscaledDeltaTime * 1000f).ToString("F2") + " preload_held=" + StreamingController.PreparationHeld + " pending_clones=" + PortalAsync.PendingOperations + " pending_locations=" + LocationPreparation.PendingOperations + " attribution_nested=true");
                    // unscaledDeltaTime measures the frame that just finished, so that earlier
                    // frame is the one attributed.
                    ReportFrame(Time.frameCount - 1);
                }
                if (Time.unscaledTime < next) return; next = Time.unscaledTime + 5f;
                AsyncIntegrationDiagnostics.Report();
                LocationCloneDiagnostics.Tick();
                for (int i = 0; i < names.Length; i++) {
                    // Detailed mode reports the first 16 slots or any with a 5 ms total or 2 ms
                    // peak; otherwise only the top-level phases or a peak of 8 ms or more.
                    if (Capture && calls[i] > 0 && ((Plugin.DetailedDiagnostics?.Value ?? false) ? (i < 16 || total[i] >= 5.0 || maximum[i] >= 2.0) : ((i >= 8 && i < 16) || maximum[i] >= 8.0))) PortalDiagnostics.Event("frame_phase", "part=" + names[i] + " calls=" + calls[i] + " total_ms=" + total[i].ToString("F2") + " max_ms=" + maximum[i].ToString("F2") + " peak_frame=" + peakFrames[i]);
                    // Counters reset every period whether or not the slot was reported.
                    total[i] = maximum[i] = 0.0; calls[i] = 0;
                }
            } catch (Exception ex) { Reset(); attempted = true; PortalDiagnostics.Event("frame_phases_unavailable", "cause=" + ex.GetType().Name); }
        }
        internal static void ReportFrame(int frame) {
            if (!installed || !Capture) return;
            // Pass 0 lists the top-level phases as scope parent with covered_ms as their sum; pass
            // 1 lists every other phase as child.
            for (int parent = 0; parent < 2; parent++) {
                var sb = new System.Text.StringBuilder(); double parentTotal = 0.0;
                for (int i = 0; i < names.Length; i++) {
                    bool child = i >= 8 && i < 16; if (child != (parent == 0)) continue;
                    // Only the last four frames survive in the ring; an older frame fails the
                    // frameIds check and is left out.
                    int k = i * 4 + (frame & 3); if (frameIds[k] != frame) continue;
                    // Phases under 1 ms are left out of the list but still count toward
                    // covered_ms.
                    double ms = frameTotals[k]; if (child) parentTotal += ms; if (ms < 1.0) continue;
                    if (sb.Length > 0) sb.Append(','); sb.Append(names[i]).Append(':').Append(ms.ToString("F2"));
                }
                PortalDiagnostics.Event("frame_attribution", "frame=" + frame + " scope=" + (parent == 0 ? "parent" : "child") + (parent == 0 ? " covered_ms=" + parentTotal.ToString("F2") : "") + " phase_ms=" + sb);
            }
        }
        internal static void Reset() {
            // A failure to strip markers is only traced, and the state is cleared anyway.
            if (installed) { try { var loop = PlayerLoop.GetCurrentPlayerLoop(); if (Rewrite(ref loop, false, false) > 0) PlayerLoop.SetPlayerLoop(loop); } catch (Exception ex) { Plugin.Trace("Frame timing cleanup: " + ex.GetType().Name); } }
            installed = attempted = false; next = nextHitch = 0f; asyncWork = false; AsyncIntegrationDiagnostics.Reset();
            // Clearing found also makes IntegrationTracked false until markers are installed
            // again.
            Array.Clear(began,0,began.Length); Array.Clear(total,0,total.Length); Array.Clear(maximum,0,maximum.Length); Array.Clear(calls,0,calls.Length); Array.Clear(found,0,found.Length); Array.Clear(frameIds,0,frameIds.Length); Array.Clear(frameTotals,0,frameTotals.Length);
        }
    }
}
