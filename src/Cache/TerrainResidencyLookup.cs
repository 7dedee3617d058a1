/*
 * Answers ZNetScene.HaveInstanceInSector checks made during ZoneSystem.UpdateTTL without running
 * the native check, when it can. The UpdateTTL patch opens a scope with Begin and closes it with
 * End. Inside that scope, TryGet answers from one of four sources: a job-collected occupancy set,
 * remembered witnesses, a "recently scanned" deferral, or an incremental scan over scene instances
 * keyed by packed sector. Suppressed or deferred answers report the sector as occupied. End sets
 * the delay before the next scan from the measured scope time and reports counters every few
 * seconds.
 */
using HarmonyLib;
using InstaPort.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using static UnityEngine.Object;

namespace InstaPort {
  internal static class TerrainResidencyLookup {
    /// <summary>
    /// The scan turns each (ZDO, view) pair into a sector key through Project, and it is given
    /// Remember as its second callback.
    /// </summary>
    private static readonly IncrementalLookup<KeyValuePair<ZDO, ZNetView>, int> lookup = new IncrementalLookup<
      KeyValuePair<ZDO, ZNetView>, int>(Project, Remember);
    /// <summary>
    /// When parallelComplete is set, scopedOccupancy holds this scope's answers. When
    /// parallelDeferred is set, job collection was suppressed and every query in the scope answers
    /// occupied.
    /// </summary>
    private static bool parallelComplete, parallelDeferred;
    private static ZNetScene scene, witnessScene;
    private static readonly HashSet<int> scopedOccupancy = new HashSet<int>();
    /// <summary>
    /// Witnesses outlive scopes and are cleared only when the scene changes, so ValidWitness
    /// rechecks each one before it is trusted.
    /// </summary>
    private static readonly PositiveWitnesses<int, Witness> witnesses = new PositiveWitnesses<int, Witness>(512);
    /// <summary>
    /// Keeps the ZDO's id as it was at capture, so a ZDO object that later carries another id no
    /// longer matches.
    /// </summary>
    private readonly struct Witness {
      internal readonly ZDO Data;
      internal readonly ZDOID Id;
      internal readonly ZNetView View;
      internal Witness(KeyValuePair<ZDO, ZNetView> pair) {
        Data = pair.Key;
        Id = pair.Key.m_uid;
        View = pair.Value;
      }
    }
    private static int Key(Vector2s sector) => SectorKey.Pack(sector.x, sector.y);
    private static int witnessHits, deferredScans, witnessWrites, depth, queries, scopes, visited, totalQueries;
    private static float nextScanAt;
    private static double scanInterval = 1;
    private static bool disabled, unusable, started, warned;
    private static long began;
    private static double cpuMs, maxMs, queryMs, maxQueryMs;
    private static float nextReport;
    internal static void Remember(int key, KeyValuePair<ZDO, ZNetView> pair) {
      witnesses.Remember(key, new Witness(pair));
      ++witnessWrites;
    }
    /// <summary>
    /// A null or distant view yields no key. Otherwise the key packs the zone of the view's current
    /// position.
    /// </summary>
    private static bool Project(KeyValuePair<ZDO, ZNetView> pair, out int key) {
      var view = pair.Value;
      key = 0;
      if (view == null || view.m_distant) return false;
      key = Key(ZoneSystem.GetZone(view.transform.position));
      return true;
    }
    /// <summary>
    /// A witness counts only if all of these still hold: the ZDO keeps the same id, the view is
    /// live and not distant, the scene still maps that ZDO to that same view, and the view still
    /// lies in the queried sector.
    /// </summary>
    private static bool ValidWitness(Witness witness, int sector) {
      ZNetView view;
      return witness.Data.m_uid == witness.Id && witness.View != null && !witness.View.m_distant &&
             Api.Instances(scene).TryGetValue(witness.Data, out view) && view == witness.View &&
             Key(ZoneSystem.GetZone(view.transform.position)) == sector;
    }
    /// <summary>
    /// A nested call only increments depth and marks the scope unusable, so inner queries fall back
    /// to native. Only the outermost call resets the per-scope state.
    /// </summary>
    internal static void Begin() {
      if (depth++ > 0) {
        unusable = true;
        return;
      }
      lookup.Dispose();
      started = false;
      parallelComplete = parallelDeferred = false;
      scopedOccupancy.Clear();
      queries = 0;
      began = Stopwatch.GetTimestamp();
      scene = ZNetScene.instance;
      // Witnesses belong to one scene, so a scene change drops them and resets the cadence so that
      // the first query scans at once.
      if (witnessScene != scene) {
        witnesses.Clear();
        witnessScene = scene;
        nextScanAt = 0;
        scanInterval = 1;
      }
      unusable = disabled || Plugin.Instance?.Running != true || Player.m_localPlayer == null || scene == null;
    }
    /// <summary>
    /// Returns false to let the native method run. Otherwise it returns true with result, trying
    /// the sources in this order: job set, suppression, witness, deferral, scan.
    /// </summary>
    internal static bool TryGet(ZNetScene requested, Vector2s sector, out bool result) {
      result = false;
      // Only the outermost scope may answer, and only for the scene captured by Begin.
      if (depth != 1 || unusable || requested != scene) return false;
      var began = Stopwatch.GetTimestamp();
      try {
        ++queries;
        var key = Key(sector);
        if (parallelComplete) {
          result = scopedOccupancy.Contains(key);
          return true;
        }
        if (parallelDeferred) {
          result = true;
          return true;
        }
        if (witnesses.TryGet(key, ValidWitness)) {
          ++witnessHits;
          result = true;
          return true;
        }
        if (!started) {
          // Between scans the query answers occupied without scanning. For example, if nextScanAt
          // is 11.0, a query at 10.4 is deferred.
          if (Time.unscaledTime < nextScanAt) {
            ++deferredScans;
            result = true;
            return true;
          }
          var jobState = TerrainOccupancyJobs.Collect(scene, scopedOccupancy);
          if (jobState == TerrainOccupancyJobs.Result.Complete) {
            started = parallelComplete = true;
            result = scopedOccupancy.Contains(key);
            return true;
          }
          if (jobState == TerrainOccupancyJobs.Result.Suppressed) {
            parallelDeferred = true;
            result = true;
            return true;
          }
          // Provisional one-second delay. End replaces it with the cadence derived from this
          // scope's time.
          nextScanAt = Time.unscaledTime + 1f;
          // The incremental scan starts once per scope. This query and later ones in the scope are
          // answered through lookup.Contains.
          lookup.Begin(Api.Instances(scene).GetEnumerator());
          started = true;
        }
        result = lookup.Contains(key);
        return true;
      } catch (Exception error) {
        unusable = true;
        if (!warned) {
          warned = true;
          Plugin.Log.LogWarning($"Terrain residency lookup retained native queries: {error.GetType().Name}");
        }
        return false;
      } finally {
        // Converts ticks to milliseconds, e.g. 30000 ticks at a frequency of 10,000,000 gives 3.0
        // ms. The time is also charged to the client's preparation budget.
        var elapsed = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
        queryMs += elapsed;
        maxQueryMs = Math.Max(maxQueryMs, elapsed);
        Plugin.Instance?.Client?.SpendPreparation(elapsed);
      }
    }
    internal static void End() {
      // Only the outermost End does work, and an unbalanced End at depth 0 is ignored. A scope
      // with no queries skips the statistics but still reaches the finally block.
      if (depth <= 0 || --depth > 0) return;
      try {
        if (queries == 0) return;
        var elapsed = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
        // Only scopes that chose a source reschedule the next scan. Scopes that answered
        // everything early keep the earlier nextScanAt.
        if (started) {
          scanInterval = OccupancyScanCadence.DelaySeconds(elapsed);
          nextScanAt = Time.unscaledTime + (float)scanInterval;
        }
        ++scopes;
        visited += lookup.Visited;
        totalQueries += queries;
        cpuMs += elapsed;
        maxMs = Math.Max(maxMs, elapsed);
        // Every five seconds the counters are reported and then zeroed, so each report covers only
        // the period since the previous one.
        if (Time.unscaledTime >= nextReport) {
          nextReport = Time.unscaledTime + 5;
          PortalDiagnostics.Event("terrain_residency_work",
            "scopes=" + scopes + " queries=" + totalQueries + " validated_witness_hits=" + witnessHits +
            " witness_sectors=" + witnesses.Count + " deferred_empty_scans=" + deferredScans +
            " inspected_instances=" + visited + " scope_cpu_ms=" + cpuMs.ToString("F2") + " max_scope_ms=" + maxMs.ToString("F2") +
            " query_cpu_ms=" + queryMs.ToString("F2") + " max_query_ms=" + maxQueryMs.ToString("F2") +
            " witness_writes=" + witnessWrites + " packed_sector_keys=true scene_instances=" +
            Api.Instances(scene).Count + " held=" + (Plugin.Instance?.Client?.Held.Count ?? 0) +
            " observed_frame_ms=" + (Plugin.Instance?.Client?.Budget.ObservedFrameMs ?? 0).ToString("F2") +
            " empty_scan_interval_s=" + scanInterval.ToString("F2") + " unknown_sectors_retained=true");
          witnessWrites = deferredScans = witnessHits = totalQueries = visited = scopes = 0;
          maxQueryMs = queryMs = maxMs = cpuMs = 0;
        }
      } catch (Exception) {
        // A failure here disables the lookup until Verify runs again.
        disabled = true;
      } finally {
        lookup.Dispose();
        scene = null;
        started = false;
      }
    }
    /// <summary>
    /// Both patches' Prepare call this, so if either target method is missing or has an unexpected
    /// signature, Harmony applies neither patch and disabled stays set.
    /// </summary>
    internal static bool Verify() {
      var update = AccessTools.Method(typeof(ZoneSystem), "UpdateTTL", new Type[] { typeof(float) });
      var occupancy = AccessTools.Method(typeof(ZNetScene), "HaveInstanceInSector", new Type[] { typeof(Vector2s) });
      var available = update != null && update.ReturnType == typeof(void) && !update.IsStatic &&
                      occupancy != null && occupancy.ReturnType == typeof(bool) && !occupancy.IsStatic;
      disabled = !available;
      return available;
    }
  }
  /// <summary>
  /// The prefix opens the scope. The finalizer closes it even when UpdateTTL throws, and returns
  /// the exception unchanged so it still propagates.
  /// </summary>
  [HarmonyPatch(typeof(ZoneSystem), "UpdateTTL")]
  internal static class ScopeTerrainResidency {
    private static bool Prepare() => TerrainResidencyLookup.Verify();
    private static void Prefix() => TerrainResidencyLookup.Begin();
    private static Exception Finalizer(Exception __exception) {
      TerrainResidencyLookup.End();
      return __exception;
    }
  }
  [HarmonyPatch(typeof(ZNetScene), "HaveInstanceInSector")]
  internal static class ReuseTerrainResidencyQueries {
    private static bool Prepare() => TerrainResidencyLookup.Verify();
    /// <summary>
    /// Returning true runs the native check. Returning false skips it and uses the cached answer.
    /// </summary>
    private static bool Prefix(ZNetScene __instance, Vector2s sector, ref bool __result) {
      bool occupied;
      if (!TerrainResidencyLookup.TryGet(__instance, sector, out occupied)) return true;
      __result = occupied;
      return false;
    }
  }
}
