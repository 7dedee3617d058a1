/*
 * Harmony patches tie LocationPreparation into LocationProxy. SpawnLocation gets a prefix, a
 * finalizer and a rewrite of its instantiate call into LocationPreparation.Clone. Update gets a
 * prefix that can skip it, and OnDestroy gets a prefix.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace InstaPort {
  // Joins LocationPreparation to the game's location shells as its signatures say.
  [HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
  internal static class StageLocationVisuals {
    /// <summary>
    /// __state carries the start timestamp to the finalizer. A false return from Enter skips the
    /// native spawn.
    /// </summary>
    static bool Prefix(LocationProxy __instance, out long __state) { __state = System.Diagnostics.Stopwatch.GetTimestamp(); return LocationPreparation.Enter(__instance); }
    /// <summary>
    /// Harmony runs this even when the spawn was skipped or threw. Returning the exception
    /// unchanged rethrows it.
    /// </summary>
    static Exception Finalizer(LocationProxy __instance, Exception __exception, long __state) { LocationPreparation.EndDispatch(__state, LocationPreparation.Dispatching); LocationPreparation.Leave(__instance, __exception); return __exception; }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      var from = AccessTools.Method(typeof(SoftReferenceableAssets.Utils), "Instantiate", new[] { typeof(SoftReference<GameObject>), typeof(Vector3), typeof(Quaternion) });
      var code = new List<CodeInstruction>(instructions); int sites = 0;
      // Every matching call is redirected, but Available is true only when exactly one matched.
      foreach (var i in code) if (from != null && i.Calls(from)) { i.operand = AccessTools.Method(typeof(LocationPreparation), nameof(LocationPreparation.Clone)); sites++; }
      LocationPreparation.Available = sites == 1;
      if (sites != 1) Plugin.Log.LogWarning("Location visual staging unavailable: native location spawn layout changed. Native spawning retained.");
      return code;
    }
  }

  [HarmonyPatch(typeof(LocationProxy), "Update")]
  internal static class HoldStagedLocationUpdate { static bool Prefix(LocationProxy __instance) => LocationPreparation.NativeUpdate(__instance); }

  [HarmonyPatch(typeof(LocationProxy), "OnDestroy")]
  internal static class ForgetLocationVisuals { static void Prefix(LocationProxy __instance) => LocationPreparation.Forget(__instance); }
}
