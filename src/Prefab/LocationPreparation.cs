/*
 * Stages the building of location visuals for LocationProxy shells so they are not built inside
 * the spawning frame. Enter runs before a proxy's native spawn and decides whether it runs now,
 * with Scope set, or is deferred to the waiting queue. Clone is called during that spawn and
 * returns an empty token while an async or compact build runs in a Job keyed by proxy. Tick runs
 * once per frame: it checks every Job, claims finished results, swaps the built clone into the
 * proxy in place of the token, and re-runs the game's spawn for queued proxies through
 * DispatchWaiting. Cancel and Finish tear a Job down, releasing the asset reference and the zone
 * loading mark. All state is static, and work is limited by the client's RemainingPreparation
 * budget and by per-frame batch counters.
 */
using BepInEx.Configuration;
using HarmonyLib;
using InstaPort.Core;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace InstaPort {
  // Owns prepare -> geometry-quiet -> cancellable operation -> activation -> local exit for location shells.
  internal static class LocationPreparation {
    /// <summary>
    /// Record of one staged build. It holds the token handed to the spawner, either an async
    /// Operation or a synchronous Clone, and a snapshot of the proxy's ZDO identity, location hash,
    /// seed and pose taken at start. Valid and CurrentSnapshot compare against that snapshot to
    /// detect the proxy changing under the job.
    /// </summary>
    private sealed class Job {
      internal LocationProxy Proxy;
      internal ZNetView View;
      internal ZDO Data;
      internal ZDOID Id;
      internal int LocationHash, Seed;
      internal Vector3 Position;
      internal Quaternion Rotation;
      internal ZNetScene Scene;
      internal ZoneSystem Zones;
      internal GameObject Token, Clone;
      internal AsyncInstantiateOperation<GameObject> Operation;
      internal CompactLocationVisuals.PendingBuild CompactBuild;
      internal SoftReferenceableAssets.SoftReference<GameObject> Asset;
      /// <summary>
      /// OwnsReference is true from Asset.Load in Clone until Activate transfers the reference to
      /// the clone, and Finish releases the reference only while it is still true. SmallCompact
      /// comes from CompactLocationVisuals.TryClone and lets Leave activate the clone inline.
      /// </summary>
      internal bool OwnsReference, Cancelled, Finished, CompletionReported, SmallCompact;
      internal LocationCloneDiagnostics.Entry Timing;
      /// <summary>
      /// Unity random state captured when the job starts; Activate installs it around enabling the
      /// clone and then puts the caller's state back.
      /// </summary>
      internal Random.State RandomState;
      internal float Started;
      /// <summary>
      /// Completed takes the async operation's result only when TryClaimResult on this lease
      /// returns true, and Cancel cancels the lease.
      /// </summary>
      internal readonly AsyncCloneLease Result = new AsyncCloneLease();
    }

    /// <summary>
    /// At most one Job per proxy; Enter and DispatchWaiting refuse to start a new one once four
    /// exist.
    /// </summary>
    private static readonly Dictionary<LocationProxy, Job> jobs = new Dictionary<LocationProxy, Job>();
    /// <summary>
    /// Proxies whose zone loading mark was set by MarkLoading. Finish and Forget remove them, and
    /// Leave removes them once the proxy neither needs spawning nor holds a loading ZDO.
    /// </summary>
    private static readonly HashSet<LocationProxy> pending = new HashSet<LocationProxy>();
    /// <summary>
    /// Packed sectors of pending proxies, rebuilt at most once per frame by PendingNearSector;
    /// every change to pending sets pendingSectorFrame to -1 to force a rebuild.
    /// </summary>
    private static readonly HashSet<int> pendingSectors = new HashSet<int>();
    private static int pendingSectorFrame = -1;
    /// <summary>
    /// FIFO of proxies for DispatchWaiting to retry. The queued set mirrors it so that Enqueue
    /// skips duplicates, and both are updated together.
    /// </summary>
    private static readonly Queue<LocationProxy> waiting = new Queue<LocationProxy>();
    private static readonly HashSet<LocationProxy> queued = new HashSet<LocationProxy>();
    /// <summary>
    /// Delegate to the private LocationProxy.SpawnLocation, so dispatch runs the game's own spawn
    /// path, which passes back through Enter, Clone and Leave.
    /// </summary>
    private static readonly System.Func<LocationProxy, bool> spawn = AccessTools.MethodDelegate<System.Func<LocationProxy, bool>>(AccessTools.Method(typeof(LocationProxy), "SpawnLocation"));
    /// <summary>
    /// Proxy currently inside a spawn started by DispatchWaiting. Enter stages work only for this
    /// proxy and defers spawns that arrive any other way.
    /// </summary>
    private static LocationProxy dispatching;
    /// <summary>
    /// Tick copies the jobs into this list before looping, because Cancel and Finish remove entries
    /// from jobs during the loop.
    /// </summary>
    private static readonly List<Job> scratch = new List<Job>(4);
    /// <summary>
    /// Location hashes that Clone always builds natively. A hash is added after an unsafe prefab
    /// scan, a staging exception, a failed compact completion or a failed activation, and only
    /// Reset clears the set.
    /// </summary>
    private static readonly HashSet<int> nativeOnly = new HashSet<int>();
    /// <summary>
    /// Per-location-hash retry state. Tick records worker timeouts in it, Clone goes native while
    /// the entry is not Due, and Activate reports success to it.
    /// </summary>
    private static readonly Dictionary<int, AsyncRetry> retries = new Dictionary<int, AsyncRetry>();
    /// <summary>
    /// Per-frame counters that limit starts (dispatchBatch) and activations (activationBatch).
    /// </summary>
    private static readonly LocationFrameBatch dispatchBatch = new LocationFrameBatch();
    private static readonly LocationFrameBatch activationBatch = new LocationFrameBatch();
    /// <summary>
    /// Start timestamp of the running Tick, nonzero only during Tick. Leave measures the remaining
    /// budget from it.
    /// </summary>
    private static long tickBegan;
    /// <summary>
    /// m_instance holds first the token and later the activated clone. m_locationNeedsSpawn is set
    /// true to request a respawn and false after activation. m_zdoSetToBeLoadingInZone records
    /// which ZDO's loading mark the proxy holds.
    /// </summary>
    private static readonly AccessTools.FieldRef<LocationProxy, GameObject> instance = AccessTools.FieldRefAccess<LocationProxy, GameObject>("m_instance");
    private static readonly AccessTools.FieldRef<LocationProxy, bool> needsSpawn = AccessTools.FieldRefAccess<LocationProxy, bool>("m_locationNeedsSpawn");
    private static readonly AccessTools.FieldRef<LocationProxy, ZDO> loading = AccessTools.FieldRefAccess<LocationProxy, ZDO>("m_zdoSetToBeLoadingInZone");
    /// <summary>
    /// Set by Enter for a spawn whose construction Clone should stage; Enter clears it first on
    /// every call.
    /// </summary>
    internal static LocationProxy Scope;
    /// <summary>
    /// Cleared when Tick throws, which makes Active false everywhere.
    /// </summary>
    internal static bool Available;
    internal static bool Dispatching => dispatching != null;
    private static int started, activated, cancelled, deferred, localStarted, suppressedUpdates, queueInspections, residentScopeRecoveries, compactExtraStarts, compactExtraActivations, inlineActivations, asyncFullFallbacks;
    private static float nextNativeCloneReport;
    private static int fullSourceChecks, compactValidationReuses;
    private static double fullSourceCheckMs, snapshotMs, activationMs, maxActivationMs, dispatchMs, maxDispatchMs;
    private static float nextReport;
    private static void Enqueue(LocationProxy proxy) { if (queued.Add(proxy)) waiting.Enqueue(proxy); }
    /// <summary>
    /// Last dispatch kind, fed to PreferLocalLocation to choose whether to prefer local or observed
    /// work next.
    /// </summary>
    private static bool lastDispatchedLocal;
    /// <summary>
    /// True only while streaming or initial loading is active and the ZDO is native-resident, is
    /// inside a portal arrival batch, or is the ZDO registered in ZDOMan with a live scene instance
    /// that the client is not observing. A null ZDO gives false.
    /// </summary>
    internal static bool LocalWork(ZDO z) {
      if (z == null || (!WorldStreaming.Active && !StreamingController.InitialLoading)) return false;
      return NativeSceneResidency.Keeps(z) || PortalArrival.WithinNativeBatch
        || (ZDOMan.instance.GetZDO(z.m_uid) == z && ZNetScene.instance.FindInstance(z) != null && !Plugin.Instance.Client.IsObserver(z));
    }
    private static bool WantedWork(ZDO z) { return LocalWork(z) || Plugin.Instance.Client.WantsExistingStage(z); }

    /// <summary>
    /// Returns false to suppress the proxy's native update while it is pending and has a job, is
    /// local work or is observed. A suppressed proxy that still needs spawning and has no job is
    /// queued for dispatch.
    /// </summary>
    internal static bool NativeUpdate(LocationProxy proxy) {
      if (!Active || !pending.Contains(proxy)) return true;
      var z = proxy.GetComponent<ZNetView>()?.GetZDO();
      if (jobs.ContainsKey(proxy) || LocalWork(z) || Plugin.Instance.Client.IsObserver(z)) {
        if (!jobs.ContainsKey(proxy) && needsSpawn(proxy)) Enqueue(proxy);
        suppressedUpdates++;
        return false;
      }
      return true;
    }
    /// <summary>
    /// Inspects up to 16 queued proxies and picks one to spawn. Stale entries (destroyed, no longer
    /// pending, already spawned or already having a job) are dropped. Entries that cannot start
    /// this frame or are not wanted are put back. For example, with preferLocal true, an observed
    /// first candidate is replaced and re-queued when a local one appears, and later local ones
    /// stay queued. Returns true only if the spawn recorded a new start and the batch can still
    /// start more, which keeps Tick's dispatch loop going.
    /// </summary>
    private static bool DispatchWaiting() {
      var client = Plugin.Instance?.Client; var player = Player.m_localPlayer;
      if (!Active || client == null || ((player == null && !StreamingController.InitialLoading) || !StreamingController.Active || jobs.Count >= 4 || !dispatchBatch.CanStart(Time.frameCount) || client.RemainingPreparation <= .1)) return false;
      int count = Math.Min(16, waiting.Count);
      LocationProxy chosen = null;
      bool chosenLocal = false;
      bool preferLocal = InstaPort.Core.LoadingProgress.PreferLocalLocation(client.NeedsDestinationPreparation, lastDispatchedLocal);
      for (int i = 0; i < count; i++) {
        var proxy = waiting.Dequeue(); queued.Remove(proxy); queueInspections++;
        if (proxy == null || !pending.Contains(proxy) || !needsSpawn(proxy) || jobs.ContainsKey(proxy)) continue;
        var z = proxy.GetComponent<ZNetView>()?.GetZDO();
        if (z == null || !dispatchBatch.CanStart(Time.frameCount, z.GetInt(ZDOVars.s_location, 0))) { if (z != null) Enqueue(proxy); continue; }
        bool local = LocalWork(z);
        // A proxy that is neither observed nor local is not put back; it returns only through
        // Enter, NativeUpdate or a retrying Cancel.
        if (!(client.IsObserver(z) || local)) continue;
        bool activation = local || client.NeedsDestinationPreparation;
        if (!WantedWork(z) || !activation) { Enqueue(proxy); continue; }
        if (chosen == null || (local == preferLocal && chosenLocal != preferLocal)) {
          if (chosen != null) Enqueue(chosen);
          chosen = proxy; chosenLocal = local;
        } else { Enqueue(proxy); continue; }
      }
      if (chosen == null) return false;
      lastDispatchedLocal = chosenLocal;
      int used = dispatchBatch.Used(Time.frameCount);
      // The hash is read before the spawn so that the capacity check afterwards uses the same
      // location.
      int hash = chosen.GetComponent<ZNetView>()?.GetZDO()?.GetInt(ZDOVars.s_location, 0) ?? 0;
      dispatching = chosen;
      try { spawn(chosen); }
      finally {
        dispatching = null;
        // If the spawn did not leave a job and the proxy still needs spawning, it is queued again;
        // Enqueue ignores it if Enter already queued it.
        if (chosen != null && pending.Contains(chosen) && needsSpawn(chosen) && !jobs.ContainsKey(chosen)) Enqueue(chosen);
      }
      return dispatchBatch.Used(Time.frameCount) > used && dispatchBatch.CanStart(Time.frameCount, hash);
    }
    internal static int Count => jobs.Count;
    /// <summary>
    /// Status text with the job count, the cancelled count and the age in seconds of the oldest
    /// job.
    /// </summary>
    internal static string LoadingState() {
      int cancelledJobs = 0; float oldest = 0f;
      foreach (var j in jobs.Values) { if (j.Cancelled) cancelledJobs++; oldest = Math.Max(oldest, Time.unscaledTime - j.Started); }
      return "location_jobs=" + jobs.Count + " cancelled_location_jobs=" + cancelledJobs + " oldest_location_job_s=" + oldest.ToString("F2");
    }
    /// <summary>
    /// Counts async instantiations still in flight: an operation exists, no clone has been claimed,
    /// and the job is neither finished nor cancelled.
    /// </summary>
    internal static int PendingOperations { get { int n = 0; foreach (var j in jobs.Values) if (j.Operation != null && j.Clone == null && !j.Finished && !j.Cancelled) n++; return n; } }
    internal static bool HasPendingWork => pending.Count > 0 || HasActiveWork;
    internal static bool HasActiveWork { get { foreach (var j in jobs.Values) if (!j.Cancelled && !j.Finished) return true; return false; } }
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; for example, 10,000 ticks at a frequency of
    /// 10,000,000 is 1 ms.
    /// </summary>
    private static double Elapsed(long start) { return (Stopwatch.GetTimestamp()-start)*1000d/Stopwatch.Frequency; }
    /// <summary>
    /// A begin of 0 means the call was not timed. When charge is set, the duration is also taken
    /// from the client's preparation budget.
    /// </summary>
    internal static void EndDispatch(long begin, bool charge) { if (begin == 0L) return; double d = Elapsed(begin); dispatchMs += d; maxDispatchMs = Math.Max(maxDispatchMs, d); if (charge) Plugin.Instance?.Client?.SpendPreparation(d); }
    private static bool Active { get { return Available && (Plugin.Instance?.Running ?? false) && (Plugin.Preload.Value || Plugin.SmoothWorldLoading.Value) && PortalAsync.LocationReady; } }

    /// <summary>
    /// Runs before a native spawn and returns false to skip it. Observed or local proxies stage
    /// only when the spawn comes from DispatchWaiting and every limit allows. Otherwise they are
    /// marked loading, flagged to respawn, queued, and the native spawn is suppressed. A proxy with
    /// a null or unrelated ZDO returns true with Scope null, so Clone takes the native path.
    /// </summary>
    internal static bool Enter(LocationProxy proxy) {
      Scope = null; if (!Active || proxy == null) return true;
      var client = Plugin.Instance.Client; var z = proxy.GetComponent<ZNetView>()?.GetZDO();
      if (jobs.ContainsKey(proxy)) return false;
      if (z != null && (client.IsObserver(z) || LocalWork(z))) {
        if (!client.IsObserver(z) && !NativeSceneResidency.Keeps(z)) residentScopeRecoveries++;
        // Short-circuiting means ReserveLocationIntegration is attempted only after every earlier
        // check has passed.
        if (dispatching != proxy || !WantedWork(z) || jobs.Count >= 4 || !dispatchBatch.CanStart(Time.frameCount, z.GetInt(ZDOVars.s_location, 0)) || client.RemainingPreparation <= .1 || !PortalAsync.CanStartLocation() || !PortalAsync.ReserveLocationIntegration()) { MarkLoading(proxy, z); needsSpawn(proxy) = true; if (!jobs.ContainsKey(proxy)) Enqueue(proxy); deferred++; return false; }
        Scope = proxy;
      }
      return true;
    }
    /// <summary>
    /// Adds the proxy to pending and sets the zone loading mark only when the proxy holds none yet,
    /// so SetLoadingInZone is not repeated; Finish undoes the mark.
    /// </summary>
    private static void MarkLoading(LocationProxy proxy, ZDO z) { pending.Add(proxy); pendingSectorFrame = -1; if (loading(proxy) == null) { loading(proxy) = z; ZoneSystem.instance.SetLoadingInZone(z); } }

    /// <summary>
    /// Runs after the native spawn with any exception it threw. Without a job, the proxy leaves
    /// pending only once it is fully spawned and holds no loading mark. With a job, an error
    /// cancels it with retry; otherwise the loading mark is kept.
    /// </summary>
    internal static void Leave(LocationProxy proxy, Exception error) {
      if (proxy == null) return;
      if (!jobs.TryGetValue(proxy, out Job j)) {
        if (!needsSpawn(proxy) && loading(proxy) == null) { pending.Remove(proxy); pendingSectorFrame = -1; }
        return;
      }
      if (error != null) { Cancel(j, true); return; }
      MarkLoading(proxy, j.Data);
      var client = Plugin.Instance?.Client;
      // Inline activation applies only to a dispatched small compact clone built synchronously,
      // and only when the budget exceeds the tick's elapsed time plus 0.1 ms. For example, 2.0 ms
      // remaining against 1.5 ms elapsed passes.
      if (dispatching == proxy && tickBegan != 0L && j.SmallCompact && j.Operation == null && j.Clone != null && client != null && client.RemainingPreparation > Elapsed(tickBegan)+.1 && activationBatch.CanActivate(Time.frameCount, true) && Valid(j) && CurrentSnapshot(j)) {
        Activate(j);
        if (!j.Cancelled && j.Finished) {
          if (activationBatch.Used(Time.frameCount) > 0) compactExtraActivations++;
          activationBatch.Record(Time.frameCount, true);
          inlineActivations++;
        }
      }
    }

    /// <summary>
    /// Rejects a prefab if any ZNetView is active relative to the prefab root. The parent walk
    /// stops before the root, so the root's own activeSelf is not checked. It also rejects a null
    /// MonoBehaviour entry (a missing script) or a type that SafeComponent refuses. The reason
    /// names the first failure.
    /// </summary>
    private static bool SafeVisual(GameObject prefab, out string reason) {
      reason = "ready";
      foreach (var net in prefab.GetComponentsInChildren<ZNetView>(true)) {
        bool active = true;
        for (var t = net.transform; t != null && t != prefab.transform; t = t.parent) if (!t.gameObject.activeSelf) { active = false; break; }
        if (active) { reason = "active_network_child"; return false; }
      }
      foreach (var mb in prefab.GetComponentsInChildren<MonoBehaviour>(true)) if (mb == null || !PortalAsync.SafeComponent(mb.GetType())) { reason = mb == null ? "missing_component" : mb.GetType().FullName; return false; }
      return true;
    }
    /// <summary>
    /// Timed wrapper around SafeVisual that feeds the full_source_check counters.
    /// </summary>
    private static bool ValidateFullVisual(GameObject prefab, out string reason) {
      long began = Stopwatch.GetTimestamp();
      fullSourceChecks++;
      try { return SafeVisual(prefab, out reason); }
      finally { fullSourceCheckMs += Elapsed(began); }
    }
    /// <summary>
    /// Instantiation used during a spawn. It falls back to a synchronous NativeClone with a reason
    /// when staging is inactive, there is no Scope or ZDO, the hash is native-only or in retry
    /// cooldown, a cold prefab fails the scan, the start reservation fails, or anything throws.
    /// Otherwise it returns an empty token at the requested pose, which the spawner adopts as the
    /// instance until Activate swaps in the real clone.
    /// </summary>
    internal static GameObject Clone(SoftReference<GameObject> asset, Vector3 position, Quaternion rotation) {
      var proxy = Scope;
      if (!Active || proxy == null) return NativeClone(asset, position, rotation, proxy, 0, Active ? "scope_missing" : "staging_inactive");
      var view = proxy.GetComponent<ZNetView>(); var z = view?.GetZDO(); int locationHash = z?.GetInt(ZDOVars.s_location, 0) ?? 0;
      long began = Stopwatch.GetTimestamp(); Job j = null;
      try {
        if (z == null) return NativeClone(asset, position, rotation, proxy, locationHash, "zdo_missing");
        if (nativeOnly.Contains(locationHash)) return NativeClone(asset, position, rotation, proxy, locationHash, "native_only");
        if (retries.TryGetValue(locationHash, out var retry) && !retry.Due(Time.unscaledTime)) return NativeClone(asset, position, rotation, proxy, locationHash, "retry_cooldown");
        bool coldRecipe = !CompactLocationVisuals.HasRecipe(asset.Asset);
        if (coldRecipe && !ValidateFullVisual(asset.Asset, out var unsafeReason)) { nativeOnly.Add(locationHash); PortalDiagnostics.Event("location_native_prefab", "prefab=" + asset.Asset.name + " reason=" + unsafeReason); return NativeClone(asset, position, rotation, proxy, locationHash, "unsafe_visual_" + unsafeReason); }
        if (!PortalAsync.ReserveLocationStart()) return NativeClone(asset, position, rotation, proxy, locationHash, "start_reservation_failed");
        // Position and rotation are snapshotted from the ZDO rather than from the parameters,
        // because CurrentSnapshot later compares against the ZDO.
        j = new Job { Proxy = proxy, View = view, Data = z, Id = z.m_uid, Scene = ZNetScene.instance, Zones = ZoneSystem.instance, Asset = asset,
          Started = Time.unscaledTime, RandomState = Random.state, Position = z.GetPosition(), Rotation = z.GetRotation(), LocationHash = locationHash, Seed = z.GetInt(ZDOVars.s_seed, 0) };
        j.Timing = LocationCloneDiagnostics.Observe(asset.Asset, locationHash, z.m_uid, LocalWork(z));
        j.Asset.Load(); j.OwnsReference = true; j.Token = new GameObject("InstaPort_PendingLocation"); j.Token.transform.SetPositionAndRotation(position, rotation);
        long cloneBegan = Stopwatch.GetTimestamp();
        if (Plugin.AsyncLocationVisuals.Value) j.Operation = Object.InstantiateAsync(asset.Asset, PortalAsync.StagingParent, position, rotation);
        else {
          // Source geometry is validated only when a compact replayable recipe is first built.
          // A completed recipe deliberately skips this recursive component/child scan.
          if (!coldRecipe || !CompactLocationVisuals.BeginCold(asset, out j.CompactBuild, out j.Operation)) j.Clone = CompactLocationVisuals.TryClone(asset, position, rotation, j.Timing, out j.SmallCompact);
          // Neither the compact nor the cold path produced work, so the full prefab is
          // instantiated asynchronously. A warm recipe skipped its scan, so it is scanned here,
          // and a failure throws into the catch, which marks the hash native-only.
          if (j.Clone == null && j.Operation == null) {
            if (!coldRecipe && !ValidateFullVisual(asset.Asset, out unsafeReason)) throw new InvalidOperationException("changed_compact_source_" + unsafeReason);
            j.Operation = Object.InstantiateAsync(asset.Asset, PortalAsync.StagingParent, position, rotation); asyncFullFallbacks++;
          }
          else if (!coldRecipe) compactValidationReuses++;
          // A synchronous clone must be inactive and parented under the staging parent; anything
          // else is treated as failure.
          if (j.Operation == null && (j.Clone == null || j.Clone.activeInHierarchy || j.Clone.transform.parent != PortalAsync.StagingParent)) throw new InvalidOperationException("inactive_location_clone_failed");
        }
        LocationCloneDiagnostics.Constructed(j.Timing, j.Operation != null, Elapsed(cloneBegan)); jobs.Add(proxy, j);
        if (dispatchBatch.Used(Time.frameCount) > 0) compactExtraStarts++;
        dispatchBatch.Record(Time.frameCount, j.SmallCompact, locationHash); started++;
        if (LocalWork(z)) localStarted++;
        // The job is captured for the completion callback; Completed ignores it if the job has
        // already finished.
        if (j.Operation != null) { var captured = j; j.Operation.completed += _ => Completed(captured); }
        return j.Token;
      } catch (Exception e) {
        if (j != null) Cancel(j, false);
        nativeOnly.Add(locationHash);
        PortalDiagnostics.Event("location_native_retry", "cause=" + e.GetType().Name + " location_hash=" + locationHash);
        return NativeClone(asset, position, rotation, proxy, locationHash, "staging_exception_" + e.GetType().Name);
      }
      finally { snapshotMs += Elapsed(began); }
    }
    /// <summary>
    /// Synchronous fallback. It is timed only when Plugin.Timings is on, and it reports clones of 2
    /// ms or more at most once per second. Reporting errors are swallowed so they cannot replace
    /// the returned object.
    /// </summary>
    private static GameObject NativeClone(SoftReference<GameObject> asset, Vector3 position, Quaternion rotation, LocationProxy proxy, int hash, string reason) {
      long started = Plugin.Timings?.Value == true ? Stopwatch.GetTimestamp() : 0L;
      try { return SoftReferenceableAssets.Utils.Instantiate(asset, position, rotation); }
      finally {
        if (started != 0L) {
          double ms = Elapsed(started);
          if (ms >= 2.0 && Time.unscaledTime >= nextNativeCloneReport) {
            nextNativeCloneReport = Time.unscaledTime + 1f;
            try { PortalDiagnostics.Event("location_native_clone", "prefab="+(asset.Asset != null ? asset.Asset.name.Replace(' ', '_') : "unavailable")+" location_hash="+hash+" scoped="+(proxy != null)+" reason="+reason+" constructor_cpu_ms="+ms.ToString("F2")); }
            catch {}
          }
        }
      }
    }
    /// <summary>
    /// Checks that the job still matches the live scene, zone system, view and registered ZDO, and
    /// that the scene maps that ZDO back to the same view. Tick cancels a job that fails this
    /// without retry.
    /// </summary>
    private static bool Valid(Job j) { return ZNetScene.instance == j.Scene && ZoneSystem.instance == j.Zones && j.Proxy != null && j.View != null && j.View.GetZDO() == j.Data && j.Data.m_uid == j.Id && ZDOMan.instance?.GetZDO(j.Id) == j.Data && j.Scene.FindInstance(j.Data) == j.View; }
    /// <summary>
    /// Checks that the location hash, seed, position and rotation are unchanged; Tick cancels on a
    /// change with retry so the proxy rebuilds from the new data.
    /// </summary>
    private static bool CurrentSnapshot(Job j) { return j.Data.GetInt(ZDOVars.s_location, 0) == j.LocationHash && j.Data.GetInt(ZDOVars.s_seed, 0) == j.Seed && j.Data.GetPosition() == j.Position && j.Data.GetRotation() == j.Rotation; }
    /// <summary>
    /// May run from the operation callback, from Tick or from Cancel, and the Finished guard makes
    /// repeat calls harmless. It claims the result once and expects exactly one object; otherwise
    /// it cancels with retry. Diagnostics are reported once. A cancelled or invalid job finishes
    /// unsuccessfully, which destroys the clone; a valid job keeps it for Tick to activate.
    /// </summary>
    private static void Completed(Job j) {
      if (j.Finished) return;
      try {
        if (j.Result.TryClaimResult(j.Operation?.isDone == true)) { if (j.Operation.Result is GameObject[] r && r.Length == 1) j.Clone = r[0]; else if (!j.Cancelled) { Cancel(j, true); return; } }
        if (!j.CompletionReported) { j.CompletionReported = true; LocationCloneDiagnostics.Completed(j.Timing, (Time.unscaledTime - j.Started) * 1000f); AsyncIntegrationDiagnostics.Completion(true, j.Timing?.Name ?? "location_unknown"); }
        if (j.Cancelled || !Valid(j)) Finish(j, false);
      } catch (Exception e) {
        PortalDiagnostics.Event("location_result_failed", "cause=" + e.GetType().Name);
        if (j.Cancelled) Finish(j, false); else Cancel(j, true);
      }
    }

    /// <summary>
    /// Frame number of the last Tick, so extra calls in the same frame return at once.
    /// </summary>
    private static int servicedFrame = -1;
    /// <summary>
    /// Each job in turn is validated, has its result claimed, is checked for timeout, and then has
    /// any cold compact build completed and is activated, with a budget check between steps.
    /// Cancelled jobs are reaped once their operation is done. Up to eight dispatches follow while
    /// budget remains. Any exception disables staging and resets all state, and the elapsed time is
    /// always charged to the preparation budget.
    /// </summary>
    internal static void Tick() {
      if (servicedFrame == Time.frameCount) return;
      servicedFrame = Time.frameCount;
      long began = Stopwatch.GetTimestamp();
      tickBegan = began;
      try {
        scratch.Clear(); scratch.AddRange(jobs.Values);
        foreach (var j in scratch) {
        if (j.Finished) continue;
        if (j.Cancelled) {
          if (j.Operation == null) Finish(j, false); else if (j.Operation.isDone) { PortalDiagnostics.Event("location_cancel_reaped", "age_s=" + (Time.unscaledTime - j.Started).ToString("F2")); Completed(j); }
          continue;
        }
        long valid = CpuBreakdown.Begin();
        try {
          if (!Valid(j)) { Cancel(j, false); continue; }
          // An inactive proxy is cancelled with retry, which puts it back in the queue.
          if (!j.Proxy.gameObject.activeInHierarchy) { Cancel(j, true); continue; }
          if (!CurrentSnapshot(j)) { Cancel(j, true); continue; }
        } finally { CpuBreakdown.End(CpuBreakdown.LocationValidate, valid); }
        if (!Active) { Cancel(j, true); continue; }
        long result = CpuBreakdown.Begin();
        try {
          if (j.Operation != null && j.Operation.isDone && j.Clone == null) Completed(j);
        } finally { CpuBreakdown.End(CpuBreakdown.LocationResult, result); }
        if (j.Finished || j.Cancelled) continue;
        // The timeout is recorded on the hash's retry entry, and Clone builds natively until that
        // entry is Due.
        if (InstaPort.Core.LoadingProgress.WorkerTimedOut(j.Clone != null, Time.unscaledTime, j.Started)) {
          if (!retries.TryGetValue(j.LocationHash, out var retry)) retries[j.LocationHash] = retry = new AsyncRetry();
          retry.Failed(Time.unscaledTime);
          PortalDiagnostics.Event("location_worker_timeout", "hash="+j.LocationHash+" age_s="+(Time.unscaledTime-j.Started).ToString("F2")+" retry_after_s="+(retry.RetryAt-Time.unscaledTime).ToString("F2"));
          Cancel(j, true); continue;
        }
        var client = Plugin.Instance.Client;
        // Skips the rest of this job when the remaining budget is no more than the elapsed time
        // plus 0.1 ms.
        if (client.RemainingPreparation <= Elapsed(began)+.1) continue;
        // A cold compact build finishes here at the token's pose. The partial clone is detached
        // from the job before CompleteCold, and the result becomes the job's clone.
        if (j.Clone != null && j.CompactBuild != null) {
          var partial = j.Clone; j.Clone = null;
          try { j.Clone = CompactLocationVisuals.CompleteCold(j.CompactBuild, partial, j.Token.transform.position, j.Token.transform.rotation, j.Timing); j.CompactBuild = null; }
          catch (Exception e) { nativeOnly.Add(j.LocationHash); PortalDiagnostics.Event("location_compact_retry", "cause=" + e.GetType().Name); Cancel(j, true); continue; }
          if (client.RemainingPreparation <= Elapsed(began)+.1) continue;
        }
        // Activation waits for a clone and a free activation slot this frame.
        if (j.Clone == null || !activationBatch.CanActivate(Time.frameCount, j.SmallCompact)) continue;
        long activate = CpuBreakdown.Begin();
        try { Activate(j); if (activationBatch.Used(Time.frameCount) > 0) compactExtraActivations++; activationBatch.Record(Time.frameCount, j.SmallCompact && !j.Cancelled); }
        finally { CpuBreakdown.End(CpuBreakdown.LocationActivate, activate); }
        }
        // The loop ends when eight dispatches have run, the budget runs out, or DispatchWaiting
        // returns false.
        for (int every = 0; every < 8 && Plugin.Instance.Client.RemainingPreparation > Elapsed(began)+.1; every++) { long dispatch = CpuBreakdown.Begin(); bool any; try { any = DispatchWaiting(); } finally { CpuBreakdown.End(CpuBreakdown.LocationDispatch, dispatch); } if (!any) break; }
        if (Time.unscaledTime >= nextReport && started + activated + cancelled + deferred + suppressedUpdates > 0) {
          nextReport = Time.unscaledTime + 2f;
          PortalDiagnostics.Event("location_stage_work", "pending=" + jobs.Count + " waiting_shells=" + pending.Count + " started=" + started + " activated=" + activated + " cancelled=" + cancelled + " deferred_attempts=" + deferred + " construction_scope_ms=" + snapshotMs.ToString("F2") + " activation_ms=" + activationMs.ToString("F2") + " max_activation_ms=" + maxActivationMs.ToString("F2") + " dispatch_cpu_ms=" + dispatchMs.ToString("F2") + " max_dispatch_ms=" + maxDispatchMs.ToString("F2") + " local_visuals_started=" + localStarted + " native_only_locations=" + nativeOnly.Count + " queued_shells=" + queued.Count + " suppressed_updates=" + suppressedUpdates + " queue_inspections=" + queueInspections + " native_resident_scope_recoveries=" + residentScopeRecoveries + " compact_extra_starts=" + compactExtraStarts + " compact_extra_activations=" + compactExtraActivations + " inline_warm_activations=" + inlineActivations + " async_full_fallbacks=" + asyncFullFallbacks + " full_source_checks=" + fullSourceChecks + " full_source_check_ms=" + fullSourceCheckMs.ToString("F2") + " compact_validation_reuses=" + compactValidationReuses);
          // Counters are zeroed after each report, so every report covers about two seconds.
          fullSourceChecks = compactValidationReuses = 0; fullSourceCheckMs = 0; asyncFullFallbacks = inlineActivations = compactExtraActivations = compactExtraStarts = residentScopeRecoveries = queueInspections = suppressedUpdates = localStarted = deferred = cancelled = activated = started = 0; maxDispatchMs = dispatchMs = maxActivationMs = activationMs = snapshotMs = 0;
        }
      } catch (Exception e) { Available = false; PortalDiagnostics.Event("location_stage_disabled", "cause=" + e.GetType().Name); Reset(); }
      finally { tickBegan = 0L; Plugin.Instance?.Client?.SpendPreparation(Elapsed(began)); }
    }
    /// <summary>
    /// Runs only while the proxy still holds this job's token; otherwise the job is cancelled
    /// without retry. The clone is deactivated and reparented under the proxy with its world pose
    /// kept. The job's random state is used while it is enabled, and the asset reference moves to
    /// the clone. After the view loads its fields and objects are snapped to the ground,
    /// Finish(true) destroys the token and clears the loading mark.
    /// </summary>
    private static void Activate(Job j) {
      long began = Stopwatch.GetTimestamp();
      var state = Random.state;
      try {
        if (instance(j.Proxy) != j.Token) { Cancel(j, false); return; }
        var clone = j.Clone; clone.SetActive(false); clone.transform.SetParent(j.Proxy.transform, true);
        Random.state = j.RandomState;
        clone.TransferReference(j.Asset); j.OwnsReference = false; instance(j.Proxy) = clone; clone.SetActive(true);
        j.View.LoadFields(); SnapToGround.SnappAll(); needsSpawn(j.Proxy) = false; j.Clone = null; activated++;
        if (retries.TryGetValue(j.LocationHash, out var retry)) retry.Succeeded(j.Started);
        Finish(j, true);
      } catch (Exception e) { nativeOnly.Add(j.Data.GetInt(ZDOVars.s_location, 0)); PortalDiagnostics.Event("location_activation_failed", "cause=" + e.GetType().Name); Cancel(j, true); }
      finally { Random.state = state; double ms=Elapsed(began); activationMs += ms; maxActivationMs = Math.Max(maxActivationMs, ms); LocationCloneDiagnostics.Activated(j.Timing, ms); }
    }

    /// <summary>
    /// Repeat calls do nothing. With retry, and only while the job is still valid, the proxy's
    /// instance is cleared, the proxy is flagged to spawn and is queued. The job finishes at once
    /// when it has no operation, or through Completed when the operation is done. Otherwise it
    /// stays in jobs until Tick sees the operation finish.
    /// </summary>
    private static void Cancel(Job j, bool retry) {
      if (j.Finished || j.Cancelled) return;
      j.Cancelled = true; cancelled++; j.Result.Cancel();
      if (retry && Valid(j)) { instance(j.Proxy) = null; needsSpawn(j.Proxy) = true; Enqueue(j.Proxy); }
      try {
        if (j.Operation != null && !j.Operation.isDone) j.Operation.Cancel();
      } finally {
        if (j.Operation == null) Finish(j, false); else if (j.Operation.isDone) Completed(j);
      }
    }
    /// <summary>
    /// Removes the job from jobs only if it is still the proxy's current job. It destroys the clone
    /// on failure, then discards the compact build, destroys the token and releases an asset
    /// reference the job still owns.
    /// </summary>
    private static void Finish(Job j, bool success) {
      if (j.Finished) return; j.Finished = true;
      if (jobs.TryGetValue(j.Proxy, out var current) && current == j) jobs.Remove(j.Proxy);
      if (!success && j.Clone != null) Object.Destroy(j.Clone);
      CompactLocationVisuals.Discard(j.CompactBuild); j.CompactBuild = null;
      if (j.Token != null) Object.Destroy(j.Token);
      if (j.OwnsReference) { j.Asset.Release(); j.OwnsReference = false; }
      if (j.Proxy != null && loading(j.Proxy) == j.Data) {
        // A failed job whose proxy is waiting to respawn keeps its loading mark and its place in
        // pending until a later attempt finishes.
        if (!success && needsSpawn(j.Proxy)) return;
        if (j.Zones != null && j.Data.m_uid == j.Id) j.Zones.UnsetLoadingInZone(j.Data); loading(j.Proxy) = null;
      }
      pending.Remove(j.Proxy); pendingSectorFrame = -1;
    }
    /// <summary>
    /// Looks at the 3x3 sectors around the target. For example, for target sector (5,5), a proxy in
    /// (6,4) counts but one in (7,5) does not.
    /// </summary>
    internal static bool PendingInArea(Vector3 target) {
      var sector = ZoneSystem.GetZone(target);
      foreach (var proxy in pending) {
        if (proxy == null) continue;
        var z = proxy.GetComponent<ZNetView>()?.GetZDO(); if (z == null || (!needsSpawn(proxy) && !jobs.ContainsKey(proxy))) continue;
        var s = z.GetSector(); if (Math.Abs(s.x - sector.x) <= 1 && Math.Abs(s.y - sector.y) <= 1) return true;
      }
      return false;
    }
    /// <summary>
    /// Exact-sector match; only proxies still needing a spawn or holding a job count.
    /// </summary>
    internal static bool PendingInSector(Vector2s sector) {
      foreach (var proxy in pending) {
        if (proxy == null) continue;
        var z = proxy.GetComponent<ZNetView>()?.GetZDO(); if (z == null || z.GetSector() != sector) continue;
        if (needsSpawn(proxy) || jobs.ContainsKey(proxy)) return true;
      } return false;
    }
    /// <summary>
    /// Rebuilds the packed set only on the first call in a frame. The range check skips neighbours
    /// that would not fit in a short; for example, x = 32767 with dx = 1 gives 32768, which is
    /// skipped.
    /// </summary>
    internal static bool PendingNearSector(Vector2s sector) {
      if (pendingSectorFrame != Time.frameCount) {
        pendingSectorFrame = Time.frameCount; pendingSectors.Clear();
        foreach (var proxy in pending) {
          if (proxy == null || (!needsSpawn(proxy) && !jobs.ContainsKey(proxy))) continue;
          var z = proxy.GetComponent<ZNetView>()?.GetZDO(); if (z == null) continue;
          var target = z.GetSector(); pendingSectors.Add(SectorKey.Pack(target.x, target.y));
        }
      }
      for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) {
        int x = sector.x + dx, y = sector.y + dy;
        if (x >= short.MinValue && x <= short.MaxValue && y >= short.MinValue && y <= short.MaxValue && pendingSectors.Contains(SectorKey.Pack((short)x, (short)y))) return true;
      }
      return false;
    }

    /// <summary>
    /// Drops the proxy from pending and cancels its job without retry.
    /// </summary>
    internal static void Forget(LocationProxy proxy) {
      pending.Remove(proxy); pendingSectorFrame = -1;
      if (jobs.TryGetValue(proxy, out var j)) Cancel(j, false);
    }
    /// <summary>
    /// Cancels every job with retry, then clears all state, including the queue those retries
    /// filled, the native-only set and the retry cooldowns.
    /// </summary>
    internal static void Reset() {
      foreach (var j in jobs.Values.ToArray()) Cancel(j, true);
      jobs.Clear(); pending.Clear(); pendingSectors.Clear(); pendingSectorFrame = -1; waiting.Clear(); queued.Clear(); nativeOnly.Clear(); retries.Clear(); Scope = null; dispatching = null; dispatchBatch.Reset(); activationBatch.Reset();
      inlineActivations = compactExtraActivations = compactExtraStarts = 0; tickBegan = 0L; asyncFullFallbacks = 0; nextNativeCloneReport = 0f; fullSourceChecks = compactValidationReuses = 0; fullSourceCheckMs = 0; servicedFrame = -1; LocationCloneDiagnostics.Reset(); CompactLocationVisuals.Reset();
    }
  }
}
