/*
 * Times game and plugin Update and LateUpdate methods, but records only during short windows that
 * open on a slow frame. Install queues candidate methods once, and InstallNext then patches one of
 * them per calm Tick until the queue is empty and sets ready. After that, Tick opens a
 * three-second capture on any frame of at least 80 ms and reports the eight methods with the most
 * total time each second. Prefix and Finalizer share the capturing flag and the methods table.
 * Reset removes every patch and clears all state, so installation starts over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace InstaPort;

/// <summary>
/// Bounded sampler of Update/LateUpdate callbacks. Capture begins only at a
/// frame spike and reports inclusive timings for a short window.
/// </summary>
internal static class HitchScripts
{
    /// <summary>
    /// Harmony id for these patches, so UnpatchSelf in Reset removes only what this class added.
    /// </summary>
    internal const string Owner = "com.lorvofen.instaport.scripts";
    /// <summary>
    /// Per-method counters keyed by the patched original; Finalizer ignores any method not present
    /// here.
    /// </summary>
    static readonly Dictionary<MethodBase, Entry> methods = new();
    /// <summary>
    /// Methods found by Install that still await patching, taken in order by InstallNext.
    /// </summary>
    static readonly Queue<MethodInfo> pending = new();
    static Harmony harmony;
    static bool attempted, capturing, ready;
    static float until, nextReport, nextCapture;

    /// <summary>
    /// A zero state marks a call made outside a capture window, and Finalizer then skips it.
    /// </summary>
    static void Prefix(out long __state) =>
        __state = capturing ? Stopwatch.GetTimestamp() : 0;

    /// <summary>
    /// Runs after the original whether or not it threw, and hands back the same exception, so
    /// patched methods behave as before; the time includes nested calls and other patches.
    /// </summary>
    static Exception Finalizer(MethodBase __originalMethod, object __instance,
        long __state, Exception __exception)
    {
        if (__state == 0 || !methods.TryGetValue(__originalMethod, out var entry))
            return __exception;
        // Converts ticks to milliseconds: with a frequency of 10,000,000 and a difference of
        // 50,000 ticks, this gives 5.0 ms.
        var ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
        ++entry.Calls;
        entry.Total += ms;
        if (ms > entry.Max)
        {
            entry.Max = ms;
            entry.Frame = Time.frameCount;
            // Object name and distance to the local player are kept only for peaks of 4 ms or
            // more; if reading them fails, placeholders are stored instead.
            if (ms >= 4.0 &&
                __instance is Component component && component != null)
            {
                try
                {
                    entry.Object = component.name.Replace(' ', '_');
                    entry.Distance = Player.m_localPlayer != null
                        ? Vector3.Distance(component.transform.position,
                            Player.m_localPlayer.transform.position) : -1f;
                }
                catch (Exception)
                {
                    entry.Object = "unavailable";
                    entry.Distance = -1f;
                }
            }
        }
        return __exception;
    }

    internal static void Tick()
    {
        // Turning off either setting, or losing the local player, stops capture but leaves
        // installed patches in place.
        if (Plugin.Timings?.Value != true || Plugin.HitchCapture?.Value != true ||
            Player.m_localPlayer == null)
        {
            capturing = false;
            return;
        }
        try
        {
            if (!attempted) Install();
            if (!ready)
            {
                // Patching installs at most one method per healthy, focused frame.
                if (harmony != null && Application.isFocused && Time.unscaledDeltaTime < .050f)
                    InstallNext();
                return;
            }
            var now = Time.unscaledTime;
            // Example: a 90 ms frame at time 100 opens a window ending at 103, sets the first
            // report for 101, and blocks another capture until 110.
            if (!capturing && now >= nextCapture && Application.isFocused &&
                Time.unscaledDeltaTime >= .080f)
            {
                capturing = true;
                until = now + 3f;
                nextReport = now + 1f;
                nextCapture = now + 10f;
                foreach (var m in methods.Values)
                {
                    m.Calls = 0; m.Total = m.Max = 0; m.Distance = -1f; m.Object = "none";
                }
                PortalDiagnostics.Event("script_capture_begin",
                    "methods=" + methods.Count + " duration_s=3 inclusive=true " +
                    "profiling_overhead_unmeasured=true");
            }
            if (!capturing) return;
            // Logs the eight busiest methods by total time, then zeroes the counters, so each
            // report covers about one second.
            if (now >= nextReport || now >= until)
            {
                nextReport = now + 1f;
                foreach (var entry in methods.Values
                    .Where(e => e.Calls > 0)
                    .OrderByDescending(e => e.Total).Take(8))
                    PortalDiagnostics.Event("script_work", "method=" + entry.Name +
                        " calls=" + entry.Calls + " total_ms=" + entry.Total.ToString("F2") +
                        " max_ms=" + entry.Max.ToString("F2") + " max_frame=" + entry.Frame +
                        " object=" + entry.Object + " player_distance_m=" + entry.Distance.ToString("F1") +
                        " inclusive=true capture_only=true");
                foreach (var m in methods.Values) { m.Calls = 0; m.Total = m.Max = 0; m.Distance = -1f; m.Object = "none"; }
            }
            // Losing focus ends the window early.
            if (now >= until || !Application.isFocused) capturing = false;
        }
        catch (Exception error)
        {
            Reset();
            attempted = true; // prevent a diagnostic fault from being retried on later hitches
            PortalDiagnostics.Event("script_capture_unavailable",
                "cause=" + error.GetType().Name);
        }
    }

    /// <summary>
    /// Only collects candidates; the patching happens later in InstallNext, so its cost is spread
    /// across frames.
    /// </summary>
    static void Install()
    {
        attempted = true;
        harmony = new Harmony(Owner);
        // The game assembly and other loaded plugins; timings include any
        // patches other plugins have placed on the same methods.
        var assemblies = new HashSet<Assembly> { typeof(Player).Assembly };
        // Loaded plugins other than this one are scanned as well.
        foreach (var plugin in Chainloader.PluginInfos.Values)
            if (plugin.Instance != null && plugin.Metadata.GUID != "com.lorvofen.instaport")
                assemblies.Add(plugin.Instance.GetType().Assembly);
        foreach (var assembly in assemblies)
        {
            Type[] types;
            // When some types fail to load, the types that did load are still scanned.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException error)
            { types = error.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.OrderBy(t => t.FullName))
            {
                if (type.ContainsGenericParameters || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                foreach (var name in new[] { "Update", "LateUpdate" })
                {
                    // Stops queuing at 512 methods; later types still enter the loop but add
                    // nothing.
                    if (pending.Count >= 512) break;
                    var method = type.GetMethod(name,
                        BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    // Methods without an IL body, such as extern ones, cannot be patched and are
                    // skipped.
                    if (method == null || method.IsAbstract || method.ReturnType != typeof(void) ||
                        method.GetMethodBody() == null) continue;
                    pending.Enqueue(method);
                }
            }
        }
    }

    static void InstallNext()
    {
        if (pending.Count > 0)
        {
            var method = pending.Dequeue();
            // The entry is added before patching, so it exists when the first patched call reaches
            // Finalizer; it is removed again if patching throws.
            methods[method] = new Entry { Name = method.DeclaringType.Assembly.GetName().Name + ":" +
                method.DeclaringType.FullName + "." + method.Name };
            try
            {
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(HitchScripts), nameof(Prefix)),
                    finalizer: new HarmonyMethod(typeof(HitchScripts), nameof(Finalizer)));
            }
            catch (Exception) { methods.Remove(method); }
        }
        // Ready is set only once the queue is empty, which includes the case where it was empty
        // from the start.
        if (pending.Count > 0) return;
        ready = true;
        PortalDiagnostics.Event("script_capture_available",
            "methods=" + methods.Count + " trigger_ms=80 active_s=3 " +
            "minimum_interval_s=10 " +
            "no_callbacks_suppressed=true");
    }

    /// <summary>
    /// Unpatches everything this class added and clears attempted, so the next Tick starts a fresh
    /// Install.
    /// </summary>
    internal static void Reset()
    {
        capturing = ready = false;
        harmony?.UnpatchSelf(); harmony = null; methods.Clear(); pending.Clear();
        attempted = false; nextCapture = nextReport = until = 0;
    }

    /// <summary>
    /// Counters for one method; Object and Distance describe the instance seen at the current peak,
    /// and -1 means the distance is unknown.
    /// </summary>
    sealed class Entry
    {
        internal string Name; internal int Calls, Frame;
        internal double Total, Max; internal string Object = "none";
        internal float Distance = -1f;
    }
}
