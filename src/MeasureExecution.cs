/*
 * Times portal-client stages and engine update methods with Harmony when Plugin.ProfileHotPaths is
 * set, charging each call to a CpuBreakdown category. Every patch uses the same pair of hooks. A
 * prefix stores the start mark from CpuBreakdown.Begin in __state, and a finalizer passes it to
 * CpuBreakdown.End, so time is recorded even when the method throws.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace InstaPort;

[HarmonyPatch]
internal static class MeasureClientStages
{
    /// <summary>
    /// Returning false makes Harmony skip this patch class, so nothing is patched while profiling
    /// is off.
    /// </summary>
    static bool Prepare() => Plugin.ProfileHotPaths;
    /// <summary>
    /// One prefix and finalizer cover many methods. PortalClient's stages are looked up by name
    /// string.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() {
        foreach (string name in new[] { "FindPortal", "Adopt", "MaintainDormant", "Drain", "AssessReady", "BuildRemoteObjects", "LoadOneZone" })
            yield return AccessTools.Method(typeof(PortalClient), name);
        yield return AccessTools.Method(typeof(PortalAsync), nameof(PortalAsync.Maintain));
        yield return AccessTools.Method(typeof(PortalAsync), nameof(PortalAsync.Pump));
        yield return AccessTools.Method(typeof(DestinationStreams), nameof(DestinationStreams.Tick));
        yield return AccessTools.Method(typeof(WorldStreaming), nameof(WorldStreaming.PrepareExpensive));
        yield return AccessTools.Method(typeof(PortalNetwork), nameof(PortalNetwork.Tick));
    }
    /// <summary>
    /// __state carries the start mark from the prefix to the finalizer of the same call.
    /// </summary>
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    /// <summary>
    /// Returning the received exception lets it propagate unchanged; it is null when the call
    /// completed normally.
    /// </summary>
    static Exception Finalizer(MethodBase __originalMethod, long __state, Exception __exception) {
        // Maps the patched method to a category by name. PortalNetwork.Tick and
        // DestinationStreams.Tick share the name Tick, so the first arm also checks the declaring
        // type and must stay ahead of the plain Tick arm. PortalAsync.Maintain and any unmatched
        // name fall to ClientMaintain.
        int kind = __originalMethod.Name switch {
            nameof(PortalNetwork.Tick) when __originalMethod.DeclaringType == typeof(PortalNetwork) => CpuBreakdown.NetworkTick,
            nameof(DestinationStreams.Tick) => CpuBreakdown.StreamsTick,
            nameof(WorldStreaming.PrepareExpensive) => CpuBreakdown.WorldStreaming,
            nameof(PortalAsync.Pump) => CpuBreakdown.AsyncPump,
            "FindPortal" => CpuBreakdown.FindPortal,
            "Adopt" or "Drain" or "MaintainDormant" => CpuBreakdown.Commit,
            "AssessReady" => CpuBreakdown.Assess,
            "BuildRemoteObjects" => CpuBreakdown.BuildRemoteObjects,
            "LoadOneZone"=> CpuBreakdown.LoadOneZone,
            _ => CpuBreakdown.ClientMaintain,
        };
        CpuBreakdown.End(kind, __state);
        return __exception;
    }
}

/// <summary>
/// Times Plugin's Update method, addressed by name string, as the PortalUpdate figure.
/// </summary>
[HarmonyPatch(typeof(Plugin), "Update")]
internal static class MeasurePortalUpdateInclusive
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.PortalUpdate, __state);
        return __exception;
    }
}

/// <summary>
/// The classes from here on each time one engine method into its own CpuBreakdown category, using
/// the same prefix and finalizer pair.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
internal static class MeasureNativeSceneCycle
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.NativeSceneCycle, __state);
        return __exception;
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
internal static class MeasureNativeRemoval
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.NativeRemove, __state);
        return __exception;
    }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
internal static class MeasureNativeZones
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.NativeZones, __state);
        return __exception;
    }
}

[HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.LateUpdate))]
internal static class MeasureNativeClutter
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.NativeClutter, __state);
        return __exception;
    }
}

/// <summary>
/// WearNTearUpdater.Update is charged to BaseMaintenance rather than to a Native category.
/// </summary>
[HarmonyPatch(typeof(WearNTearUpdater), nameof(WearNTearUpdater.Update))]
internal static class MeasureBaseMaintenance
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.BaseMaintenance, __state);
        return __exception;
    }
}

/// <summary>
/// ZDOMan.Update counts as NativeNetwork, separate from the plugin's own NetworkTick.
/// </summary>
[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
internal static class MeasureNativeNetwork
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.NativeNetwork, __state);
        return __exception;
    }
}

[HarmonyPatch(typeof(RenderGroupSystem), nameof(RenderGroupSystem.LateUpdate))]
internal static class MeasureNativeRenderGroups
{
    static bool Prepare() => Plugin.ProfileHotPaths;
    static void Prefix(out long __state) => __state = CpuBreakdown.Begin();
    static Exception Finalizer(long __state, Exception __exception)
    {
        CpuBreakdown.End(CpuBreakdown.NativeRenderGroups, __state);
        return __exception;
    }
}
