/*
 * Replaces many small, static building-piece meshes with merged meshes, one per spatial cell and
 * render state, and hides the native renderers while a merged mesh draws. Harmony hooks on piece
 * and tree lifecycle methods feed pieces into queues. The per-frame Tick drains those queues
 * through Consider, which places eligible pieces into buckets keyed by cell and render state.
 * BuildNext combines a ready bucket into a Batch. Visibility switches batches between near mesh,
 * far mesh and hidden, while Drop restores native drawing and re-queues the pieces. Pieces that
 * unload near a cell can stay drawn through their batch as detached parts and rebind exactly when
 * they load again.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using InstaPort.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace InstaPort;

internal static class BuildingVisuals
{
    /// <summary>
    /// Groups only direct wear visuals with identical mesh/material/render side effects
    /// and no component animation.
    /// </summary>
    static readonly Dictionary<Key, Bucket> gathering = new();
    /// <summary>
    /// Buckets waiting to be combined, in arrival order; BuildNext re-enqueues buckets that are too
    /// young or too small, so one bucket can be visited many times.
    /// </summary>
    static readonly Queue<Bucket> schedule = new();
    /// <summary>
    /// Built groups. Each Batch.Index holds its slot here, and Drop removes by swapping the last
    /// entry into that slot, so the order is not stable.
    /// </summary>
    static readonly List<Batch> batches = new();
    /// <summary>
    /// Maps a loaded piece object to its Part. A detached part leaves this map but stays in ids,
    /// which lets a reloaded copy of the same piece find it again.
    /// </summary>
    static readonly Dictionary<WearNTear, Part> live = new(ReferenceIdentity<WearNTear>.Instance);
    /// <summary>
    /// Keyed by network identity, holds both pending and grouped parts, including detached ones
    /// whose piece object is gone.
    /// </summary>
    static readonly Dictionary<ZDOID, Part> ids = new();
    /// <summary>
    /// Mesh instance IDs whose combine threw once; Consider treats them as unreadable so the same
    /// failure is not retried until Clear.
    /// </summary>
    static readonly HashSet<int> unsupportedMesh = new();
    /// <summary>
    /// Per-prefab cache of whether a piece can be grouped. Entries stop being added at 2048, after
    /// which uncached prefabs are recomputed on every visit.
    /// </summary>
    static readonly Dictionary<int, bool> allowed = new();
    static readonly List<MeshRenderer> renderers = new(16);
    static readonly List<Material> materials = new(2);
    /// <summary>
    /// Pieces whose identity matches a detached part in a live group; Tick drains this before
    /// incoming so returning cells bridge first.
    /// </summary>
    static readonly Queue<WearNTear> rebind = new();
    static readonly Queue<WearNTear> incoming = new();
    /// <summary>
    /// Membership set for rebind and incoming together, so a piece is queued at most once until it
    /// is dequeued.
    /// </summary>
    static readonly HashSet<WearNTear> queued = new(ReferenceIdentity<WearNTear>.Instance);
    /// <summary>
    /// Per-prefab cache for pieces that cannot be grouped but may still be recorded as return
    /// visuals; capped at 2048 like allowed.
    /// </summary>
    static readonly Dictionary<int, bool> shellCatalogue = new();
    static ZNetScene scene;
    static GameObject root;
    static Harmony optional;
    /// <summary>
    /// accepting gates every hook and is true only while Tick runs grouping; clearing stops Drop
    /// from re-queuing pieces while Clear tears everything down; disabled is set only by Fail.
    /// </summary>
    static bool conflict, checkedMods, disabled, installed, companion, accepting, clearing, haveEye;
    static Vector3 lastEye;
    /// <summary>
    /// Per-frame limits for the immediate rebinds done inside the Start hook: eagerFrame identifies
    /// the frame, eagerCount and eagerMs count work within it.
    /// </summary>
    static int eagerFrame = -1, eagerCount;
    static int failedCombines;
    static int bridged;
    static double eagerMs;
    static bool shellFailed;
    /// <summary>
    /// Initial capacity matches the 384-entry cap that TreeStarted enforces.
    /// </summary>
    static readonly Queue<TreeBase> newTrees = new(384);
    static bool treeReady;
    static ZNetScene treeScene;
    static readonly List<MeshRenderer> treeMeshes = new(8);
    /// <summary>
    /// The destination object last handed to PrimeReturn, plus its identity, so priming runs once
    /// per new target rather than every frame.
    /// </summary>
    static ZDO lastPrime;
    static ZDOID lastPrimeId;
    /// <summary>
    /// How many more entries of the piece instance list the round-robin survey may visit before the
    /// eye moves far enough to restart it.
    /// </summary>
    static int surveyLeft;
    static int reusedGroups, reusedParts;
    /// <summary>
    /// cursor walks the piece instance list; auditCursor and auditPart walk batches and their
    /// parts; pending counts parts sitting in buckets; totalVerts sums Verts of live batches.
    /// </summary>
    static int cursor, auditCursor, auditPart, pending, totalVerts;
    /// <summary>
    /// Counters for the ten-second report; all but orphanCount are zeroed after each report, and
    /// orphanCount tracks detached parts across all batches.
    /// </summary>
    static int builds, invalidations, noBatch, blockedMaterials, unreadable, discovered, orphanCount;
    static float nextReport, nextBuild, nextVisibility, nextAudit, nextSlowBuild;
    static double buildMs, maxBuild, tickMs;

    /// <summary>
    /// Postfix on tree Awake. It only queues the tree; SnapshotTree later checks it once its
    /// network state has settled.
    /// </summary>
    static void TreeStarted(TreeBase __instance)
    {
        if (!treeReady || conflict || disabled || !Plugin.FarBuildings.Value
            || !__instance) return;
        var activeScene = ZNetScene.instance;
        if (!activeScene) return;
        if (activeScene != treeScene)
        {
            // A scene change invalidates queued trees from the previous scene, so the queue
            // restarts for the new one.
            newTrees.Clear();
            treeScene = activeScene;
        }

        // Trees beyond 384 waiting are skipped rather than queued.
        if (newTrees.Count < 384) newTrees.Enqueue(__instance);
    }

    /// <summary>
    /// Prefix on tree damage and growth: a tree whose look is about to change loses any stored
    /// return record for its identity.
    /// </summary>
    static void TreeChanged(TreeBase __instance)
    {
        if (__instance && BuildingReturnShell.HasRecords)
        {
            var z = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (z != null) BuildingReturnShell.Forget(z.m_uid);
        }
    }

    /// <summary>
    /// Handles one queued tree per call, so the per-frame cost stays bounded.
    /// </summary>
    static void SnapshotTree()
    {
        if (newTrees.Count == 0) return;
        var t = newTrees.Dequeue();
        // A tree destroyed or disabled since Awake is dropped from the queue without a record.
        if (!t || !t.isActiveAndEnabled) return;
        var view = t.GetComponent<ZNetView>();
        var z = view ? view.GetZDO() : null;
        // Only stationary ownership migrations are safe. Skipping at enqueue time
        // would permanently lose a tree that momentarily appeared on a falling log
        // or crossed an enter portal in the same frame.
        if (z == null || z.m_uid == ZDOID.None || !z.Persistent
            || scene.FindInstance(z) != view
            || (t.transform.position - z.GetPosition()).sqrMagnitude > 0.01f
            || t.GetComponentInParent<Rigidbody>() || t.gameObject.GetComponentInChildren<Animator>(true)
            || t.gameObject.GetComponentInChildren<Animation>(true)
            || t.gameObject.GetComponentInChildren<Rigidbody>(true)) return;
        // Only active child renderers are collected, since includeInactive is false.
        treeMeshes.Clear();
        t.GetComponentsInChildren(false, treeMeshes);
        BuildingReturnShell.ObserveTree(t, z, treeMeshes);
    }

    /// <summary>
    /// Converts Stopwatch ticks since start into milliseconds; with a frequency of 10,000,000, a
    /// difference of 5,000 ticks gives 0.5 ms.
    /// </summary>
    static double Ms(long start)
        => (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Patches the hooks once. Headless runs and devices without graphics skip entirely, and the
    /// installed flag blocks a second install.
    /// </summary>
    internal static void Install()
    {
        if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || installed) return;
        installed = true;
        // Any missing core hook throws, and Fail then disables grouping; tree hooks have their own
        // try so their loss only turns off tree snapshots.
        try
        {
            // A dedicated Harmony instance lets Stop remove exactly these patches with
            // UnpatchSelf.
            optional = new Harmony("com.lorvofen.instaport.rendercells");
            // Hook arguments are type, method name, exact parameter types, prefix name, postfix
            // name; Awake and Start are postfixes, the rest are prefixes.
            Hook(typeof(WearNTear), "Awake", System.Type.EmptyTypes, null, nameof(Appeared));
            Hook(typeof(WearNTear), "Start", System.Type.EmptyTypes, null, nameof(Started));
            Hook(typeof(WearNTear), "OnDestroy", System.Type.EmptyTypes, nameof(Unloaded), null);
            Hook(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) }, nameof(Edit), null);
            Hook(typeof(WearNTear), "Highlight", System.Type.EmptyTypes, nameof(Edit), null);
            Hook(typeof(WearNTear), "RPC_HealthChanged", new[] { typeof(long), typeof(float) }, nameof(Edit), null);
            Hook(typeof(WearNTear), "RPC_SetSnow", new[] { typeof(long), typeof(float) }, nameof(Edit), null);
            Hook(typeof(ZDOMan), "HandleDestroyedZDO", new[] { typeof(ZDOID) }, nameof(Deleted), null);
            try
            {
                Hook(typeof(TreeBase), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, nameof(TreeChanged), null);
                Hook(typeof(TreeBase), "RPC_Grow", new[] { typeof(long) }, nameof(TreeChanged), null);
                Hook(typeof(TreeBase), "Awake", System.Type.EmptyTypes, null, nameof(TreeStarted));
                treeReady = true;
            }
            catch (System.Exception e)
            {
                treeReady = false;
                Plugin.Log.LogWarning("Tree snapshots unavailable; native trees retained: " + e.Message);
            }
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Resolves the method declared on that exact type with that exact signature and throws
    /// MissingMethodException if absent, so Install can catch it.
    /// </summary>
    static void Hook(System.Type type, string name, System.Type[] args, string pre, string post)
    {
        var original = AccessTools.DeclaredMethod(type, name, args);
        if (original == null) throw new System.MissingMethodException(type.FullName, name);
        optional.Patch(original,
            prefix: pre == null ? null : new HarmonyMethod(typeof(BuildingVisuals), pre),
            postfix: post == null ? null : new HarmonyMethod(typeof(BuildingVisuals), post));
    }

    /// <summary>
    /// Runs its scan only once, because checkedMods is set here and is not reset by Clear or Stop.
    /// </summary>
    static void CheckMods()
    {
        if (checkedMods) return;
        checkedMods = true;
        foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos)
        {
            var name = p.Value.Metadata.Name;
            // One specific plugin id marks both companion and conflict. For a specific version,
            // when the matching options here are on, its far-builds setting is switched on if it
            // was off.
            if (p.Key == "com.modder.valheimenhancededition")
            {
                companion = conflict = true;
                if (p.Value.Metadata.Version == new System.Version(1, 1, 0)
                    && Plugin.EnhancedFarDefaults.Value && Plugin.FarBuildings.Value
                    && p.Value.Instance != null
                    && p.Value.Instance.Config.TryGetEntry("Far builds", "Enabled",
                        out BepInEx.Configuration.ConfigEntry<bool> eeFar) && !eeFar.Value)
                    eeFar.Value = true;
            }
            // Any plugin whose name contains one of these substrings, ignoring case, sets
            // conflict, which makes Tick stand down grouping.
            if (name.IndexOf("PUP FPS", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Build Optimization", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Performance Overhaul", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("FarLands", System.StringComparison.OrdinalIgnoreCase) >= 0)
                conflict = true;
        }
        // Logs which renderer owns building meshes along with the reach and fog settings, once per
        // process.
        Plugin.Log.LogInfo("Building visuals: "
            + (companion ? "Enhanced Edition owns building meshes and its far catalogue"
                : conflict ? "other building renderer detected; InstaPort mesh grouping stands down"
                    : "InstaPort spatial mesh grouping")
            + "; reach=" + Plugin.FarBuildingDistance.Value
            + "m; outdoor distance fog off=" + Plugin.ClearHorizon.Value);
    }

    /// <summary>
    /// Per-frame driver that runs visibility, audit, rebind, tree snapshot, build and survey steps
    /// under small time budgets, and reports every ten seconds.
    /// </summary>
    internal static void Tick()
    {
        if (!installed) return;
        try
        {
            // A new scene instance means every cached Part and Batch refers to the old scene, so
            // everything is cleared before the scene reference is swapped.
            if (!ReferenceEquals(scene, ZNetScene.instance)) { Clear(); HorizonView.Reset(); scene = ZNetScene.instance; }
            var player = Player.m_localPlayer;
            // Without a scene, local player or client network, or on a dedicated server, grouping
            // is torn down if anything is still held.
            if (!scene || !player || ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                if (accepting || root || ids.Count > 0) Clear();
                HorizonView.Reset();
                return;
            }
            CheckMods();
            var eye = Utils.GetMainCamera();
            HorizonView.Tick(player, eye);
            // A disabled, conflicting or switched-off state, or a missing camera, also releases
            // all groups so native rendering takes over.
            if (disabled || conflict || !Plugin.BuildingBatches.Value || !eye)
            {
                if (accepting || root || ids.Count > 0) Clear();
                return;
            }
            // Hooks ignore pieces until this flag is set, and Clear resets it.
            accepting = true;
            long began = Stopwatch.GetTimestamp();
            float now = Time.unscaledTime;
            // Visibility runs at most about every 0.12 s; BeginReturn and a completed rebind set
            // nextVisibility to zero to force the next tick.
            if (now >= nextVisibility)
            {
                nextVisibility = now + 0.12f;
                Visibility(eye.transform.position, player);
            }
            if (now >= nextAudit)
            {
                // Setting nextAudit to now makes the audit run every tick; AuditSome limits itself
                // to 0.16 ms measured from the tick start.
                nextAudit = now;
                AuditSome(began);
            }
            var client = Plugin.Instance?.Client;
            var target = client?.Target;
            // Primes the return shell when the destination object changes or keeps its reference
            // but carries a different identity.
            if (target != lastPrime || target != null && target.m_uid != lastPrimeId)
            {
                lastPrime = target;
                lastPrimeId = target != null ? target.m_uid : ZDOID.None;
                if (target != null) PrimeReturn(target.GetPosition());
            }
            bool preparing = client != null && client.NeedsDestinationPreparation && !client.BackgroundPreparation;
            bool active = Application.isFocused && Time.timeScale > 0f && !player.IsDead();
            bool travelling = player.IsTeleporting() || Travel.PortalInFlight || Travel.PendingPortalCompletion;
            float dt = Time.unscaledDeltaTime * 1000.0f;
            // Rebinding runs only on focused, unpaused, live, non-travelling frames that took
            // between 0 and 32 ms.
            if (active && !travelling && dt > 0f && dt <= 32f && rebind.Count > 0)
            {
                // At most 0.18 ms, and less when the client has less preparation time left; for
                // example, with 0.05 ms remaining the budget is 0.05 ms.
                double rebindBudget = System.Math.Min(0.18, client == null ? 0.18 : client.RemainingPreparation);
                long rebindBegan = Stopwatch.GetTimestamp();
                for (int j = 0; j < 3 && rebind.Count > 0 && Ms(rebindBegan) < rebindBudget; j++)
                {
                    var w = rebind.Dequeue();
                    queued.Remove(w);
                    if (w && !live.ContainsKey(w))
                    {
                        // Deliberately bypass distance rejection: returning from far away
                        // must bridge a cooling visual bucket immediately.
                        Consider(w, eye.transform.position, now, true);
                        // A piece that did not rebind exactly joins the normal incoming queue so
                        // it can be grouped from scratch.
                        if (!live.ContainsKey(w) && queued.Add(w)) incoming.Enqueue(w);
                    }
                }
                if (client != null && rebindBudget > 0.0) client.SpendPreparation(Ms(rebindBegan));
            }
            // Gathering and building run only when join pacing does not ask optional work to yield
            // and the draw-cell policy allows it this frame.
            if (!BaseJoinPacing.YieldOptional && DrawCellPolicy.SafeToBuild(active, preparing, travelling, dt))
            {
                // Slow frames over 32 ms get 0.2 ms and normal frames get 0.65 ms for this whole
                // section, counted from the tick start.
                double slowBudget = dt > 32f ? 0.2 : 0.65;
                // A tree is snapshot only while less than 40% of the budget is used, for example
                // under 0.26 ms of a 0.65 ms budget.
                if (Plugin.FarBuildings.Value && treeReady && dt < 32.0 && Ms(began) < slowBudget * 0.4)
                    SnapshotTree();
                var eyePosition = eye.transform.position;
                var scan = WearNTear.GetAllInstances();
                // Moving more than 48 m (squared distance 2304) restarts the survey so every
                // current piece is visited again from the new eye position.
                if (!haveEye || (eyePosition - lastEye).sqrMagnitude > 48f * 48f)
                {
                    lastEye = eyePosition; haveEye = true; surveyLeft = scan.Count;
                }
                // Visits at most 24 pieces per tick; with 2 rebinds, 5 incoming and 100 survey
                // entries left in a list of 300, the budget is min(24, 107) = 24.
                int budget = System.Math.Min(24, rebind.Count + incoming.Count + System.Math.Min(surveyLeft, scan.Count));
                if (now >= nextBuild)
                {
                    // On frames of 55 ms or more, a build happens at most every 0.2 s.
                    if (dt < 55.0f || now >= nextSlowBuild)
                    {
                        if (schedule.Count > 0 && Ms(began) < slowBudget) { BuildNext(now, player.transform.position); if (dt >= 55.0f) nextSlowBuild = now + 0.2f; }
                    }
                }
                // Pieces come from rebind first, then incoming, then the survey; already tracked
                // pieces are skipped without further work.
                for (int i = 0; i < budget && Ms(began) < slowBudget; i++)
                {
                    WearNTear w;
                    if (rebind.Count > 0) { w = rebind.Dequeue(); queued.Remove(w); }
                    else if (incoming.Count > 0) { w = incoming.Dequeue(); queued.Remove(w); }
                    else
                    {
                        if (surveyLeft <= 0 || scan.Count == 0) break;
                        surveyLeft--;
                        // Wraps the cursor because the instance list can shrink between ticks.
                        if (cursor >= scan.Count) cursor = 0;
                        w = scan[cursor++];
                    }
                    if (w && !live.ContainsKey(w)) Consider(w, eyePosition, now);
                }
            }
            tickMs += Ms(began);
            if (now >= nextReport)
            {
                nextReport = now + 10.0f;
                PortalDiagnostics.Event("building_draw_cells",
                    "backend=instaport groups=" + batches.Count
                    + " grouped_pieces=" + (ids.Count - pending)
                    + " detached_pieces=" + orphanCount
                    + " reused_mesh_groups=" + reusedGroups
                    + " rebound_pieces=" + reusedParts
                    + " pending=" + pending
                    + " vertices=" + totalVerts
                    + " constructed=" + builds
                    + " invalidations=" + invalidations
                    + " eligible=" + discovered
                    + " unsupported_shape=" + noBatch
                    + " property_or_material=" + blockedMaterials
                    + " unreadable=" + unreadable
                    + " combine_ms=" + buildMs.ToString("F2")
                    + " max_combine_ms=" + maxBuild.ToString("F2")
                    + " tick_ms=" + tickMs.ToString("F2")
                    + " returning_cells=" + bridged + BuildingReturnShell.Stats
                    + " reach_m=" + Plugin.FarBuildingDistance.Value
                    + " simulation_extended=false");
                // Resets the windowed counters so each report covers only the last ten seconds.
                discovered = unreadable = blockedMaterials = noBatch = invalidations = builds = reusedGroups = reusedParts = 0;
                tickMs = maxBuild = buildMs = 0;
            }
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Accepts a renderer only when merging cannot change how it draws. That rules out disabled,
    /// static-batched, lightmapped, overridden-probe, property-block or extra-stream renderers, and
    /// any without exactly one shaded material with render queue at most 2500.
    /// </summary>
    static bool EligibleMaterial(MeshRenderer r, out Material material)
    {
        material = null;
        if (!r || !r.enabled || !r.gameObject.activeInHierarchy || r.isPartOfStaticBatch || r.forceRenderingOff
            || r.HasPropertyBlock() || r.lightmapIndex >= 0 && r.lightmapIndex < 65534 || r.realtimeLightmapIndex >= 0 && r.realtimeLightmapIndex < 65534
            || r.probeAnchor || r.lightProbeProxyVolumeOverride || r.lightProbeUsage == LightProbeUsage.CustomProvided || r.lightProbeUsage == LightProbeUsage.UseProxyVolume || r.additionalVertexStreams) return false;
        // materials is a shared scratch list reused for every call.
        materials.Clear();
        r.GetSharedMaterials(materials);
        if (materials.Count != 1 || !materials[0] || !materials[0].shader || materials[0].renderQueue > 2500) return false;
        material = materials[0];
        return true;
    }

    /// <summary>
    /// Needs a CPU-readable, single-submesh triangle mesh of 1 to 8192 vertices, since Combine
    /// reads and merges it.
    /// </summary>
    static bool Geometry(MeshRenderer r, out MeshFilter f, out Mesh m)
    {
        f = r ? r.GetComponent<MeshFilter>() : null;
        m = f ? f.sharedMesh : null;
        return m && m.isReadable && m.subMeshCount == 1 && m.vertexCount > 0 && m.vertexCount <= 8192 && m.GetTopology(0) == MeshTopology.Triangles;
    }

    /// <summary>
    /// One grouped piece. High is the near renderer and Low the last LOD renderer used for far
    /// cells; Draws are the native renderers hidden while the batch draws. HighId and LowId outlive
    /// the mesh references that Detach clears.
    /// </summary>
    sealed class Part
    {
        internal WearNTear Wear;
        internal ZNetView View; internal ZDOID Id;
        internal MeshRenderer High, Low;
        internal MeshFilter HighFilter, LowFilter;
        internal Mesh HighMesh, LowMesh;
        internal Matrix4x4 HighPose, LowPose;
        internal Renderer[] Draws;
        internal Material Material;
        internal Key Key; internal Bucket Pending; internal Batch Group; internal bool Hidden; internal int HighId, LowId;
    }

    /// <summary>
    /// Pieces can share a merged mesh only when their keys are equal, so the key holds both the
    /// spatial cell and every renderer setting the merged renderer copies.
    /// </summary>
    struct Key : System.IEquatable<Key>
    {
        internal int X, Y, Z, Layer, Mat, Cast, Probe, Reflection, Motion, Priority, SortLayer, Order;
        internal uint Mask;
        internal bool Shadows, Occludes;
        /// <summary>
        /// Origin is the cell's corner in world space and the merged mesh is placed there; Center
        /// adds 12 m on each axis.
        /// </summary>
        internal Vector3 Origin => new(X * DrawCellPolicy.Side, Y * DrawCellPolicy.Side, Z * DrawCellPolicy.Side);
        internal Vector3 Center => Origin + Vector3.one * 12f;
        public bool Equals(Key b) => X == b.X && Y == b.Y && Z == b.Z && Layer == b.Layer && Mat == b.Mat && Cast == b.Cast && Probe == b.Probe && Reflection == b.Reflection && Motion == b.Motion && Priority == b.Priority && SortLayer == b.SortLayer && Order == b.Order && Mask == b.Mask && Shadows == b.Shadows && Occludes == b.Occludes;
        public override bool Equals(object o) => o is Key k && Equals(k);
        /// <summary>
        /// Mixes cell coordinates with large multipliers plus material and layer; the remaining
        /// fields only take part in Equals.
        /// </summary>
        public override int GetHashCode() => (int)((uint)X * 73856093u ^ (uint)Y * 19349663u ^ (uint)Z * 83492791u ^ (uint)Mat ^ (uint)Layer << 21);
        internal static Key From(Vector3 p, MeshRenderer r, Material mat) => new()
        {
            X = DrawCellPolicy.Cell(p.x), Y = DrawCellPolicy.Cell(p.y), Z = DrawCellPolicy.Cell(p.z), Mat = mat.GetInstanceID(), Layer = r.gameObject.layer,
            Cast = (int)r.shadowCastingMode, Probe = (int)r.lightProbeUsage, Reflection = (int)r.reflectionProbeUsage, Mask = r.renderingLayerMask,
            Motion = (int)r.motionVectorGenerationMode, Priority = r.rendererPriority, SortLayer = r.sortingLayerID, Order = r.sortingOrder,
            Shadows = r.receiveShadows, Occludes = r.allowOcclusionWhenDynamic
        };
    }

    /// <summary>
    /// A gathering bucket. High and Low are running vertex totals for the near and far meshes, and
    /// Since is when the bucket was created.
    /// </summary>
    sealed class Bucket
    {
        internal Key Key; internal List<Part> Items = new(DrawCellPolicy.Parts); internal int High, Low; internal float Since;
    }

    /// <summary>
    /// A built group. Index is its slot in batches or -1 once removed; Detached counts parts whose
    /// piece unloaded; Tier -1 forces Visibility to reapply state. BridgeAt marks when near
    /// bridging began, and Closed marks a dropped batch.
    /// </summary>
    sealed class Batch
    {
        internal Key Key; internal List<Part> Items; internal GameObject Go; internal MeshFilter Filter; internal MeshRenderer Renderer; internal Mesh High, Low;
        internal int Verts, Index = -1, Detached; internal int Tier = -1; internal float BridgeAt = -1f;
        internal bool Paused, Closed; internal float LastSeen, PausedAt;
    }

    /// <summary>
    /// Decides whether a piece joins a bucket, rebinds to a detached part, or goes to the return
    /// shell. rebindOnly skips the distance check and never creates new parts.
    /// </summary>
    static void Consider(WearNTear w, Vector3 eye, float now, bool rebindOnly = false)
    {
        if (!w.isActiveAndEnabled) return;
        var p = w.transform.position;
        // Pieces farther than 224 m with far buildings on, or 140 m without, are ignored unless
        // this is a rebind.
        float activation = Plugin.FarBuildings.Value ? 224f : 140f;
        if (!rebindOnly && (p - eye).sqrMagnitude > activation * activation) return;
        var view = w.GetComponent<ZNetView>();
        var z = view ? view.GetZDO() : null;
        // Only persistent identities whose scene instance is this very view qualify, which rejects
        // duplicates and ghosts.
        if (z == null || z.m_uid == ZDOID.None || !z.Persistent || scene.FindInstance(z) != view) return;
        ids.TryGetValue(z.m_uid, out var existing);
        // A rebind with no existing part has nothing to bind to.
        if (rebindOnly && existing == null) return;
        // A dead bridge entry whose real part is already regenerated and queued
        // must neither bypass preparation nor be duplicated.
        if (existing != null && (existing.Group == null || existing.Wear is not null)) return;
        // Preserve native behavior once the safety budget is exhausted. Existing
        // identities may still bridge outside preparation; new candidates wait.
        if (existing == null && pending >= DrawCellPolicy.MaxPending) return;
        int pf = z.GetPrefab();
        // The prefab check is cached per prefab hash because it walks child components.
        if (!allowed.TryGetValue(pf, out bool batchable))
        {
            var tracked = scene.GetPrefab(pf);
            batchable = tracked && DrawCellPolicy.Plain(tracked.name) && tracked.GetComponent<Piece>() && tracked.GetComponent<WearNTear>()
                && !tracked.GetComponentInChildren<Rigidbody>(true) && !tracked.GetComponentInChildren<Animator>(true) && !tracked.GetComponentInChildren<Animation>(true);
            if (allowed.Count < 2048) allowed[pf] = batchable;
        }
        if (!batchable)
        {
            // Non-groupable prefabs matter only for the return shell, which needs far buildings on
            // and no earlier shell failure.
            if (rebindOnly || !Plugin.FarBuildings.Value || shellFailed) return;
            // Capture immobile construction pieces too; any rigidbody or
            // animation component excludes them.
            if (!shellCatalogue.TryGetValue(pf, out bool possibleReturnVisual))
            {
                var prefab = scene.GetPrefab(pf);
                var prefabPiece = prefab ? prefab.GetComponent<Piece>() : null;
                possibleReturnVisual = prefabPiece
                    && (prefabPiece.m_category == Piece.PieceCategory.BuildingWorkbench || prefabPiece.m_category == Piece.PieceCategory.BuildingStonecutter)
                    && DrawCellPolicy.StructuralName(prefab.name) && !prefab.GetComponentInChildren<Rigidbody>(true)
                    && !prefab.GetComponentInChildren<Animator>(true) && !prefab.GetComponentInChildren<Animation>(true);
                if (shellCatalogue.Count < 2048) shellCatalogue[pf] = possibleReturnVisual;
            }
            if (!possibleReturnVisual) return;
        }
        // The piece must not sit under a rigidbody, must be within 0.1 m of its network position
        // (squared 0.01), and must be player-placed.
        if (!w.GetComponentInParent<Rigidbody>() && (p - z.GetPosition()).sqrMagnitude <= 0.01f
            && w.TryGetComponent<Piece>(out var piece) && piece.IsPlacedByPlayer())
        {
            {
                renderers.Clear();
                w.GetComponentsInChildren(false, renderers);
                // Renderers go to the return shell for prefabs that pass only the shell check.
                if (!batchable) { BuildingReturnShell.Observe(w, z, renderers); return; }
                MeshRenderer mr = null, shade = null; Renderer[] draws = null; Material mat = null;
                MeshFilter hf = null, sf = null; Mesh hm = null, sm = null;
                // The first renderer that passes all checks becomes the near renderer, and the
                // loop stops there; snow overlays are never considered.
                foreach (var r in renderers)
                {
                    if (!r || r == w.m_snow || r == w.m_snowWorn || r == w.m_snowBroken) continue;
                    if (!EligibleMaterial(r, out mat)) { blockedMaterials++; continue; }
                    if (!Geometry(r, out hf, out hm) || unsupportedMesh.Contains(hm.GetInstanceID())) { unreadable++; continue; }
                    var group = r.GetComponentInParent<LODGroup>();
                    // With an active LOD group, the renderer must be the only LOD0 entry, and
                    // every non-empty level must be one eligible child MeshRenderer with the same
                    // material and layer. The last level becomes the far mesh.
                    if (group && group.enabled)
                    {
                        if (!group.transform.IsChildOf(w.transform)) continue;
                        var lods = group.GetLODs();
                        if (lods.Length == 0 || lods[0].renderers.Length != 1 || lods[0].renderers[0] != r) continue;
                        var uniqueDraws = new List<Renderer>(lods.Length);
                        bool ok = true;
                        MeshRenderer lowRenderer = r;
                        foreach (var lod in lods)
                        {
                            if (lod.renderers.Length == 0) continue;
                            MeshRenderer lr = lod.renderers.Length == 1
                                && lod.renderers[0] is MeshRenderer common
                                && common.transform.IsChildOf(w.transform)
                                && EligibleMaterial(common, out Material lodMat)
                                && lodMat == mat && common.gameObject.layer == r.gameObject.layer ? common : null;
                            if (lr == null) { ok = false; break; }
                            if (!uniqueDraws.Contains(lr)) uniqueDraws.Add(lr);
                            lowRenderer = lr;
                        }
                        if (!ok) continue;
                        mr = r; shade = lowRenderer; draws = uniqueDraws.ToArray(); break;
                    }
                    mr = r; shade = r; draws = new[] { r }; break;
                }
                // No usable renderer: an existing group can no longer stay valid, so it is
                // dropped; otherwise the piece may still become a shell record.
                if (!mr) { noBatch++; if (existing != null) Drop(existing.Group); else if (!rebindOnly && !shellFailed) BuildingReturnShell.Observe(w, z, renderers); return; }
                // If the far renderer's mesh is unusable, the near mesh and pose stand in for it.
                if (!Geometry(shade, out sf, out sm)) { shade = mr; sf = hf; sm = hm; }
                var pose = mr.localToWorldMatrix;
                var shadePose = shade.localToWorldMatrix;
                // A non-positive determinant means a mirrored or collapsed transform, and such
                // pieces are not grouped.
                if (!(pose.determinant > 0.0f && shadePose.determinant > 0.0f)) return;
                var key = Key.From(p, mr, mat);
                // A detached part rebinds only if meshes, poses, material and key all match
                // exactly; any difference drops the whole group.
                if (existing != null)
                {
                    var group = existing.Group;
                    if (existing.HighId == hm.GetInstanceID() && existing.LowId == sm.GetInstanceID()
                        && existing.HighPose == pose && existing.LowPose == shadePose
                        && existing.Material == mat && existing.Key.Equals(key))
                    {
                        existing.Wear = w; existing.View = view; existing.High = mr; existing.Low = shade;
                        existing.HighFilter = hf; existing.LowFilter = sf; existing.HighMesh = hm; existing.LowMesh = sm;
                        // Rebinding restores the live mapping and lowers both the group's and the
                        // global detached counts.
                        existing.Draws = draws; existing.Hidden = false; live.Add(w, existing); group.Detached--; orphanCount--;
                        reusedParts++;
                        // In an unpaused group the merged mesh is still drawing, so the native
                        // renderers are hidden again at once.
                        if (!group.Paused)
                        {
                            existing.Hidden = true;
                            foreach (var r in existing.Draws) r.forceRenderingOff = true;
                        }
                        // Once every cell is back, clear its temporary-exit clock and
                        // rehide the cells so the destination is immediate without redraw.
                        if (group.Detached == 0)
                        {
                            // Each part is checked against its own hidden state; one stale part
                            // drops the group.
                            foreach (var it in group.Items) if (!Valid(it, it.Hidden)) { Drop(group); return; }
                            group.BridgeAt = -1f;
                            foreach (var it in group.Items)
                            {
                                it.Hidden = true;
                                foreach (var r in it.Draws) r.forceRenderingOff = true;
                            }
                            // Tier -1 and nextVisibility 0 make the next tick reapply mesh,
                            // shadows and enabled state for the restored group.
                            group.Paused = false; group.Tier = -1; group.Renderer.enabled = true;
                            reusedGroups++; nextVisibility = 0.0f;
                        }
                        return;
                    }
                    Drop(group);
                }
                // Explicit bridges must be exact.
                if (rebindOnly) return;
                // The piece is being grouped, so any shell record for its identity is discarded.
                BuildingReturnShell.Forget(z.m_uid);
                // A new bucket replaces the gathering entry when none exists or the piece would
                // overflow it; the older bucket stays in schedule and Unlink leaves the new entry
                // alone.
                if (!gathering.TryGetValue(key, out var bucket) || !DrawCellPolicy.Fits(bucket.Items.Count, bucket.High, hm.vertexCount) || !DrawCellPolicy.Fits(bucket.Items.Count, bucket.Low, sm.vertexCount))
                {
                    // When the schedule holds the maximum number of buckets, the piece waits for a
                    // later visit.
                    if (schedule.Count >= DrawCellPolicy.MaxBuckets) return;
                    bucket = new Bucket { Key = key, Since = now };
                    gathering[key] = bucket;
                    schedule.Enqueue(bucket);
                }
                // Even a fresh bucket may reject a piece if the policy refuses its vertex count
                // alone.
                if (!DrawCellPolicy.Fits(bucket.Items.Count, bucket.High, hm.vertexCount) || !DrawCellPolicy.Fits(bucket.Items.Count, bucket.Low, sm.vertexCount)) return;
                var part = new Part { Pending = bucket, Wear = w, View = view, Id = z.m_uid, High = mr, Low = shade,
                    HighFilter = hf, LowFilter = sf, HighMesh = hm, LowMesh = sm, HighPose = pose, LowPose = shadePose,
                    Key = key, Draws = draws, Material = mat, HighId = hm.GetInstanceID(), LowId = sm.GetInstanceID() };
                // Bucket totals and pending must stay in step with Items, since PendingRemove and
                // BuildNext subtract them later.
                bucket.High += hm.vertexCount; bucket.Low += sm.vertexCount; bucket.Items.Add(part);
                pending++; discovered++; live.Add(w, part); ids.Add(part.Id, part);
            }
        }
    }

    /// <summary>
    /// A part is valid only if nothing it depends on has changed: same live identity, filters still
    /// holding the captured meshes, identical poses, native renderers in the expected hidden state,
    /// and a key that still matches, so a piece moved into another cell fails.
    /// </summary>
    static bool Valid(Part p, bool hidden)
        => p.Wear && p.Wear.isActiveAndEnabled && p.View && p.View.GetZDO()?.m_uid == p.Id && p.High && p.Low && p.HighFilter && p.LowFilter
        && p.HighMesh && p.LowMesh && p.HighFilter.sharedMesh == p.HighMesh && p.LowFilter.sharedMesh == p.LowMesh && p.Material
        && p.High.localToWorldMatrix == p.HighPose && p.Low.localToWorldMatrix == p.LowPose
        && p.Draws.All(r => r && r.enabled && r.gameObject.activeInHierarchy && r.forceRenderingOff == hidden && r.sharedMaterial == p.Material && !r.HasPropertyBlock())
        && p.Key.Equals(Key.From(p.Wear.transform.position, p.High, p.Material));

    /// <summary>
    /// Removes both mappings and, if the native renderers were hidden, turns them back on.
    /// </summary>
    static void Forget(Part p)
    {
        if (p.Wear is not null) live.Remove(p.Wear);
        ids.Remove(p.Id);
        if (p.Hidden)
        {
            if (p.Draws != null) foreach (var r in p.Draws) if (r) r.forceRenderingOff = false;
            p.Hidden = false;
        }
    }

    /// <summary>
    /// Takes a pending part out of its bucket, keeping pending and the vertex totals in step, then
    /// forgets it.
    /// </summary>
    static void PendingRemove(Part p)
    {
        var bucket = p.Pending; p.Pending = null;
        if (bucket != null && bucket.Items.Remove(p))
        {
            pending--; bucket.High -= p.HighMesh ? p.HighMesh.vertexCount : 0; bucket.Low -= p.LowMesh ? p.LowMesh.vertexCount : 0;
        }
        Forget(p);
    }

    /// <summary>
    /// Removes the gathering entry only when it still refers to this bucket, because a newer bucket
    /// may have taken the same key.
    /// </summary>
    static void Unlink(Bucket b) { if (gathering.TryGetValue(b.Key, out var g) && g == b) gathering.Remove(b.Key); }

    /// <summary>
    /// Inspects up to six queued buckets and builds at most one batch per call.
    /// </summary>
    static void BuildNext(float now, Vector3 player)
    {
        for (int attempts = System.Math.Min(6, schedule.Count); attempts-- > 0; )
        {
            var b = schedule.Dequeue();
            if (b.Items.Count < DrawCellPolicy.MinParts)
            {
                // A bucket still under the minimum size after 12 s is discarded and its parts
                // forgotten.
                if (now - b.Since > 12.0f) { Unlink(b); foreach (var p in b.Items) Forget(p); pending -= b.Items.Count; }
                else schedule.Enqueue(b);
                continue;
            }
            // A bucket not yet full waits at least 0.3 s for more pieces to arrive.
            if (b.Items.Count < DrawCellPolicy.Parts && now - b.Since < 0.3f) { schedule.Enqueue(b); continue; }
            // The bucket leaves gathering and the pending count here, so later failures only need
            // to forget parts.
            Unlink(b); pending -= b.Items.Count;
            foreach (var p in b.Items) p.Pending = null;
            // Walks backwards so RemoveAt does not skip entries while invalid parts are dropped.
            for (int i = b.Items.Count - 1; i >= 0; i--)
                if (!Valid(b.Items[i], false)) { Forget(b.Items[i]); b.Items.RemoveAt(i); }
            if (b.Items.Count < DrawCellPolicy.MinParts) { foreach (var p in b.Items) Forget(p); continue; }
            bool separateLow = false;
            int high = 0, low = 0;
            foreach (var p in b.Items)
            {
                high += p.HighMesh.vertexCount; low += p.LowMesh.vertexCount;
                // A separate far mesh is needed if any part's far mesh or pose differs from its
                // near one.
                separateLow |= p.HighMesh != p.LowMesh || p.HighPose != p.LowPose;
            }
            // For example, 10 parts of 200 near and 50 far vertices give 2000 + 500 = 2500 when a
            // separate far mesh is needed.
            int verts = high + (separateLow ? low : 0);
            // When over the batch or world vertex limit, the farthest batch that has detached
            // parts or lies beyond 240 m is evicted, at most one per build.
            if (batches.Count >= DrawCellPolicy.MaxBatches || verts + totalVerts > DrawCellPolicy.WorldVertices)
            {
                Batch victim = null; float far = -1;
                foreach (var existing in batches)
                {
                    float distance = (existing.Key.Center - player).sqrMagnitude;
                    if ((existing.Detached > 0 || distance > 240.0f * 240.0f) && distance > far) { far = distance; victim = existing; }
                }
                if (victim != null) Drop(victim);
            }
            // If still over the limit, the bucket is discarded and building backs off for 0.5 s.
            if (verts + totalVerts > DrawCellPolicy.WorldVertices || batches.Count >= DrawCellPolicy.MaxBatches)
            {
                foreach (var p in b.Items) Forget(p);
                nextBuild = now + 0.5f; return;
            }
            var began = Stopwatch.GetTimestamp();
            var g = new Batch { Key = b.Key, Items = b.Items, Verts = verts, LastSeen = now };
            try
            {
                g.High = Combine(b, false);
                g.Low = separateLow ? Combine(b, true) : g.High;
                // The root and cells are hidden from the hierarchy and not saved with the scene.
                if (!root) root = new GameObject("InstaPort visual cells") { hideFlags = HideFlags.HideAndDontSave };
                g.Go = new GameObject("InstaPort building cell") { hideFlags = HideFlags.HideAndDontSave, layer = b.Key.Layer };
                // The cell stays inactive while its components are configured and is activated
                // only after the native renderers are hidden.
                g.Go.SetActive(false);
                g.Go.transform.SetParent(root.transform, false);
                g.Go.transform.position = b.Key.Origin;
                g.Filter = g.Go.AddComponent<MeshFilter>(); g.Filter.sharedMesh = g.High;
                g.Renderer = g.Go.AddComponent<MeshRenderer>();
                // Render settings come from the first part; equal keys make them the same for
                // every part.
                var source = b.Items[0].High;
                g.Renderer.sharedMaterial = b.Items[0].Material;
                g.Renderer.shadowCastingMode = source.shadowCastingMode;
                g.Renderer.receiveShadows = source.receiveShadows;
                g.Renderer.renderingLayerMask = source.renderingLayerMask;
                g.Renderer.lightProbeUsage = source.lightProbeUsage;
                g.Renderer.reflectionProbeUsage = source.reflectionProbeUsage;
                g.Renderer.motionVectorGenerationMode = source.motionVectorGenerationMode;
                g.Renderer.rendererPriority = source.rendererPriority;
                g.Renderer.sortingLayerID = source.sortingLayerID;
                g.Renderer.sortingOrder = source.sortingOrder;
                g.Renderer.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;
                g.Index = batches.Count; batches.Add(g); totalVerts += verts;
                foreach (var p in b.Items)
                {
                    p.Group = g; p.Hidden = true;
                    foreach (var r in p.Draws) r.forceRenderingOff = true;
                }
                g.Go.SetActive(true);
                builds++;
            }
            catch (System.Exception e)
            {
                // Meshes from a failed combine are marked unsupported so later visits skip them,
                // and Drop restores native drawing.
                foreach (var p in g.Items) { unsupportedMesh.Add(p.HighId); unsupportedMesh.Add(p.LowId); }
                Drop(g);
                // Out-of-memory, or the third failure, rethrows to Tick, whose catch disables
                // grouping through Fail.
                if (e is System.OutOfMemoryException || ++failedCombines >= 3) throw;
                Plugin.Log.LogWarning("Unsupported building batch retained natively: " + e.GetType().Name);
                return;
            }
            double ms = Ms(began); buildMs += ms; maxBuild = System.Math.Max(maxBuild, ms);
            // Adds 0.018 s of delay per ms over 0.65, capped at 0.25 s; a 2.65 ms build waits
            // 0.036 s.
            nextBuild = now + (float)System.Math.Min(0.25, System.Math.Max(0, ms - 0.65) * 0.018);
            return;
        }
    }

    /// <summary>
    /// Merges one mesh per part into a single-submesh mesh placed relative to the cell origin,
    /// which matches the batch object's position.
    /// </summary>
    static Mesh Combine(Bucket b, bool low)
    {
        var parts = new CombineInstance[b.Items.Count];
        var origin = Matrix4x4.Translate(-b.Key.Origin);
        int vertices = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            var p = b.Items[i];
            var mesh = low ? p.LowMesh : p.HighMesh;
            vertices += mesh.vertexCount;
            parts[i] = new CombineInstance { mesh = mesh, subMeshIndex = 0, transform = origin * (low ? p.LowPose : p.HighPose) };
        }
        var m = new Mesh { name = "InstaPort visual batch", hideFlags = HideFlags.HideAndDontSave };
        try
        {
            // Merges submeshes, applies the matrices, and ignores lightmap data.
            m.CombineMeshes(parts, true, true, false);
            // A vertex total different from the sum of inputs, or an empty index buffer, is
            // treated as failure and the mesh is destroyed.
            if (m.vertexCount != vertices || m.subMeshCount != 1 || m.GetIndexCount(0) == 0) throw new System.InvalidOperationException("Incomplete merged mesh");
            // Uploads to the GPU and releases the CPU copy, making the merged mesh no longer
            // readable.
            m.UploadMeshData(true); return m;
        }
        catch { UnityEngine.Object.Destroy(m); throw; }
    }

    /// <summary>
    /// Updates every batch from the back, because Drop swaps entries into lower slots.
    /// </summary>
    static void Visibility(Vector3 eye, Player player)
    {
        var feet = player.transform.position;
        bool far = Plugin.FarBuildings.Value;
        float radius = Plugin.FarBuildingDistance.Value;
        bool reap = false;
        float now = Time.unscaledTime;
        bridged = 0;
        for (int i = batches.Count - 1; i >= 0; i--)
        {
            var g = batches[i];
            var center = g.Key.Center;
            float d = (center - eye).sqrMagnitude;
            if (!g.Go) { Drop(g); continue; }
            // Beyond 150 m a batch counts as a far cell; it is shown only in far mode when the
            // policy accepts the distance.
            bool cell = d > 150f * 150f;
            bool show = !cell || far && DrawCellPolicy.ShowDistance(d, radius);
            if (show && !g.Paused) g.LastSeen = now;
            // A group with unloaded pieces is paused outside far mode. Within 112 m of the feet it
            // bridges for up to 25 s before pausing, and farther away the bridge clock resets.
            if (g.Detached > 0 && !g.Paused)
            {
                bool nearby = (center - feet).sqrMagnitude < 112 * 112;
                if (!far) Pause(g);
                else if (nearby)
                {
                    if (g.BridgeAt < 0) g.BridgeAt = now;
                    if (now - g.BridgeAt >= 25f) Pause(g); else bridged++;
                }
                else g.BridgeAt = -1f;
            }
            if (g.Paused)
            {
                // A batch paused for over 20 s is dropped, at most one drop per pass.
                if (!reap && now - g.PausedAt > 20f) { Drop(g); reap = true; }
                continue;
            }
            // Drops a far cell when far mode is off, or a hidden batch unseen for 120 s; the reap
            // flag limits drops to one per pass.
            if (!reap && ((cell && !far) || (!show && now - g.LastSeen > 120f))) { Drop(g); reap = true; continue; }
            // Tier 0 draws the near mesh, tier 1 the far mesh without shadows, tier 2 nothing;
            // state changes only when the tier changes.
            int tier = show ? (cell ? 1 : 0) : 2;
            if (tier != g.Tier)
            {
                g.Tier = tier;
                if (show) g.Filter.sharedMesh = cell ? g.Low : g.High;
                g.Renderer.shadowCastingMode = cell ? ShadowCastingMode.Off : (ShadowCastingMode)g.Key.Cast;
                g.Renderer.enabled = show;
            }
        }
    }

    /// <summary>
    /// Turns the merged renderer off and shows the native renderers of live parts, while keeping
    /// the batch for a later rebind.
    /// </summary>
    static void Pause(Batch b)
    {
        if (b.Paused) return;
        b.Paused = true; b.PausedAt = Time.unscaledTime; b.Tier = -1;
        if (b.Renderer) b.Renderer.enabled = false;
        foreach (var p in b.Items) if (p.Hidden)
        {
            if (p.Draws != null) foreach (var r in p.Draws) if (r) r.forceRenderingOff = false;
            p.Hidden = false;
        }
    }

    /// <summary>
    /// Checks one part per step, round-robin across batches, up to 32 steps or until 0.16 ms after
    /// the tick start.
    /// </summary>
    static void AuditSome(long began)
    {
        int groupsVisited = 0;
        int budget = System.Math.Min(32, (ids.Count - pending) + batches.Count);
        while (groupsVisited++ < budget && batches.Count > 0 && Ms(began) < 0.16)
        {
            if (auditCursor >= batches.Count) { auditCursor = 0; auditPart = 0; }
            var g = batches[auditCursor];
            if (auditPart >= g.Items.Count) { auditCursor++; auditPart = 0; continue; }
            var p = g.Items[auditPart++];
            // Detached parts have no piece to check.
            if (p.Wear is null) continue;
            // Parts of an unpaused batch must be hidden and those of a paused batch visible; any
            // mismatch drops the batch.
            if (!Valid(p, !g.Paused)) { Drop(g); auditPart = 0; }
        }
    }

    /// <summary>
    /// Destroys the cell and its meshes, restores native renderers and re-queues each piece. Closed
    /// makes repeat calls do nothing.
    /// </summary>
    static void Drop(Batch g)
    {
        if (g == null || g.Closed) return;
        g.Closed = true;
        if (g.Go) { g.Go.SetActive(false); UnityEngine.Object.Destroy(g.Go); }
        if (g.Index >= 0)
        {
            int i = g.Index, last = batches.Count - 1;
            // Swap-remove: the last batch moves into this slot and takes its index, so removal
            // needs no shifting.
            var moved = batches[last]; batches[i] = moved; moved.Index = i; batches.RemoveAt(last);
            g.Index = -1; totalVerts -= g.Verts;
            orphanCount -= g.Detached;
        }
        foreach (var p in g.Items)
        {
            Forget(p); p.Group = null;
            Enqueue(p.Wear);
        }
        if (g.Low && g.Low != g.High) UnityEngine.Object.Destroy(g.Low);
        if (g.High) UnityEngine.Object.Destroy(g.High);
        invalidations++;
    }

    static void Enqueue(WearNTear w)
    {
        if (!accepting || clearing || !w) return;
        // When both queues hold 2048 pieces, the piece is not queued; instead a fresh survey of
        // all instances is started.
        if (incoming.Count + rebind.Count >= 2048) { surveyLeft = WearNTear.GetAllInstances().Count; return; }
        if (!queued.Add(w)) return;
        // With detached parts outstanding, a piece whose identity maps to one goes to rebind
        // instead of incoming.
        if (orphanCount > 0)
        {
            var view = w.GetComponent<ZNetView>();
            var z = view ? view.GetZDO() : null;
            if (z != null && ids.TryGetValue(z.m_uid, out var p) && p.Group != null && p.Wear is null)
            {
                rebind.Enqueue(w);
                return;
            }
        }
        incoming.Enqueue(w);
    }

    /// <summary>
    /// Postfix on piece Start. Without detached parts or return records it only queues the piece.
    /// </summary>
    static void Started(WearNTear __instance)
    {
        if (!accepting || !__instance) return;
        // Keep the Started hook cheap unless detached cells or return records
        // are waiting.
        if (orphanCount == 0 && !BuildingReturnShell.HasRecords)
        { Enqueue(__instance); return; }
        try
        {
            var view = __instance.GetComponent<ZNetView>();
            var z = view ? view.GetZDO() : null;
            BuildingReturnShell.Appeared(z);
            if (z != null && orphanCount > 0 && ids.TryGetValue(z.m_uid, out var part)
                && part.Group != null && part.Wear is null && !part.Group.Paused)
            {
                var group = part.Group;
                int frame = UnityEngine.Time.frameCount;
                if (eagerFrame != frame) { eagerFrame = frame; eagerCount = 0; eagerMs = 0; }
                // At most 24 immediate rebinds or 0.55 ms per frame; beyond that the piece just
                // waits in the queue.
                if (eagerCount < 24 && eagerMs < 0.55)
                {
                    long began = System.Diagnostics.Stopwatch.GetTimestamp();
                    eagerCount++;
                    // Exact stale identities should resume during the same Start
                    // callback that restored/rebuilt the native model. Failures,
                    // ambiguity or an intentionally different mesh fall through to
                    // the ordinary bounded queue; exhausted budget simply waits.
                    Consider(__instance, Vector3.zero, UnityEngine.Time.unscaledTime, true);
                    double ms = Ms(began); eagerMs += ms;
                    if (Plugin.Instance?.Client is PortalClient c) c.SpendPreparation(ms);
                    if (live.ContainsKey(__instance)) return;
                    // Otherwise pause the group so its native renderers draw again.
                    if (!group.Closed) Pause(group);
                }
            }
            Enqueue(__instance);
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Postfix on piece Awake, used only to tell the return shell that a recorded identity has
    /// reappeared.
    /// </summary>
    static void Appeared(WearNTear __instance)
    {
        if (!accepting || disabled || !__instance || !BuildingReturnShell.HasRecords) return;
        try
        {
            var view = __instance.GetComponent<ZNetView>();
            var z = view ? view.GetZDO() : null;
            if (z != null && scene.FindInstance(z) == view)
                BuildingReturnShell.Appeared(z);
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Prefix on destruction, highlight, health and snow changes: any visual change drops the
    /// piece's group or takes it out of its bucket. Lookup falls back to identity for detached
    /// parts.
    /// </summary>
    static void Edit(WearNTear __instance)
    {
        try
        {
            if (!accepting || !__instance) return;
            var owner = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (owner != null) BuildingReturnShell.Forget(owner.m_uid);
            if (!live.TryGetValue(__instance, out var p) && (owner == null || !ids.TryGetValue(owner.m_uid, out p))) return;
            if (p.Group == null) PendingRemove(p); else Drop(p.Group);
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Prefix on destroyed-object handling; __0 is the destroyed identity.
    /// </summary>
    static void Deleted(ZDOID __0)
    {
        try
        {
            BuildingReturnShell.Forget(__0);
            if (!ids.TryGetValue(__0, out var p)) return;
            if (p.Group == null) PendingRemove(p); else Drop(p.Group);
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Entry point for streamed removal of a view; a grouped piece whose stored view matches is
    /// detached, regardless of distance.
    /// </summary>
    internal static void NoteRemoval(ZNetView view, ZDO z)
    {
        if (!accepting || !Plugin.FarBuildings.Value || !view || z == null) return;
        try
        {
            BuildingReturnShell.Removed(z);
            if (ids.TryGetValue(z.m_uid, out var part) && part.Group != null && ReferenceEquals(part.View, view))
                Detach(part.Wear, true);
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Hands the destination point to the return shell for preparation.
    /// </summary>
    internal static void PrimeReturn(Vector3 point)
    {
        if (!accepting || shellFailed || !Plugin.FarBuildings.Value) return;
        BuildingReturnShell.Prime(point);
    }

    internal static void BeginReturn(Vector3 point)
    {
        if (!accepting || !Plugin.FarBuildings.Value) return;
        BuildingReturnShell.Begin(point);
        // Forces a visibility update on the next tick.
        nextVisibility = 0.0f;
    }

    /// <summary>
    /// A render failure turns the return shell off, and nothing in this class sets shellFailed
    /// back.
    /// </summary>
    internal static void DrawReturn()
    {
        if (!accepting || shellFailed || !BuildingReturnShell.WindowActive || !Plugin.FarBuildings.Value) return;
        try { BuildingReturnShell.Render(Utils.GetMainCamera(), Player.m_localPlayer, scene); }
        catch (System.Exception e)
        {
            shellFailed = true; BuildingReturnShell.Reset();
            Plugin.Log.LogWarning("Return render snapshots disabled: " + e.Message);
        }
    }

    /// <summary>
    /// Prefix on piece OnDestroy, treated as a non-streaming unload.
    /// </summary>
    static void Unloaded(WearNTear __instance)
    {
        Detach(__instance, false);
    }

    /// <summary>
    /// Keeps a grouped piece's batch drawing after its object goes away: its Part loses every
    /// reference to the object and counts as detached.
    /// </summary>
    static void Detach(WearNTear wear, bool streaming)
    {
        try
        {
            if (!live.TryGetValue(wear, out var p)) return;
            if (p.Group == null) { PendingRemove(p); return; }
            var player = Player.m_localPlayer;
            // Outside far mode, or when a non-streaming unload happens within 112 m, the group is
            // dropped instead.
            if (!Plugin.FarBuildings.Value || !player || (!streaming && (p.Key.Center - player.transform.position).sqrMagnitude < 112 * 112)) { Drop(p.Group); return; }
            live.Remove(wear);
            if (p.Draws != null) foreach (var r in p.Draws) if (r) r.forceRenderingOff = false;
            p.Wear = null; p.View = null; p.Draws = null; p.Hidden = false;
            p.High = p.Low = null; p.HighFilter = p.LowFilter = null; p.HighMesh = p.LowMesh = null;
            p.Group.Detached++; orphanCount++;
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Tears down all grouping state. clearing stays set while batches drop so they do not re-queue
    /// pieces.
    /// </summary>
    static void Clear()
    {
        accepting = false; clearing = true;
        // Keeps queued trees only when the tree queue already belongs to the current scene and the
        // cached scene reference is the old one.
        if (!ReferenceEquals(ZNetScene.instance, treeScene) || ReferenceEquals(scene, ZNetScene.instance)) newTrees.Clear();
        treeMeshes.Clear();
        lastPrime = null; lastPrimeId = ZDOID.None;
        BuildingReturnShell.Reset();
        shellCatalogue.Clear();
        eagerFrame = -1;
        for (int i = batches.Count - 1; i >= 0; i--) Drop(batches[i]);
        // Pending parts are forgotten so any renderers they hid draw again before the maps are
        // cleared.
        foreach (var b in schedule) foreach (var p in b.Items) Forget(p);
        clearing = false;
        haveEye = false; surveyLeft = 0; incoming.Clear(); rebind.Clear(); queued.Clear();
        live.Clear(); ids.Clear(); gathering.Clear(); schedule.Clear(); allowed.Clear(); unsupportedMesh.Clear();
        failedCombines = 0;
        renderers.Clear(); materials.Clear();
        if (root) UnityEngine.Object.Destroy(root); root = null;
        orphanCount = totalVerts = auditPart = auditCursor = cursor = pending = 0;
        nextSlowBuild = nextAudit = nextVisibility = nextBuild = 0.0f;
    }

    /// <summary>
    /// Runs once: it disables grouping and clears all state, leaving native rendering in place.
    /// </summary>
    static void Fail(System.Exception ex)
    {
        if (disabled) return;
        disabled = true;
        Clear();
        Plugin.Log.LogWarning("Building mesh grouping disabled; native building rendering and portal checks retained. " + ex);
    }

    /// <summary>
    /// Clears grouping and horizon state without removing patches.
    /// </summary>
    internal static void Suspend()
    {
        Clear();
        HorizonView.Reset();
    }

    internal static void Stop()
    {
        // Patches are removed after state is cleared.
        try
        {
            Clear();
            HorizonView.Reset();
            optional?.UnpatchSelf();
        }
        finally
        {
            optional = null;
            scene = null;
            treeScene = null;
            newTrees.Clear();
            treeReady = false;
            installed = false;
        }
    }
}
