/*
 * Replaces the dictionary that the world's orphan non-persistent cleanup enumerates with a smaller
 * dictionary built from a set of non-persistent objects. That set is filled as objects are
 * initialized, flagged persistent or reset. The set is used only while the server has fed it since
 * the world's object table was empty: Begin decides that on world creation or reset, and Stop
 * drops it on shutdown. Each cleanup run is wrapped by Capture, the injected call to Candidates
 * and Finish: Candidates swaps the enumerated dictionary, and Finish logs the run and clears the
 * per-run buffers. A failed lookup, a changed instruction layout or an exception leaves the
 * full-table scan in place.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using InstaPort.Core;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace InstaPort;

/// Narrows Valheim's whole-world non-persistent scan to an index of temporary objects,
/// used only when the index has tracked the server world since it was empty.
internal static class DisconnectCleanup
{
    /// <summary>
    /// Per-run state passed from the prefix to the finalizer: whether the run began while another
    /// run was already using the index, and its start timestamp for the cpu_ms figure.
    /// </summary>
    internal readonly struct Work
    {
        internal readonly bool Nested;
        internal readonly long Started;
        internal Work(bool nested) { Nested = nested; Started = Stopwatch.GetTimestamp(); }
    }

    private static ZDOMan world;
    /// <summary>
    /// installed means every patch was applied; complete means the index has seen every object
    /// since the table was empty; busy marks a cleanup run currently enumerating the candidate
    /// dictionary.
    /// </summary>
    private static bool installed, complete, busy;
    private static readonly HashSet<ZDO> temporary = new(ReferenceIdentity<ZDO>.Instance);
    /// <summary>
    /// Guards temporary only; snapshot and candidates are touched without it.
    /// </summary>
    private static readonly object indexLock = new();
    private static readonly List<ZDO> snapshot = new();
    private static readonly Dictionary<ZDOID, ZDO> candidates = new();
    private static FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> objects;

    internal static void Install(Harmony h)
    {
        try
        {
            var begin = Constructor(typeof(ZDOMan), new[] { typeof(int) });
            var reset = DeclaredMethod(typeof(ZDOMan), "ResetBeforeLoad");
            var shutdown = DeclaredMethod(typeof(ZDOMan), "ShutDown");
            var remove = DeclaredMethod(typeof(ZDOMan), "RemoveOrphanNonPersistentZDOS");
            var initialize = DeclaredMethod(typeof(ZDO), "Initialize", new[] { typeof(ZDOID), typeof(Vector3) });
            var forget = DeclaredMethod(typeof(ZDO), "Reset");
            var persistent = PropertySetter(typeof(ZDO), "Persistent");
            // If any target is missing, nothing is patched and installed stays false, so every
            // hook returns early or passes the full table through.
            if (begin == null || reset == null || shutdown == null || remove == null || initialize == null || forget == null || persistent == null) return;
            objects = FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
            h.Patch(begin, postfix: Hook(nameof(Begin)));
            h.Patch(reset, postfix: Hook(nameof(Begin)));
            h.Patch(shutdown, postfix: Hook(nameof(Stop)));
            h.Patch(initialize, postfix: Hook(nameof(Observe)));
            h.Patch(persistent, postfix: Hook(nameof(Observe)));
            h.Patch(forget, prefix: Hook(nameof(Forget)));
            h.Patch(remove, prefix: Hook(nameof(Capture)), transpiler: Hook(nameof(Filter)), finalizer: Hook(nameof(Finish)));
            installed = true;
            // A world that already exists at install time is checked by Begin too; if it already
            // holds objects, complete stays false.
            if (ZDOMan.instance != null) Begin(ZDOMan.instance);
        }
        catch (Exception e)
        {
            installed = complete = false;
            Plugin.Log.LogWarning("Disconnect cleanup index unavailable; native cleanup retained: " + e.Message);
        }
    }
    private static HarmonyMethod Hook(string method) => new(typeof(DisconnectCleanup), method);
    internal static void Begin(ZDOMan __instance)
    {
        lock (indexLock) temporary.Clear();
        snapshot.Clear(); candidates.Clear(); world = __instance; busy = false;
        // The empty-table test is what makes the index complete, because objects created before
        // tracking started would be missing from the index and skipped by the narrowed scan.
        complete = installed && __instance != null && ZNet.instance != null && ZNet.instance.IsServer() && objects.Invoke(__instance).Count == 0;
    }
    internal static void Stop()
    {
        complete = false; world = null;
        lock (indexLock) temporary.Clear();
        snapshot.Clear(); candidates.Clear();
    }
    internal static void Observe(ZDO __instance)
    {
        // Records only while the tracked world is still the live manager, so objects of a replaced
        // manager are not added.
        if (!complete || ZNet.instance == null || !ZNet.instance.IsServer() || !ReferenceEquals(world, ZDOMan.instance)) return;
        lock (indexLock)
        {
            // The same method serves both the Initialize and the Persistent-setter hooks; an
            // object that becomes persistent or has no id leaves the set.
            if (__instance.Persistent || __instance.m_uid == ZDOID.None) temporary.Remove(__instance);
            else temporary.Add(__instance);
        }
    }
    internal static void Forget(ZDO __instance) { lock (indexLock) temporary.Remove(__instance); }
    /// <summary>
    /// Nested is true when another run already set busy, so the inner Finish leaves the outer run's
    /// buffers alone.
    /// </summary>
    internal static void Capture(out Work __state) => __state = new Work(busy);

    internal static Dictionary<ZDOID, ZDO> Candidates(Dictionary<ZDOID, ZDO> all, ZDOMan owner)
    {
        // Any mismatch returns the full table unchanged, including a nested run and a dictionary
        // that is not this manager's table.
        if (!installed || !complete || busy || Plugin.Instance?.Running != true || ZNet.instance == null || !ZNet.instance.IsServer() ||
            !ReferenceEquals(world, owner) || !ReferenceEquals(world, ZDOMan.instance) || !ReferenceEquals(all, objects.Invoke(owner))) return all;
        busy = true;
        try
        {
            candidates.Clear(); snapshot.Clear();
            lock (indexLock) snapshot.AddRange(temporary);
            foreach (var zdo in snapshot)
            {
                // Drops stale entries: objects that are now persistent, or are no longer
                // registered under their id in this manager, are forgotten rather than offered for
                // removal.
                if (zdo == null || zdo.m_uid == ZDOID.None || zdo.Persistent || !ReferenceEquals(owner.GetZDO(zdo.m_uid), zdo))
                { if (zdo != null) Forget(zdo); continue; }
                candidates[zdo.m_uid] = zdo;
            }
            // Returns the shared candidates dictionary, which stays filled until Finish clears it
            // after the run.
            return candidates;
        }
        catch (Exception e)
        {
            // On failure the index stays off until the next Begin, and the full table is
            // enumerated.
            complete = false; busy = false; candidates.Clear(); snapshot.Clear();
            Plugin.Log.LogWarning("Disconnect index disabled; native scan resumed: " + e.Message);
            return all;
        }
    }
    /// <summary>
    /// Timing example: with a Stopwatch frequency of 10,000,000 and 25,000 ticks elapsed, cpu_ms is
    /// 25,000 * 1000 / 10,000,000 = 2.50.
    /// </summary>
    internal static Exception Finish(ZDOMan __instance, Work __state, Exception __exception)
    {
        if (__state.Nested) return __exception;
        try
        {
            // scan reports temporary_index only when Candidates set busy for this run.
            if (Plugin.Instance?.Running == true && ZNet.instance != null && ZNet.instance.IsServer())
                PortalDiagnostics.Event("disconnect_cleanup", "world_objects=" + objects.Invoke(__instance).Count +
                    " scan=" + (busy ? "temporary_index" : "native_fallback") +
                    " temporary_checked=" + (busy ? candidates.Count : 0) +
                    " indexed_entries=" + snapshot.Count +
                    " cpu_ms=" + ((Stopwatch.GetTimestamp() - __state.Started) * 1000.0 / Stopwatch.Frequency).ToString("F2") +
                    " native_cleanup=true error=" + (__exception != null));
        }
        finally { snapshot.Clear(); candidates.Clear(); busy = false; }
        // Returns the exception unchanged, so a failure in the cleanup method still propagates.
        return __exception;
    }
    internal static IEnumerable<CodeInstruction> Filter(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var field = Field(typeof(ZDOMan), "m_objectsByID");
        var expected = DeclaredMethod(typeof(Dictionary<ZDOID, ZDO>), "GetEnumerator");
        int fieldAt = -1, uses = 0;
        for (int n = 0; n < code.Count; n++)
            if (code[n].opcode == OpCodes.Ldfld && Equals(code[n].operand, field)) { fieldAt = n; uses++; }
        // The load must be followed directly by the dictionary's GetEnumerator call; otherwise the
        // method is left as is.
        if (uses != 1 || fieldAt + 1 >= code.Count || code[fieldAt + 1].operand is not MethodInfo method || method != expected ||
            (code[fieldAt + 1].opcode != OpCodes.Callvirt && code[fieldAt + 1].opcode != OpCodes.Call))
        { Plugin.Log.LogWarning("Disconnect scan layout changed; original scan retained."); return code; }
        // With the table already on the stack, ldarg_0 pushes the manager, so Candidates(all,
        // owner) consumes both and leaves the dictionary that GetEnumerator then enumerates.
        code.InsertRange(fieldAt + 1, new[] {
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, DeclaredMethod(typeof(DisconnectCleanup), nameof(Candidates)))
        });
        return code;
    }
}
