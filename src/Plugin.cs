/*
 * Entry component for a BepInEx plugin. Awake binds every setting onto static fields, upgrades
 * stored values through a numbered one-way migration, then creates the network and client objects
 * and installs Harmony patches and subsystem hooks. Any exception during setup sets the failed
 * flag and undoes this instance's patches. Update then drives the subsystems every frame in a
 * fixed order and charges the client, location and world-streaming phases to CpuBreakdown. A
 * runtime exception stops and resets them, and from then on the flag blocks all but the diagnostic
 * reports. OnDestroy tears everything down, and the static fields let other code read settings and
 * the log without holding the instance.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using InstaPort.Core;
using System;

namespace InstaPort
{
/// <summary>
/// The attribute takes the Id and Version constants. Id also names the Harmony instance created in
/// Awake, so UnpatchSelf removes exactly the patches made under that identity.
/// </summary>
[BepInPlugin(Id, "InstaPort", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Changing Id changes both the plugin identity and the Harmony patch owner. BepInEx also names
    /// the plugin's configuration file after this id, so a new value starts from a fresh file and
    /// reruns every migration step from revision 0.
    /// </summary>
    public const string Id = "com.lorvofen.instaport";
    /// <summary>
    /// Reported in the attribute and repeated in the startup log line, so both always show the same
    /// value.
    /// </summary>
    public const string Version = "0.3.42";

    /// <summary>
    /// Assigned first in Awake and set back to null at the end of OnDestroy, so code reading it
    /// after teardown must expect null.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Taken from the component's Logger before any binding or setup, so every later step and
    /// subsystem can log, including the catch path in Awake.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Every ConfigEntry field stays null until Awake binds it. Static readers that run earlier see
    /// null, and only ProfileHotPaths guards against that.
    /// </summary>
    internal static ConfigEntry<bool> Preview, Faster, Preload, Diagnostics;
    internal static ConfigEntry<bool> Seamless;
    internal static ConfigEntry<bool> Timings;
    internal static ConfigEntry<bool> AutoFit;
    internal static ConfigEntry<bool> Grass, BiomeLighting, RealtimeMap, SmoothArrival, AsyncPreload, SmoothWorldLoading, DetailedDiagnostics;
    internal static ConfigEntry<bool> HitchCapture, ParallelOccupancy, SharedMaterialLookup, PaceMaterialUpdates, BatchLoadingTerrain;
    internal static ConfigEntry<bool> AsyncLocationVisuals, CompactLocations;
    internal static ConfigEntry<bool> ReuseGroundMeshes;
    internal static ConfigEntry<bool> NearbyAssetWarmup, PrepareNeighbors, AccelerateTerrain, PrepareOnward, IdleConstruction, TerrainMemo, GrassLookups, MistLookups, HiddenLoadingBoost;
    internal static ConfigEntry<int> NearbyAssetPortals, CachedDestinations;
    internal static ConfigEntry<bool> SectorReuse, PaceAssetIntegration, NativeLightingBudget;
    internal static ConfigEntry<int> SectorCacheObjects, SectorRemovalsPerFrame;
    internal static ConfigEntry<float> SectorGrace, ReturnScenerySeconds;
    internal static ConfigEntry<int> ServerViews;
    internal static ConfigEntry<float> DisconnectedPeerGrace;
    internal static ConfigEntry<float> PrepareRange;
    internal static ConfigEntry<bool> AdaptiveObjectBatching;
    internal static ConfigEntry<bool> LoginPopulationPriority;
    internal static ConfigEntry<bool> FastSpawnQueue;
    internal static ConfigEntry<bool> MeasuredFastPath;
    internal static ConfigEntry<bool> OptimizePaintLifecycle;
    /// <summary>
    /// True only when TimingDiagnostics is on and at least one of AutomaticHitchCapture or
    /// DetailedDiagnostics is on. For example, Timings=true, HitchCapture=false,
    /// DetailedDiagnostics=true gives true, while Timings=false gives false whatever the others
    /// hold. The null-conditional reads make it false before Awake has bound the entries.
    /// </summary>
    internal static bool ProfileHotPaths => (Timings?.Value ?? false) &&
        ((HitchCapture?.Value ?? false) || (DetailedDiagnostics?.Value ?? false));

    internal static ConfigEntry<int> Resolution, PreviewFps;
    internal static ConfigEntry<int> ObjectLimit, ObjectsPerFrame;
    internal static ConfigEntry<float> WorkMs, RenderMs, MinimumFps, ApproachRange, ViewDistance;
    /// <summary>
    /// All six shape entries come from the Shape helper: section "3. Aperture fit", allowed range
    /// 0.2 to 4 local metres, defaults passed at the binding calls in Awake.
    /// </summary>
    internal static ConfigEntry<float> WoodHeight, WoodWidth, WoodCenter, StoneHeight, StoneWidth, StoneCenter;
    internal static ConfigEntry<bool> BuildingBatches, FarBuildings, ClearHorizon;
    internal static ConfigEntry<bool> EnhancedFarDefaults;
    internal static ConfigEntry<float> FarBuildingDistance;
    /// <summary>
    /// Stays null if setup throws before the Harmony instance is created, which is why both
    /// teardown paths call UnpatchSelf through the null-conditional operator.
    /// </summary>
    Harmony harmony;
    /// <summary>
    /// Created in Awake only after Api.Verify and the two Initialize calls succeed. Update calls
    /// Client.Tick and Network.Tick directly, relying on the failed flag to skip those calls when
    /// setup never reached construction.
    /// </summary>
    internal PortalClient Client;
    internal PortalNetwork Network;
    /// <summary>
    /// Set by a setup exception in Awake or a runtime exception in Update, and never cleared in
    /// this class. Once set, the component stays inert apart from the diagnostic reports at the top
    /// of Update and the teardown in OnDestroy.
    /// </summary>
    bool failed;
    internal bool Running => !failed;

    /// <summary>
    /// Order matters here: every entry is bound before the migration steps read it, and migration
    /// finishes before any subsystem starts. Subsystems therefore only ever see upgraded values.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Log = Logger;
        // Bound with an explicit 0 to 90 range, so BepInEx clamps out-of-range file values into
        // it. Per its description, 0 keeps the game's own timeout.
        DisconnectedPeerGrace = Config.Bind("2. Performance", "DisconnectedPlayFabGraceSeconds", 30f,
            new ConfigDescription("Server: close a PlayFab peer after this many seconds of confirmed suspended transport AND missing ping replies, only while another player is healthy. Native ownership recovery follows. Short outages may reconnect normally; longer outages require rejoining. Set 0 to retain vanilla's timeout.",
                new AcceptableValueRange<float>(0, 90)));
        RealtimeMap = Config.Bind("1. Features", "RealtimePlayerMap", true,
            "Display the latest public player positions immediately on both maps. Send changed positions up to four times per second, with prompt teleport/privacy updates. Install on server and clients for faster delivery; client-only removes map-marker catch-up. Native visibility settings are preserved.");
        LoginPopulationPriority = Config.Bind("2. Performance", "PrepareNearbyLifeAndDisplaysOnLogin", true,
            "Prioritize real nearby poultry, tamed livestock and armor displays during the first login. The server can supply a bounded list from the joining peer's normal area. Validates native creation; at most 3 s extra for known missing objects after stock readiness. No effect on death respawns or portals.");
        FastSpawnQueue = Config.Bind("2. Performance", "OrderLargeSpawnQueues", true,
            "Order large client spawn queues in linear passes using Valheim's type and distance priorities. Unrecognised game layouts keep native sorting.");
        BuildingBatches = Config.Bind("6. Building visuals", "GroupBuildingMeshes", true,
            "Group eligible static vanilla building meshes locally. Only rendering changes. Disabled when another known building renderer owns the scene.");
        FarBuildings = Config.Bind("6. Building visuals", "ExtendedBuildingView", true,
            "Keep bounded visual copies of grouped buildings visited this session. No extra physics, ownership or active zones. With Enhanced Edition installed, defer building rendering to it.");
        FarBuildingDistance = Config.Bind("6. Building visuals", "BuildingViewDistance", 2000f,
            new ConfigDescription("Outdoor visual reach in metres. Not the simulation or portal preparation radius.",
                new AcceptableValueRange<float>(256, 4000)));
        ClearHorizon = Config.Bind("6. Building visuals", "RemoveDistanceFog", true,
            "Suppress outdoor distance haze. Local weather particles, Mistlands mist volumes, water and interiors retain their own effects.");
        EnhancedFarDefaults = Config.Bind("6. Building visuals", "EnableCompanionFarView", true,
            "On startup, turn on the supplied Enhanced Edition 1.1.0 far-view setting if installed and ExtendedBuildingView is enabled. Set false to manage its switch yourself.");
        HiddenLoadingBoost = Config.Bind("2. Performance", "UseHiddenPortalHeadroom", true,
            "Allow up to four times the configured work time (8 ms boost ceiling) during first spawn before the local player exists, or while a tracked portal loading screen fully covers gameplay. Back off above 50 ms frame time. No increase during visible play or when hosting remote peers.");
        TerrainMemo = Config.Bind("2. Performance", "ReuseGeneratedGround", true,
            "Reuse finished base terrain samples near the player and selected portal, without keeping a Unity zone alive. Terrain edits and placement are applied by Valheim. Restart to install.");
        ReuseGroundMeshes = Config.Bind("2. Performance", "ReuseUnchangedGroundMeshes", true,
            "Keep an existing ground mesh only when every height sample, biome colour, transform and mesh binding still matches its completed native build. Paint, ocean depth and building-support updates stay native. Changed native terrain implementations or conflicting terrain patches retain native mesh rebuilding. Client only.");
        GrassLookups = Config.Bind("2. Performance", "ReuseGrassCameraInputs", true,
            "Read the camera and its eye position once during the native instance-renderer batch. Grass density, drawing and view distance stay native. Restart to install.");
        MistLookups = Config.Bind("2. Performance", "ReuseMistPositions", true,
            "Reuse zone and demister positions during one mist emission update. Particle density and visibility stay native. Restart to install.");

        Preview = Config.Bind("1. Features", "LivePreview", false,
            "Legacy setting: live previews have been removed since 0.2.28. Destination preparation and readiness glow remain active.");
        Preload = Config.Bind("1. Features", "DestinationPreload", true,
            "Prepare the destination you approach. Route data may be prefetched independently; idle live scenes have short, cost-limited leases.");
        Faster = Config.Bind("1. Features", "FasterWarmTravel", true,
            "Shorten fixed waits only when the full arrival area and its floor pass readiness checks.");
        Seamless = Config.Bind("1. Features", "SeamlessRunThrough", true,
            "Cross prepared, compatible upright portals without a fade, retaining movement. Cold, blocked or unsupported crossings use normal teleporting.");
        PaceMaterialUpdates = Config.Bind("2. Performance", "PaceMaterialInitialization", true,
            "Spread native one-shot material initialization across frames with a 1 ms soft budget and fair queue. Original material selection is preserved; does not delay portal travel or support checks.");
        SharedMaterialLookup = Config.Bind("2. Performance", "ShareMissingMaterialLocationLookups", true,
            "Share unsuccessful material-variation location searches within one rendered frame and zone. Native successful lookups, material choices and retry behavior are retained; location creation/removal invalidates the shared result. Disable for comparison.");
        NativeLightingBudget = Config.Bind("2. Performance", "EnforceNativeLightBudgets", true,
            "Enforce existing native point-light distance and quality limits during the main camera draw, then restore fade state. Prevents stale light/shadow fades after teleporting; never changes your quality settings or custom unmanaged lights.");
        SmoothArrival = Config.Bind("2. Performance", "SmoothPortalArrival", true,
            "Spread additional native scene creation over frames briefly after a portal arrival. Never expands the preview's ownership or active area.");
        AsyncPreload = Config.Bind("2. Performance", "AsynchronousSceneryPreparation", true,
            "Stage eligible native scenery with Unity asynchronous cloning after an activation compatibility check. Saved state and Awake still run through native creation. Automatically falls back when unsupported.");
        OptimizePaintLifecycle = Config.Bind("2. Performance", "OptimizePaintLifecycle", true,
            "Use a shared lifecycle queue for the verified Paint Your Build 1.6.11 build instead of adding a helper component to every piece. Calls its original paint/cleanup methods; unknown builds remain unchanged. Restart required.");
        MeasuredFastPath = Config.Bind("2. Performance", "MeasuredCheapConstruction", true,
            "Use native construction directly for eligible scenery after four complete synchronous samples at or below 0.2 ms. Shares existing object and CPU limits; slow or stale samples revoke the fast path. Avoids async queue latency for cheap objects.");
        SmoothWorldLoading = Config.Bind("2. Performance", "PrepareWorldOnApproach", true,
            "Prepare eligible buildings/scenery between native creation batches and warm terrain ahead of walking. Shares the portal preparation allowance and async limits. Native creation never waits for speculative work; no extra server simulation or network subscription.");
        SectorReuse = Config.Bind("2. Performance", "ReuseBoundarySectors", true,
            "Retain recently visited static buildings/trees across walking boundaries and short return trips, and pace their later removal. No additional loading, simulation range or player delay. Characters, items and physics objects retain native removal. Disable for an A/B comparison.");
        // Bound through the Int helper: section "2. Performance" with an AcceptableValueRange, so
        // a stored 9000 comes back as 8192 and a negative value as 0.
        SectorCacheObjects = Int("BoundaryCacheObjects", 4096, 0, 8192,
            "Maximum static objects granted a boundary reuse lease. Cleanup bookkeeping is capped at 8192 and shares MaximumRemoteObjects with portal retention. Memory pressure bypasses retention.");
        ReturnScenerySeconds = Float("ReturnScenerySeconds", 12f, 0f, 30f,
            "Retain already-loaded static outer scenery briefly after a seamless long-distance departure, within BoundaryCacheObjects and the shared object cap. Avoids rebuilding the base on quick returns. Zero disables this extra return lease; never delays the player.");
        PaceAssetIntegration = Config.Bind("2. Performance", "PaceAssetIntegration", true,
            "Temporarily lower Unity asset integration priority during world and tracked portal loading. Preserves other mods later setting changes and restores the previous value when idle or streaming is suspended. An individual asset can still exceed the target. Disable for an A/B comparison.");
        SectorGrace = Float("BoundaryGraceSeconds", 8f, 0f, 20f,
            "Delay unloading recently visited static content this long. A 12-metre boundary margin can extend reuse, with a 30-second absolute lease limit. This is cleanup delay, never teleport delay.");
        SectorRemovalsPerFrame = Int("StaticRemovalsPerFrame", 32, 8, 128,
            "Count limit for eligible static cleanup across all native removal passes in a rendered frame. Memory pressure, moved objects and unrecognized/dynamic content keep immediate native cleanup. Actual Unity destruction is deferred, so this is not a hard millisecond budget.");
        BatchLoadingTerrain = Config.Bind("2. Performance", "BatchLoadingTerrain", true,
            "Combine repeated scenery-loading terrain requests away from the player's feet. Native terrain edits and explicit rebuilds remain immediate. Disable for a separate diagnostic comparison run.");
        AccelerateTerrain = Config.Bind("2. Performance", "AcceleratePortalTerrain", true,
            "Yield instead of sleeping 10 ms between queued native terrain tiles during portal preparation when frame time has headroom. Keeps the single native worker, calculations and idle sleeps; stands down if another mod patches that worker.");
        AsyncLocationVisuals = Config.Bind("2. Performance", "AsynchronousLocationVisuals", false,
            "Use Unity asynchronous construction for every whole location visual. Default false prefers compact reuse, with asynchronous first-time template construction and asynchronous safe full-graph fallback. Unsafe or unsupported visual scripts retain native spawning. Restart between diagnostic comparisons.");
        CompactLocations = Config.Bind("2. Performance", "CompactLocationVisuals", true,
            "Reuse compact client visual templates, omitting unreferenced disabled network subtrees. Original assets, network objects and world saves are unchanged. Unknown layouts fall back to full cloning. Requires AsynchronousLocationVisuals=false. Restart between comparisons.");
        NearbyAssetWarmup = Config.Bind("2. Performance", "WarmNearbyPortalAssets", true,
            "Ask the server for location asset plans for nearby portals regardless of camera or movement direction. Warm native soft assets without spawning remote worlds. Requires this version on the server; full destination readiness remains separate.");
        NearbyAssetPortals = Int("NearbyPortalAssetCount", 8, 1, 16,
            "Maximum nearby portal destinations considered for advisory asset warming. At most 32 distinct location prefabs are actively warmed, with two outstanding loads. Uses the existing preparation CPU allowance.");
        // Range 0 to 2 is enforced at binding. Migration steps 6 and 8 may rewrite this value
        // afterwards.
        CachedDestinations = Int("CachedDestinationCount", 2, 0, 2,
            "Maximum inactive destinations with live objects in addition to the current approach. Default and maximum 2. A shared cost limit and sustained frame pressure may reduce this to zero. Use 0 for active-only. Restart required.");
        PrepareNeighbors = Config.Bind("2. Performance", "PrepareNearbyDestinations", true,
            "Prefetch bounded route data for nearby portals. Does not construct idle destinations by default. Current approach always has priority.");
        PrepareOnward = Config.Bind("2. Performance", "PrepareOnwardPortals", true,
            "Use bounded metadata and asset hints for portals one hop beyond the active exit. No recursive world construction.");
        IdleConstruction = Config.Bind("2. Performance", "BuildIdleDestinations", false,
            "Opt in to building a neighboring route without an approach. Limited to spare capacity, and disabled under sustained frame pressure. Leave off for stable base FPS.");
        PrepareRange = Float("PreparationDistance", 48f, 8f, 56f,
            "Keep bounded nearby destination streams alive independently of facing, preferring your movement path for construction. Camera rendering still uses ApproachDistance. A cold entry immediately uses native teleporting; it never holds the player for preparation.");
        // Bound directly rather than through Int, but with the same section and a 1 to 12 range,
        // so a stored 20 is clamped to 12.
        ServerViews = Config.Bind("2. Performance", "MaximumServerPreviews", 6,
            new ConfigDescription("Maximum concurrently admitted players. Each has up to sixteen destination sources sharing one unchanged peer send budget; native traffic keeps priority.", new AcceptableValueRange<int>(1, 12)));
        Resolution = Int("TextureResolution", 1024, 128, 2048,
            "Maximum texture size. Actual resolution follows the portal's on-screen size and reduces under sustained load.");
        Grass = Config.Bind("1. Features", "DestinationGrass", false,
            "Legacy setting: destination preview grass has been removed.");
        BiomeLighting = Config.Bind("1. Features", "DestinationBiomeLighting", true,
            "Use the destination biome's predicted ambient light, sun and fog during preview rendering only. Weather effects and location/event overrides are not a separate simulation.");
        PreviewFps = Int("PreviewFramesPerSecond", 60, 2, 90,
            "Maximum preview updates per second; the main game keeps its own frame rate.");
        ObjectLimit = Int("MaximumRemoteObjects", 16384, 200, 16384,
            "Shared extra-object cap for selected/cached destinations, boundary reuse and staging. New creation still uses per-frame limits. Client/server negotiate the lower destination cap; cache slots never raise this cap.");
        ObjectsPerFrame = Int("ObjectsPerFrame", 12, 1, 24,
            "Base count limit for remote destination creations. UseSpareCreationBudget may expand it after measured cheap work, up to four times this value and at most 64; disable that option for a hard count ceiling. The shared CPU allowance can stop work earlier, but an individual object cannot be interrupted.");
        AdaptiveObjectBatching = Config.Bind("2. Performance", "UseSpareCreationBudget", true,
            "Use existing CPU headroom: healthy frames may double the base count; four measured cheap complete iterations may raise it up to four times the base (at most 64), including a small already-granted busy-frame slice. Never raises time, resident-object or pending-job budgets; crossing repair retains the configured count.");
        WorkMs = Float("ObjectWorkBudgetMs", 2f, 0.1f, 4f,
            "Maximum shared soft CPU allowance for portal and ordinary-world preparation, reduced when frame-time headroom is low.");
        RenderMs = Float("AverageRenderBudgetMs", 0.8f, 0.1f, 3f,
            "CPU scheduling target, averaged across frames. GPU pressure is handled by the FPS guard.");
        MinimumFps = Float("PerformanceGuardFps", 70f, 20f, 144f,
            "Reduce extra work under sustained frame pressure, then pause briefly to measure the current environment and retry. Existing slow baselines are respected.");
        ApproachRange = Float("ApproachDistance", 12f, 4f, 16f,
            "Start rendering one visible, front-facing portal inside this range; an existing image has a 1.5-metre exit margin. PreparationDistance controls earlier loading and cache retention.");
        ViewDistance = Float("PreviewViewDistance", 70f, 25f, 100f,
            "Far scenery cutoff in the preview.");

        AutoFit = Config.Bind("3. Aperture fit", "FitNativePortalFrame", true,
            "Measure the native frame opening once, with bounded work. Manual dimensions are used only if fitting is disabled or unavailable.");
        WoodWidth = Shape("WoodHalfWidth", 1f);
        WoodHeight = Shape("WoodHalfHeight", 1.35f);
        WoodCenter = Shape("WoodCenterHeight", 1.65f);
        StoneWidth = Shape("StoneHalfWidth", 1.35f);
        StoneHeight = Shape("StoneHalfHeight", 1.65f);
        StoneCenter = Shape("StoneCenterHeight", 2f);

        Diagnostics = Config.Bind("4. Diagnostics", "VerboseLogging", false,
            "Log selection, streaming and preview timing summaries. Travel duration is always logged.");
        Timings = Config.Bind("4. Diagnostics", "TimingDiagnostics", true,
            "Test-build diagnostics: preparation stages, fallback reasons, crossing timings and frame-time samples in BepInEx/LogOutput.log. No per-frame log spam.");
        DetailedDiagnostics = Config.Bind("4. Diagnostics", "DetailedDiagnostics", false,
            "Additional native-method and verbose frame profiling beyond AutomaticHitchCapture. Requires TimingDiagnostics.");
        HitchCapture = Config.Bind("4. Diagnostics", "AutomaticHitchCapture", false,
            "Optional diagnostic session (restart after changing): profiling of frame phases, plugin entry points, activation and short Update/LateUpdate script captures after severe stalls. Script capture lasts three seconds, at most once per ten seconds. Profiling and hook setup add overhead. Requires TimingDiagnostics.");
        ParallelOccupancy = Config.Bind("3. Performance", "ParallelTerrainOccupancy", true,
            "Read live terrain occupancy using Unity read-only jobs. Fresh same-call evidence is required for empty sectors; preparation is bounded and native-safe fallback is retained.");

        // Persisted counter of completed migration steps. Each block below runs only while the
        // stored revision is below its own number and then raises it, so each rewrite happens once
        // per configuration file. A fresh file starts at 0 and passes through every step. Most
        // steps change a value only when it equals an exact earlier default, so fresh defaults
        // pass through untouched.
        var settingsRevision = Config.Bind("5. Internal", "SettingsRevision", 0,
            "Configuration migration version.");
        if (settingsRevision.Value < 1)
        {
            // Preserve your old 12 FPS only once. After the visible default
            // changed to 60 FPS, 12 remains allowed for low-effort preview mode.
            if (PreviewFps.Value == 12) PreviewFps.Value = 60;
            // The revision is raised even when PreviewFps was not 12, so a value set to 12 later
            // is never rewritten again.
            settingsRevision.Value = 1;
        }
        if (settingsRevision.Value < 2)
        {
            // Only the exact stored value 384 is moved to 1024. Any other custom resolution is
            // kept.
            if (Resolution.Value == 384) Resolution.Value = 1024;
            settingsRevision.Value = 2;
        }
        if (settingsRevision.Value < 3)
        {
            // Step 3 upgrades only an untouched 2000 cap. Step 4 handles a later 12000 cap the
            // same way, so either old default ends at 16384.
            if (ObjectLimit.Value == 2000) ObjectLimit.Value = 16384;
            settingsRevision.Value = 3;
        }
        if (settingsRevision.Value < 4)
        {
            if (ObjectLimit.Value == 12000) ObjectLimit.Value = 16384;
            if (ObjectsPerFrame.Value == 2) ObjectsPerFrame.Value = 12;
            // Floats read back from text are compared within a 0.0001 tolerance rather than
            // exactly. A stored 0.8 becomes 2, while a custom 0.85 is left alone.
            if (Math.Abs(WorkMs.Value - 0.8f) < .0001f) WorkMs.Value = 2f;
            settingsRevision.Value = 4;
        }
        if (settingsRevision.Value < 5)
        {
            // Upgrades only a stored 22 m preparation distance to the current 48 m default. Any
            // other custom value within the 8 to 56 range is kept.
            if (Math.Abs(PrepareRange.Value - 22f) < .0001f) PrepareRange.Value = 48f;
            settingsRevision.Value = 5;
        }
        if (settingsRevision.Value < 6)
        {
            // Only the exact value 7 is reset to 2.
            if (CachedDestinations.Value == 7) CachedDestinations.Value = 2;
            settingsRevision.Value = 6;
        }
        if (settingsRevision.Value < 7)
        {
            // Unlike the earlier steps, this write is unconditional: it switches
            // DetailedDiagnostics off once, whatever the user had chosen, and it can be turned
            // back on afterwards.
            DetailedDiagnostics.Value = false;
            settingsRevision.Value = 7;
        }
        if (settingsRevision.Value < 8)
        {
            // Unconditional as well: the stored count is replaced with whatever
            // PortalCachePolicy.SlotLimit returns for it.
            CachedDestinations.Value = PortalCachePolicy.SlotLimit(CachedDestinations.Value);
            // The revision write and the explicit save sit inside a try. A failure to write the
            // file then only logs a warning instead of escaping Awake and skipping all setup
            // below. The new values still apply for this session.
            try { settingsRevision.Value = 8; Config.Save(); }
            catch (Exception exception)
            {
                Logger.LogWarning("Cache limit applied for this session; configuration could not be saved: " + exception.Message);
            }
        }
        if (settingsRevision.Value < 9)
        {
            // Runs after step 7 in the same pass. A file at revision 6 therefore has
            // DetailedDiagnostics cleared by step 7 and HitchCapture cleared here. A file already
            // at revision 8 with DetailedDiagnostics on keeps its HitchCapture setting.
            if (!DetailedDiagnostics.Value) HitchCapture.Value = false;
            try { settingsRevision.Value = 9; Config.Save(); } catch (Exception exception)
            {
                Logger.LogWarning("Play defaults applied; config could not be saved: " + exception.Message);
            }
        }
        // From this point, the last migration step and all setup share one try. Any exception,
        // from the migration write to the final log line, ends in the catch that marks the plugin
        // failed.
        try
        {
            // 0.3.6: 55 FPS was a compatibility floor, not a fast-player floor.
            // Migrate only that old exact default. An explicit custom floor is
            // never rewritten by this optional upgrade.
            if (settingsRevision.Value < 10)
            {
                if (Math.Abs(MinimumFps.Value - 55f) < .0001f) MinimumFps.Value = 70f;
                settingsRevision.Value = 10;
            }

            // Runs before any object or patch is created, so an API mismatch throws while there is
            // little to undo.
            Api.Verify();
            // Both static initializers run before the network and client objects are constructed.
            // Network is built before Client.
            ArrivalSafety.Initialize(); SeamlessTravel.Initialize();
            Network = new PortalNetwork(); Client = new PortalClient();
            // PatchAll applies the attribute-declared patches from this assembly first. The
            // explicit Install calls that follow receive the same Harmony instance, so the patches
            // made through it are removed by the single UnpatchSelf in either teardown path.
            harmony = new Harmony(Id); harmony.PatchAll(typeof(Plugin).Assembly);
            TerrainMeshReuse.Install(harmony); RealtimePlayerMap.Install(harmony);
            PortalLoadingDiagnostics.Initialize(harmony); JoinNetworkHooks.Install(harmony); LoginPopulation.Install(harmony);
            DisconnectCleanup.Install(harmony); DisconnectedPeerRecovery.Install(harmony); NativeSpawnOrdering.Install(harmony);
            // BuildingVisuals and DistantLandscape install without the Harmony instance. Each of
            // them gets its own Stop call in the setup catch, the runtime catch and OnDestroy.
            BuildingVisuals.Install();
            DistantLandscape.Install();
            // Both entries are forced to false on every start, whatever the file holds, so these
            // two settings are always off while the plugin runs.
            Preview.Value = false; Grass.Value = false;
            // The game's version type is reached through global:: because inside this class the
            // name Version resolves to the plugin's own constant.
            Log.LogInfo("InstaPort " + Version + " loaded. " +
                "Seamless run-through=" + Seamless.Value + "; timing diagnostics=" + Timings.Value +
                "; preview removed; readiness glow enabled. Game " + global::Version.GetVersionString(false));
        }
        catch (Exception e)
        {
            // Stops the subsystems that may already have started and removes this instance's
            // patches. The null-conditional covers an exception thrown before the Harmony instance
            // was assigned. Setting failed first makes Update skip all per-frame work from the
            // next frame on.
            failed = true; FrameLookups.Stop(); BuildingVisuals.Stop(); DistantLandscape.Stop(); AssetIntegrationPacing.Reset(); harmony?.UnpatchSelf();
            Log.LogError("InstaPort disabled: game API or patch mismatch. Vanilla portals remain available. " + e);
        }
    }

    /// <summary>
    /// Binds an int in section "2. Performance" with an inclusive min..max range, so out-of-range
    /// stored values are clamped on load.
    /// </summary>
    ConfigEntry<int> Int(string name, int value, int min, int max, string text)
    { return Config.Bind("2. Performance", name, value, new ConfigDescription(text, new AcceptableValueRange<int>(min, max))); }
    /// <summary>
    /// Float counterpart of Int with the same section and clamping.
    /// </summary>
    ConfigEntry<float> Float(string name, float value, float min, float max, string text)
    { return Config.Bind("2. Performance", name, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max))); }
    /// <summary>
    /// Binds one aperture dimension in "3. Aperture fit" with a shared description and a 0.2 to 4 m
    /// range.
    /// </summary>
    ConfigEntry<float> Shape(string name, float value)
    { return Config.Bind("3. Aperture fit", name, value, new ConfigDescription("Portal window size/position in local metres. Adjust if a custom portal mesh differs.", new AcceptableValueRange<float>(.2f, 4)));}

    /// <summary>
    /// The first five calls run even after failure, so loading diagnostics and the reuse/pacing
    /// reports keep working. Everything in the try is skipped once failed is set. The finally
    /// flushes PortalDiagnostics every frame and passes failed, so the frame that fails flushes
    /// with true.
    /// </summary>
    void Update()
    {
        PortalLoadingDiagnostics.Tick();
        PaintLoadingBridge.Tick();
        MaterialLocationLookup.Report();
        MaterialUpdatePacing.Report();
        TerrainMeshReuse.Report();
        if (failed) return;
        try
        {
            // Samples display timing before the streaming and pacing ticks, so those ticks work
            // from this frame's measurement.
            Client?.SampleDisplayFrame();
            LoginPopulation.Tick();
            BaseJoinPacing.Tick();
            TerrainOccupancyJobs.Tick();
            HitchScripts.Tick();
            // ObserveFrame runs before StreamingController.Tick in the same frame, so the
            // controller's decisions use the frame just observed.
            StreamingController.ObserveFrame();
            NativeLightBudget.Tick();
            StreamingController.Tick();
            AssetIntegrationPacing.Tick();
            StreamingTerrainUnload.Report();
            MeasuredNativeCreation.Tick();
            DistantTreePacing.Tick();
            PortalReadiness.Tick(); DetailedTimings.Tick(); ActivationDiagnostics.Tick(); LoadingCompatibilityDiagnostics.Tick(); RemoteTerrainRebuild.Tick(); PortalDiagnostics.Tick();
            EngineTimings.Tick();
            FramePhases.Tick();
            ModTimings.Tick();
            TerrainTimings.Tick();
            CpuBreakdown.Report();
            // Each Begin returns a start stamp, and the matching End in a finally charges the
            // elapsed time to its CpuPhase even if the tick throws. The outer catch then still
            // sees the exception after the measurement is recorded. TerrainWorkerPacing and
            // RemoteTerrainRebuild.Pump run between these measured phases and are not charged to
            // any of them.
            PortalArrival.Tick(); Network.Tick(); long clientStart=CpuBreakdown.Begin(); try { Client.Tick(); } finally { CpuBreakdown.End(CpuPhase.Client,clientStart); } TerrainWorkerPacing.Tick(); long locationStart=CpuBreakdown.Begin(); try { LocationPreparation.Tick(); } finally { CpuBreakdown.End(CpuPhase.Location,locationStart); } RemoteTerrainRebuild.Pump(); long worldStart=CpuBreakdown.Begin(); try { WorldStreaming.Tick(); } finally { CpuBreakdown.End(CpuPhase.WorldStreaming,worldStart); }
            // Nearby-asset warming is skipped on frames where BaseJoinPacing, ticked earlier in
            // this frame, reports YieldOptional. SeamlessTravel still ticks on those frames.
            if (!BaseJoinPacing.YieldOptional) PortalAssetWarmup.Tick(); SeamlessTravel.Tick();
            Travel.Tick();
            // TerrainTileMemo is the only tick here that receives the client instance.
            ReadinessGlow.Tick(); FrameLookups.Tick(); TerrainTileMemo.Tick(Client); BuildingVisuals.Tick();
        }
        catch (Exception e)
        {
            // Sets failed and then stops or resets the per-frame subsystems, disposes the client
            // and stops the network. Harmony patches are left installed on this path; only the
            // setup failure path and OnDestroy call UnpatchSelf.
            failed = true; FrameLookups.Stop(); BuildingVisuals.Stop(); DistantLandscape.Stop(); NativeLightBudget.Reset(); AssetIntegrationPacing.Reset(); TerrainWorkerPacing.Reset(); SeamlessTravel.Reset(); WorldStreaming.Reset(); SectorResidency.Reset(); Client?.Dispose(); Network?.Stop(); LoginPopulation.Reset(); PortalBarrier.Clear();
            Log.LogError("InstaPort stopped after an error; vanilla travel retained. " + e);
        }
        finally { PortalDiagnostics.Flush(failed); }
    }

    /// <summary>
    /// Runs after every Update in the frame, so DrawReturn sees this frame's BuildingVisuals state.
    /// It is skipped entirely once the plugin has failed.
    /// </summary>
    void LateUpdate()
    {
        if (failed || !Running) return;
        BuildingVisuals.DrawReturn();
    }

    // A disabled plugin's LateUpdate never runs to restore global haze.
    void OnDisable() { BuildingVisuals.Suspend(); }

    /// <summary>
    /// Runs whether or not setup or the frame loop failed. It calls every Stop, Reset and Clear
    /// even for subsystems that setup never reached, and it also unpatches Harmony. It finishes by
    /// flushing diagnostics as final, clearing Instance, clearing PortalBarrier and resetting the
    /// PortalAccess notice.
    /// </summary>
    void OnDestroy()
    {
        RealtimePlayerMap.Reset();
        FrameLookups.Stop(); BuildingVisuals.Stop(); DistantLandscape.Stop(); PaintLoadingBridge.Stop(); MaterialLocationLookup.Reset(); MaterialUpdatePacing.Reset(); TerrainMeshReuse.Reset(); TerrainOccupancyJobs.Clear(); NativeLightBudget.Reset(); AssetIntegrationPacing.Reset(); TerrainWorkerPacing.Reset(); DetailedTimings.Reset(); ActivationDiagnostics.Reset(); LoadingCompatibilityDiagnostics.Reset(); RemoteTerrainRebuild.Reset(); ModTimings.Reset(); HitchScripts.Reset(); ReadinessGlow.Reset(); FramePhases.Reset(); EngineTimings.Reset(); SeamlessTravel.Reset(); WorldStreaming.Reset(); SectorResidency.Reset(); Client?.Dispose(); Network?.Stop(); LoginPopulation.Reset(); harmony?.UnpatchSelf(); PortalDiagnostics.Flush(true); Instance = null; PortalBarrier.Clear(); PortalAccess.ResetNotice();
    }

    /// <summary>
    /// Writes only when VerboseLogging is on. It reads Diagnostics.Value without a null guard, so
    /// calling it before Awake has bound the entry throws a NullReferenceException.
    /// </summary>
    internal static void Trace(string text)
    { if (Diagnostics.Value) Log.LogInfo(text); }
}
}
