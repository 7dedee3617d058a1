/*
 * Keeps static scenery alive when the game's periodic scene cleanup would destroy it, so objects
 * near a zone the player just left need not be recreated. A Harmony transpiler swaps the one
 * candidate Add inside ZNetScene.RemoveObjects for QueueRemoval, and a prefix and finalizer
 * bracket each pass with Begin and End. Begin recomputes the player's zone, shared capacity and
 * portal pressure and sweeps part of the held set. QueueRemoval then asks ShouldRetain per
 * candidate, which holds eligible objects under a grace lease or paces their removal across
 * frames. A CreateObject postfix matches recreated objects against recorded removals for the
 * periodic diagnostics report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace InstaPort
{
    /// <summary>
    /// Binds private Player, Character, GameCamera and ZNet members by name through AccessTools
    /// when the type initializes; each field ref reads and writes that field directly on the
    /// instance passed to it.
    /// </summary>
    internal static class TravelApi
    {
        /// <summary>
        /// Throws MissingMemberException when either method delegate is null, so a renamed game
        /// method fails here rather than at first use.
        /// </summary>
        internal static void Verify()
        {
            if (InvalidateLiquid == null || ReportPosition == null) throw new MissingMemberException("Seamless game API mismatch");
        }
        internal static readonly AccessTools.FieldRef<Player, float> Cooldown = AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");
        internal static readonly AccessTools.FieldRef<Character, Vector3> CurrentVelocity = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        internal static readonly AccessTools.FieldRef<Character, Vector3> PushForce = AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
        internal static readonly AccessTools.FieldRef<Character, Vector3> BodyVelocity = AccessTools.FieldRefAccess<Character, Vector3>("m_bodyVelocityCached");
        internal static readonly AccessTools.FieldRef<Character, Vector3> LastPosition = AccessTools.FieldRefAccess<Character, Vector3>("m_lastPos");
        internal static readonly AccessTools.FieldRef<Character, Vector3> LazyPosition = AccessTools.FieldRefAccess<Character, Vector3>("m_lazyPos");
        internal static readonly AccessTools.FieldRef<Character, float> MaxAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        internal static readonly AccessTools.FieldRef<Character, float> LookTransition = AccessTools.FieldRefAccess<Character, float>("m_lookTransitionTime");
        internal static readonly AccessTools.FieldRef<Character, bool> GroundContact = AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
        internal static readonly AccessTools.FieldRef<Character, float> GroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
        internal static readonly AccessTools.FieldRef<Character, Collider> GroundCollider = AccessTools.FieldRefAccess<Character, Collider>("m_lastGroundCollider");
        internal static readonly AccessTools.FieldRef<Character, Rigidbody> GroundBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");
        internal static readonly AccessTools.FieldRef<Character, Rigidbody> AttachBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastAttachBody");
        internal static readonly AccessTools.FieldRef<Character, Heightmap> GroundHeightmap = AccessTools.FieldRefAccess<Character, Heightmap>("m_lastGroundHeightmap");
        internal static readonly AccessTools.FieldRef<Character, Vector3> GroundPoint = AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundPoint");
        internal static readonly AccessTools.FieldRef<Character, Vector3> GroundNormal = AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");
        internal static readonly AccessTools.FieldRef<GameCamera, Vector3> CameraPosition = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerPos");
        internal static readonly AccessTools.FieldRef<GameCamera, Vector3> CameraVelocity = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerVel");
        /// <summary>
        /// Open-instance delegates: the first argument is the object the private method runs on,
        /// e.g. InvalidateLiquid(character).
        /// </summary>
        internal static readonly Action<Character> InvalidateLiquid = AccessTools.MethodDelegate<Action<Character>>(AccessTools.Method(typeof(Character), "InvalidateCachedLiquidDepth"));
        internal static readonly Action<ZNet, ZNetPeer> ReportPosition = AccessTools.MethodDelegate<Action<ZNet, ZNetPeer>>(AccessTools.Method(typeof(ZNet), "SendServerSyncPlayerData"));
    }

    /// <summary>
    /// All state is static and tied to one ZNetScene instance; Begin clears it when a different
    /// scene arrives.
    /// </summary>
    internal static class SectorResidency
    {
        /// <summary>
        /// Data and Id pin the ZDO object and the uid it had at admission; View, Transform and
        /// Position record the scene object and where it stood; Origin, LeftAt and Epoch record the
        /// zone, time and jump epoch it was left in; LastCycle is the last pass that offered it;
        /// Grace marks a lease counted in graceCount; Node is its maintenance list slot.
        /// </summary>
        private sealed class Entry { internal ZDO Data; internal ZDOID Id; internal ZNetView View; internal Transform Transform; internal Vector3 Position; internal Vector2s Origin; internal float LeftAt; internal int LastCycle, Epoch; internal bool Grace, Return; internal LinkedListNode<Entry> Node; }
        /// <summary>
        /// Removal time and prefab hash, stored per uid so a later creation can be matched as a
        /// reload.
        /// </summary>
        private readonly struct Removed
        {
            internal readonly float At; internal readonly int Prefab;
            internal Removed(float at, int prefab) { At = at; Prefab = prefab; }
        }
        /// <summary>
        /// Queue counterpart of a history entry; At tells a stale token apart from a newer removal
        /// of the same uid.
        /// </summary>
        private readonly struct HistoryToken
        {
            internal readonly ZDOID Id; internal readonly float At;
            internal HistoryToken(ZDOID id, float at) { Id = id; At = at; }
        }
        internal static int Count { get { return held.Count; } }
        /// <summary>
        /// Also compares the recorded uid, so a ZDO object now carrying a different uid is not
        /// reported as held.
        /// </summary>
        internal static bool Contains(ZDO z) { Entry e; return z != null && held.TryGetValue(z, out e) && e.Id == z.m_uid; }
        /// <summary>
        /// Drops the entry without ever adding its view to a removal list, and counts the handover.
        /// </summary>
        internal static void TransferToPortal(ZDO z)
        {
            Entry entry;
            if (z == null || !held.TryGetValue(z, out entry)) return;
            transferred++;
            Forget(entry);
        }
        /// <summary>
        /// Returns false and leaves the flag alone when nothing is held; otherwise yieldForPortal
        /// blocks new leases and ends existing ones at their next offer until Begin clears it.
        /// </summary>
        internal static bool YieldForPortal()
        {
            if (held.Count == 0) return false;
            yieldForPortal = true;
            return true;
        }
        private static bool Enabled
        {
            get
            {
                // Null plugin settings or a missing game singleton or local player count as off.
                if (!Available || disabled || !(Plugin.Instance?.Running ?? false) || !(Plugin.SectorReuse?.Value ?? false) || !ZNetScene.instance || !ZoneSystem.instance || !ZNet.instance || ZDOMan.instance == null || !Player.m_localPlayer) return false;
                return StreamingController.Active;
            }
        }
        /// <summary>
        /// depth counts nested passes: only the outermost sets up state, and a nested Begin turns
        /// scope off, so the rest of the outer pass also goes to native removal.
        /// </summary>
        internal static void Begin(ZNetScene current)
        {
            if (depth++ != 0) { scope = false; return; }
            started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // A new scene instance invalidates every held ZDO and view reference, so all state
                // is cleared before use.
                if (scene != current) { Clear(); scene = current; }
                scope = Enabled && current == ZNetScene.instance;
                // Entries are dropped without touching their objects, leaving them to native
                // passes; haveOrigin=false makes the next active pass count as neither a walk nor
                // a jump.
                if (!scope) { ClearEntries(); haveOrigin = false; return; }
                // cycle numbers active passes; Maintain and ShouldRetain compare it with
                // LastCycle.
                cycle++;
                reference = ZNet.instance.GetReferencePosition();
                Vector2s next = ZoneSystem.GetZone(reference);
                walking = haveOrigin && SectorRetentionPolicy.WalkingStep(origin.x, origin.y, next.x, next.y);
                // walking follows WalkingStep alone; jumped needs a zone change that WalkingStep
                // rejected.
                jumped = haveOrigin && (origin.x != next.x || origin.y != next.y) && !walking;
                // Each jump starts a new epoch, which ends every non-return lease stamped with an
                // older one.
                if (jumped) epoch++;
                // previousOrigin is the zone of the prior active pass; new entries are checked and
                // stamped against it.
                previousOrigin = origin;
                origin = next;
                // Capacity is shared with the portal client's held objects and async portal work,
                // measured against ObjectLimit.
                capacity = SectorRetentionPolicy.Capacity((Plugin.Instance.Client?.Held.Count ?? 0) + PortalAsync.Count, Plugin.ObjectLimit.Value);
                // Hysteresis: cache pressure turns yielding on, and it stays on until there is no
                // client, no destination to prepare, or residents plus async work drop below
                // ObjectLimit minus 128; with a limit of 1000 it clears once the sum is under 872.
                if (Plugin.Instance.Client?.UnderCachePressure ?? false) yieldForPortal = true;
                else if (Plugin.Instance.Client == null || !Plugin.Instance.Client.NeedsDestinationPreparation || Plugin.Instance.Client.ResidentCount + PortalAsync.Count < Plugin.ObjectLimit.Value - 128) yieldForPortal = false;
                // At most 128 entries per pass keeps the sweep cost bounded however many are held.
                Maintain(128);
            }
            catch (Exception e) { Fail(e); }
        }
        internal static void End()
        {
            // Called from the finalizer, so it balances Begin even when RemoveObjects throws; only
            // the outermost End records anything.
            if (depth <= 0 || --depth != 0) return;
            try
            {
                // haveOrigin is set only after an active pass, so the next Begin compares zones
                // against this one.
                if (scope) { haveOrigin = true;
                    // Saved for KeepsAt in the next pass, paired with previousOrigin.
                    previousDistance = ZNet.instance.GetSyncedSimulationDistance();
                    // Ticks to milliseconds: a span of Frequency/100 ticks gives 10 ms; it covers
                    // the whole native pass, retention work included.
                    double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    cpuMs += ms; maxCpuMs = Math.Max(maxCpuMs, ms);
                    if (Time.unscaledTime >= nextReport) Report(); }
            }
            catch (Exception e) { Fail(e); }
            finally { scope = false; }
        }
        /// <summary>
        /// Round-robin check: each entry is taken off the front and either forgotten or put back at
        /// the end, so repeated passes cycle through the whole list.
        /// </summary>
        private static void Maintain(int maximum)
        {
            int limit = Math.Min(maximum, maintenance.Count);
            // RemoveFirst detaches the node, so Forget skips the list removal and AddLast can
            // relink the same node.
            for (int i = 0; i < limit; i++) { Entry e = maintenance.First.Value; maintenance.RemoveFirst();
                Entry r;
                if (!held.TryGetValue(e.Data, out r) || r != e) continue;
                // Moving more than 0.01 units (squared 0.0001) or losing its ZDO or view match
                // drops the entry.
                if (!Valid(e) || (e.Transform.position - e.Position).sqrMagnitude > 0.0001f) { Forget(e); invalidated++; continue; }
                // An object the portal client holds itself is no longer tracked here.
                if (Plugin.Instance.Client?.Held.ContainsKey(e.Data) == true) { Forget(e); continue; }
                // An entry not offered by the previous pass and still kept by native residency
                // stayed in the scene without recreation; at cycle 10 an entry last offered at 8
                // qualifies, one offered at 9 goes back into the list.
                if (e.LastCycle < cycle - 1 && NativeSceneResidency.Keeps(e.Data)) { if (e.Return) returnReused++; Forget(e); reused++; }
                else maintenance.AddLast(e.Node);
            }
            // Drops tokens past 4096 or outside the recent-reload window; a token removes its
            // history entry only when the times match, so a newer removal of the same uid
            // survives.
            while (historyOrder.Count > 0 && (historyOrder.Count > 4096 || !SectorRetentionPolicy.RecentReload(Time.unscaledTime, historyOrder.Peek().At)))
            {
                HistoryToken token = historyOrder.Dequeue(); Removed removed;
                if (history.TryGetValue(token.Id, out removed) && removed.At == token.At) history.Remove(token.Id);
            }
        }
        private static bool Valid(Entry entry)
        {
            ZNetView view;
            // Uid, view, ZDOMan lookup and the scene's instance map must all still point at the
            // same objects.
            return entry.Data.m_uid == entry.Id && entry.View != null && entry.View.GetZDO() == entry.Data && ZDOMan.instance.GetZDO(entry.Id) == entry.Data && Api.Instances.Invoke(scene).TryGetValue(entry.Data, out view) && view == entry.View;
        }
        private static void Forget(Entry entry)
        {
            // graceCount drops only for an entry that was really held with a lease, keeping it
            // equal to the number of leased entries.
            if (held.Remove(entry.Data) && entry.Grace) graceCount--;
            if (entry.Node?.List != null) maintenance.Remove(entry.Node);
        }
        /// <summary>
        /// Entries carry Id because this key is the ZDO object; a changed m_uid on the same object
        /// is caught by comparing it with Id.
        /// </summary>
        private static readonly Dictionary<ZDO, Entry> held = new Dictionary<ZDO, Entry>(ReferenceIdentity<ZDO>.Instance);
        private static readonly LinkedList<Entry> maintenance = new LinkedList<Entry>();
        /// <summary>
        /// Prefab hash to eligibility result, capped at 2048 cached prefabs.
        /// </summary>
        private static readonly Dictionary<int, bool> eligible = new Dictionary<int, bool>();
        private static readonly Dictionary<ZDOID, Removed> history = new Dictionary<ZDOID, Removed>();
        private static readonly Queue<HistoryToken> historyOrder = new Queue<HistoryToken>();
        /// <summary>
        /// Per-frame removal budget, consulted before RetirementPacing.
        /// </summary>
        private static readonly SectorRemovalBudget removals = new SectorRemovalBudget();
        private static string reloadPrefab = "none";
        private static bool Eligible(ZDO z, ZNetView view)
        {
            // Only persistent objects with a uid, whose view still owns the ZDO, qualify before
            // the prefab test.
            if (z == null || z.m_uid == ZDOID.None || !z.Persistent || view == null || view.GetZDO() != z) return false;
            int prefab = z.GetPrefab();
            bool value;
            if (!eligible.TryGetValue(prefab, out value))
            {
                GameObject source = scene.GetPrefab(prefab);
                // The prefab must carry one of the listed scenery components and have no Rigidbody
                // or Character anywhere below it, inactive children included, and no ItemDrop; a
                // prefab missing from the scene yields false.
                value = source != null && (source.GetComponent<Piece>() != null || source.GetComponent<TreeBase>() != null || source.GetComponent<LocationProxy>() != null || source.GetComponent<TerrainComp>() != null || source.GetComponent<TerrainModifier>() != null) &&
                    source.GetComponentInChildren<Rigidbody>(true) == null && source.GetComponentInChildren<Character>(true) == null && source.GetComponent<ItemDrop>() == null;
                // Past 2048 prefabs, results are recomputed on each call instead of growing the
                // cache.
                if (eligible.Count < 2048) eligible[prefab] = value;
            }
            return value;
        }
        /// <summary>
        /// Takes the place of m_tempRemoved.Add inside RemoveObjects, receiving the list and view
        /// from the stack; not adding the view leaves the object in the scene this pass.
        /// </summary>
        internal static void QueueRemoval(List<ZNetView> destination, ZNetView view)
        {
            bool retained = false;
            try
            {
                PortalClient client = Plugin.Instance?.Client;
                // The portal client claims candidates first; a claimed view is neither retained
                // here nor removed.
                if (client != null && client.Held.Count != 0 && (object)view != null && client.OwnsRetentionCandidate(view.GetZDO(), view)) { return; }
                // Any exception disables reuse and leaves retained false, so the native removal
                // still happens.
                retained = ShouldRetain(view);
            }
            catch (Exception e) { Fail(e); }
            // NoteRemoval runs only for a live Unity object, but the view is added either way.
            if (!retained) { if (view) BuildingVisuals.NoteRemoval(view, view.GetZDO()); destination.Add(view); }
        }
        /// <summary>
        /// Returns true to keep the object this pass; entries without a valid lease go through
        /// removal pacing and stay held while the frame budget is spent.
        /// </summary>
        private static bool ShouldRetain(ZNetView view)
        {
            // Only the outermost active pass retains anything.
            if (!scope || depth != 1) return false;
            candidates++;
            ZDO z = view?.GetZDO(); if (!Eligible(z, view)) return false;
            Entry entry;
            if (!held.TryGetValue(z, out entry))
            {
                // At capacity a new candidate goes straight to native removal and is recorded for
                // reload tracking.
                if (held.Count >= capacity) { pressure++; RememberRemoval(z); return false; }
                Transform t = view.transform; Vector3 p = t.position;
                // A scene object more than 0.1 units from its ZDO position is removed without
                // being recorded.
                if ((z.GetPosition() - p).sqrMagnitude > 0.01f) return false;
                bool returnScene = jumped && Plugin.ReturnScenerySeconds.Value > 0f;
                // A lease needs no portal yield, a walk or a jump with return scenery enabled, a
                // free slot under the smaller of capacity and SectorCacheObjects, and native
                // residency keeping the object from the previous zone at the previous simulation
                // distance.
                bool grace = !yieldForPortal && (walking | returnScene) && graceCount < Math.Min(capacity, Plugin.SectorCacheObjects.Value) && NativeSceneResidency.KeepsAt(z, previousOrigin, previousDistance);
                entry = new Entry { Data = z, Id = z.m_uid, View = view, Transform = t, Position = p, Origin = previousOrigin, LeftAt = Time.unscaledTime, Grace = grace, Return = returnScene, Epoch = epoch };
                held.Add(z, entry);
                entry.Node = maintenance.AddLast(entry);
                if (grace) { graceCount++; admitted++; if (returnScene) returnAdmitted++; }
            }
            else if (entry.Id != z.m_uid || (object)entry.View != (object)view || ZDOMan.instance.GetZDO(entry.Id) != z) { Forget(entry); invalidated++; return false; }
            // Marking the pass keeps Maintain from treating the entry as reused.
            entry.LastCycle = cycle;
            // A moved ZDO cancels the hold and sends the object to native removal.
            if ((z.GetPosition() - entry.Position).sqrMagnitude > 0.01f) { Forget(entry); invalidated++; RememberRemoval(z); return false; }
            bool overCapacity = held.Count > capacity;
            if (!overCapacity && !yieldForPortal && entry.Grace)
            {
                // Return leases expire on time alone; walking leases also need the current epoch
                // and must pass Keep with the elapsed time, SectorGrace, the reference position
                // and the zone left.
                bool eligibleForRetention = entry.Return
                    ? SectorRetentionPolicy.KeepReturn(Time.unscaledTime, entry.LeftAt, Plugin.ReturnScenerySeconds.Value)
                    : entry.Epoch == epoch && SectorRetentionPolicy.Keep(Time.unscaledTime, entry.LeftAt, Plugin.SectorGrace.Value, reference.x, reference.z, entry.Origin.x, entry.Origin.y);
                if (eligibleForRetention) return true;
            }
            // A lease that failed its check ends here and is never renewed.
            if (entry.Grace) { entry.Grace = false; graceCount--; expired++; }
            // When either budget is spent the object is held one more pass and retried;
            // RetirementPacing is asked only after the frame budget allows.
            if (!removals.Take(Time.frameCount, Plugin.SectorRemovalsPerFrame.Value) || !RetirementPacing.Take(Plugin.SectorRemovalsPerFrame.Value, yieldForPortal)) { deferred++; return true; }
            if (overCapacity) pressure++;
            Forget(entry); scheduled++; RememberRemoval(z); return false;
        }
        /// <summary>
        /// Records only with Timings on; the queue is trimmed below 4096 before adding, and a
        /// repeated uid overwrites its entry while its older token stays queued.
        /// </summary>
        private static void RememberRemoval(ZDO z)
        {
            if (Plugin.Timings?.Value != true || z == null || z.m_uid == ZDOID.None) return;
            float now = Time.unscaledTime;
            while (historyOrder.Count >= 4096)
            { HistoryToken token = historyOrder.Dequeue(); Removed removed; if (history.TryGetValue(token.Id, out removed) && removed.At == token.At) history.Remove(token.Id); }
            history[z.m_uid] = new Removed(now, z.GetPrefab()); historyOrder.Enqueue(new HistoryToken(z.m_uid, now));
        }
        internal static void Created(ZDO z, GameObject result)
        {
            if (!result || z == null || scene != ZNetScene.instance || Plugin.Timings?.Value != true) return;
            // Each record is consumed by the first creation of that uid, whether or not it counts
            // as a reload.
            Removed removed; if (!history.TryGetValue(z.m_uid, out removed)) return; history.Remove(z.m_uid);
            // Only a same-prefab creation within the recent-reload window counts.
            if (removed.Prefab == z.GetPrefab() && SectorRetentionPolicy.RecentReload(Time.unscaledTime, removed.At)) { reloads++; maxReloadAge = Math.Max(maxReloadAge, Time.unscaledTime - removed.At); reloadPrefab = scene.GetPrefab(removed.Prefab)?.name ?? "unknown"; }
        }
        /// <summary>
        /// Emits the counters gathered since the last report, then zeroes them; extra_scene_scans
        /// and simulation_range_unchanged are fixed text, not measurements.
        /// </summary>
        private static void Report()
        {
            nextReport = Time.unscaledTime + 5f;
            PortalDiagnostics.Event("sector_residency", "held=" + held.Count + " grace_objects=" + graceCount + " shared_capacity=" + capacity +
                " candidates=" + candidates + " grace_admitted=" + admitted + " return_grace_admitted=" + returnAdmitted +
                " reused_without_creation=" + reused + " removal_scheduled=" + scheduled + " paced_deferrals=" + deferred +
                " return_reused_without_creation=" + returnReused +
                " transferred_to_portal=" + transferred + " pressure_bypasses=" + pressure + " invalidated=" + invalidated +
                " leases_expired=" + expired + " recreated_within_30s=" + reloads + " recreated_prefab=" + reloadPrefab +
                " max_reload_age_s=" + maxReloadAge.ToString("F2") + " native_removal_inclusive_ms=" + cpuMs.ToString("F2") + " max_native_removal_ms=" + maxCpuMs.ToString("F2") + " extra_scene_scans=false simulation_range_unchanged=true count_limit=" + Plugin.SectorRemovalsPerFrame.Value);
            candidates = admitted = returnAdmitted = reused = returnReused = transferred = scheduled = deferred = pressure = invalidated = reloads = expired = 0; maxReloadAge = maxCpuMs = cpuMs = 0; reloadPrefab = "none";
        }
        /// <summary>
        /// Nothing here clears disabled, so after one failure reuse stays off and former entries
        /// are left to later native passes.
        /// </summary>
        private static void Fail(Exception e) { disabled = true; scope = false; ClearEntries(); Plugin.Log.LogWarning("Sector reuse stopped; native removal retained: " + e.GetType().Name); }
        private static void ClearEntries() { held.Clear(); maintenance.Clear(); graceCount = 0; }
        private static void Clear()
        {
            // Keeps disabled, Available, scene and depth.
            ClearEntries(); history.Clear(); historyOrder.Clear(); eligible.Clear(); removals.Reset(); yieldForPortal = jumped = walking = haveOrigin = false; cycle = epoch = 0; nextReport = 0;
            candidates = admitted = returnAdmitted = reused = returnReused = transferred = scheduled = deferred = pressure = invalidated = reloads = expired = 0; maxReloadAge = maxCpuMs = cpuMs = 0; reloadPrefab = "none";
        }
        /// <summary>
        /// Also resets pacing and pass nesting; disabled is kept.
        /// </summary>
        internal static void Reset() { Clear(); RetirementPacing.Reset(); scene = null; scope = false; depth = 0; }
        private static ZNetScene scene;
        private static Vector2s origin;
        private static Vector2s previousOrigin;
        private static SimulationDistance previousDistance;
        private static Vector3 reference;
        private static bool haveOrigin, walking, jumped, scope, disabled, yieldForPortal;
        /// <summary>
        /// Set by the transpiler: true only when exactly one Add site was rerouted.
        /// </summary>
        internal static bool Available;
        /// <summary>
        /// capacity limits held for the current pass; the counters from candidates on feed Report.
        /// </summary>
        private static int cycle, graceCount, capacity, depth, epoch, candidates, admitted, returnAdmitted, returnReused, transferred, reused, scheduled, deferred, pressure, invalidated, reloads, expired;
        private static double cpuMs, maxCpuMs, maxReloadAge;
        private static float nextReport;
        private static long started;
    }

    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    internal static class RetainBoundarySectors
    {
        private static void Prefix(ZNetScene __instance) { SectorResidency.Begin(__instance); }
        /// <summary>
        /// Returning __exception unchanged lets any error propagate after End has run.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { SectorResidency.End(); return __exception; }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo add = AccessTools.Method(typeof(List<ZNetView>), "Add", new[] { typeof(ZNetView) });
            FieldInfo removed = AccessTools.Field(typeof(ZNetScene), "m_tempRemoved");
            List<int> sites = new List<int>();
            // Looks for ldfld m_tempRemoved, a local load and List<ZNetView>.Add in that order.
            for (int i = 2; i < code.Count; i++)
                if (code[i].Calls(add) && code[i - 2].opcode == OpCodes.Ldfld && Equals(code[i - 2].operand, removed) && code[i - 1].IsLdloc())
                    sites.Add(i);
            // Zero or several matches leave the method untouched and reuse unavailable.
            if (sites.Count != 1)
            {
                SectorResidency.Available = false;
                Plugin.Log.LogWarning("Sector reuse unavailable: native removal candidate layout changed. Original removal retained.");
                return code;
            }
            CodeInstruction site = code[sites[0]];
            // The instance Add consumes list and view from the stack and QueueRemoval takes the
            // same two arguments, so a plain call fits; reusing the instruction object keeps its
            // labels and blocks.
            site.opcode = OpCodes.Call;
            site.operand = AccessTools.Method(typeof(SectorResidency), "QueueRemoval");
            SectorResidency.Available = true;
            return code;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class DiagnoseSectorRecreation
    {
        /// <summary>
        /// Errors are swallowed so diagnostics cannot break object creation.
        /// </summary>
        private static void Postfix(ZDO zdo, GameObject __result) { try { SectorResidency.Created(zdo, __result); } catch (Exception) { } }
    }

}
