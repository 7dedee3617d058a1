/*
 * InstaPort
 * Structural-support release after native destination completion.
 */

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using InstaPort.Core;

namespace InstaPort
{
    /// <summary>
    /// Restores ordinary physical support only after native prefabs and published loaded-neighbourhood geometry are current.
    /// </summary>
    internal static class ArrivalSafety
    {
        /// <summary>
        /// Per-zone readiness record held in the sectors map; ProbeCore fills Missing, EvidenceAt
        /// and Reason, and DeferSupport hands the probe result and EvidenceAt to Policy.
        /// </summary>
        private sealed class Sector
        {
            internal readonly StructuralReadiness Policy;
            /// <summary>
            /// True while the zone counted as native simulation range at the last Context or Entry
            /// check; Entry only evicts inactive sectors.
            /// </summary>
            internal bool Active;
            /// <summary>
            /// Last unscaled time the sector was looked up; Entry evicts the inactive sector with
            /// the smallest value when the map is full.
            /// </summary>
            internal float Used;
            internal int Missing;
            internal double EvidenceAt;
            internal string Reason = "unprobed";
            /// <summary>
            /// Policy generation for which this sector last passed the transform-sync step in
            /// ProbeCore; -1 makes the first successful probe take that step.
            /// </summary>
            internal int PhysicsGeneration = -1;
            internal Sector(float now, bool active) { Policy = new StructuralReadiness(now); Used = now; Active = active; }
        }
        /// <summary>
        /// Attached to each WearNTear through a weak table, so the record goes away with the piece;
        /// Sector and Generation remember which sector entry and policy generation last cleared the
        /// piece's cached support.
        /// </summary>
        private sealed class PieceState
        {
            internal object Sector;
            internal int Generation = -1;
            /// <summary>
            /// Negative infinity makes a piece that was never seen placed fail the
            /// placed-this-arrival comparison against any finite activation time.
            /// </summary>
            internal float PlacedAt = float.NegativeInfinity;
        }
        /// <summary>
        /// Caches the TerrainComp found on a view; the entry is reused only while Data is the same
        /// ZDO object reference.
        /// </summary>
        private sealed class TerrainState
        {
            internal ZDO Data;
            internal TerrainComp Component;
        }
        /// <summary>
        /// Snapshot taken by BeforeReceive and compared in Received to decide whether an incoming
        /// update changed anything that matters for support.
        /// </summary>
        internal readonly struct RecordState
        {
            internal readonly int Prefab;
            internal readonly bool Persistent;
            internal readonly ZDO.ObjectType Type;
            internal readonly uint Revision;
            internal RecordState(ZDO data) { Prefab = data.GetPrefab(); Persistent = data.Persistent; Type = data.Type; Revision = data.DataRevision; }
        }
        /// <summary>
        /// When the map is full and every sector is active, Entry returns null and DeferSupport
        /// blocks with "capacity".
        /// </summary>
        private const int MaximumSectors = 128;
        /// <summary>
        /// Probe budget per rendered frame, shared by all pieces; Context resets the count when
        /// Time.frameCount changes.
        /// </summary>
        private const int ProbesPerFrame = 2;
        private static readonly Dictionary<Vector2s, Sector> sectors = new Dictionary<Vector2s, Sector>();
        private static readonly List<ZDO> records = new List<ZDO>(1024);
        /// <summary>
        /// Zone to unscaled time of its last passing object scan; ProbeCore reuses a proof for
        /// under 0.25 seconds, and Dirty, Context and Error drop entries.
        /// </summary>
        private static readonly Dictionary<Vector2s, double> objectProofs = new Dictionary<Vector2s, double>();
        private const int MaximumObjectProofs = 512;
        private static int reusedObjectProofs, objectCellScans;
        /// <summary>
        /// StructuralRecord verdicts by prefab hash; once 2048 hashes are stored, new prefabs are
        /// evaluated again on every call.
        /// </summary>
        private static readonly Dictionary<int, bool> structuralPrefabs = new Dictionary<int, bool>();
        private static ConditionalWeakTable<WearNTear, PieceState> pieces = new ConditionalWeakTable<WearNTear, PieceState>();
        private static ConditionalWeakTable<ZNetView, TerrainState> terrainComponents = new ConditionalWeakTable<ZNetView, TerrainState>();
        /// <summary>
        /// Delegates and field accessors bound by name to non-public game members; Initialize
        /// throws if any of them failed to bind.
        /// </summary>
        private static readonly Func<ZNetScene, ZDO, bool> valid = AccessTools.MethodDelegate<Func<ZNetScene, ZDO, bool>>(AccessTools.Method(typeof(ZNetScene), "IsPrefabZDOValid"));
        private static readonly Action<WearNTear> clear = AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "ClearCachedSupport"));
        private static readonly AccessTools.FieldRef<Heightmap, MeshCollider> terrainCollider = AccessTools.FieldRefAccess<Heightmap, MeshCollider>("m_collider");
        private static readonly AccessTools.FieldRef<TerrainComp, uint> terrainRevision = AccessTools.FieldRefAccess<TerrainComp, uint>("m_lastDataRevision");
        private static readonly AccessTools.FieldRef<TerrainComp, bool> terrainInitialized = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        private static ZNetScene scene;
        private static Vector2s origin;
        private static SimulationDistance distance;
        private static bool haveOrigin;
        private static int frame = -1;
        private static int probes;
        private static int capacity, errors, blocked, allowed, invalidations, unsupported, releases;
        private static float nextReport, nextError;
        /// <summary>
        /// Bumped on every invalidation; ProbeCore compares it with physicsGeneration, so a
        /// transform sync happens at most once per geometry change.
        /// </summary>
        private static long geometryGeneration;
        private static long physicsGeneration = -1;
        private static int probeCount, scannedRecords;
        private static double probeMs, maxProbeMs;
        /// <summary>
        /// Captured when the type initializes and again in Initialize; OffThread compares the
        /// calling thread with it.
        /// </summary>
        private static int mainThread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Set with Interlocked by off-thread callers and consumed in Context, which then
        /// invalidates every sector on the main thread.
        /// </summary>
        private static int externalDirty;
        private static readonly Dictionary<string, int> reasons = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> dirtySources = new Dictionary<string, int>();
        private static int scanCoalesced;
        private static int unchangedTerrainReceives, terrainLookups, terrainCacheHits;
        private static int nonStructuralChanges;
        private static readonly Dictionary<int, int> movedPrefabs = new Dictionary<int, int>();

        /// <summary>
        /// Records the thread that calls it as the main thread and fails early if reflection
        /// binding failed.
        /// </summary>
        internal static void Initialize()
        {
            mainThread = Thread.CurrentThread.ManagedThreadId;
            if (valid == null || clear == null || terrainCollider == null || terrainRevision == null || terrainInitialized == null) throw new InvalidOperationException("Structural safety API unavailable.");
            GuardArrivalSupport.Initialize();
        }
        /// <summary>
        /// Reactivates every known sector's policy at the current unscaled time.
        /// </summary>
        internal static void Track(Vector3 destination)
        {
            foreach (Sector entry in sectors.Values) entry.Policy.Activate(Time.unscaledTime);
        }
        /// <summary>
        /// Drops every sector, proof, cache and counter, and replaces both weak tables with new
        /// ones; Context calls this whenever the scene instance changes.
        /// </summary>
        internal static void Reset()
        {
            sectors.Clear(); records.Clear(); objectProofs.Clear(); reusedObjectProofs = objectCellScans = 0; structuralPrefabs.Clear(); pieces = new ConditionalWeakTable<WearNTear, PieceState>(); terrainComponents = new ConditionalWeakTable<ZNetView, TerrainState>(); scene = null; haveOrigin = false;
            frame = -1; releases = unsupported = invalidations = allowed = blocked = errors = capacity = probes = 0; nextReport = nextError = 0f; reasons.Clear(); dirtySources.Clear(); terrainCacheHits = terrainLookups = unchangedTerrainReceives = scanCoalesced = 0; geometryGeneration = 0; physicsGeneration = -1; nonStructuralChanges = 0; movedPrefabs.Clear(); probeCount = scannedRecords = 0; probeMs = maxProbeMs = 0d;
        }
        /// <summary>
        /// Chebyshev distance in zones from the player's zone. For example, origin (0,0) and sector
        /// (2,-3) give a span of 3, which is native only if 3 is within the near simulation
        /// distance and either classic mode is on or the zone system confirms the radius; the
        /// origin zone is always native.
        /// </summary>
        private static bool NativeSector(Vector2s sector)
        {
            int span = Math.Max(Math.Abs(sector.x - origin.x), Math.Abs(sector.y - origin.y));
            return span == 0 || (span <= distance.NearSimulationDistance && (distance.IsClassic || ZoneSystem.instance.ZonesWithinRadius(origin, sector, distance.NearSimulationDistance, false)));
        }
        /// <summary>
        /// Must run before sectors are read. Order: a scene change resets state, a pending
        /// off-thread dirty flag invalidates all sectors, the per-frame probe budget resets, and
        /// then the origin and simulation distance are refreshed.
        /// </summary>
        private static void Context()
        {
            if (scene != ZNetScene.instance) { Reset(); scene = ZNetScene.instance; }
            if (Interlocked.Exchange(ref externalDirty, 0) != 0) { foreach (Sector entry in sectors.Values) entry.Policy.Invalidate(); objectProofs.Clear(); geometryGeneration++; }
            if (frame != Time.frameCount) { frame = Time.frameCount; probes = 0; }
            Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            SimulationDistance next = ZNet.instance.GetSyncedSimulationDistance();
            bool changed = !haveOrigin || zone != origin || next.NearSimulationDistance != distance.NearSimulationDistance || next.TotalSimulationDistance != distance.TotalSimulationDistance || next.IsClassic != distance.IsClassic;
            // Sectors are re-evaluated only when the zone or simulation distance actually changed.
            origin = zone; distance = next; haveOrigin = true; if (!changed) return;
            objectProofs.Clear();
            foreach (KeyValuePair<Vector2s, Sector> entry in sectors) {
                bool native = NativeSector(entry.Key);
                // A sector that has just become native is reactivated; every other sector,
                // including one that stays native, is invalidated.
                if (native && !entry.Value.Active) entry.Value.Policy.Activate(Time.unscaledTime); else entry.Value.Policy.Invalidate();
                entry.Value.Active = native;
            }
        }
        /// <summary>
        /// Returns the existing sector and refreshes Used, or creates one whose Active flag comes
        /// from NativeSector. If 128 sectors already exist, the least recently used inactive one is
        /// evicted, and null is returned when none is inactive.
        /// </summary>
        private static Sector Entry(Vector2s zone)
        {
            if (sectors.TryGetValue(zone, out Sector entry)) { entry.Used = Time.unscaledTime; return entry; }
            if (sectors.Count >= MaximumSectors) {
                Vector2s oldest = default; Sector candidate = null;
                foreach (KeyValuePair<Vector2s, Sector> visible in sectors) if (!visible.Value.Active && (candidate == null || visible.Value.Used < candidate.Used)) { oldest = visible.Key; candidate = visible.Value; }
                if (candidate == null) { capacity++; return null; }
                sectors.Remove(oldest);
            }
            Sector created = new Sector(Time.unscaledTime, NativeSector(zone)); sectors.Add(zone, created); return created;
        }
        /// <summary>
        /// Returns at once when nothing is tracked. Removes only the changed zone's object proof,
        /// but invalidates the changed zone and its eight neighbours, because each sector's probe
        /// covers its 3x3 neighbourhood.
        /// </summary>
        internal static void Dirty(Vector2s changed, string source = "sector")
        {
            if (OffThread()) return;
            if (sectors.Count == 0 && objectProofs.Count == 0) return;
            // Counts invalidations per source label for the next diagnostics report.
            dirtySources.TryGetValue(source, out int sourceCount); dirtySources[source] = sourceCount + 1;
            geometryGeneration++; objectProofs.Remove(changed);
            for (int ox = -1; ox <= 1; ox++) for (int oy = -1; oy <= 1; oy++) {
                Vector2s affected = new Vector2s(changed.x + ox, changed.y + oy);
                if (sectors.TryGetValue(affected, out Sector entry)) { entry.Policy.Invalidate(); entry.Reason = "changed"; invalidations++; }
            }
        }
        /// <summary>
        /// Skips records that cannot provide support. With timings enabled, "move_before" calls are
        /// tallied per prefab, and at most 16 distinct prefabs are kept until the next report.
        /// </summary>
        internal static void Dirty(ZDO data, string source = "record")
        {
            if (OffThread()) return;
            try {
                if (sectors.Count == 0 && objectProofs.Count == 0) return; if (!StructuralRecord(data)) { nonStructuralChanges++; return; } if (source == "move_before" && (Plugin.Timings?.Value ?? false)) { int moved = data.GetPrefab(); if (movedPrefabs.TryGetValue(moved, out int moveCount)) movedPrefabs[moved] = moveCount + 1; else if (movedPrefabs.Count < 16) movedPrefabs[moved] = 1; } Dirty(data.GetSector(), source);
            } catch (Exception error) { Error(error); }
        }
        /// <summary>
        /// Returns true on any thread other than the recorded main thread and only raises
        /// externalDirty; the dictionaries are touched only on the main thread.
        /// </summary>
        private static bool OffThread()
        {
            if (Thread.CurrentThread.ManagedThreadId == mainThread) return false;
            Interlocked.Exchange(ref externalDirty, 1); return true;
        }
        /// <summary>
        /// Off the main thread it returns a default snapshot, which Received never reads because it
        /// also returns early off thread.
        /// </summary>
        internal static RecordState BeforeReceive(ZDO data) { return OffThread() ? default(RecordState) : new RecordState(data); }
        /// <summary>
        /// Dirties the sector when the record is not yet Created or its prefab, persistence or type
        /// changed; for terrain, a data revision change also dirties it (for example 4 before and 5
        /// after gives "receive_terrain"), and an unchanged terrain receive is only counted.
        /// </summary>
        internal static void Received(ZDO data, RecordState before) {
            if (OffThread()) return;
            try {
                if (sectors.Count == 0 && objectProofs.Count == 0) return; if (!StructuralRecord(data)) return;
                GameObject prefab = ZNetScene.instance?.GetPrefab(data.GetPrefab());
                bool terrain = data.Type == ZDO.ObjectType.Terrain || (prefab != null && prefab.GetComponent<TerrainComp>() != null);
                if (!data.Created || before.Prefab != data.GetPrefab() || before.Persistent != data.Persistent || before.Type != data.Type || (terrain && before.Revision != data.DataRevision)) Dirty(data.GetSector(), terrain ? "receive_terrain" : "receive_static"); else if (terrain) unchangedTerrainReceives++;
            } catch (Exception error) { Error(error); }
        }
        /// <summary>
        /// Non-persistent records are rejected unless they are terrain. Terrain, a missing scene or
        /// an unknown prefab count as structural. Otherwise a root Character, ItemDrop or Rigidbody
        /// rules a record out, and MayProvideSupport decides the rest.
        /// </summary>
        private static bool StructuralRecord(ZDO data)
        {
            if (data == null || (!data.Persistent && data.Type != ZDO.ObjectType.Terrain)) return false;
            if (data.Type == ZDO.ObjectType.Terrain || ZNetScene.instance == null) return true;
            int hash = data.GetPrefab(); if (structuralPrefabs.TryGetValue(hash, out bool known)) return known;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash); if (prefab == null) return true;
            bool result = prefab.GetComponent<Character>() == null && prefab.GetComponent<ItemDrop>() == null && prefab.GetComponent<Rigidbody>() == null && MayProvideSupport(prefab);
            if (structuralPrefabs.Count < 2048) structuralPrefabs.Add(hash, result); return result;
        }
        /// <summary>
        /// Building, terrain, heightmap and location components make a prefab supportive. So does a
        /// missing script or a behaviour from an assembly other than the game's. Listed creature
        /// and projectile types count as dynamic evidence. A prefab without dynamic evidence stays
        /// supportive; one with it qualifies only through a solid, non-trigger collider without an
        /// attached rigidbody on a support layer.
        /// </summary>
        private static bool MayProvideSupport(GameObject prefab)
        {
            if (prefab.GetComponentInChildren<WearNTear>(true) != null || prefab.GetComponentInChildren<Piece>(true) != null || prefab.GetComponentInChildren<TerrainComp>(true) != null || prefab.GetComponentInChildren<TerrainModifier>(true) != null || prefab.GetComponentInChildren<Heightmap>(true) != null || prefab.GetComponentInChildren<LocationProxy>(true) != null) return true;
            bool dynamicEvidence = prefab.GetComponentInChildren<Rigidbody>(true) != null || prefab.GetComponentInChildren<Character>(true) != null || prefab.GetComponentInChildren<ItemDrop>(true) != null;
            foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (behaviour == null || behaviour.GetType().Assembly != typeof(Player).Assembly) return true;
                string type = behaviour.GetType().Name;
                if (type == "Fish" || type == "RandomFlyingBird" || type == "Projectile" || type == "Ragdoll" || type == "LuredWisp") dynamicEvidence = true;
            }
            if (!dynamicEvidence) return true;
            int support = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain"); if (support == 0) return true;
            // Layer test: a collider on layer 10 matches when bit 1<<10 is set in the support
            // mask.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) if (collider != null && !collider.isTrigger && collider.attachedRigidbody == null && (support & (1 << collider.gameObject.layer)) != 0) return true;
            return false;
        }
        /// <summary>
        /// Maps the component's world position to its zone and dirties that zone.
        /// </summary>
        internal static void Dirty(Component component, string source = "component") { if (OffThread()) return; try { if (component != null) Dirty(ZoneSystem.GetZone(component.transform.position), source); } catch (Exception error) { Error(error); } }
        /// <summary>
        /// Stamps PlacedAt so that DeferSupport can tell that the piece was placed after the
        /// sector's activation, and creates the sector entry when networking is up.
        /// </summary>
        internal static void Placed(WearNTear piece)
        {
            try {
                if (piece == null || Plugin.Instance == null) return;
                if (ZNet.instance != null && ZNetScene.instance != null && ZoneSystem.instance != null) { Context(); Entry(ZoneSystem.GetZone(piece.transform.position)); }
                pieces.GetValue(piece, _ => new PieceState()).PlacedAt = Time.unscaledTime;
            } catch (Exception error) { Error(error); }
        }
        /// <summary>
        /// Registers the sector of a valid, networked piece in a normally active area, so that
        /// later sector invalidations and Context re-evaluations include it.
        /// </summary>
        internal static void SawPiece(WearNTear piece, ZNetView view)
        {
            if (Plugin.Instance == null || piece == null || view == null || !view.IsValid() || ZNet.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null || !PortalClient.NormallyActive(piece.transform.position)) return;
            try { Context(); Entry(ZoneSystem.GetZone(piece.transform.position)); } catch (Exception error) { Error(error); }
        }
        /// <summary>
        /// Reuses the cached TerrainComp while the view still carries the same ZDO; otherwise it
        /// fetches the component again and replaces the cache entry.
        /// </summary>
        private static TerrainComp TerrainComponent(ZNetView view, ZDO data)
        {
            if (terrainComponents.TryGetValue(view, out TerrainState cached) && ReferenceEquals(cached.Data, data)) { terrainCacheHits++; return cached.Component; }
            terrainLookups++; terrainComponents.Remove(view); TerrainComp component = view.GetComponent<TerrainComp>(); terrainComponents.Add(view, new TerrainState { Data = data, Component = component }); return component;
        }
        /// <summary>
        /// Drops the cached component for the woken terrain's view and dirties its record's sector,
        /// so the next probe re-checks it.
        /// </summary>
        internal static void TerrainAwake(TerrainComp terrain) { try { ZNetView view = terrain?.GetComponent<ZNetView>(); if (view != null) { terrainComponents.Remove(view); Dirty(view.GetZDO(), "terrain_awake"); } } catch (Exception error) { Error(error); } }
        /// <summary>
        /// Timing wrapper: elapsed ms = ticks * 1000 / Stopwatch.Frequency, added to the totals
        /// even when ProbeCore throws.
        /// </summary>
        private static bool Probe(Vector2s center, Sector entry)
        {
            long start = Stopwatch.GetTimestamp(); probeCount++; try { return ProbeCore(center, entry); } finally { double elapsed = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency; probeMs += elapsed; maxProbeMs = Math.Max(maxProbeMs, elapsed); }
        }
        /// <summary>
        /// Two passes over the 3x3 neighbourhood. First, every native zone must be loaded, have no
        /// pending location or terrain rebuild, and have an active, non-LOD heightmap with an
        /// enabled collider mesh. Then each of the nine zones needs a fresh object proof or a full
        /// scan. The first failure sets Reason and returns false.
        /// </summary>
        private static bool ProbeCore(Vector2s center, Sector entry)
        {
            entry.Missing = 0; entry.EvidenceAt = Time.unscaledTime;
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) {
                Vector2s zone = new Vector2s(center.x + dx, center.y + dy); if (!NativeSector(zone)) continue;
                if (!ZoneSystem.instance.IsZoneLoaded(zone)) { entry.Reason = "zone"; return false; }
                if (LocationPreparation.PendingInSector(zone)) { entry.Reason = "location"; return false; }
                Heightmap heightmap = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone)); MeshCollider collider = heightmap == null ? null : terrainCollider(heightmap);
                if (RemoteTerrainRebuild.PendingInSector(zone) || heightmap == null || heightmap.IsDistantLod || !heightmap.gameObject.activeInHierarchy || heightmap.HaveQueuedRebuild() || collider == null || !collider.enabled || collider.sharedMesh == null || collider.sharedMesh.vertexCount == 0) { entry.Reason = "terrain"; return false; }
            }
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) {
                // The object pass scans all nine zones; records that NativeSceneResidency does not
                // keep at the current origin are filtered out per record.
                Vector2s zone = new Vector2s(center.x + dx, center.y + dy); double observed = Time.unscaledTime;
                // A proof from 10.0 s is reused at 10.2 s and lowers EvidenceAt to 10.0; at 10.3
                // s, or if the clock reads earlier than the proof, the zone is rescanned.
                if (objectProofs.TryGetValue(zone, out double remembered) && observed >= remembered && observed - remembered < 0.25) { entry.EvidenceAt = Math.Min(entry.EvidenceAt, remembered); reusedObjectProofs++; continue; }
                objectProofs.Remove(zone); objectCellScans++;
                // A zero, classic simulation distance limits the search to this single zone.
                records.Clear(); ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, true), records, null); scannedRecords += records.Count;
                foreach (ZDO data in records) {
                    if (!StructuralRecord(data) || !NativeSceneResidency.KeepsAt(data, origin, distance) || !valid(scene, data)) continue;
                    // Each resident structural record needs an active scene instance still bound
                    // to that same ZDO; otherwise the scan stops with "objects".
                    ZNetView instance = scene.FindInstance(data); if (instance == null || !instance.gameObject.activeInHierarchy || !ReferenceEquals(instance.GetZDO(), data)) { entry.Missing++; entry.Reason = "objects"; return false; }
                    TerrainComp terrain = TerrainComponent(instance, data);
                    // A terrain instance must be initialized and have applied the record's current
                    // data revision.
                    if (terrain != null && (!terrainInitialized(terrain) || terrainRevision(terrain) != data.DataRevision)) { entry.Reason = "terrain_data"; return false; }
                }
                // At the 512-entry cap, new proofs are not stored and the zone is rescanned on the
                // next probe.
                if (objectProofs.Count < MaximumObjectProofs) objectProofs[zone] = observed;
            }
            entry.Reason = entry.Missing > 0 ? "objects" : "ready";
            if (entry.Missing != 0) return false;
            // Advance the transform index only when the structural
            // geometry generation changes, not on each polling tick.
            if (entry.PhysicsGeneration != entry.Policy.Generation) { if (physicsGeneration != geometryGeneration) { Physics.SyncTransforms(); physicsGeneration = geometryGeneration; } entry.PhysicsGeneration = entry.Policy.Generation; }
            return true;
        }
        /// <summary>
        /// Returns true to hold back native support evaluation for the piece, or false to let it
        /// run. Non-owners and observed records pass through at once; otherwise the order is
        /// context, sector, activation grace, probe, policy verdict and a one-time cache clear.
        /// </summary>
        internal static bool DeferSupport(WearNTear piece)
        {
            if (Plugin.Instance == null || piece == null) return false;
            try {
                ZNetView view = piece.GetComponent<ZNetView>(); if (view == null || !view.IsValid() || !view.IsOwner() || Plugin.Instance.Client?.IsObserver(view.GetZDO()) == true) return false;
                if (ZNetScene.instance == null || ZoneSystem.instance == null || ZNet.instance == null || ZDOMan.instance == null) return Block("context");
                Context(); Sector entry = Entry(ZoneSystem.GetZone(piece.transform.position)); if (entry == null) return Block("capacity");
                float now = Time.unscaledTime; PieceState state = pieces.GetValue(piece, _ => new PieceState());
                // True when the piece was stamped by Placed at or after the sector's current
                // activation.
                bool placedThisArrival = state.PlacedAt >= entry.Policy.ActivatedAt;
                // Older pieces are held for 29.25 s after activation, once the sector has been
                // probed at least once.
                if (!placedThisArrival && !double.IsNegativeInfinity(entry.Policy.LastProbe) && now >= entry.Policy.ActivatedAt && now - entry.Policy.ActivatedAt < 29.25) return Block("activation_grace");
                if (entry.Policy.ProbeDue(now)) {
                    // A third due probe in the same frame blocks instead of probing, and retries
                    // on a later call.
                    if (probes >= ProbesPerFrame) return Block("probe_budget");
                    probes++; bool ready = Probe(ZoneSystem.GetZone(piece.transform.position), entry); entry.Policy.Observe(now, ready, entry.EvidenceAt);
                } else if (!entry.Policy.Complete) scanCoalesced++;
                // A completed policy supplies its own reason; otherwise the last probe's Reason
                // explains the block.
                if (!entry.Policy.Allow(now, placedThisArrival)) return Block(entry.Policy.Complete ? entry.Policy.Reason(now, placedThisArrival) : entry.Reason);
                // Clears the piece's cached support once for each sector entry and policy
                // generation, so stale support computed before readiness is dropped.
                if (!ReferenceEquals(state.Sector, entry) || state.Generation != entry.Policy.Generation) { clear(piece); state.Sector = entry; state.Generation = entry.Policy.Generation; releases++; }
                allowed++; Report(); return false;
            } catch (Exception error) { Error(error); return Block("error"); }
        }
        /// <summary>
        /// Tallies the reason and always returns true, so that callers can return it as the
        /// deferral verdict.
        /// </summary>
        private static bool Block(string reason) { blocked++; reasons.TryGetValue(reason, out int count); reasons[reason] = count + 1; Report(); return true; }
        /// <summary>
        /// Invalidates every sector and proof, so the next calls must probe again; warnings log
        /// only the exception type, at most once every 5 seconds.
        /// </summary>
        private static void Error(Exception e)
        {
            errors++; objectProofs.Clear(); foreach (Sector entry in sectors.Values) { entry.Policy.Invalidate(); entry.Reason = "error"; }
            if (Time.unscaledTime < nextError) return; nextError = Time.unscaledTime + 5f; try { Plugin.Log?.LogWarning("Structural support deferred after readiness check failed: " + e.GetType().Name); } catch (Exception) { }
        }
        /// <summary>
        /// Emits at most one diagnostics event every 5 seconds, then zeroes the per-window
        /// counters; sectors, proofs and caches are kept.
        /// </summary>
        private static void Report()
        {
            if (Time.unscaledTime < nextReport) return; nextReport = Time.unscaledTime + 5f;
            try {
                PortalDiagnostics.Event("structural_guard", "sectors=" + sectors.Count + " deferred=" + blocked + " allowed=" + allowed + " invalidations=" + invalidations + " cache_releases=" + releases + " capacity_deferrals=" + capacity + " errors=" + errors + " unsupported_verdicts=" + unsupported + " reasons=" + string.Join(",", reasons.Select(x => x.Key + ":" + x.Value)) + " probes=" + probeCount + " scanned_records=" + scannedRecords + " probe_cpu_ms=" + probeMs.ToString("F2") + " max_probe_ms=" + maxProbeMs.ToString("F2") + " coalesced_scan_calls=" + scanCoalesced + " unchanged_terrain_receives=" + unchangedTerrainReceives + " object_cell_scans=" + objectCellScans + " reused_object_cells=" + reusedObjectProofs + " proof_cache_cells=" + objectProofs.Count + " proof_max_age_s=" + 0.3.ToString() + " terrain_component_lookups=" + terrainLookups + " terrain_component_cache_hits=" + terrainCacheHits + " invalidation_sources=" + string.Join(",", dirtySources.Select(x => x.Key + ":" + x.Value)) + " ignored_nonstructural_changes=" + nonStructuralChanges + " moved_structural_prefabs=" + string.Join(",", movedPrefabs.Select(x => (ZNetScene.instance?.GetPrefab(x.Key)?.name ?? x.Key.ToString()) + ":" + x.Value)) + " activation_grace_s=30 expiry_release=false player_wait=false");
            } catch (Exception) { }
            unsupported = errors = capacity = releases = invalidations = allowed = blocked = 0; reasons.Clear(); probeCount = scannedRecords = 0; probeMs = maxProbeMs = 0d;
            terrainCacheHits = terrainLookups = unchangedTerrainReceives = scanCoalesced = reusedObjectProofs = objectCellScans = 0; dirtySources.Clear(); nonStructuralChanges = 0; movedPrefabs.Clear();
        }
        /// <summary>
        /// Logs only the first 8 unsupported pieces per report window, because Report resets the
        /// count.
        /// </summary>
        internal static void Unsupported(WearNTear piece)
        {
            unsupported++; if (unsupported > 8) return;
            try { ZNetView view = piece.GetComponent<ZNetView>(); Plugin.Log?.LogWarning("[IP STRUCTURE] native_unsupported prefab=" + piece.name + " object=" + (view?.GetZDO()?.m_uid.ToString() ?? "none") + " position=" + piece.transform.position + " loading_dependencies_complete=true support_damage_branch=true"); } catch (Exception) { }
        }
        /// <summary>
        /// Logs only building destruction requests, and only while timings are enabled.
        /// </summary>
        internal static void Trace(Component item, string kind, HitData hit = null)
        {
            if (Plugin.Timings?.Value != true || item == null || kind != "building") return;
            try { ZNetView view = item.GetComponent<ZNetView>(); Plugin.Log?.LogWarning("[IP STRUCTURE] destruction_request prefab=" + item.name + " object=" + (view?.GetZDO()?.m_uid.ToString() ?? "none") + " position=" + item.transform.position + " hit_type=" + (hit == null ? "none" : hit.m_hitType.ToString()) + " owner=" + (view != null && view.IsOwner())); } catch (Exception) { }
        }
    }
}
