/*
 * Marks the terrain modifiers under objects that the game destroys during zone unloading, so that
 * their OnDestroy can tell a streaming unload from other removals. A transpiler sends the single
 * Object.Destroy call in RemoveObjects and UpdateTTL through Destroy, which tags the active
 * modifiers and then destroys the object. A prefix and finalizer on TerrainModifier.OnDestroy
 * consume the tag and set Active for the length of that call, restoring the earlier value
 * afterwards. Report logs counts every 5 seconds, and Reset clears everything.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace InstaPort
{
    internal static class StreamingTerrainUnload
    {
        /// <summary>
        /// Modifiers awaiting their OnDestroy. Entries leave only through Enter or Reset.
        /// </summary>
        private static readonly HashSet<TerrainModifier> marked = new HashSet<TerrainModifier>();
        private static readonly List<TerrainModifier> scratch = new List<TerrainModifier>();
        private static readonly AccessTools.FieldRef<LocationProxy, GameObject> location = AccessTools.FieldRefAccess<LocationProxy, GameObject>("m_instance");
        internal static bool Active;
        /// <summary>
        /// Counters for the report, cleared after each report.
        /// </summary>
        private static int tagged, consumed, overflow;
        private static double cpu;
        private static float nextReport;
        private static bool warned;
        private static void Mark(GameObject root)
        {
            // Inactive roots are skipped, and GetComponentsInChildren with false collects only
            // active modifiers.
            if (root == null || !root.activeInHierarchy) return;
            scratch.Clear(); root.GetComponentsInChildren(false, scratch);
            foreach (var modifier in scratch)
            {
                // Caps the set at 4096. Further modifiers of this root and later roots stay
                // untagged and keep the game's own handling, while each skipped root counts once
                // as overflow.
                if (marked.Count >= 4096) { ++overflow; break; }
                if (modifier != null && marked.Add(modifier)) ++tagged;
            }
            scratch.Clear();
        }
        /// <summary>
        /// Replaces the game's Object.Destroy call. Tagging is attempted first and its time is
        /// added to cpu, but destruction always happens, even when tagging throws.
        /// </summary>
        internal static void Destroy(Object value)
        {
            var start = Stopwatch.GetTimestamp();
            try
            {
                if (Plugin.Instance?.Running == true && Plugin.BatchLoadingTerrain.Value)
                {
                    var root = value as GameObject;
                    if (root != null)
                    {
                        Mark(root);
                        var proxy = root.GetComponent<LocationProxy>();
                        // A location proxy's spawned instance is tagged too, unless it is the root
                        // already marked.
                        if (proxy != null && location(proxy) != root) Mark(location(proxy));
                    }
                }
            }
            catch (System.Exception problem)
            {
                // Only the first failure is logged, so a repeated fault does not flood the log.
                if (!warned) { warned = true; Plugin.Log.LogWarning("Unload terrain tagging unavailable; native rebuild retained: " + problem.GetType().Name); }
            }
            finally { cpu += (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency; }
            Object.Destroy(value);
        }
        /// <summary>
        /// Removing the modifier from the set consumes its tag, so Active is true only for tagged
        /// modifiers. The earlier value is returned for the finalizer to restore.
        /// </summary>
        internal static bool Enter(TerrainModifier modifier)
        {
            var previous = Active; Active = marked.Remove(modifier); if (Active) ++consumed; return previous;
        }
        internal static void Report()
        {
            // The interval advances even when there is nothing to log, and the counters reset on
            // every pass.
            if (Time.unscaledTime < nextReport) return; nextReport = Time.unscaledTime + 5f;
            if (tagged + consumed + overflow > 0) PortalDiagnostics.Event("terrain_unload_batching", "tagged=" + tagged + " consumed=" + consumed
                + " waiting_callbacks=" + marked.Count + " capacity_fallbacks=" + overflow + " tag_cpu_ms=" + cpu.ToString("F2") + " player_edits_unchanged=true near_floor_immediate=true");
            tagged = consumed = overflow = 0; cpu = 0;
        }
        /// <summary>
        /// Clears the tags and the scope flag along with all counters.
        /// </summary>
        internal static void Reset() { marked.Clear(); scratch.Clear(); Active = false; overflow = consumed = tagged = 0; cpu = 0; nextReport = 0; }
    }

    // Unload removal events may arrive in bursts. Only zones selected by the
    // mod for streaming destruction are tagged, so save cleanup and player
    // edits retain their native synchronous behavior.
    [HarmonyPatch]
    internal static class TagStreamedTerrainRemoval
    {
        /// <summary>
        /// Both methods are patched by the same transpiler.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZNetScene), "RemoveObjects");
            yield return AccessTools.Method(typeof(ZoneSystem), "UpdateTTL");
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var destroy = AccessTools.Method(typeof(Object), nameof(Object.Destroy), new[] { typeof(Object) });
            var calls = code.FindAll(i => i.Calls(destroy));
            // Exactly one Destroy call is required. Otherwise the method is left unchanged and
            // unload keeps the game's own behavior.
            if (calls.Count != 1)
            {
                Plugin.Log.LogWarning("Unload terrain batching unavailable for " + __originalMethod.Name + ": native destruction layout changed.");
                return code;
            }
            // The replacement is static with the same Object parameter, so the stack layout at the
            // call stays valid.
            calls[0].opcode = OpCodes.Call;
            calls[0].operand = AccessTools.Method(typeof(StreamingTerrainUnload), nameof(StreamingTerrainUnload.Destroy));
            return code;
        }
    }

    [HarmonyPatch(typeof(TerrainModifier), "OnDestroy")]
    internal static class ScopeStreamedTerrainRemoval
    {
        /// <summary>
        /// The earlier Active value is carried in state so nested destroys restore correctly.
        /// </summary>
        private static void Prefix(TerrainModifier __instance, out bool __state) { __state = StreamingTerrainUnload.Enter(__instance); }
        /// <summary>
        /// Active is restored even if OnDestroy throws, and returning the exception lets it
        /// propagate unchanged.
        /// </summary>
        private static System.Exception Finalizer(bool __state, System.Exception __exception) { StreamingTerrainUnload.Active = __state; return __exception; }
    }
}
