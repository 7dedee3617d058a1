/*
 * Swaps the single Location.GetZoneLocation call in MaterialVariationWorld.Update for Find. Find
 * remembers, for the current frame only, the zones where the native search returned null, and
 * later points in those zones get null without searching. Hits are never cached, so each one comes
 * from the native method. Location Awake and OnDestroy raise a generation counter and empty the
 * miss set. The cache is bypassed while an unrecognised Harmony owner patches the native method,
 * and any exception turns it off until the scene changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace InstaPort
{
    static class MaterialLocationLookup
    {
        static readonly HashSet<Vector2s> missing = new HashSet<Vector2s>();
        static readonly List<Vector2s> samples = new List<Vector2s>(4);
        static readonly MethodInfo native = AccessTools.Method(typeof(Location), nameof(Location.GetZoneLocation), new[] { typeof(Vector3) });
        /// <summary>
        /// Once 512 zones are held, further misses are not recorded and are searched natively
        /// again.
        /// </summary>
        const int MaximumMissingZones = 512;
        static ZNetScene scene; static int frame = -1, generation, calls, hits, searches, found, invalidations, peakZones, failures;
        static double nativeMs, maxNativeMs; static float nextReport; static bool compatible, failed;
        internal static Location Find(Vector3 point)
        {
            // When the plugin is not loaded, the option is off, or in a batch-mode process, the
            // call passes straight through.
            if (Plugin.Instance == null || Plugin.SharedMaterialLookup?.Value != true || Application.isBatchMode) return Location.GetZoneLocation(point);
            bool remember = false; var zone = new Vector2s(); var stamp = 0;
            try
            {
                // A new ZNetScene instance starts a new session, so all counters and the failure
                // flag are cleared.
                if (scene != ZNetScene.instance) { Reset(); scene = ZNetScene.instance; }
                ++calls;
                if (frame != Time.frameCount)
                {
                    // Clearing on each frame's first call limits a remembered miss to one frame.
                    frame = Time.frameCount; missing.Clear();
                    var patch = Harmony.GetPatchInfo(native);
                    compatible = patch == null || patch.Owners.All(TrustedOwner);
                }
                remember = !failed && compatible && scene != null && ZoneSystem.instance != null;
                if (remember)
                {
                    zone = ZoneSystem.GetZone(point);
                    if (missing.Contains(zone)) { ++hits; return null; }
                    // The generation is captured before the search so an invalidation during it
                    // can be detected afterwards.
                    stamp = generation;
                }
            }
            catch (Exception e) { Disable(e); remember = false; }
            bool time = Plugin.Timings?.Value == true;
            long begin = time ? Stopwatch.GetTimestamp() : 0;
            Location location;
            try { ++searches; location = Location.GetZoneLocation(point); }
            finally { if (begin != 0) { double ms = (Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency; nativeMs += ms; maxNativeMs = Math.Max(maxNativeMs, ms); } }
            if (location != null) { ++found; return location; }
            // If Invalidate ran during the native search, generation no longer equals stamp and
            // the possibly stale miss is not recorded.
            if (remember && generation == stamp && missing.Count < MaximumMissingZones)
            {
                try
                {
                    missing.Add(zone); peakZones = Math.Max(peakZones, missing.Count);
                    // Up to four distinct zones are kept only for the diagnostic report.
                    if (samples.Count < 4 && !samples.Contains(zone)) samples.Add(zone);
                }
                catch (Exception e) { Disable(e); }
            }
            return location;
        }
        /// <summary>
        /// Harmony owner IDs treated as compatible. Any other owner on GetZoneLocation disables
        /// caching until the next frame's check.
        /// </summary>
        static bool TrustedOwner(string owner) => owner == "com.lorvofen.instaport" ||
            owner == "com.lorvofen.instaport.detail" || owner == "com.lorvofen.instaport.timings" ||
            owner == "com.lorvofen.instaport.activation_diagnostics" || owner == "com.lorvofen.instaport.scripts";
        internal static void Invalidate()
        {
            // Only native proof of absence is retained; discoveries and lifecycle callbacks never create a location or material.
            ++generation; missing.Clear(); ++invalidations;
        }
        /// <summary>
        /// Only the first failure logs and counts. The flag stays set until Reset, and a logging
        /// error is swallowed so Find still returns.
        /// </summary>
        static void Disable(Exception e) { if (failed) return; failed = true; missing.Clear(); ++failures; try { Plugin.Log?.LogWarning("Shared material-location lookup disabled; native lookup retained: " + e.GetType().Name); } catch (Exception) { } }
        internal static void Report()
        {
            if (Plugin.Timings?.Value != true || Time.unscaledTime < nextReport) return; nextReport = Time.unscaledTime + 5f;
            try
            {
                if (calls > 0) PortalDiagnostics.Event("material_location_lookup", "calls=" + calls + " avoided_full_scans=" + hits + " native_searches=" + searches + " native_matches=" + found + " peak_missing_zones=" + peakZones + " lifecycle_invalidations=" + invalidations + " native_search_ms=" + nativeMs.ToString("F2") + " max_native_search_ms=" + maxNativeMs.ToString("F2") + " failures=" + failures + " external_lookup_patch=" + (!compatible) + " missing_zone_sample=" + string.Join(",", samples.Select(x => x.x + ":" + x.y).ToArray()) + " cache_lifetime=one_frame successful_lookups=native materials=native");
            }
            catch (Exception) { }
            // Counters restart each five-second window, even if building the event threw.
            calls = hits = searches = found = invalidations = peakZones = failures = 0; nativeMs = maxNativeMs = 0; samples.Clear();
        }
        internal static void Reset() { missing.Clear(); samples.Clear(); scene = null; frame = -1; generation = 0; compatible = failed = false; calls = hits = searches = found = invalidations = peakZones = failures = 0; nativeMs = maxNativeMs = 0; nextReport = 0; }
    }
    [HarmonyPatch(typeof(MaterialVariationWorld), "Update")]
    static class ShareMaterialLocationLookup
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var native = AccessTools.Method(typeof(Location), nameof(Location.GetZoneLocation), new[] { typeof(Vector3) });
            var calls = list.Where(i => i.Calls(native)).ToArray();
            // Exactly one matching call is required. Otherwise the untouched instructions are
            // returned.
            if (calls.Length != 1) { Plugin.Log?.LogWarning("Shared material-location lookup unavailable: native layout changed; original material update retained."); return list; }
            // Find is static with the same parameter and return type, so a plain call replaces the
            // original.
            calls[0].opcode = OpCodes.Call; calls[0].operand = AccessTools.Method(typeof(MaterialLocationLookup), nameof(MaterialLocationLookup.Find));
            return list;
        }
    }

    [HarmonyPatch]
    static class InvalidateMaterialLocationLookup
    {
        /// <summary>
        /// Both Location lifecycle methods can add or remove a location, so each invalidates the
        /// miss set.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(Location), "Awake"); yield return AccessTools.Method(typeof(Location), "OnDestroy"); }
        static void Prefix() { MaterialLocationLookup.Invalidate(); }
        /// <summary>
        /// The prefix clears before the lifecycle method and the finalizer clears after it, even
        /// when it throws, so misses recorded in between are dropped. The exception is returned
        /// unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception) { MaterialLocationLookup.Invalidate(); return __exception; }
    }
}
