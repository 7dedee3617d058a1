/*
 * Accumulates the time between paired Begin and End calls into static per-phase totals, maxima and
 * call counts. Every five unscaled seconds Report writes one diagnostics event with totals,
 * per-frame averages, maxima and calls for the phases that ran, then clears the sums. Begin
 * returns zero while profiling is off, and End treats zero as nothing to record.
 */
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace InstaPort
{
    // Phases of the plug-in's own frame work: the client, location and world-streaming ticks that Plugin times.
    internal static class CpuPhase
    {
        internal const int Client = 0, Location = 1, WorldStreaming = 2;
    }

    // Inclusive CPU time per phase, measured only while Plugin.ProfileHotPaths holds.
    internal static class CpuBreakdown
    {
        /// <summary>
        /// Each index must match its position in names; phases 0 to 2 reuse CpuPhase, giving 24
        /// slots in all.
        /// </summary>
        internal const int WorldStreaming = CpuPhase.WorldStreaming, LocationValidate = 3, LocationResult = 4, LocationActivate = 5,
            LocationDispatch = 6, NetworkTick = 7, StreamsTick = 8, AsyncPump = 9, FindPortal = 10, Commit = 11, Assess = 12,
            BuildRemoteObjects = 13, LoadOneZone = 14, ClientMaintain = 15, PortalUpdate = 16, NativeSceneCycle = 17,
            NativeRemove = 18, NativeZones = 19, NativeClutter = 20, BaseMaintenance = 21, NativeNetwork = 22, NativeRenderGroups = 23;
        private static readonly string[] names = {
            "client", "location", "world_streaming", "location_validate", "location_result", "location_activate",
            "location_dispatch", "network_tick", "streams_tick", "async_pump", "find_portal", "commit", "assess",
            "build_remote_objects", "load_one_zone", "client_maintain", "portal_update", "native_scene_cycle",
            "native_remove", "native_zones", "native_clutter", "base_maintenance", "native_network", "native_render_groups" };
        private static readonly double[] total = new double[names.Length], maximum = new double[names.Length];
        private static readonly int[] calls = new int[names.Length];
        /// <summary>
        /// Frame of the first sample since the last clear; -1 means nothing was recorded, so Report
        /// writes no event.
        /// </summary>
        private static int firstFrame = -1;
        private static float nextReport;

        internal static long Begin() { return Plugin.ProfileHotPaths ? Stopwatch.GetTimestamp() : 0L; }

        internal static void End(int phase, long start)
        {
            if (start == 0L || phase < 0 || phase >= names.Length) return;
            // Timestamp ticks to milliseconds: 30,000 ticks at a 10,000,000 Hz frequency is 3 ms.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (firstFrame < 0) firstFrame = Time.frameCount;
            total[phase] += ms; calls[phase]++;
            if (ms > maximum[phase]) maximum[phase] = ms;
        }

        internal static void Report()
        {
            // With profiling off, samples keep being discarded, so switching it on starts from an
            // empty window.
            if (!Plugin.ProfileHotPaths) { Clear(); return; }
            if (Time.unscaledTime < nextReport) return;
            // At most one report per five seconds; the first call fires at once because nextReport
            // starts at zero.
            nextReport = Time.unscaledTime + 5f;
            if (firstFrame < 0) return;
            // Averages divide by frames since the first sample, at least one: 12.5 ms over 250
            // frames prints 0.050 per frame.
            int frames = Math.Max(1, Time.frameCount - firstFrame);
            var text = new StringBuilder("frames=" + frames);
            for (int i = 0; i < names.Length; i++)
            {
                if (calls[i] == 0) continue;
                text.Append(' ').Append(names[i]).Append("_ms=").Append(total[i].ToString("F2"))
                    .Append(' ').Append(names[i]).Append("_per_frame_ms=").Append((total[i] / frames).ToString("F3"))
                    .Append(' ').Append(names[i]).Append("_max_ms=").Append(maximum[i].ToString("F2"))
                    .Append(' ').Append(names[i]).Append("_calls=").Append(calls[i]);
            }
            PortalDiagnostics.Event("cpu_breakdown", text.Append(" inclusive=true").ToString());
            Clear();
        }

        private static void Clear()
        {
            Array.Clear(total, 0, total.Length); Array.Clear(maximum, 0, maximum.Length); Array.Clear(calls, 0, calls.Length);
            firstFrame = -1;
        }
    }
}
