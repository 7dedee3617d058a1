/*
 * Prepares the destination of whichever portal the player approaches or aims at, so that a preview
 * can render and a seamless crossing can happen. Tick samples the frame budget, re-scores nearby
 * portals up to four times a second, and calls AdvanceDestination. AdvanceDestination requests a
 * manifest for the linked target, loads its 3x3 zone ring and creates missing objects in budgeted
 * batches. AssessReadyCore then compares the result with the manifest and the scene to decide
 * readiness. Instances created or adopted outside the active area are tracked in Held and roster,
 * kept for the selection or for a dormant cached destination, and released by Drain under
 * per-frame time and count limits. Network callbacks match incoming manifests to stream plans by
 * epoch and ids. SwitchSelection parks the old destination through ClearSelection before Select
 * resets all per-selection state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using InstaPort.Core;

namespace InstaPort;

/// <summary>
/// Per-world preparation state. When the scene instance changes, Tick wipes the selection, Held and
/// roster and resets the static helpers before doing anything else. Dispose drains every held
/// instance by force.
/// </summary>
internal sealed class PortalClient : IDisposable
{
    /// <summary>
    /// Candidate portals scanned by FindPortal and FindUnpreparedNeighbor. This class never adds to
    /// the list. FindPortal removes destroyed entries while walking it from the end, so RemoveAt
    /// never shifts an entry the loop has yet to visit.
    /// </summary>
    internal static readonly List<TeleportWorld> Portals = new();
/// <summary>
/// Stable hash of the LocationProxy prefab name. Objects with this prefab are treated like terrain:
/// they go to the prerequisite queue, get load priority 9, and are queued as urgent when
/// ProbeMissingObjects finds them missing.
/// </summary>
private static readonly int locationProxyPrefab = "LocationProxy".GetStableHashCode();
    /// <summary>
    /// Tests written as if (Selected) use Unity's object truthiness, so a destroyed portal reads as
    /// no selection even before ClearSelection runs. Tests written as is not null do not.
    /// </summary>
    internal TeleportWorld Selected { get; private set; }
    /// <summary>
    /// Source is the selected portal's ZDO and Target is the ZDO its link resolves to. Only Select
    /// sets them, and ClearSelection clears both together.
    /// </summary>
    internal ZDO Source { get; private set; }
    internal ZDO Target { get; private set; }
    /// <summary>
    /// Incremented by every Select. RepairStillCurrent compares a captured copy with it, so a
    /// readiness repair build stops once a different selection has begun.
    /// </summary>
    internal int Epoch { get; private set; }
    internal readonly PerformanceBudget Budget = new();
    internal readonly PortalLabels Labels = new();
    internal readonly PortalClutter Clutter = new();
    /// <summary>
    /// Cleared once and for good by DisableRendering after a render failure; from then on
    /// RenderView hides the preview on every call.
    /// </summary>
    internal bool RenderAvailable = true;
    /// <summary>
    /// Status text the player sees through HoverStatus. AdvanceDestination and AssessReadyCore
    /// overwrite it, and ClearSelection resets it to Idle.
    /// </summary>
    internal string State = "Idle";
    /// <summary>
    /// Mirrors the preparation state's Ready flag, which only AssessReadyCore updates through
    /// preparation.Assess. It gates the preview, the ready text and the crossing checks.
    /// </summary>
    internal bool StreamComplete => preparation.Ready;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a local area counts as full on its own. Otherwise
    /// both the committed snapshot and the one being received must describe a complete area.
    /// </summary>
    internal bool FullManifest => localArea || snapshots.ActiveFull && snapshots.IncomingFull;
    internal bool LocalArea => localArea;
    /// <summary>
    /// Diagnostic label for the readiness route. A host-loaded path wins first, then a native
    /// loaded area, otherwise the remote manifest.
    /// </summary>
    internal string ReadinessPath => preparation.Path == PreparationPath.HostLoadedArea ? "host_loaded_area" : localArea ? "native_loaded_area" : "remote_manifest";
    internal bool NativeAreaCovered { get; private set; }
    internal bool ArrivalObjectsReady { get; private set; }
    /// <summary>
    /// True while preload is on, a selection and target exist, and either the arrival objects or
    /// the overall stream are not yet ready.
    /// </summary>
    internal bool NeedsDestinationPreparation =>
            Plugin.Preload.Value && Selected is not null && Target is not null &&
            (!ArrivalObjectsReady || !StreamComplete);
    internal bool DestinationWorkPriority =>
            NeedsDestinationPreparation;
    internal bool StreamRequested => requests.Started;
    /// <summary>
    /// Holds a stream plan per destination. streams.Select hands out the plan for a new selection,
    /// and Match finds the plan that owns an incoming manifest.
    /// </summary>
    readonly DestinationStreams streams;
    /// <summary>
    /// Plan for the current selection, null whenever nothing is selected. The properties below fall
    /// back to empty queues, buffers and requests in that case, so status and diagnostics can be
    /// read after ClearSelection.
    /// </summary>
    DestinationStreams.Plan streamPlan;
    /// <summary>
    /// The incoming selection's source and target, set only for the duration of SwitchSelection.
    /// While ClearSelection tears down the old selection, WantsExistingStage still accepts staged
    /// objects around the new destination, and AdmitLive's Charge skips sectors next to it.
    /// </summary>
    ZDO handoffSource;
    ZDO handoffTarget;
    /// <summary>
    /// Indexes into offsets. zoneCursor rotates through the 3x3 ring in LoadOneZone;
    /// terrainWarmCursor walks the ring once per selection for heightmap warming. Select resets
    /// both.
    /// </summary>
    int zoneCursor;
    int terrainWarmCursor;
    /// <summary>
    /// State of MaintainDormant's paced walk: the index into dormantAreas and the position in
    /// offsets within that entry. nextCacheMaintenance delays the next full walk by one second.
    /// </summary>
    float nextCacheMaintenance;
    int cacheMaintenanceIndex;
    int cacheMaintenanceSector;
    bool returnRing;
    /// <summary>
    /// True when the current selection was started as idle neighbor preparation rather than from
    /// player intent. It is passed to ArrivalCapacity.Effective and to the cache admission policy,
    /// and it suppresses RelieveCachePressure.
    /// </summary>
    bool backgroundSelection;
    /// <summary>
    /// Time of the last foreground intent. CanStart receives the seconds elapsed since it, and the
    /// status reason reports recent_intent while fewer than NearbyPreparation.IdleSeconds have
    /// passed.
    /// </summary>
    float lastPreparationIntent;
    float nextBackground;
    float nextBackgroundReport;
    float nextPreparationReport;
    /// <summary>
    /// Moved forward whenever an object is created or adopted. KeepWorking and KeepApproachedWork
    /// receive the idle time since this moment.
    /// </summary>
    float lastPreparationProgress;
    /// <summary>
    /// Set by ProbeMissingObjects. RenderView refuses a first preview frame until it is true,
    /// though an already running preview may continue.
    /// </summary>
    bool grassTerrainReady;
    /// <summary>
    /// Results of the last ProbeMissingObjects pass over the sectors around Target.
    /// missingInstances is split into native and remote counts, and the first missing object's
    /// prefab, name and zone state feed MissingSummary.
    /// </summary>
    int missingInstances;
    int missingNativeInstances;
    int missingRemoteInstances;
    /// <summary>
    /// Manifest records that were absent locally or carried older revisions in the last
    /// AssessReadyCore pass. CurrentReadiness reports stale data before it reports missing objects.
    /// </summary>
    int missingData;
    int staleData;
    int firstMissingPrefab;
    bool firstMissingZoneReady;
    /// <summary>
    /// Limits RequestMissing to once every 0.25 s.
    /// </summary>
    float nextDataRepair;
    /// <summary>
    /// Another portal that has beaten the selection in every scan since challengerSince.
    /// KeepDuringChallenge and the score hysteresis receive how long it has led.
    /// </summary>
    TeleportWorld challenger;
    /// <summary>
    /// Portal last passed to HoverStatus and the time of that call. A hover only counts for 0.6 s,
    /// so it lapses unless HoverStatus keeps being called.
    /// </summary>
    TeleportWorld hoveredPortal;
    float hoveredAt;
    float nextLinkRequest;
    float challengerSince;
    /// <summary>
    /// Best score from the last FindPortal; lower scores win.
    /// </summary>
    float candidateScore;
    /// <summary>
    /// Selection runs at most every 0.25 s. HoverStatus zeroes this when a new portal is hovered,
    /// and CompleteSeamlessArrival pushes it 0.1 s ahead.
    /// </summary>
    float nextSelect;
    float nextScan;
    float nextZone;
    /// <summary>
    /// Start time of the current selection; PreparationSeconds measures from it.
    /// </summary>
    float selectedAt;
    /// <summary>
    /// Zero while FindPortal keeps returning a portal; otherwise the time it first returned none.
    /// RenderView hides the preview while this is non-zero, and the keep rules in Tick measure the
    /// lost time from it.
    /// </summary>
    float lostAt;
    float nextDrain;
    bool draining;
    /// <summary>
    /// AssessReady skips unforced checks before this time. AssessReadyCore sets it 0.25 s ahead,
    /// and StreamChanged, PinReturnArea and successful creation zero it so the next check runs at
    /// once.
    /// </summary>
    float nextReadyCheck;
    /// <summary>
    /// Number of readiness checks that ColdReadinessProbe deferred during this selection, reported
    /// in MissingSummary.
    /// </summary>
    int deferredColdProbes;
    float nextDiagnostics;
    /// <summary>
    /// Last readiness value passed to PortalDiagnostics.Readiness, so that only changes are
    /// reported.
    /// </summary>
    bool wasReady;
    /// <summary>
    /// Latches true the first time the selection becomes StreamComplete and stays so until the next
    /// Select or ClearSelection. It marks later missing objects as urgent and allows
    /// ReadyForSeamless to attempt a repair.
    /// </summary>
    bool preparedOnce;
    /// <summary>
    /// Ensures Retain pins the departure area at most once per selection.
    /// </summary>
    bool nativeDeparturePinned;
    /// <summary>
    /// Set when the selection reused a verified dormant area that PortalReadiness reports ready, or
    /// when PinReturnArea finds the return area ready. A verified area is stored with this flag
    /// when the selection is parked.
    /// </summary>
    bool retainedResidency;
    /// <summary>
    /// Reentrancy guard around AssessReadyCore. ReadyForSeamless returns false with its own reason
    /// while it is set.
    /// </summary>
    bool assessingReady;
    /// <summary>
    /// True only while AssessReadyCore runs its nested repair build. BuildRemoteObjects then checks
    /// RepairStillCurrent before taking each object.
    /// </summary>
    bool activeReadinessRepair;
    /// <summary>
    /// Copy of the selection captured just before a repair build. RepairStillCurrent compares every
    /// field, by reference and by id, so that the build stops if anything changed underneath it.
    /// </summary>
    int repairEpoch;
    int repairGeneration;
    TeleportWorld repairPortal;
    ZDO repairSource;
    ZDO repairTarget;
    ZDOID repairSourceId;
    ZDOID repairTargetId;
    ZNetScene repairScene;
    PortalRecord[] repairSnapshot;
    /// <summary>
    /// Pause and recovery counts of Budget as of the previous Tick. A difference produces one
    /// budget event.
    /// </summary>
    int observedPauses;
    int observedRecoveries;
    /// <summary>
    /// ZDO whose prefab is being instantiated at this moment. IsObserver counts it, and
    /// CreatingRemote exposes it; BuildRemoteObjects clears it in a finally block.
    /// </summary>
    ZDO creating;
    /// <summary>
    /// Counters accumulated across BuildRemoteObjects calls. They are reset after each object_work
    /// report, at most once a second, and by ClearSelection.
    /// </summary>
    float nextObjectReport;
    int reportCreated;
    int reportNativeCreated;
    int reportRepeated;
    int reportLocationStarted;
    int reportZoneBlocked;
    int reportWorkerWait;
    int reportCountLimited;
    int reportBudgetLimited;
    int reportBeforeZone;
    int reportZoneCacheHits;
    int reportDeferred;
    int reportWoken;
    int reportMeasuredExpansions;
    double reportMaximumIterationMs;
    double reportCountUnusedMs;
    double reportCountUnusedMaxMs;
    int reportLocationTurns;
    int reportReusedLocationTurns;
    int reportPipelineYields;
    int reportResidentLimited;
    double reportReusedLocationMs;
    double reportCreateMs;
    double reportMaximumMs;
    double reportWorkerStartMs;
    /// <summary>
    /// Id of the last object whose creation took more than 8 ms; a second slow creation of the same
    /// id counts as reportRepeated.
    /// </summary>
    ZDOID lastSlowObject;
    /// <summary>
    /// Portal at the arrival end of the last return, resolved from the departure portal's link.
    /// returnAnchorId lets RefreshReturnAnchor reject the ZDO if it now stands for a different id.
    /// </summary>
    ZDO returnAnchor;
    ZDOID returnAnchorId;
    /// <summary>
    /// aimedHeavy is the large-destination opening the camera has stayed on since aimBegan.
    /// confirmedAim is set only when that aim is accepted as the selection, and it makes
    /// PreparationIntent return true.
    /// </summary>
    TeleportWorld aimedHeavy;
    TeleportWorld confirmedAim;
    float aimBegan;
    /// <summary>
    /// Per-report counts of capacity stops, full ring passes where every zone root already existed,
    /// and zone roots newly created.
    /// </summary>
    int capacityYields;
    int tileKeepalives;
    int coldTiles;
    int ignoredManifestCosmetics;
    int staleDataRevisions;
    int staleOwnerRevisions;
    /// <summary>
    /// Revisions of the first manifest record found absent or stale in the last AssessReadyCore
    /// pass, reported through MissingSummary.
    /// </summary>
    uint gapRequiredData;
    uint gapLocalData;
    ushort gapRequiredOwner;
    ushort gapLocalOwner;
    bool gapAbsent;
    /// <summary>
    /// Last preview visibility reason that was reported; reports are limited to one every 0.5 s.
    /// </summary>
    string lastViewReason;
    float nextViewDiagnostic;
    /// <summary>
    /// Destination ZDO of the most recent return, together with its id and time window.
    /// RecentReturn requires all three to still match and the window not to have expired.
    /// </summary>
    ZDO returnKey;
    /// <summary>
    /// Recomputed by RefreshReturnAnchor on each active Tick. LargeReturnLimit only lifts the live
    /// budget while it is true.
    /// </summary>
    bool nearVerifiedReturn;
    ZDOID returnId;
    float returnBegan;
    float returnUntil;
    /// <summary>
    /// Throttles for TrimLiveCache (every 0.25 s) and for its live_cache report (every 5 s).
    /// </summary>
    float nextTrim;
    float nextLiveReport;
    /// <summary>
    /// Adopt's cursor into roster, and the number of entries left in its current sweep.
    /// </summary>
    int adoptCursor;
    int adoptRemaining;
    /// <summary>
    /// Drain's cursor into roster, and the number of entries left in its current candidate sweep.
    /// </summary>
    int drainCursor;
    int scanRemaining;
    int lastLiveCost;
    /// <summary>
    /// Instances this class has taken responsibility for, mapped to their views. TrackHeld and
    /// ForgetHeld update it in step with roster, and most checks trust an entry only when the
    /// stored view still points back at its ZDO and roster.Matches agrees.
    /// </summary>
    internal readonly Dictionary<ZDO, ZNetView> Held = new(ReferenceIdentity<ZDO>.Instance);
    /// <summary>
    /// Orders the BuildRemoteObjects scan results by landing order before they are queued.
    /// </summary>
    readonly ArrivalOrder<ZDO> coldOrder = new();
    /// <summary>
    /// Scratch list shared by the BuildRemoteObjects scan and PinReturnArea; each clears it before
    /// use.
    /// </summary>
    readonly List<ZDO> work = new();
    readonly List<ZDO> readinessObjects = new();
    readonly List<ZDO> upcomingObjects = new(32);
    /// <summary>
    /// Objects that could not be created in this pass. They are re-queued only after the loop ends,
    /// so a single pass never takes the same object twice.
    /// </summary>
    readonly List<ZDO> constructionRetries = new(128);
    /// <summary>
    /// Per-pass cache of ZoneReadyForCreation results. It is cleared at the start of each
    /// BuildRemoteObjects call and after every creation attempt, so objects created later in the
    /// pass re-check their zone.
    /// </summary>
    readonly Dictionary<long, bool> workZoneReadiness = new();
    /// <summary>
    /// Terrain and location-proxy objects that ProbeMissingObjects found missing, keyed by id with
    /// their packed sector. An entry is removed when its object is created, already exists, or
    /// turns out stale.
    /// </summary>
    readonly TerrainInputWave<ZDOID> terrainInputs = new();
    /// <summary>
    /// Fallback queue and deferral set used while there is no stream plan; ClearSelection empties
    /// them.
    /// </summary>
    readonly PreparationQueue<ZDO> emptyPending = new(ReferenceIdentity<ZDO>.Instance);
    readonly DeferredPreparation<ZDO> emptyDeferred = new(32, ReferenceIdentity<ZDO>.Instance);
    /// <summary>
    /// Last frame time in milliseconds. It starts at one 60 Hz frame, about 16.67 ms, until the
    /// first sample.
    /// </summary>
    double lastUpdateFrameMs = 1000d / 60d;
    readonly PreparationCadence workCadence = new();
    /// <summary>
    /// Decides, from the time and the current reference sector, when Adopt starts a new sweep.
    /// </summary>
    readonly ResidencySchedule residencySchedule = new();
    /// <summary>
    /// Previously prepared destinations kept resident after deselection. The cache is sized by the
    /// CachedDestinations setting and keyed by each ZDO's m_uid.
    /// </summary>
    readonly DestinationResidency<ZDO> dormant = new(ReferenceIdentity<ZDO>.Instance, Plugin.CachedDestinations.Value, z => z.m_uid);
    /// <summary>
    /// Snapshot of dormant entries that MaintainDormant walks across several calls; it is refilled
    /// only after the previous walk has finished.
    /// </summary>
    readonly List<ResidencyEntry<ZDO>> dormantAreas = new(15);
    /// <summary>
    /// Held entries that Adopt decided to let go of. They are collected during the scan and
    /// released after it.
    /// </summary>
    readonly List<ZDO> release = new();
    /// <summary>
    /// Scratch for PinReturnArea's retirement plan: held instance counts per packed sector, and the
    /// dormant destinations chosen for retirement.
    /// </summary>
    readonly Dictionary<int, int> returnRetirementZones = new();
    readonly List<ZDO> returnRetiredDestinations = new();
    string backgroundReason = "not_evaluated";
    /// <summary>
    /// Held views whose remote presentation BuildRemoteObjects re-applies. PinReturnArea fills the
    /// queue, and each pass handles at most 16 items together with adoptions.
    /// </summary>
    readonly Queue<ZNetView> presentationQueue = new();
    /// <summary>
    /// Stopwatch shared by LoadOneZone, BuildRemoteObjects and PinReturnArea. PrefetchRemoteObjects
    /// measures its own slice against this clock while BuildRemoteObjects keeps it running, so its
    /// allowance is measured from the start of the build.
    /// </summary>
    readonly Stopwatch clock = new();
    /// <summary>
    /// The 3x3 block of zone offsets: the center first, then the four edge neighbors, then the four
    /// corners. Zone loading, terrain warming and dormant upkeep all walk it in this order.
    /// </summary>
    readonly Vector2s[] offsets = { new(0,0), new(0,1), new(1,0), new(0,-1), new(-1,0), new(1,1), new(1,-1), new(-1,1), new(-1,-1) };
    readonly PortalView view = new();
    readonly SnapshotBuffer<PortalRecord> emptySnapshot = new();
    /// <summary>
    /// Readiness state machine for the selection. AssessReadyCore feeds it, and StreamComplete,
    /// LocalArea and the readiness path read from it.
    /// </summary>
    readonly PreparationState preparation = new();
    readonly PreparationTimeline timeline = new();
    readonly StreamRequests emptyRequests = new();
    string firstMissingName = "none";
    /// <summary>
    /// Ids of absent or stale manifest objects, capped at 128 per assessment, and records whose
    /// data is current but whose owner revision lags behind.
    /// </summary>
    readonly List<ZDOID> dataRepair = new();
    readonly List<PortalRecord> ownerRepair = new();
    /// <summary>
    /// Earliest time at which each target id may be requested again. RequestLinkData clears the
    /// whole map rather than let it grow past 64 ids.
    /// </summary>
    readonly Dictionary<ZDOID, float> linkRequests = new();
    /// <summary>
    /// Score the current selection earned in the last FindPortal, or float.MaxValue when it was not
    /// scored. The hysteresis in Tick runs only when the selection was scored.
    /// </summary>
    float selectedScore = float.MaxValue;
    /// <summary>
    /// Time of the last completed AssessReady, passed to ColdReadinessProbe.MayDefer. Select resets
    /// it to negative infinity.
    /// </summary>
    float lastReadinessProbeAt = float.NegativeInfinity;
    /// <summary>
    /// Frame of the last readiness repair. It is passed to CanAttempt as a same-frame flag, and
    /// AssessReady records cadence when it equals the current frame.
    /// </summary>
    int readinessRepairFrame = -1;
    string reportSlowest = "none";
    string firstDataGap = "none";
    /// <summary>
    /// Samples frame pressure and sustained stalls. These decide how much the dormant cache may
    /// keep live and when entries are retired.
    /// </summary>
    readonly PortalCachePolicy livePolicy = new();
    /// <summary>
    /// Per-ZDO record of the id and packed sector for everything in Held. Drain and Adopt walk it
    /// through paced cursors, and Charge sums its per-sector counts.
    /// </summary>
    readonly ResidentRoster<ZDO, ZDOID> roster = new(ReferenceIdentity<ZDO>.Instance);
    readonly List<ResidencyEntry<ZDO>> ledgerAreas = new(2);
    /// <summary>
    /// Sectors already added to the current Charge total. Clearing the set starts a new total, so
    /// overlapping 3x3 areas within one total are counted once.
    /// </summary>
    readonly HashSet<int> chargedSectors = new();
    /// <summary>
    /// Held entries picked for possible release, at most 64 per scan. Drain processes them over
    /// later frames.
    /// </summary>
    readonly Queue<DrainEntry> drainCandidates = new(256);
    /// <summary>
    /// Per-scan cache that records, once for each sector, whether Drain must keep it.
    /// </summary>
    readonly Dictionary<Vector2s, bool> drainZoneKeep = new();
    /// <summary>
    /// Layers that block the preview and aim line-of-sight raycasts.
    /// </summary>
    static readonly int sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    double drainCpu, drainMax;
    int drainScanned, drainRemoved;
    float nextDrainReport;
    /// <summary>
    /// Raises Drain's per-frame limits from 12 removals and 0.18 ms to 32 removals and 0.4 ms. A
    /// drain sweep that finds nothing left to release clears it.
    /// </summary>
    bool returnPriorityRetirement;
    /// <summary>
    /// Remembers the id a ZDO had when it was queued, so that Drain skips an entry whose ZDO now
    /// carries a different id.
    /// </summary>
    private readonly struct DrainEntry
    {
        internal readonly ZDO Data;
        internal readonly ZDOID Id;

        internal DrainEntry(ZDO data)
        {
            Data = data;
            Id = data.m_uid;
        }
    }
    internal PortalClient()
    {
        // The stream planner is bound to this client when the client is created and lives as long
        // as it does.
        streams = new DestinationStreams(this);
    }
    /// <summary>
    /// Objects held here plus those tracked by SectorResidency. Capacity checks compare this total,
    /// usually with staged async jobs added, against ObjectLimit.
    /// </summary>
    internal int ResidentCount => Held.Count + SectorResidency.Count;
    /// <summary>
    /// Asks whether the given sector still has missing terrain inputs for the current target; false
    /// when there is no target.
    /// </summary>
    internal bool PendingTerrainInputs(Vector2s sector) =>
        Target is not null && terrainInputs.Pending(SectorKey.Pack(sector.x, sector.y));
    /// <summary>
    /// Terrain objects and location proxies count as terrain inputs; they go to the prerequisite
    /// queue and are tracked in terrainInputs.
    /// </summary>
    bool TerrainInput(ZDO z) => z is not null && (z.Type == ZDO.ObjectType.Terrain ||
        z.GetPrefab() == locationProxyPrefab);
    /// <summary>
    /// Terrain inputs go to the prerequisite queue and ignore the urgent flag; all other objects
    /// are queued normally with it.
    /// </summary>
    void QueueDestination(ZDO z, bool urgent = false)
    {
        if (TerrainInput(z)) pendingObjects.EnqueuePrerequisite(z);
        else pendingObjects.Enqueue(z, urgent);
    }
    PreparationQueue<ZDO> pendingObjects => streamPlan?.Pending ?? emptyPending;
    ZNetScene scene;
    DeferredPreparation<ZDO> deferredObjects => streamPlan?.Deferred ?? emptyDeferred;
    /// <summary>
    /// Shared preparation budget taken from StreamingController. Callers call Begin with the
    /// current frame number before they read or spend it.
    /// </summary>
    PreparationWorkBudget objectBudget => StreamingController.Budget.Preparation;
    SnapshotBuffer<PortalRecord> snapshots => streamPlan?.Snapshot ?? emptySnapshot;
    /// <summary>
    /// One-line timing summary: seconds to first readiness, seconds observed unready so far, and
    /// how many times readiness was lost.
    /// </summary>
    internal string PreparationTiming =>
        "first_ready_s=" + timeline.FirstReadySeconds.ToString("F3") +
        " observed_unready_s=" + timeline.BlockedSeconds(Time.unscaledTime).ToString("F3") +
        " readiness_losses=" + timeline.Losses;
    StreamRequests requests => streamPlan?.Requests ?? emptyRequests;
    internal bool BackgroundPreparation => backgroundSelection;
    internal IReadOnlyList<ZDO> OnwardSources => streams.Onward;
    internal double DisplayFrameMs => lastUpdateFrameMs;
    /// <summary>
    /// Tick calls this first, so the budget decisions later in that Tick use this frame's duration.
    /// </summary>
    internal void SampleDisplayFrame() =>
        lastUpdateFrameMs = Time.unscaledDeltaTime * 1000f;
    internal double PreparationAllowance =>
        StreamingController.PreparationLimit;
    internal double PreparationSpent
    {
        get
        {
            objectBudget.Begin(Time.frameCount);
            return objectBudget.SpentMs;
        }
    }
    /// <summary>
    /// Zero whenever the work cadence is not due, so work gated on this figure skips the frame
    /// entirely instead of running with a small slice.
    /// </summary>
    internal double RemainingPreparation
    {
        get
        {
            objectBudget.Begin(Time.frameCount);
            return workCadence.Due(Time.unscaledTime)
                ? objectBudget.Remaining(PreparationAllowance) : 0.0;
        }
    }
    /// <summary>
    /// Also zero on frames that LoadingProgress hands to location work.
    /// </summary>
    internal double RemainingSpeculation =>
        LoadingProgress.LocationTurn(LocationPreparation.HasPendingWork, Time.frameCount)
            ? 0.0 : RemainingPreparation;
    /// <summary>
    /// Charges time to the frame budget and records the new total with the cadence at once, so the
    /// next due time accounts for this spend.
    /// </summary>
    internal void SpendPreparation(double milliseconds)
    {
        objectBudget.Begin(Time.frameCount);
        objectBudget.Spend(milliseconds);
        workCadence.Record(Time.unscaledTime, objectBudget.SpentMs,
            StreamingController.CadenceMaximum, Budget.BaselineMs);
    }
    internal int PendingObjects => pendingObjects.Count + deferredObjects.Count;
    internal int DormantDestinations => dormant.Count;
    internal bool GrassTerrainReady => grassTerrainReady;
    /// <summary>
    /// Seconds until the cadence allows work again, clamped at zero.
    /// </summary>
    internal double PreparationCooldown => Math.Max(0, workCadence.NextAt - Time.unscaledTime);
    bool localArea => preparation.LocalArea;
    float lastCompleteReply => streamPlan?.LastComplete ?? 0;
    float lastServerReply => streamPlan?.LastReply ?? 0;
    /// <summary>
    /// Zero without a live selection; Unity truthiness makes a destroyed portal count as none.
    /// </summary>
    internal float PreparationSeconds => Selected ? Time.unscaledTime - selectedAt : 0;
    internal int ManifestCount => snapshots.Total;
    internal int ReceivedCount => snapshots.Received;
    /// <summary>
    /// Zero for a local area and infinite before any snapshot is active; otherwise the seconds
    /// since the last complete reply.
    /// </summary>
    internal float ReplyAge => localArea ? 0 : snapshots.Active is null ? float.PositiveInfinity : Time.unscaledTime - lastCompleteReply;
    internal double LastZoneMs { get; private set; }
    internal double LastObjectMs { get; private set; }
    internal double LastObjectScanMs { get; private set; }
    internal double LastPrefabCreateMs { get; private set; }
    internal double LastReadinessMs { get; private set; }
    internal double ReadinessTotalMs { get; private set; }
    internal double ReadinessMaxMs { get; private set; }
    internal int ReadinessChecks { get; private set; }
    internal double RenderCpuMs => view.LastCpuMs;
    internal double RenderSetupMs => view.LastSetupMs;
    internal float PreviewFps => view.ActualFps;
    internal float ScheduledFps => view.ScheduledFps;
    internal float PreviewGapP95Ms => view.GapP95Ms;
    internal float PreviewGapMaxMs => view.GapMaxMs;
    internal float PreviewFrameAgeMs => view.FrameAgeMs;
    internal int TextureSize => view.TextureSize;
    internal string EnvironmentName => view.EnvironmentName;
    internal string SurfaceShader => view.SurfaceShader;
    internal string TextureFormat => view.TextureFormat;
    internal string RenderPath => view.RenderPath;
    internal string PreviewVisibility => view.Visibility;
    internal int PreviewVisibilityChanges => view.VisibilityChanges;
    internal int CameraPasses => view.CameraPasses;
    internal float PreviewOpacity => view.Opacity;
    internal bool PreparedCache => preparedOnce;
    internal double StableSeconds => preparation.StableSeconds(Time.unscaledTime);
    internal bool PreviewVisible => view.HasImage;
    internal bool CreatingRemote => creating is not null;
    /// <summary>
    /// Cheap checks come first: when nothing is being created, held or sector-resident, no ZDO can
    /// qualify. Otherwise the ZDO must be the one being created, a matching roster entry or
    /// sector-resident, and it must lie outside the active area around the reference position.
    /// </summary>
    internal bool IsObserver(ZDO z) => z is not null && (creating is not null || Held.Count > 0 || SectorResidency.Count > 0) &&
           ZNet.instance is not null && (z == creating || roster.Matches(z, z.m_uid) || SectorResidency.Contains(z)) &&
           !NormallyActive(z.GetPosition());
    /// <summary>
    /// True when the position lies in the active area around ZNet's reference position; false while
    /// there is no ZNet.
    /// </summary>
    internal static bool NormallyActive(Vector3 p) => ZNet.instance is not null && ZNetScene.InActiveArea(p, ZNet.instance.GetReferencePosition());

    
/// <summary>
/// Per-frame entry point. Each early return runs only the cleanup its state needs, such as hiding
/// the view, draining or cancelling async jobs. Only the final path selects portals and spends the
/// budget on construction, residency upkeep and draining.
/// </summary>
internal void Tick()
    {
        // Sampled before anything else so that every budget check in this Tick uses this frame's
        // duration.
        SampleDisplayFrame();
        // This also runs on the first Tick, because scene starts null. ClearSelection with notify
        // false ends the session and cancels async work before Held and roster are emptied.
        if (scene != ZNetScene.instance)
        {
            ClearSelection(false, "world_changed");
            Held.Clear();
            roster.Clear();
            scanRemaining = drainCursor = adoptRemaining = adoptCursor = 0;
            work.Clear();
            // Recording the new scene here limits the reset to once per scene instance.
            scene = ZNetScene.instance;
            hoveredPortal = null;
            linkRequests.Clear();
            nextLinkRequest = 0;
            PortalAccess.ResetNotice();
            PortalAperture.Reset();
            RemoteTerrainRebuild.Reset();
            Travel.Reset();
            PortalArrival.Reset();
            PortalAsync.Reset();
            WorldStreaming.Reset();
            SectorResidency.Reset();
            AssetIntegrationPacing.Reset();
            StreamingController.Reset();
            SeamlessTravel.Reset();
        }
        // Without all four singletons, no ZDO or zone can be handled, so async jobs are cancelled
        // and nothing else runs.
        if (scene is null || ZNet.instance is null || ZoneSystem.instance is null || ZDOMan.instance is null)
        {
            PortalAsync.CancelAll();
            return;
        }
        // With async preloading off every job is cancelled; with preload off but async on, only
        // remote jobs are.
        if (!Plugin.AsyncPreload.Value) PortalAsync.CancelAll();
        else if (!Plugin.Preload.Value) PortalAsync.CancelRemote();
        Player player = Player.m_localPlayer;
        bool active = player && !player.IsDead();
        // A handoff is a teleport in progress, or a portal completion that Travel still has
        // pending.
        bool observedHandoff = active && (player.IsTeleporting() || Travel.PendingPortalCompletion);
        bool cachedWork = Selected is not null || Held.Count > 0;
        // While the player is dead or absent, during a handoff, without focus, or with time
        // paused, the budget is suspended instead of sampled.
        if (!active || observedHandoff ||
            !Application.isFocused || Time.timeScale <= 0)
        {
            Budget.Suspend(Time.unscaledTime);
        }
        else
        {
            // The sample receives the previous frame's preparation and native creation cost
            // together, plus whether any async, location or local streaming work is outstanding.
            Budget.Sample(Time.unscaledDeltaTime, cachedWork,
                Time.unscaledTime, Plugin.MinimumFps.Value,
                objectBudget.PreviousMs(Time.frameCount) +
                    PortalArrival.PreviousCreationMs(Time.frameCount),
                PortalAsync.Count > 0 || LocationPreparation.HasPendingWork ||
                    PortalArrival.LocalStreamingBusy);
        }
        objectBudget.Begin(Time.frameCount);
        // Async staging is cancelled whenever the streaming controller is inactive; the
        // cancellation time is charged.
        if (!StreamingController.Active) CancelTravelPreparation();
        // The cost of async maintenance is charged to this frame's budget.
        objectBudget.Spend(PortalAsync.Maintain());
        // An event is written only when a pause or recovery count changed since the last Tick; a
        // recovery change names the event budget_resumed.
        if (observedPauses != Budget.PauseCount ||
            observedRecoveries != Budget.RecoveryCount)
        {
            string outcome = observedRecoveries != Budget.RecoveryCount
                ? "budget_resumed" : "budget_paused";
            PortalDiagnostics.Event(outcome,
                "cause=" + Budget.PauseCause +
                " baseline_ms=" + Budget.BaselineMs.ToString("F2") +
                " frame_ms=" + Budget.FrameMs.ToString("F2") +
                " pause_remaining_s=" +
                Math.Max(0, Budget.PauseUntil - Time.unscaledTime).ToString("F2") +
                " tier=" + Budget.Tier +
                " cadence_scale=" + Budget.CadenceScale.ToString("F2"));
        }
        observedPauses = Budget.PauseCount;
        observedRecoveries = Budget.RecoveryCount;
        // During initial loading only async warmup runs, plus one pump when more than 0.1 ms
        // remains; selection and construction wait.
        if (StreamingController.InitialLoading)
        {
            view.Hide("not_visible");
            SpendPreparation(PortalAsync.Warmup());
            if (RemainingPreparation > 0.1) SpendPreparation(PortalAsync.Pump());
            return;
        }
        // Status trace at most every 10 s, and only while something is selected or held.
        if (cachedWork && Plugin.Diagnostics.Value && Time.unscaledTime >= nextDiagnostics)
        {
            nextDiagnostics = Time.unscaledTime + 10f;
            Plugin.Trace("Preview: " + State + "; held=" + Held.Count + "; frame=" + Budget.FrameMs.ToString("F2") + "ms; idle=" + Budget.BaselineMs.ToString("F2") + "ms; render CPU=" + view.LastCpuMs.ToString("F2") + "ms; manifest=" + ReceivedCount + "/" + ManifestCount + "; complete=" + StreamComplete);
        }
        // Player gone, or both preview and preload off: release the selection and drain held
        // objects without keeping any for a selection.
        if (!active || (!Plugin.Preview.Value && !Plugin.Preload.Value))
        {
            ClearSelection(true, "inactive_or_disabled");
            Drain(false);
            return;
        }
        // During a handoff the preview is hidden and held objects are rechecked. In transit,
        // destination work continues with the transit checks; otherwise readiness is only
        // assessed.
        if (observedHandoff)
        {
            view.Hide("not_visible");
            Adopt();
            if (StreamingController.Transit)
            {
                WorldStreaming.PrepareExpensive();
                AdvanceDestination(true);
            }
            else if (Target is not null) AssessReady();
            return;
        }
        // Without focus or with time paused, SuspendPreparation parks the selection and does
        // upkeep only.
        if (!Application.isFocused || Time.timeScale <= 0)
        {
            SuspendPreparation();
            return;
        }
        // Cache pressure is sampled on every active frame before the dormant cache is trimmed.
        livePolicy.Sample(Time.unscaledTime, lastUpdateFrameMs, Budget.BaselineMs, Plugin.MinimumFps.Value);
        RefreshReturnAnchor(player);
        TrimLiveCache();
        WorldStreaming.PrepareExpensive();
        // Selection is re-evaluated at most four times a second, and not while seamless travel is
        // armed.
        if (Time.unscaledTime >= nextSelect && !SeamlessTravel.Armed)
        {
            nextSelect = Time.unscaledTime + 0.25f;
            TeleportWorld portal = FindPortal(player);
            bool intent = PreparationIntent(portal, player);
            bool wasBackground = backgroundSelection;
            bool keepBackgroundDuringApproach = false;
            // backgroundReason records why idle neighbor preparation did or did not run; only the
            // status report reads it.
            backgroundReason = intent ? "foreground_intent" : "disabled";
            if (intent) lastPreparationIntent = Time.unscaledTime;
            // Idle neighbor preparation applies only in preload-only mode, with idle construction
            // and neighbor preparation enabled, no cache pressure, and no foreground intent in
            // this scan.
            if (Plugin.IdleConstruction.Value &&
                !livePolicy.Pressured &&
                Plugin.PrepareNeighbors.Value && Plugin.Preload.Value &&
                !Plugin.Preview.Value && !intent)
            {
                // The current selection still links to Target, and its source is within stream
                // range of the player.
                bool validSelection = Selected && Target is not null &&
                    PortalNetwork.Destination(Source) == Target &&
                    streams.SourceInRange(Source, player.transform.position);
                // An ongoing background selection keeps its portal while KeepWorking allows it.
                // Otherwise it yields, with a 10 s backoff when the selection was still valid and
                // no backoff when it was not.
                if (backgroundSelection)
                {
                    if (NearbyPreparation.KeepWorking(validSelection, false, StreamComplete,
                        PreparationSeconds, Time.unscaledTime - lastPreparationProgress))
                    {
                        portal = Selected;
                        keepBackgroundDuringApproach = true;
                        backgroundReason = "keeping_background";
                    }
                    else
                    {
                        backgroundSelection = false;
                        nextBackground = Time.unscaledTime + (validSelection ? 10f : 0f);
                        if (validSelection)
                            PortalDiagnostics.Event("nearby_preparation_yield",
                                "reason=attempt_limit target=" + Target.m_uid +
                                " age_s=" + PreparationSeconds.ToString("F2") +
                                " progress_idle_s=" +
                                    (Time.unscaledTime - lastPreparationProgress).ToString("F2"));
                    }
                }
                // Expired dormant entries are pruned before CanStart counts them.
                dormant.Prune(Time.unscaledTime);
                bool canStart = NearbyPreparation.CanStart(StreamComplete,
                    dormant.Count, ResidentCount + PortalAsync.Count,
                    Plugin.ObjectLimit.Value, Time.unscaledTime - lastPreparationIntent,
                    RemainingPreparation, PortalArrival.LocalStreamingBusy, dormant.Capacity, dormant.HasPartial);
                // Diagnostic only: reports the first of these conditions that holds, and gates
                // nothing.
                if (!keepBackgroundDuringApproach)
                    backgroundReason = !validSelection ? "no_valid_selection" :
                        Time.unscaledTime < nextBackground ? "retry_backoff" :
                        !StreamComplete ? "selected_not_ready" :
                        dormant.Count >= dormant.Capacity && !dormant.HasPartial ? "cache_full" :
                        PortalArrival.LocalStreamingBusy ? "native_world_busy" :
                        Time.unscaledTime - lastPreparationIntent < NearbyPreparation.IdleSeconds ? "recent_intent" :
                        RemainingPreparation < 0.5 ? "cpu_budget" : "resident_limit";
                // A neighbor is looked for only with a valid selection, after the backoff, and
                // when CanStart allows it.
                if (validSelection && Time.unscaledTime >= nextBackground && canStart)
                {
                    TeleportWorld neighbor = FindUnpreparedNeighbor(player);
                    if (neighbor is not null)
                    {
                        portal = neighbor;
                        keepBackgroundDuringApproach = true;
                        backgroundReason = "neighbor_selected";
                    }
                    else if (!keepBackgroundDuringApproach)
                        backgroundReason = "no_eligible_neighbor";
                }
            }
            else backgroundSelection = false;
            if (portal is not null)
            {
                // Finding a portal again clears the lost timer.
                lostAt = 0;
                ZDO source = portal.GetComponent<ZNetView>()?.GetZDO();
                ZDO target = PortalNetwork.Destination(source);
                // A different portal is winning while one is already selected: it becomes the
                // challenger, and the checks below decide whether to keep the current selection.
                if (Selected != portal && Selected)
                {
                    if (challenger != portal)
                    {
                        challenger = portal;
                        challengerSince = Time.unscaledTime;
                    }
                    // KeepDuringChallenge may keep the current selection, except during neighbor
                    // preparation.
                    if (!keepBackgroundDuringApproach && PortalCachePolicy.KeepDuringChallenge(
                        Target is not null && PortalNetwork.Destination(Source) == Target && streams.SourceInRange(Source, player.transform.position),
                        UrgentApproach(portal, player), wasBackground && intent,
                        portal == hoveredPortal && Time.unscaledTime - hoveredAt < 0.6f,
                        Time.unscaledTime - challengerSince)) portal = Selected;
                    // Score hysteresis. It is skipped for neighbor work, for background work
                    // turning into foreground intent, for a fresh hover, and for an urgent
                    // approach. Example: with selectedScore 100 and candidateScore 50, during the
                    // challenger's first second the old selection stays if it is nearer than the
                    // challenger plus 2 m, because 50 is more than 35.
                    if (!keepBackgroundDuringApproach && !(wasBackground && intent) && selectedScore < float.MaxValue &&
                        !(portal == hoveredPortal && Time.unscaledTime - hoveredAt < 0.6f) &&
                        !UrgentApproach(portal, player))
                    {
                        float since = Time.unscaledTime - challengerSince;
                        if (!SelectionRules.Replace(selectedScore, candidateScore, since) ||
                            (candidateScore > selectedScore * 0.35f && since < 1f &&
                             (Selected.transform.position - player.transform.position).magnitude <
                             (portal.transform.position - player.transform.position).magnitude + 2f))
                            portal = Selected;
                    }
                    // Recomputed because portal may have been reverted to Selected above.
                    source = portal.GetComponent<ZNetView>()?.GetZDO();
                    target = PortalNetwork.Destination(source);
                }
                else challenger = null;
                // Switch when the portal changed, nothing is targeted, or the link now resolves to
                // a different id. A portal whose link no longer resolves clears the selection
                // instead.
                if (Selected != portal || Target is null || target is null || Target.m_uid != target.m_uid)
                {
                    if (target is not null)
                    {
                        SwitchSelection(portal, source, target,
                            keepBackgroundDuringApproach ? "neighbor_preparation" : "selection_changed");
                        // Set after SwitchSelection because the ClearSelection inside it resets
                        // the flag.
                        backgroundSelection = keepBackgroundDuringApproach;
                        if (keepBackgroundDuringApproach)
                            PortalDiagnostics.Event("nearby_preparation_begin",
                                "target=" + target.m_uid + " dormant=" + dormant.Count +
                                " held=" + Held.Count + " onward=" +
                                (!Rules.ValidDistance((source.GetPosition() - player.transform.position).sqrMagnitude,
                                    Plugin.PrepareRange.Value)) +
                                " facing_required=false");
                    }
                    else ClearSelection(true, "link_changed");
                }
            }
            else
            {
                // No portal in this scan: hide the preview and start the lost timer, once.
                view.Hide("not_visible");
                if (lostAt == 0) lostAt = Time.unscaledTime;
                // How long a lost selection may be kept depends on the larger of the prepare and
                // approach ranges when preload is on.
                float keepAt = Plugin.Preload.Value
                    ? Mathf.Max(Plugin.PrepareRange.Value, Plugin.ApproachRange.Value)
                    : Plugin.ApproachRange.Value;
                if (Selected)
                {
                    float dSelected = (Selected.transform.position - player.transform.position).sqrMagnitude;
                    // A recent return may be held while HoldReciprocal accepts the elapsed time,
                    // the distance and the pressure state.
                    bool hold = RecentReturn(Target) && PortalCachePolicy.HoldReciprocal(
                        Time.unscaledTime - returnBegan, dSelected, preparedOnce || retainedResidency,
                        livePolicy.Pressured, livePolicy.SustainedStall);
                    bool approachedWork = PortalCachePolicy.KeepApproachedWork(
                        dSelected, Time.unscaledTime - lostAt, PreparationSeconds,
                        Time.unscaledTime - lastPreparationProgress, PendingObjects, backgroundSelection,
                        livePolicy.SustainedStall);
                    // With preview off, a lost selection is dropped after 3 s unless it is held or
                    // is approached work. In any mode it is dropped once KeepPrepared no longer
                    // allows it and it is not approached work. The reason names whether the player
                    // is still within keepAt.
                    if ((!Plugin.Preview.Value && Time.unscaledTime - lostAt >= 3f && !hold && !approachedWork) ||
                        (!approachedWork && !SelectionRules.KeepPrepared(
                        dSelected, keepAt, Time.unscaledTime - lostAt, preparedOnce)))
                        ClearSelection(true, Rules.ValidDistance(dSelected, keepAt)
                            ? "unprepared_visibility_timeout" : "outside_preparation_range");
                }
            }
        }
        // Stream plans and held objects are serviced on every active frame, whether or not
        // selection ran.
        streams.Tick();
        Adopt();
        // Background status at most every 5 s while something is selected and neighbor preparation
        // is on.
        if (Plugin.PrepareNeighbors.Value && Selected is not null &&
            Time.unscaledTime >= nextBackgroundReport)
        {
            nextBackgroundReport = Time.unscaledTime + 5f;
            PortalDiagnostics.Event("nearby_preparation_status",
                "background=" + backgroundSelection + " reason=" + backgroundReason +
                " ready=" + StreamComplete + " dormant=" + dormant.Count +
                " held=" + Held.Count + " residency_limit=" + (dormant.Capacity + 1) +
                " pending_objects=" + PendingObjects +
                " work_cooldown_s=" + PreparationCooldown.ToString("F3"));
        }
        RelieveCachePressure();
        // Near the object cap, draining runs before construction. Example: with ObjectLimit 1000
        // the margin is min(128, 125) = 125, so draining goes first from 875 resident plus staged.
        bool constructionFirst = draining || ResidentCount + PortalAsync.Count >=
            Plugin.ObjectLimit.Value - Math.Min(128, Plugin.ObjectLimit.Value / 8);
        if (constructionFirst) Drain(Selected);
        // On every fourth frame dormant upkeep runs before AdvanceDestination; on the other frames
        // it runs after.
        bool residencyFirst = (Time.frameCount & 3) == 0;
        if (residencyFirst) MaintainDormant();
        AdvanceDestination();
        if (!residencyFirst) MaintainDormant();
        if (!constructionFirst) Drain(Selected);
        // The frame's total spend is recorded with the cadence once more at the end.
        workCadence.Record(Time.unscaledTime, objectBudget.SpentMs, StreamingController.CadenceMaximum,
            Budget.BaselineMs);
    }
    /// <summary>
    /// One step of destination work: validate the link, assess readiness, request data, then spend
    /// the budget on location work, async pumping, one zone and object creation, and finally update
    /// State. In transit the reply timeout and aperture stepping are skipped.
    /// </summary>
    void AdvanceDestination(bool transit = false)
    {
        if (!Selected || Source is null || Target is null) return;
        // In transit, the target must match the arrival point Travel expects.
        if (transit && !Travel.MatchesArrival(Target.GetPosition()))
        {
            ClearSelection(true, "native_destination_mismatch");
            return;
        }
        // A plan that has become invalid, or a link that now points elsewhere, ends the selection.
        if (streamPlan?.Valid != true || PortalNetwork.Destination(Source) != Target)
        {
            ClearSelection(true, "link_changed");
            return;
        }
        AssessReady();
        // A remote stream with no server reply for 6 s times out; a local area or a transit step
        // never does here.
        if (!transit && !localArea && snapshots.Active is not null && Time.unscaledTime - lastServerReply > 6f)
        {
            ClearSelection(true, "stream_timeout");
            State = "Destination stream timed out";
            return;
        }
RequestData();
        // Remote bootstrap is needed unless the 3x3 around Target is natively covered or this host
        // already has Target in its active area. Local construction is needed then, or while
        // arrival objects are missing.
        bool bootstrapRemote = !NativeAreaCovered && !NearbyHostDestination(Target);
        bool localBootstrapRequired = bootstrapRemote || !ArrivalObjectsReady;
        // Only aperture stepping below depends on this; the construction steps depend on
        // cadenceAllows and the remaining allowance.
        bool spendBudget = !Budget.Paused(Time.unscaledTime) &&
            Budget.CanWork(Time.unscaledDeltaTime * 1000f, Plugin.MinimumFps.Value);
        // Construction runs only when the allowance is at least 0.1 ms and the cadence is due.
        bool cadenceAllows = PreparationAllowance >= 0.1 &&
            workCadence.Due(Time.unscaledTime);
        // Per-step timings are zeroed so that the diagnostics show only this step.
        LastObjectScanMs = LastPrefabCreateMs = LastZoneMs = LastObjectMs = 0;
        bool locationTurn = LoadingProgress.LocationTurn(LocationPreparation.HasPendingWork, Time.frameCount);
        // On frames handed to location work, location preparation runs first; the spend after it
        // becomes the baseline for the reused-frame stats.
        bool bootstrapFirst = Plugin.Preload.Value && cadenceAllows &&
            localBootstrapRequired && locationTurn;
        double bootstrapStart = 0;
        if (bootstrapFirst)
        {
            reportLocationTurns++;
            long locationStart = CpuBreakdown.Begin();
            try { LocationPreparation.Tick(); }
            finally { CpuBreakdown.End(CpuPhase.Location, locationStart); }
            bootstrapStart = objectBudget.SpentMs;
        }
        // The async pipeline is pumped only while construction is needed and more than 0.1 ms
        // remains.
        if (Plugin.Preload.Value && cadenceAllows && localBootstrapRequired &&
            objectBudget.Remaining(PreparationAllowance) > 0.1)
            objectBudget.Spend(PortalAsync.Pump());
        // One zone step per call while the area is not natively covered; its measured time is
        // charged afterwards.
        if (Plugin.Preload.Value && cadenceAllows && !NativeAreaCovered &&
            RemainingPreparation > 0.1)
        {
            LoadOneZone(objectBudget.Remaining(PreparationAllowance));
            objectBudget.Spend(LastZoneMs);
        }
        // Nothing can be built remotely before the first manifest generation. The cadence is
        // recorded, a waiting state is reported, and the step stops. After 6 s of waiting the
        // message depends on whether this peer is the server.
        if (bootstrapRemote && snapshots.Generation == 0)
        {
            if (cadenceAllows) workCadence.Record(Time.unscaledTime, objectBudget.SpentMs,
                StreamingController.CadenceMaximum, Budget.BaselineMs);
            State = requests.WaitingSeconds(Time.unscaledTime) > 6
                ? (ZNet.instance.IsServer()
                    ? "Waiting for destination data"
                    : "No server destination reply (check server mod/version)")
                : "Connecting destination";
            ReportPreparation();
            return;
        }
        if (Plugin.Preload.Value && cadenceAllows && localBootstrapRequired && RemainingPreparation > 0.1)
            BuildRemoteObjects();
        // When building spent budget on a location frame, that extra work is counted as reuse of
        // the frame.
        if (bootstrapFirst && objectBudget.SpentMs > bootstrapStart)
        {
            reportReusedLocationTurns++;
            reportReusedLocationMs += objectBudget.SpentMs - bootstrapStart;
        }
        // Reassessed after building, so that State reflects the objects just created.
        AssessReady();
        // Both ends' apertures are stepped only outside transit, with frame headroom, and while
        // seamless travel is not armed.
        if (!transit && spendBudget && !SeamlessTravel.Armed)
        {
            PortalAperture.Step(Selected, Source);
            PortalAperture.Step(Target is null ? null :
                scene.FindInstance(Target)?.GetComponent<TeleportWorld>(), Target);
        }
        if (cadenceAllows) workCadence.Record(Time.unscaledTime, objectBudget.SpentMs,
            StreamingController.CadenceMaximum, Budget.BaselineMs);
        // Without a full manifest, normal travel is advertised as still available while
        // preparation continues.
        State = !FullManifest
            ? "Preparing destination • normal travel available"
            : StreamComplete ? (Plugin.Seamless.Value ? "Ready for run-through" : "Destination ready") : "Preparing destination";
        ReportPreparation();
    }
    /// <summary>
    /// Once a second, after the selection has been unready for 0.75 s, logs queue, budget and
    /// manifest state together with MissingSummary.
    /// </summary>
    void ReportPreparation()
    {
        if (!StreamComplete && PreparationSeconds >= 0.75 && Time.unscaledTime >= nextPreparationReport)
        {
            nextPreparationReport = Time.unscaledTime + 1f;
            PortalDiagnostics.Event("preparation_progress",
                "background=" + backgroundSelection +
                " age_s=" + PreparationSeconds.ToString("F2") +
                " pending_objects=" + PendingObjects +
                " terrain_inputs=" + terrainInputs.Count +
                " prerequisite_queue=" + pendingObjects.PrerequisiteCount +
                " staged=" + PortalAsync.Count +
                " completed_waiting=" + PortalAsync.CompletedWaiting +
                " queue_entries=" + pendingObjects.StorageCount +
                " queue_ready=" + pendingObjects.ReadyCount +
                " work_cooldown_s=" + PreparationCooldown.ToString("F3") +
                " shared_allowance_ms=" + PreparationAllowance.ToString("F3") +
                " preparation_spent_ms=" + PreparationSpent.ToString("F3") +
                " preparation_remaining_ms=" + RemainingPreparation.ToString("F3") +
                " observed_frame_ms=" + DisplayFrameMs.ToString("F2") +
                " baseline_ms=" + Budget.BaselineMs.ToString("F2") +
                " native_previous_ms=" + PortalArrival.PreviousCreationMs(Time.frameCount).ToString("F3") +
                " manifest_generation=" + snapshots.Generation +
                " sample=instantaneous budget_pause_is_preview_only=true" +
                " reply_age_s=" + ReplyAge.ToString("F3") + " " + MissingSummary());
        }
    }
    /// <summary>
    /// nearVerifiedReturn holds only while the return window is open, the anchor is still the live
    /// ZDO for its id, the two portals link to each other both ways, and HoldReciprocal accepts the
    /// player's distance to the anchor.
    /// </summary>
    void RefreshReturnAnchor(Player player)
    {
        nearVerifiedReturn = player && RecentReturn(returnKey) && returnAnchor is not null &&
            returnAnchor.m_uid == returnAnchorId &&
            ZDOMan.instance.GetZDO(returnAnchorId) == returnAnchor &&
            PortalNetwork.Destination(returnAnchor) == returnKey &&
            PortalNetwork.Destination(returnKey) == returnAnchor &&
            PortalCachePolicy.HoldReciprocal(Time.unscaledTime - returnBegan,
                (player.transform.position - returnAnchor.GetPosition()).sqrMagnitude,
                true, livePolicy.Pressured, livePolicy.SustainedStall);
    }

    /// <summary>
    /// Scores every active, linked portal in range and returns the lowest score, or a camera-aimed
    /// large destination when nothing else qualified. It also records candidateScore and
    /// selectedScore for the hysteresis in Tick.
    /// </summary>
    TeleportWorld FindPortal(Player player)
    {
        // With preview on a main camera is required; without preview the main camera plays no part
        // in scoring.
        Camera main = Plugin.Preview.Value ? Camera.main : null;
        if (Plugin.Preview.Value && !main) return null;
        if (player.InInterior()) return null;
        // In preload-only mode a slow player, with speed under 1.5 because 1.5 squared is 2.25,
        // can select a large destination by looking at it.
        Camera heavyCamera = !Plugin.Preview.Value && Plugin.Preload.Value &&
            player.GetVelocity().sqrMagnitude < 2.25f ? Utils.GetMainCamera() : null;
        TeleportWorld heavyOpening = null;
        // Minimum cosine between the camera's forward direction and the direction to the opening;
        // 0.996 is about 5 degrees.
        float heavyDot = 0.996f;
        Vector3 heavyTarget = default;
        TeleportWorld portal = null;
        float best = float.MaxValue;
        // Reset so that a selection not seen in this scan leaves it at MaxValue.
        selectedScore = float.MaxValue;
        for (int index = Portals.Count - 1; index >= 0; index--)
        {
            TeleportWorld world = Portals[index];
            // Destroyed portals are removed; inactive ones are skipped but kept.
            if (!world) Portals.RemoveAt(index);
            else if (!world.gameObject.activeInHierarchy) { }
            else
            {
                Vector3 delta = world.transform.position - player.transform.position;
                float distance = delta.sqrMagnitude;
            float keepDistance = Plugin.Preload.Value
                ? Mathf.Max(Plugin.PrepareRange.Value, Plugin.ApproachRange.Value)
                : Plugin.ApproachRange.Value;
            // Squared distances are compared, so the range is squared too.
            if (distance > keepDistance * keepDistance) continue;
            Vector3 playerLocal = world.transform.InverseTransformPoint(player.transform.position);
            // With preview on, a player more than 0.15 behind the portal plane is skipped.
            if (Plugin.Preview.Value && playerLocal.z < -0.15f) continue;
            ZDO source = world.GetComponent<ZNetView>()?.GetZDO();
            if (!PortalNetwork.Supported(source)) continue;
            TrackPortal.Register(world);
            // An unresolved link triggers a throttled request, and the portal is skipped until the
            // target arrives.
            if (PortalNetwork.Destination(source) is null)
            {
                RequestLinkData(source);
                continue;
            }
            Aperture precise = PortalAperture.Get(world, source);
            Vector3 velocity = world.transform.InverseTransformDirection(player.GetVelocity());
            // Aim candidates must lie within 24 m, within 4 m vertically of the opening center,
            // and lead to a destination the streams know to be large; the best-aligned one wins.
            if (heavyCamera && distance <= 24f * 24f && Mathf.Abs(playerLocal.y - precise.Center.y) <= 4f && streams.KnownLarge(source))
            {
                Vector3 aimPoint = world.transform.TransformPoint(precise.Center);
                Vector3 toAperture = aimPoint - heavyCamera.transform.position;
                float dot = Vector3.Dot(heavyCamera.transform.forward, toAperture.normalized);
                if (dot > heavyDot) { heavyDot = dot; heavyOpening = world; heavyTarget = aimPoint; }
            }
            bool approach = Plugin.Preload.Value && ApproachPreparation.OnCourse(
                playerLocal.x - precise.Center.x, playerLocal.z - precise.Center.z,
                velocity.x, velocity.z, precise.Width);
            bool hovered = world == hoveredPortal && Time.unscaledTime - hoveredAt < 0.6f;
            bool inFront = PortalCachePolicy.MovingIntoOpening(
                playerLocal.x - precise.Center.x, playerLocal.z - precise.Center.z, velocity.z, precise.Width);
            bool approachesCache = ApproachForCache(playerLocal - precise.Center, velocity, precise.Width);
            // In preload-only mode, a player more than 6 m above or below the opening is skipped
            // unless hovering.
            if (!Plugin.Preview.Value && !hovered && Math.Abs(playerLocal.y - precise.Center.y) > 6f) continue;
            if (!PortalCachePolicy.Eligible(Plugin.Preview.Value, approach, approachesCache, hovered, inFront)) continue;
            Vector3 apertureWorld = default; Vector3 view = default; bool inFrame = false;
            // Preview mode also needs the opening on screen within small margins and the camera in
            // front of the portal, unless the player is approaching. A raycast stopping 0.12 short
            // of the opening must hit nothing, or this portal.
            if (Plugin.Preview.Value)
            {
                apertureWorld = world.transform.TransformPoint(precise.Center);
                view = main.WorldToViewportPoint(apertureWorld);
                inFrame = world.transform.InverseTransformPoint(main.transform.position).z > .1f &&
                    view.z > 0 && view.x >= -.05f && view.x <= 1.05f &&
                    view.y >= -.1f && view.y <= 1.1f;
                if (Plugin.Preview.Value && !inFrame && !approach) continue;
                Vector3 eye = approach
                    ? player.transform.position + Vector3.up : main.transform.position;
                Vector3 sight = apertureWorld - eye;
                if (Plugin.Preview.Value && Physics.Raycast(eye, sight.normalized, out RaycastHit hit,
                        Mathf.Max(0, sight.magnitude - .12f), sightMask,
                        QueryTriggerInteraction.Ignore) &&
                    hit.collider.GetComponentInParent<TeleportWorld>() != world) continue;
            }
            // Preview uses the score helper with distance from the screen center. Preload-only
            // uses the squared distance, cut to a tenth when on course: 100 m² approached scores
            // 10.
            float score = Plugin.Preview.Value
                ? ApproachPreparation.Score(distance,
                    new Vector2(view.x - .5f, view.y - .5f).sqrMagnitude, approach, inFrame)
                : approach ? distance * 0.1f : distance;
            // Urgent approaches and recent hovers get fixed bonuses of 10000 and 5000.
            if (ApproachPreparation.Urgent(playerLocal.x - precise.Center.x, playerLocal.z - precise.Center.z,
                velocity.x, velocity.z, precise.Width)) score -= 10000f;
                else if (world == hoveredPortal && Time.unscaledTime - hoveredAt < 0.6f)
                    score -= 5000f;
            if (world == Selected) selectedScore = score;
            if (score < best) { best = score; portal = world; }
            }
        }
        // Cleared on every scan and set only when an aim is accepted below.
        confirmedAim = null;
        // An aim is accepted only when it differs from the scored winner, stays on the same
        // opening for 0.35 s, no portal scored at all, and the line of sight is clear or hits that
        // portal.
        if (heavyCamera && heavyOpening && heavyOpening != portal)
        {
            if (aimedHeavy != heavyOpening) { aimedHeavy = heavyOpening;
                aimBegan = Time.unscaledTime; }
            else if (Time.unscaledTime - aimBegan >= 0.35f && portal == null)
            {
                Vector3 toOpening = heavyTarget - heavyCamera.transform.position;
                if (!Physics.Raycast(heavyCamera.transform.position, toOpening.normalized,
                        out RaycastHit hit, Mathf.Max(0, toOpening.magnitude - .12f),
                        sightMask, QueryTriggerInteraction.Ignore) ||
                    hit.collider.GetComponentInParent<TeleportWorld>() == heavyOpening)
                {
                    // The accepted aim scores its plain squared distance from the player.
                    portal = confirmedAim = heavyOpening;
                    Vector3 direct = player.transform.position - heavyOpening.transform.position;
                    best = direct.sqrMagnitude;
                }
            }
        }
        else aimedHeavy = null;
        candidateScore = best;
        return portal;
    }
    static bool ApproachForCache(Vector3 local, Vector3 velocity, float width) =>
        PortalCachePolicy.CoarseApproach(local.x, local.z, velocity.x, velocity.z, width);
    /// <summary>
    /// Intent comes from approaching, moving into the opening, a recent hover, a destination
    /// already verified, or unfinished background work still allowed to continue. These inputs,
    /// together with urgency, are handed to NearbyPreparation.HasIntent.
    /// </summary>
    bool PreparationIntent(TeleportWorld portal, Player player)
    {
        if (!portal) return false;
        // Preserve immediate aim confirmation.
        if (portal == confirmedAim) return true;
        ZDO source = portal.GetComponent<ZNetView>()?.GetZDO();
        Aperture opening = PortalAperture.Get(portal, source);
        ZDO target = PortalNetwork.Destination(source);
        // Verified means the portal is the ready current selection, or its target is a verified
        // dormant entry.
        bool verified = target is not null && ((Selected == portal &&
            Target == target && StreamComplete) ||
            dormant.IsVerified(target, Time.unscaledTime));
        Vector3 local = portal.transform.InverseTransformPoint(player.transform.position) - opening.Center;
        Vector3 velocity = portal.transform.InverseTransformDirection(player.GetVelocity());
        return NearbyPreparation.HasIntent(
            ApproachPreparation.OnCourse(local.x, local.z, velocity.x, velocity.z, opening.Width) ||
                ApproachForCache(local, velocity, opening.Width),
            PortalCachePolicy.MovingIntoOpening(local.x, local.z, velocity.z, opening.Width),
            portal == hoveredPortal && Time.unscaledTime - hoveredAt < 0.6f,
            verified,
            backgroundSelection && !StreamComplete &&
                NearbyPreparation.KeepWorking(true, false, false,
                    PreparationSeconds, Time.unscaledTime - lastPreparationProgress),
            ApproachPreparation.Urgent(local.x, local.z, velocity.x, velocity.z, opening.Width));
    }
    /// <summary>
    /// Picks the nearest other active portal whose destination is not a verified dormant entry, is
    /// outside the active area, is not natively covered, and fits in the cache. Its CPU time is
    /// charged to the preparation budget even when it throws.
    /// </summary>
    TeleportWorld FindUnpreparedNeighbor(Player player)
    {
        long start = Stopwatch.GetTimestamp();
        try
        {
            TeleportWorld neighbor = null;
            float closest = float.MaxValue;
            foreach (TeleportWorld world in Portals)
            {
                if (!world || world == Selected || !world.gameObject.activeInHierarchy) continue;
                ZDO source = world.GetComponent<ZNetView>()?.GetZDO();
                float distance = (world.transform.position - player.transform.position).sqrMagnitude;
                if (!Rules.ValidDistance(distance, Plugin.PrepareRange.Value))
                {
                    // A source beyond PrepareRange still counts when the streams consider it in
                    // range; it then ranks as distance zero.
                    if (!streams.SourceInRange(source, player.transform.position)) continue;
                    distance = 0;
                }
                ZDO target = PortalNetwork.Destination(source);
                if (distance < closest && target is not null && target != Target &&
                    !dormant.IsVerified(target, Time.unscaledTime) &&
                    !NormallyActive(target.GetPosition()) && !NativeCoverage(target) &&
                    (dormant.Count < dormant.Capacity || dormant.Contains(target, Time.unscaledTime)))
                { closest = distance; neighbor = world; }
            }
            return neighbor;
        }
        finally
        {
            SpendPreparation((Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency);
        }
    }


    /// <summary>
    /// Returns the hover text for a portal and records the hover; null means the portal is
    /// unsupported. Hovering a new portal zeroes nextSelect, so the next Tick reselects at once.
    /// </summary>
    internal string HoverStatus(TeleportWorld portal)
    {
        ZDO source = portal?.GetComponent<ZNetView>()?.GetZDO();
        if (!PortalNetwork.Supported(source)) return null;
        if (hoveredPortal != portal) { hoveredPortal = portal; nextSelect = 0f; }
        hoveredAt = Time.unscaledTime;
        if (!Plugin.Preload.Value) return "Destination preparation disabled";
        // No partner id stored on the portal yet.
        if (source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None) return "Waiting for a matching portal";
        if (PortalNetwork.Destination(source) is null)
        {
            RequestLinkData(source);
            return "Waiting for portal link data";
        }
        // For a portal that is not selected, only the dormant cache state is known.
        if (Selected != portal) return dormant.IsVerified(PortalNetwork.Destination(source), Time.unscaledTime)
            ? "Destination stored • verifying readiness"
            : "Waiting to prepare destination";
        if (!Plugin.Seamless.Value) return State;
        // With seamless travel on, the glow verifier decides. Its reason is shown only once the
        // stream is complete; before that, State is shown.
        if (ReadinessGlow.Check(portal, out string verifierReason)) return "Ready for run-through";
        return StreamComplete ? ReadinessGlow.Status(verifierReason) : State;
    }

    /// <summary>
    /// On clients only, asks the ZDO manager for a portal's linked target. Requests are limited to
    /// one every 0.5 s overall and one every 2 s per target.
    /// </summary>
    internal void RequestLinkData(ZDO source)
    {
        if (!Plugin.Preload.Value || ZNet.instance is null || ZNet.instance.IsServer() ||
            ZDOMan.instance is null || source is null) return;
        ZDOID targetId = source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        float now = Time.unscaledTime;
        if (targetId == ZDOID.None || now < nextLinkRequest ||
            linkRequests.TryGetValue(targetId, out float next) && now < next) return;
        // When a new id arrives and the map already holds 64, the map is cleared.
        if (linkRequests.Count >= 64 && !linkRequests.ContainsKey(targetId)) linkRequests.Clear();
        linkRequests[targetId] = now + 2f;
        nextLinkRequest = now + 0.5f;
        ZDOMan.instance.RequestZDO(targetId);
        PortalDiagnostics.Event("portal_link_refresh", "source=" + source.m_uid +
            " target=" + targetId + " target_known=" + (ZDOMan.instance.GetZDO(targetId) is not null));
    }

    /// <summary>
    /// The same urgency test FindPortal applies, in the portal's local frame relative to the
    /// opening center; false when the portal has no ZDO.
    /// </summary>
    static bool UrgentApproach(TeleportWorld portal, Player player)
    {
        ZDO source = portal.GetComponent<ZNetView>()?.GetZDO();
        if (source is null) return false;
        Aperture opening = PortalAperture.Get(portal, source);
        Vector3 local = portal.transform.InverseTransformPoint(player.transform.position) - opening.Center;
        Vector3 velocity = portal.transform.InverseTransformDirection(player.GetVelocity());
        return ApproachPreparation.Urgent(local.x, local.z, velocity.x, velocity.z, opening.Width);
    }
    /// <summary>
    /// The handoff fields expose the incoming pair while ClearSelection tears down the old one. The
    /// new target is taken out of the dormant cache first, and its retained and verified state is
    /// carried into Select. The finally block trims staged work after the handoff fields are
    /// cleared.
    /// </summary>
    void SwitchSelection(TeleportWorld portal, ZDO source, ZDO target, string reason)
    {
        handoffSource = source; handoffTarget = target;
        try
        {
            bool retained = dormant.Take(target, Time.unscaledTime, out bool verified);
            ClearSelection(true, reason);
            Select(portal, source, target, retained, verified);
        }
        finally
        {
            handoffSource = handoffTarget = null;
            PortalAsync.TrimUnwanted();
        }
    }
    /// <summary>
    /// Starts a new selection. The dormant cache is consulted again and combined with what
    /// SwitchSelection passed in. The selection counts as retained residency only when it was
    /// cached, verified, and PortalReadiness reports the area ready now.
    /// </summary>
    void Select(TeleportWorld portal, ZDO source, ZDO target, bool retained = false, bool verified = false)
    {
        bool verifiedResidency;
        // The non-short-circuit | makes Take run even when retained is already true.
        bool keepResidency = dormant.Take(target, Time.unscaledTime, out verifiedResidency) | retained;
        verifiedResidency |= verified;
        terrainInputs.Clear();
        Selected = portal; Source = source; Target = target;
        // RepairStillCurrent and stream ownership compare against this value.
        Epoch++;
        // A fresh plan, with its request schedule woken, so the first stream request can go out on
        // the next step.
        streamPlan = streams.Select(source, target);
        requests.Wake();
        selectedAt = Time.unscaledTime;
        // Timers are zeroed so that scanning, zone loading, data repair and reports start on the
        // next step.
        nextScan = nextZone = nextDataRepair = nextPreparationReport = 0f;
        lastPreparationProgress = selectedAt;
        lastReadinessProbeAt = float.NegativeInfinity;
        deferredColdProbes = 0;
        timeline.Reset(selectedAt); zoneCursor = 0; terrainWarmCursor = 0; lostAt = nextReadyCheck = 0f;
        challenger = null;
        returnRing = false;
        workCadence.Reset();
        LastReadinessMs = ReadinessTotalMs = ReadinessMaxMs = 0;
        ReadinessChecks = 0;
        preparation.Clear();
        ArrivalObjectsReady = NativeAreaCovered = false;
        // Retained residency lets preparation remember verified residency, but readiness is still
        // assessed fresh.
        retainedResidency = keepResidency && verifiedResidency &&
            PortalReadiness.IsAreaReady(scene, target.GetPosition());
        if (retainedResidency) preparation.RememberVerifiedResidency(Time.unscaledTime);
        State = "Connecting destination";
        wasReady = preparedOnce = nativeDeparturePinned = false;
        PortalDiagnostics.Selection(this);
        if (keepResidency)
            PortalDiagnostics.Event("cache_reused", "held=" + Held.Count + " dormant=" + dormant.Count +
                " verified_residency=" + verifiedResidency +
                " fresh_readiness_required=true revision_check=true");
        Plugin.Trace("Selected portal " + source.m_uid + " -> " + target.m_uid);
    }
    /// <summary>
    /// True only when all nine zone positions around the target's zone lie in the active area.
    /// </summary>
    static bool NativeCoverage(ZDO target)
    {
        if (target is null || ZNet.instance is null || ZoneSystem.instance is null) return false;
        Vector2s center = ZoneSystem.GetZone(target.GetPosition());
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
            if (!NormallyActive(ZoneSystem.GetZonePos(new Vector2s(center.x + dx, center.y + dy)))) return false;
        return true;
    }
    /// <summary>
    /// True on a host that already has the target inside its active area.
    /// </summary>
    static bool NearbyHostDestination(ZDO target)
    {
        return target is not null && ZNet.instance is not null && ZNet.instance.IsServer() &&
            NormallyActive(target.GetPosition());
    }
    /// <summary>
    /// Sends a stream request when requests.Due allows it. Due is told whether remote data is
    /// needed and whether any generation has arrived, and the third Request argument asks for data
    /// while a manifest is pending with nothing yet received.
    /// </summary>
    void RequestData()
    {
        if (Source is null || Target is null) return;
        bool remote = !NativeAreaCovered && !NearbyHostDestination(Target);
        if (!requests.Due(Time.unscaledTime, remote, snapshots.Generation > 0)) return;
        bool first = !requests.Started;
        bool sent = Plugin.Instance.Network.Request(Source.m_uid, streamPlan.Ticket, snapshots.Pending && snapshots.Received == 0);
        if (sent && streamPlan != null) streamPlan.LastRequest = Time.unscaledTime;
        requests.Attempt(Time.unscaledTime, sent, snapshots.Generation > 0);
        // Logs only the first successful request of the selection.
        if (first && sent) PortalDiagnostics.Event("stream_probe", "selection_age_s=" + PreparationSeconds.ToString("F2") +
                                                   " readiness_path=" + ReadinessPath);
    }
    internal void StreamChanged()
    {
        ArrivalObjectsReady = false;
        // Preserve the owned manifest, but make its reconciliation due immediately.
        nextReadyCheck = nextScan = 0f;
    }
    /// <summary>
    /// True when a ticket still belongs to the current selection's valid plan for the same source
    /// and target objects.
    /// </summary>
    internal bool OwnerRouteCurrent(int ticket, ZDO source, ZDO target) =>
        streamPlan is not null && streamPlan.Ticket == ticket &&
        Source == source && Target == target && streamPlan.Valid;

/// <summary>
/// Server-side path that receives records directly rather than as a package. The manifest is
/// ignored unless a plan matches the epoch and ids, the size reservation succeeds and Begin accepts
/// the generation. Records are stored only while the snapshot is pending.
/// </summary>
internal void ReceiveLocalManifest(int epoch, ZDOID source, ZDOID target, int generation, bool full, List<PortalRecord> records)
    {
        if (ZNet.instance is null || !ZNet.instance.IsServer()) return;
        DestinationStreams.Plan owner = streams.Match(epoch, source, target);
        if (owner is null || !streams.ReserveManifest(owner, records.Count)) return;
        SnapshotBuffer<PortalRecord> receivedSnapshot = owner.Snapshot;
        if (!receivedSnapshot.Begin(generation, records.Count, full)) return;
        bool committed = false;
        // committed becomes true if any Put reports a commit.
        if (receivedSnapshot.Pending) for (int i = 0; i < records.Count; i++) committed |= receivedSnapshot.Put(i, records[i]);
        streams.Received(owner, committed);
        if (committed)
            PortalDiagnostics.Event("manifest_commit", "generation=" + generation +
                " objects=" + records.Count + " transport=local target=" + target);
    }
    /// <summary>
    /// Parses one chunk of a manifest: count records placed at offset within total. Every record is
    /// read before the snapshot is touched, so a malformed record throws without changing it.
    /// </summary>
    internal void ReceiveManifest(int epoch, ZDOID source, ZDOID target, int generation, bool full, int total, int offset, int count, ZPackage pkg)
    {
        DestinationStreams.Plan owner = streams.Match(epoch, source, target);
        if (owner is null || !streams.ReserveManifest(owner, total)) return;
        PortalRecord[] records = new PortalRecord[count];
        for (int i = 0; i < count; i++)
        {
            // Each record holds an id, a type byte, a data revision, an owner revision, a prefab
            // hash and a persistence flag. A null id or a type above 3 aborts the chunk.
            ZDOID id = pkg.ReadZDOID();
            byte type = pkg.ReadByte();
            uint data = pkg.ReadUInt();
            ushort ownerRevision = pkg.ReadUShort();
            int prefab = pkg.ReadInt();
            bool persistent = pkg.ReadBool();
            if (id == ZDOID.None || type > 3) throw new InvalidOperationException("Invalid manifest record.");
            records[i] = new PortalRecord(id, (ZDO.ObjectType)type, data, ownerRevision, prefab, persistent);
        }
        SnapshotBuffer<PortalRecord> receivedSnapshot = owner.Snapshot;
        // Computed before Begin, so that it reports whether this chunk starts a newer generation.
        bool begin = generation > receivedSnapshot.Generation;
        if (!receivedSnapshot.Begin(generation, total, full)) return;
        // An optional trailing int equal to OwnerExtension, with nothing after it, enables owner
        // support. ReadInt runs only when exactly four bytes remain.
        if (pkg.Size() - pkg.GetPos() == 4 && pkg.ReadInt() == PortalNetwork.OwnerExtension) Plugin.Instance.Network.EnableOwners();
        bool committed = false;
        for (int i = 0; i < count; i++) committed |= receivedSnapshot.Put(offset + i, records[i]);
        streams.Received(owner, committed);
        if (begin) PortalDiagnostics.Event("manifest_begin", "generation=" + generation +
            " objects=" + total + " complete_area=" + full + " target=" + target);
        if (committed) PortalDiagnostics.Event("manifest_commit", "generation=" + generation +
            " objects=" + total + " target=" + target);
    }
    /// <summary>
    /// Applies a delta on top of a committed basis. Generations at or below the committed one are
    /// dropped. The delta applies only when nothing is pending and the basis equals the committed
    /// generation. Example: with generation 7 committed, a delta from basis 7 to generation 8
    /// applies, while one from basis 6 starts a resync for generation 8.
    /// </summary>
    internal void ReceiveDelta(int epoch, ZDOID source, ZDOID target, int basis, int generation,
        bool full, int total, ZDOID[] removed, PortalRecord[] changed)
    {
        DestinationStreams.Plan owner = streams.Match(epoch, source, target);
        if (owner is null || !streams.ReserveManifest(owner, total)) return;
        SnapshotBuffer<PortalRecord> receivedSnapshot = owner.Snapshot;
        if (generation <= receivedSnapshot.CommittedGeneration) return;
        bool applied = !receivedSnapshot.Pending && receivedSnapshot.CommittedGeneration == basis
            && ManifestDelta.Apply(receivedSnapshot.Active, removed, changed, total,
                PortalNetwork.RecordId, out PortalRecord[] next)
            && receivedSnapshot.Replace(basis, generation, full, next);
        if (!applied)
        {
            // On failure the snapshot begins the new generation empty, and a full route is
            // requested at most every 0.5 s. For the current selection, readiness is made due
            // again.
            receivedSnapshot.Begin(generation, total, full);
            if (Time.unscaledTime >= owner.NextResync)
            {
                owner.NextResync = Time.unscaledTime + 0.5f;
                if (Plugin.Instance.Network.RequestRoute(source, epoch, true, false, owner == streamPlan))
                    owner.LastRequest = Time.unscaledTime;
            }
            if (owner == streamPlan) StreamChanged();
            PortalDiagnostics.Event("manifest_delta_resync",
                "basis=" + basis + " generation=" + generation + " target=" + target);
            return;
        }
        streams.Received(owner, true);
        PortalDiagnostics.Event("manifest_delta_commit",
            "generation=" + generation + " removed=" + removed.Length +
            " changed=" + changed.Length + " objects=" + total + " target=" + target);
    }
/// <summary>
/// Runs at most every 20 ms. It first warms heightmaps for up to three ring slots per call within
/// min(0.1 ms, allowance), then walks the ring from zoneCursor and pokes each zone. A newly created
/// zone ends the walk and makes the next call due at once. When all nine roots already exist, it
/// waits 0.2 s.
/// </summary>
void LoadOneZone(double allowance)
    {
        if (Time.unscaledTime < nextZone || Target is null || allowance <= 0) return;
        nextZone = Time.unscaledTime + 0.02f;
        Vector2s center = ZoneSystem.GetZone(Target.GetPosition());
        clock.Restart();
        if (terrainWarmCursor < offsets.Length && HeightmapBuilder.instance is not null &&
            WorldGenerator.instance is not null)
        {
            // The zone prefab's heightmap supplies the width, scale and LOD settings used for
            // warming.
            Heightmap landing = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>();
            int warmed = 0;
            while (landing is not null && warmed < 3 && terrainWarmCursor < offsets.Length &&
                   clock.Elapsed.TotalMilliseconds < Math.Min(0.1, allowance))
            {
                Vector2s offset = offsets[terrainWarmCursor++];
                Vector2s neighbor = new(center.x + offset.x, center.y + offset.y);
                // Only zones without a root are warmed, and on a server only zones already
                // generated.
                if (!Api.HasZoneRoot(ZoneSystem.instance, neighbor) &&
                    (!ZNet.instance.IsServer() || Api.Generated.Invoke(ZoneSystem.instance, neighbor)))
                    HeightmapBuilder.instance.IsTerrainReady(ZoneSystem.GetZonePos(neighbor),
                        landing.m_width, landing.m_scale, landing.IsDistantLod, WorldGenerator.instance);
                // Counts slots visited, including skipped ones, so one call touches at most three
                // slots.
                warmed++;
            }
        }
        int kept = 0;
        for (int tried = 0; tried < offsets.Length; tried++)
        {
            if (clock.Elapsed.TotalMilliseconds >= allowance) break;
            Vector2s offset = offsets[zoneCursor++ % offsets.Length];
            Vector2s zone = new(center.x + offset.x, center.y + offset.y);
            // On a server, zones not yet generated are skipped.
            if (ZNet.instance.IsServer() && !Api.Generated.Invoke(ZoneSystem.instance, zone)) continue;
            bool alreadyExisted = Api.HasZoneRoot(ZoneSystem.instance, zone);
            double before = clock.Elapsed.TotalMilliseconds;
            bool created = Api.Poke.Invoke(ZoneSystem.instance, zone);
            double sliceMs = clock.Elapsed.TotalMilliseconds - before;
            if (sliceMs > 8) PortalDiagnostics.Event("terrain_work", "cpu_ms=" + sliceMs.ToString("F2"));
            // An existing root that Poke did not recreate counts as kept.
            if (alreadyExisted && !created) { kept++; continue; }
            // A zone that neither existed nor was created ends the walk.
            if (!created) break;
            coldTiles++;
            nextZone = Time.unscaledTime;
            break;
        }
        // Example: with all nine zones already rooted, kept reaches 9, a keepalive is counted, and
        // the next call waits 0.2 s.
        if (kept == offsets.Length) { tileKeepalives++; nextZone = Time.unscaledTime + 0.2f; }
        clock.Stop();
        LastZoneMs = clock.Elapsed.TotalMilliseconds;
    }
    /// <summary>
    /// Creates destination objects from the pending queue within the frame's time allowance and an
    /// adaptive creation count. repairOnly skips the scan, prefetch and presentation work and turns
    /// capacity stops into skips. maximumAdditional caps how many more objects this frame may
    /// create.
    /// </summary>
    void BuildRemoteObjects(bool repairOnly = false, bool urgentRepair = true,
        int maximumAdditional = int.MaxValue)
    {
        workZoneReadiness.Clear();
        objectBudget.Begin(Time.frameCount);
        double preparationAllowance = objectBudget.Remaining(PreparationAllowance);
        // The creation limit is adaptive only for normal passes, then capped by what this frame
        // has already created plus maximumAdditional.
        int objectCreationLimit = LoadingProgress.CreationLimit(Plugin.ObjectsPerFrame.Value,
            Plugin.AdaptiveObjectBatching.Value && !repairOnly,
            lastUpdateFrameMs, Budget.BaselineMs, Plugin.MinimumFps.Value, preparationAllowance);
        objectCreationLimit = ReadinessRepairPolicy.CreationCeiling(
            objectCreationLimit, objectBudget.Created, maximumAdditional);
        if (preparationAllowance <= 0 || objectBudget.Created >= objectCreationLimit) return;
        clock.Restart();
        // Deferred objects whose async jobs are no longer pending return to the queue; an urgent
        // wake is used only for urgent repairs.
        reportWoken += deferredObjects.Wake(pendingObjects, PortalAsync.IsPending,
            repairOnly && urgentRepair);
        // Completed async jobs are handed to StagedReady first.
        PortalAsync.PrioritizeCompleted(StagedReady);
        // A fresh scan happens only when both queues are empty, arrival objects are not ready, and
        // 0.2 s have passed since the previous scan.
        if (!repairOnly && !ArrivalObjectsReady && pendingObjects.Count == 0 &&
                             deferredObjects.Count == 0 && Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 0.2f;
            work.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Target.GetPosition()), new SimulationDistance(1, 0, true), work);
            Vector3 referencePosition = Target.GetPosition();
            Vector2s referenceSector = ZoneSystem.GetZone(referencePosition);
            ZNet network = ZNet.instance;
            // The scan queues nothing unless preload is on and the selection's link still holds.
            bool policyInputsValid = network is not null && Plugin.Preload.Value &&
                Selected is not null && PortalNetwork.Destination(Source) == Target;
            Vector3 activeReference = policyInputsValid
                ? network.GetReferencePosition() : default;
            Vector2s activeSector = policyInputsValid
                ? ZoneSystem.GetZone(activeReference) : default;
            SimulationDistance syncedSimulation = policyInputsValid
                ? network.GetSyncedSimulationDistance() : default;
            coldOrder.Clear();
            foreach (ZDO z in work)
            {
                if (!policyInputsValid || z is null || z.m_uid == ZDOID.None) continue;
                Vector2s sector = z.GetSector();
                Vector3 position = z.GetPosition();
                bool active = ZNetScene.InActiveArea(position, activeSector);
                if (!NativeSceneResidency.WantedInScan(z, sector, referenceSector,
                        active, activeSector, syncedSimulation, policyInputsValid))
                    continue;
                // Active-area objects are skipped once instantiated; remote objects once held.
                if (active ? scene.FindInstance(z) is not null : Held.ContainsKey(z)) continue;
                Vector3 toReference = position - referencePosition;
                float activeDistance = toReference.sqrMagnitude;
                // Terrain scores 10, the target and location proxies 9, and prioritized objects 8;
                // 9 and above are flagged as priority landing.
                int priority = LoadPriority(z);
                coldOrder.Add(z, PortalCachePolicy.LandingOrder(priority,
                    priority >= 9, activeDistance), activeDistance);
            }
            coldOrder.Write(work);
            foreach (ZDO z in work)
            {
                // The pending queue never grows past ObjectLimit through the scan.
                if (pendingObjects.Count >= Plugin.ObjectLimit.Value) break;
                QueueDestination(z);
            }
            LastObjectScanMs += clock.Elapsed.TotalMilliseconds;
        }
        // Without ready staged objects, prefetching runs before creation so that staging starts
        // early; otherwise it runs after.
        bool hasReadyStaged = pendingObjects.ReadyCount > 0;
        if (!hasReadyStaged && !repairOnly && clock.Elapsed.TotalMilliseconds < preparationAllowance)
            PrefetchRemoteObjects(preparationAllowance);
        int created = 0;
        int measuredCount = 0;
        int capacityStops = 0;
        int residentYields = 0;
        int residentLimit = ArrivalCapacity.Effective(Plugin.ObjectLimit.Value,
        backgroundSelection && !repairOnly);
        int attempted = 0;
        int count = 0;
        double measuredMax = 0;
        int queued = pendingObjects.Count;
        constructionRetries.Clear();
        try
        {
        // Each pass takes at most min(128, queued) entries, at most 16 adoptions or presentation
        // updates, and stays within the creation limit and the time allowance.
        while (count++ < Math.Min(128, queued) && created + objectBudget.Created < objectCreationLimit &&
               attempted < 16 && clock.Elapsed.TotalMilliseconds < preparationAllowance)
        {
            // A repair build stops as soon as the selection or snapshot it captured has changed.
            if (activeReadinessRepair && !RepairStillCurrent()) break;
            if (!pendingObjects.TryTake(out ZDO z)) break;
            double iterationStart = clock.Elapsed.TotalMilliseconds;
            bool plannedAreaReady = false;
            // Entries whose ZDO is no longer the live object for its id, or is no longer wanted,
            // are dropped.
            if (z is null || ZDOMan.instance.GetZDO(z.m_uid) != z ||
                !WantsDestinationObject(z))
            {
                if (z != null) terrainInputs.Remove(z.m_uid);
                continue;
            }
            bool remoteArea = !NormallyActive(z.GetPosition());
            // In preload-only mode, transient sound objects outside the active area are never
            // built.
            if (remoteArea && !Plugin.Preview.Value && PortalReadiness.IsTransientSound(scene, z))
                continue;
            // An entry already held and consistent needs nothing; an inconsistent one is forgotten
            // and handled again below.
            if (Held.TryGetValue(z, out ZNetView alreadyHeld))
            {
                if (alreadyHeld && alreadyHeld.GetZDO() == z && roster.Matches(z, z.m_uid))
                {
                    terrainInputs.Remove(z.m_uid);
                    continue;
                }
                ForgetHeld(z);
            }
            // An instance that already exists is never rebuilt. Outside the active area it is
            // adopted into Held, within the capacity limit.
            if (scene.FindInstance(z) is { } existing)
            {
                terrainInputs.Remove(z.m_uid);
                if (remoteArea)
                {
                    // The object's own SectorResidency slot is excluded, because moving it into
                    // Held does not add to the total.
                    if (ResidentCount - (SectorResidency.Contains(z) ? 1 : 0) >= residentLimit)
                    {
                        reportResidentLimited++;
                        constructionRetries.Add(z);
                        if (repairOnly) continue;
                        // Yield decides, from consecutive capacity hits, when to end the pass
                        // instead of skipping the object.
                        if (!ArrivalCapacity.Yield(++residentYields)) continue;
                        capacityStops++;
                        break;
                    }
                    residentYields = 0;
                    SectorResidency.TransferToPortal(z);
                    TrackHeld(z, existing);
                    // After an adoption, staged async work is trimmed to the room left under
                    // ObjectLimit.
                    PortalAsync.Trim(Plugin.ObjectLimit.Value - ResidentCount);
                    RemotePresentation.Ensure(existing);
                    lastPreparationProgress = Time.unscaledTime;
                    attempted++;
                }
                continue;
            }
            if (remoteArea && ResidentCount >= residentLimit)
            {
                reportResidentLimited++;
                constructionRetries.Add(z);
                if (repairOnly) continue;
                if (!ArrivalCapacity.Yield(++residentYields)) continue;
                capacityStops++;
                break;
            }
            // Objects whose prefab the scene does not know are dropped.
            if (!scene.HasPrefab(z.GetPrefab())) continue;
            // Objects whose zone root or terrain rebuild is not ready wait for a later pass.
            if (!ZoneReadyForCreation(z))
            {
                reportZoneBlocked++;
                constructionRetries.Add(z);
                continue;
            }
            // The resident check here also counts staged jobs, unless this object is one of them.
            if (remoteArea && ResidentCount + PortalAsync.Count >= residentLimit &&
                !PortalAsync.Contains(z))
            {
                reportResidentLimited++;
                constructionRetries.Add(z);
                if (repairOnly) continue;
                if (!ArrivalCapacity.Yield(++residentYields)) continue;
                capacityStops++;
                break;
            }
            residentYields = 0;
            // True means the object cannot be created yet.
            if (WaitForDestination(z, repairOnly && urgentRepair,
                preparationAllowance - clock.Elapsed.TotalMilliseconds,
                !repairOnly))
            {
                reportWorkerWait++;
                // A job still pending is deferred when possible and retried otherwise. A saturated
                // launch pipeline ends the pass.
                if (PortalAsync.IsPending(z) && deferredObjects.Defer(z))
                    reportDeferred++;
                else constructionRetries.Add(z);
                if (PortalAsync.Contains(z)) continue;
                if (!PortalAsync.LaunchSaturated) continue;
                reportPipelineYields++;
                break;
            }
            creating = z;
            try
            {
                double started = clock.Elapsed.TotalMilliseconds;
                GameObject instance = Api.Create.Invoke(scene, z);
                double elapsed = clock.Elapsed.TotalMilliseconds - started;
                LastPrefabCreateMs += elapsed;
                reportCreateMs += elapsed;
                reportCreated++;
                if (!remoteArea) reportNativeCreated++;
                if (elapsed > reportMaximumMs)
                {
                    reportMaximumMs = elapsed;
                    reportSlowest = scene.GetPrefab(z.GetPrefab())?.name ?? "unknown";
                }
                if (elapsed > 8d)
                {
                    if (lastSlowObject == z.m_uid) reportRepeated++;
                    lastSlowObject = z.m_uid;
                }
                created++;
                // The creation counts as progress only when the scene now holds a live instance
                // for this ZDO.
                if (instance && scene.FindInstance(z) is { } materialized && materialized)
                {
                    terrainInputs.Remove(z.m_uid);
                    if (remoteArea)
                    {
                        TrackHeld(z, materialized);
                        RemotePresentation.Ensure(materialized);
                    }
                    if (instance.GetComponent<LocationProxy>() is not null)
                        reportLocationStarted++;
                    plannedAreaReady = true;
                }
            }
            finally
            {
                // Resets the creation state and ZNetView's static init fields even when creation
                // throws.
                workZoneReadiness.Clear();
                creating = null;
                ZNetView.m_initZDO = null;
                ZNetView.m_useInitZDO = false;
            }
            double iterationMs = clock.Elapsed.TotalMilliseconds - iterationStart;
            reportMaximumIterationMs = Math.Max(reportMaximumIterationMs, iterationMs);
            measuredMax = Math.Max(measuredMax, iterationMs);
            // A creation that produced no instance sets the measured maximum to infinity for the
            // rest of the pass.
            if (plannedAreaReady) { measuredCount++;
                lastPreparationProgress = Time.unscaledTime; }
            else measuredMax = double.PositiveInfinity;
            // The creation limit can only rise during the pass, based on measured iteration costs
            // and the time left.
            int expandedLimit = LoadingProgress.ExpandCreationLimit(objectCreationLimit,
                Plugin.ObjectsPerFrame.Value, Plugin.AdaptiveObjectBatching.Value && !repairOnly,
                measuredCount, measuredMax, preparationAllowance - clock.Elapsed.TotalMilliseconds,
                lastUpdateFrameMs, Budget.BaselineMs, Plugin.MinimumFps.Value);
            if (expandedLimit > objectCreationLimit)
            {
                reportMeasuredExpansions++;
                objectCreationLimit = expandedLimit;
            }
        }
        }
        finally
        {
            // Retries are re-queued only after the loop ends, so a pass never takes the same
            // object twice.
            foreach (ZDO retry in constructionRetries) QueueDestination(retry);
            constructionRetries.Clear();
        }
        // Prefetch after creation, when staged work existed and no capacity stop happened.
        if (hasReadyStaged && capacityStops == 0 && !repairOnly &&
            clock.Elapsed.TotalMilliseconds < preparationAllowance)
            PrefetchRemoteObjects(preparationAllowance);
        // Re-applies remote presentation to held views that are still outside the active area.
        while (!repairOnly && presentationQueue.Count > 0 && attempted < 16 && clock.Elapsed.TotalMilliseconds < preparationAllowance)
        {
            ZNetView instance = presentationQueue.Dequeue();
            ZDO z = instance ? instance.GetZDO() : null;
            if (z is not null && Held.ContainsKey(z) && !NormallyActive(z.GetPosition()))
            {
                RemotePresentation.Ensure(instance);
                attempted++;
            }
        }
        clock.Stop();
        capacityYields += capacityStops;
        // Counts frames limited by the creation count and frames limited by time, plus the
        // allowance left unused when the count was the limit.
        if (pendingObjects.Count > 0)
        {
            if (created + objectBudget.Created >= objectCreationLimit)
            {
                reportCountLimited++;
                double unused = Math.Max(0d,
                    preparationAllowance - clock.Elapsed.TotalMilliseconds);
                reportCountUnusedMs += unused;
                reportCountUnusedMaxMs = Math.Max(reportCountUnusedMaxMs, unused);
            }
            if (clock.Elapsed.TotalMilliseconds >= preparationAllowance)
                reportBudgetLimited++;
        }
        // The pass time and creation count are charged together.
        objectBudget.Spend(clock.Elapsed.TotalMilliseconds, created);
        LastObjectMs += clock.Elapsed.TotalMilliseconds;
        // New objects trigger an immediate readiness check once the queue has emptied, or once the
        // selection has been ready before.
        if (created > 0 && (preparedOnce || pendingObjects.Count == 0)) nextReadyCheck = 0f;
        // One aggregated report per second, after which every counter restarts from zero.
        if (reportCreated + reportZoneBlocked + reportWorkerWait + reportCountLimited + reportBudgetLimited > 0 &&
            Time.unscaledTime >= nextObjectReport)
        {
            nextObjectReport = Time.unscaledTime + 1f;
            PortalDiagnostics.Event("object_work", "created=" + reportCreated + " create_ms=" + reportCreateMs.ToString("F2") +
                                    " native_destination_created=" + reportNativeCreated +
                                    " max_create_ms=" + reportMaximumMs.ToString("F2") +
                                    " slowest_prefab=" + reportSlowest +
                                    " repeated_slow_object=" + reportRepeated +
                                    " locations_started=" + reportLocationStarted +
                                    " worker_start_ms=" + reportWorkerStartMs.ToString("F2") +
                                    " pending=" + PendingObjects +
                                    " staged=" + PortalAsync.Count +
                                    " deferred_async_objects=" + deferredObjects.Count +
                                    " deferred_this_interval=" + reportDeferred +
                                    " resumed_this_interval=" + reportWoken +
                                    " location_priority_frames=" + reportLocationTurns +
                                    " reused_location_frames=" + reportReusedLocationTurns +
                                    " reused_location_ms=" + reportReusedLocationMs.ToString("F2") +
                                    " zone_blocked_attempts=" + reportZoneBlocked +
                                    " worker_wait_attempts=" + reportWorkerWait +
                                    " pipeline_backpressure_yields=" + reportPipelineYields +
                                    " resident_limited_attempts=" + reportResidentLimited +
                                    " capacity_yields=" + capacityYields +
                                    " effective_cap=" + residentLimit +
                                    " warm_root_passes=" + tileKeepalives + " cold_roots_created=" + coldTiles +
                                    " count_limited_frames=" + reportCountLimited +
                                    " budget_limited_frames=" + reportBudgetLimited +
                                    " count_limited_unused_ms=" + reportCountUnusedMs.ToString("F3") +
                                    " count_limited_max_unused_ms=" + reportCountUnusedMaxMs.ToString("F3") +
                                    " measured_batch_expansions=" + reportMeasuredExpansions +
                                    " max_complete_iteration_ms=" + reportMaximumIterationMs.ToString("F2") +
                                    " creation_limit=" + objectCreationLimit +
                                    " shared_native_ms=" +
                                        PortalArrival.CurrentCreationMs.ToString("F2") +
                                    " staged_before_zone_ready=" + reportBeforeZone +
                                    " zone_readiness_cache_hits=" + reportZoneCacheHits);
            reportCreated = reportNativeCreated = reportRepeated = reportLocationStarted = 0;
            reportCreateMs = reportMaximumMs = reportWorkerStartMs = 0;
            reportZoneBlocked = reportWorkerWait = reportCountLimited = reportBudgetLimited = 0;
            reportMeasuredExpansions = 0;
            reportMaximumIterationMs = reportCountUnusedMs = reportCountUnusedMaxMs = 0;
            reportWoken = reportDeferred = 0;
            reportZoneCacheHits = reportBeforeZone = 0;
            reportLocationTurns = reportReusedLocationTurns = 0;
            reportReusedLocationMs = 0;
            coldTiles = tileKeepalives = 0;
            capacityYields = 0;
            reportResidentLimited = 0;
            reportPipelineYields = 0;
            reportSlowest = "none";
        }
    }
    /// <summary>
    /// Looks ahead in the pending queue and starts async staging for upcoming objects. It spends at
    /// most 0.3 ms and never passes the caller's allowance measured on the shared clock.
    /// </summary>
    void PrefetchRemoteObjects(double allowance)
    {
        double start = clock.Elapsed.TotalMilliseconds;
        pendingObjects.CopyUnstarted(upcomingObjects, 32, 128);
        bool usedNativeBudget = false;
        foreach (ZDO z in upcomingObjects)
        {
            if (clock.Elapsed.TotalMilliseconds >= allowance) break;
            if (clock.Elapsed.TotalMilliseconds - start >= 0.3) break;
            if (z is null || !WantsDestinationObject(z) ||
                ZDOMan.instance.GetZDO(z.m_uid) != z || z.Created ||
                Held.ContainsKey(z)) continue;
            bool remoteArea = !NormallyActive(z.GetPosition());
            // Remote objects are staged only while resident plus staged stays under the effective
            // cap, unless they are staged already.
            bool protectedActiveArea = !remoteArea ||
                (ResidentCount + PortalAsync.Count <
                    ArrivalCapacity.Effective(Plugin.ObjectLimit.Value, backgroundSelection) ||
                PortalAsync.Contains(z));
            if (!protectedActiveArea) continue;
            if (!Plugin.Preview.Value && remoteArea && PortalReadiness.IsTransientSound(scene, z)) continue;
            bool zoneReady = ZoneReadyForCreation(z);
            if (!AsyncPreparation.CanLookAhead(zoneReady, PortalAsync.Count)) continue;
            bool alreadyLoading = PortalAsync.Contains(z);
            // The first eligible remote object with a ready zone and a probe-able prefab is left
            // for native creation instead of staging, at most once per call.
            if (!usedNativeBudget && zoneReady && !alreadyLoading && remoteArea &&
                MeasuredNativeCreation.CanProbe(scene.GetPrefab(z.GetPrefab())))
            {
                usedNativeBudget = true;
            }
            else
            {
                WaitForDestination(z, false, allowance - clock.Elapsed.TotalMilliseconds);
                if (!zoneReady && !alreadyLoading && PortalAsync.Contains(z))
                    reportBeforeZone++;
            }
        }
        reportWorkerStartMs += clock.Elapsed.TotalMilliseconds - start;
    }
    /// <summary>
    /// The cache key packs x into bits 32–47 and y into bits 16–31 as unsigned 16-bit values, puts
    /// the object type in the low bits, and sets bit 48 for terrain inputs. Example: sector (-1, 2)
    /// with type 0 and no flag gives 0xFFFF00020000.
    /// </summary>
    bool ZoneReadyForCreation(ZDO z)
    {
        Vector2s zone = z.GetSector();
        bool terrainInput = TerrainInput(z);
        long key = (long)((ulong)(ushort)zone.x << 32 | (ulong)(ushort)zone.y << 16 |
            (uint)z.Type) | (terrainInput ? 1L << 48 : 0);
        if (workZoneReadiness.TryGetValue(key, out bool ready))
        {
            reportZoneCacheHits++;
            return ready;
        }
        // Ready means the zone root exists and RemoteTerrainRebuild accepts input of this type
        // there.
        ready = Api.HasZoneRoot(ZoneSystem.instance, zone) &&
            RemoteTerrainRebuild.ReadyForInput(zone, z.Type, terrainInput);
        workZoneReadiness[key] = ready;
        return ready;
    }
    /// <summary>
    /// Priority for the landing order in the BuildRemoteObjects scan; other types use their numeric
    /// enum value.
    /// </summary>
    int LoadPriority(ZDO z)
    {
        if (z.Type == ZDO.ObjectType.Terrain) return 10;
        if (z.m_uid == Target.m_uid) return 9;
        if (z.GetPrefab() == locationProxyPrefab) return 9;
        if (z.Type == ZDO.ObjectType.Prioritized) return 8;
        return (int)z.Type;
    }
    internal bool WantsStaged(ZDO z) =>
        Plugin.Preload.Value && Selected is not null && Target is not null &&
        PortalNetwork.Destination(Source) == Target && InFootprint(z, Target) &&
        !NormallyActive(z.GetPosition());
    /// <summary>
    /// Keeps staged work for the current destination, for any dormant area, or, during
    /// SwitchSelection, for the incoming destination while its ZDO is still live and still linked
    /// from the incoming source.
    /// </summary>
    internal bool WantsExistingStage(ZDO z) =>
        z is not null && Plugin.Preload.Value &&
        (WantsDestinationObject(z) || DormantWants(z) ||
         (handoffTarget is not null && handoffSource is not null &&
          handoffTarget.m_uid != ZDOID.None &&
          ZDOMan.instance?.GetZDO(handoffTarget.m_uid) == handoffTarget &&
          PortalNetwork.Destination(handoffSource) == handoffTarget &&
          InFootprint(z, handoffTarget)));
    internal bool StageSelected(ZDO z) =>
        WantsDestinationObject(z);
    /// <summary>
    /// Callback for finished async jobs. It wakes the object out of deferral and queues it as
    /// ready, or as a prerequisite when it is a terrain input.
    /// </summary>
    void StagedReady(ZDO z)
    {
        if (!WantsDestinationObject(z)) return;
        if (deferredObjects.Contains(z))
        {
            deferredObjects.Remove(z);
            reportWoken++;
        }
        if (TerrainInput(z)) pendingObjects.EnqueuePrerequisite(z);
        else pendingObjects.EnqueueReady(z);
    }
    /// <summary>
    /// Wants objects within one sector of Target's zone while preload is on and the link holds;
    /// inside the active area, only objects NativeSceneResidency keeps.
    /// </summary>
    bool WantsDestinationObject(ZDO z)
    {
        return z is not null && Plugin.Preload.Value && Selected is not null &&
            Target is not null && PortalNetwork.Destination(Source) == Target &&
            InFootprint(z, Target) &&
            (!NormallyActive(z.GetPosition()) || NativeSceneResidency.Keeps(z));
    }
    internal bool WantsLocalDestination(ZDO z) => WantsDestinationObject(z) &&
        NormallyActive(z.GetPosition());
    /// <summary>
    /// True means the object is not ready to create yet. A remote object waits on an async job that
    /// calls StagedReady when done. An active-area object already staged waits without a callback;
    /// any other is world-staged unless urgent.
    /// </summary>
    bool WaitForDestination(ZDO z, bool urgent, double remaining = 0, bool allowNativeProbe = false)
    {
        if (!NormallyActive(z.GetPosition()))
            return PortalAsync.WaitFor(z, ResidentCount, urgent, StagedReady,
                remaining, allowNativeProbe);
        return PortalAsync.Contains(z)
            ? PortalAsync.WaitFor(z, ResidentCount, urgent, null)
            : !urgent && PortalAsync.StageWorld(z, ResidentCount);
    }
    /// <summary>
    /// Throttled wrapper around AssessReadyCore. It skips while already assessing, without a
    /// target, or when the check is neither due nor forced, and ColdReadinessProbe may defer it.
    /// Only time not already charged during the check is added to the budget.
    /// </summary>
    void AssessReady(bool force = false)
    {
        if (assessingReady || Target is null || (!force && Time.unscaledTime < nextReadyCheck)) return;
        if (ColdReadinessProbe.MayDefer(force, StreamComplete, ArrivalObjectsReady,
            missingInstances, PendingObjects, Time.unscaledTime, lastReadinessProbeAt))
        { deferredColdProbes++; return; }
        objectBudget.Begin(Time.frameCount);
        long start = Stopwatch.GetTimestamp();
        double budgetBefore = objectBudget.SpentMs;
        assessingReady = true;
        try { AssessReadyCore(true, start, budgetBefore); }
        finally
        {
            assessingReady = false;
            lastReadinessProbeAt = Time.unscaledTime;
            LastReadinessMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
            ReadinessTotalMs += LastReadinessMs;
            ReadinessMaxMs = Math.Max(ReadinessMaxMs, LastReadinessMs);
            ReadinessChecks++;
            objectBudget.Spend(ReadinessRepairPolicy.Uncharged(LastReadinessMs, budgetBefore,
                objectBudget.SpentMs));
            // After a frame that ran a repair, the new spend is recorded with the cadence.
            if (readinessRepairFrame == Time.frameCount)
                workCadence.Record(Time.unscaledTime, objectBudget.SpentMs,
                    StreamingController.CadenceMaximum, Budget.BaselineMs);
        }
    }
    /// <summary>
    /// Every captured object must still be the same reference and the live ZDO for the same id, the
    /// link must still hold, and the active snapshot must be unchanged. SameSnapshot combines this
    /// with the epoch, generation and pending state.
    /// </summary>
    bool RepairStillCurrent() => ReadinessRepairPolicy.SameSnapshot(
        repairEpoch, Epoch, repairGeneration, snapshots.CommittedGeneration,
        ReferenceEquals(repairPortal, Selected) &&
        ReferenceEquals(repairSource, Source) && ReferenceEquals(repairTarget, Target) &&
        ReferenceEquals(repairScene, scene) &&
        scene != null && scene == ZNetScene.instance &&
        ReferenceEquals(repairSnapshot, snapshots.Active) &&
        Source is not null && Target is not null && ZDOMan.instance is not null &&
        repairSourceId == Source.m_uid && repairTargetId == Target.m_uid &&
        ZDOMan.instance.GetZDO(repairSourceId) == Source &&
        ZDOMan.instance.GetZDO(repairTargetId) == Target &&
        PortalNetwork.Destination(Source) == Target, snapshots.Pending);

    /// <summary>
    /// Computes ArrivalObjectsReady and feeds the preparation state. On a client without host
    /// authority, each manifest record is compared with the local ZDO; absent or stale records make
    /// the area incomplete and queue data or owner repairs. When objects are missing, it may run
    /// one small repair build and then reassess itself once with repairs disabled.
    /// </summary>
    void AssessReadyCore(bool allowRepair, long assessmentStarted, double assessmentBudgetBefore)
    {
        if (Target is null || scene is null || ZDOMan.instance is null ||
            ZoneSystem.instance is null) return;
        // The next unforced check is due in 0.25 s, unless a path below makes it due sooner.
        nextReadyCheck = Time.unscaledTime + 0.25f;
        bool nearbyHostDestination = NearbyHostDestination(Target);
        NativeAreaCovered = NativeCoverage(Target);
        bool exactComplete = snapshots.Active is not null && snapshots.ActiveFull && snapshots.IncomingFull;
        bool hostDestination = nearbyHostDestination || NativeAreaCovered;
        bool hostOwned = PreparationState.HasHostAuthority(ZNet.instance.IsServer(), nearbyHostDestination, exactComplete);
        bool complete = hostDestination || exactComplete;
        bool conclusiveObjectScan = complete;
        staleOwnerRevisions = staleDataRevisions = ignoredManifestCosmetics = staleData = missingData = 0;
        firstDataGap = "none";
        gapRequiredData = gapLocalData = 0;
        gapRequiredOwner = gapLocalOwner = 0;
        gapAbsent = false;
        dataRepair.Clear();
        ownerRepair.Clear();
        // Host destinations, natively covered ones and host-owned manifests skip the record
        // comparison.
        if (complete && !hostDestination && !hostOwned)
        {
            foreach (PortalRecord record in snapshots.Active)
            {
                ZDO expected = ZDOMan.instance.GetZDO(record.Id);
                // Transient cosmetic records are counted and ignored.
                if (PortalReadiness.IsTransientRecord(scene, record, expected))
                { ignoredManifestCosmetics++; continue; }
                bool absent = expected is null;
                bool stale = !absent && !RemoteRevision.Covers(expected.DataRevision,
                    expected.OwnerRevision, record.DataRevision, record.OwnerRevision);
                if (!absent && !stale) continue;
                // Only the first gap of the pass is recorded for MissingSummary.
                if (firstDataGap == "none")
                {
                    firstDataGap = scene.GetPrefab(record.Prefab)?.name ?? "hash_" + record.Prefab;
                    gapAbsent = absent;
                    gapRequiredData = record.DataRevision;
                    gapRequiredOwner = record.OwnerRevision;
                    gapLocalData = expected?.DataRevision ?? 0;
                    gapLocalOwner = expected?.OwnerRevision ?? 0;
                }
                // Example: local data 5 and owner 2 against a record with data 5 and owner 3
                // counts one stale owner revision and adds the record to ownerRepair, without a
                // stale data revision.
                if (!absent && expected.DataRevision < record.DataRevision) staleDataRevisions++;
                if (!absent && expected.OwnerRevision < record.OwnerRevision) staleOwnerRevisions++;
                if (!absent && expected.DataRevision >= record.DataRevision &&
                    expected.OwnerRevision < record.OwnerRevision) ownerRepair.Add(record);
                // At most 128 ids are asked for in one data repair request.
                if (dataRepair.Count < 128) dataRepair.Add(record.Id);
                complete = false;
                if (absent) missingData++;
                else staleData++;
                // A terrain gap makes the object scan inconclusive, which keeps grassTerrainReady
                // false.
                if (record.Type == ZDO.ObjectType.Terrain) conclusiveObjectScan = false;
            }
        }
        // Called on every pass, even with an empty list.
        Plugin.Instance.Network.QueueOwnerRepair(streamPlan?.Ticket ?? 0, Source, Target, ownerRepair);
        if (dataRepair.Count > 0 && Time.unscaledTime >= nextDataRepair)
        {
            nextDataRepair = Time.unscaledTime + 0.25f;
            Plugin.Instance.Network.RequestMissing(streamPlan.Ticket, Source.m_uid, Target.m_uid, dataRepair);
        }
        // Arrival objects are ready only with a complete picture, no pending location, terrain or
        // paint work at Target, and PortalReadiness reporting the area ready.
        ArrivalObjectsReady = complete && !LocationPreparation.PendingInArea(Target.GetPosition()) &&
            !RemoteTerrainRebuild.PendingInArea(Target.GetPosition()) &&
            !PaintLoadingBridge.PendingInArea(Target.GetPosition()) &&
            PortalReadiness.IsAreaReady(scene, Target.GetPosition());
        ProbeMissingObjects(conclusiveObjectScan);
        if (allowRepair && !ArrivalObjectsReady)
        {
            // Time spent in this assessment so far is charged before the repair decision, so the
            // repair sees an accurate remainder.
            double precedingMs = (Stopwatch.GetTimestamp() - assessmentStarted) * 1000.0 / Stopwatch.Frequency;
            objectBudget.Spend(ReadinessRepairPolicy.Uncharged(precedingMs, assessmentBudgetBefore,
                objectBudget.SpentMs));
            Player repairPlayer = Player.m_localPlayer;
            bool repairPresent = Plugin.Preload.Value && Selected is not null && Source is not null &&
                repairPlayer && !repairPlayer.IsDead() && !repairPlayer.IsTeleporting() &&
                !Travel.PendingPortalCompletion &&
                Application.isFocused && Time.timeScale > 0;
            double repairCurrentReplyAge = Time.unscaledTime - lastCompleteReply;
            // A reply counts as current only with complete, non-pending data, no gaps, and a
            // complete reply at most 2.5 s old.
            bool acceptedReplyCurrent = complete && exactComplete && !snapshots.Pending &&
                missingData == 0 && staleData == 0 && repairCurrentReplyAge >= 0 &&
                repairCurrentReplyAge <= 2.5;
            bool arrivalExternalWorkSettled =
                !LocationPreparation.PendingInArea(Target.GetPosition()) &&
                !RemoteTerrainRebuild.PendingInArea(Target.GetPosition());
            double repairAllowanceBefore = RemainingPreparation;
            if (ReadinessRepairPolicy.CanAttempt(
                StreamComplete, acceptedReplyCurrent, arrivalExternalWorkSettled,
                repairPresent,
                workCadence.Due(Time.unscaledTime), readinessRepairFrame == Time.frameCount,
                missingInstances, repairAllowanceBefore))
            {
                // The selection is captured so that the build and RepairStillCurrent can detect
                // any change.
                readinessRepairFrame = Time.frameCount;
                repairEpoch = Epoch;
                repairGeneration = snapshots.CommittedGeneration;
                repairPortal = Selected;
                repairSource = Source;
                repairTarget = Target;
                repairSourceId = Source.m_uid;
                repairTargetId = Target.m_uid;
                repairScene = scene;
                repairSnapshot = snapshots.Active;
                int missingBefore = missingInstances;
                int createdBefore = objectBudget.Created;
                double workBefore = objectBudget.SpentMs;
                activeReadinessRepair = true;
                bool unchanged;
                try
                {
                    // At most three more objects, created without urgent waking.
                    BuildRemoteObjects(repairOnly: true, urgentRepair: false, maximumAdditional: 3);
                    unchanged = RepairStillCurrent();
                }
                finally
                {
                    activeReadinessRepair = false;
                    repairPortal = null;
                    repairSource = repairTarget = null;
                    repairScene = null;
                    repairSnapshot = null;
                }
                int created = objectBudget.Created - createdBefore;
                // Reassesses with repairs disabled, so the recursion is one level deep. The outer
                // call returns here because the inner call has already done the steps below.
                AssessReadyCore(false, assessmentStarted, assessmentBudgetBefore);
                PortalDiagnostics.Event("readiness_repair",
                    "missing_before=" + missingBefore + " created=" + created +
                    " work_ms=" + (objectBudget.SpentMs - workBefore).ToString("F2") +
                    " available_ms=" + repairAllowanceBefore.ToString("F2") +
                    " selection_unchanged=" + unchanged + " recovered=" +
                    (unchanged && StreamComplete) + " fresh_assessment_repeated=true" +
                    " async_waits_preserved=true");
                return;
            }
        }
        PreparationPath previousPath = preparation.Path;
        preparation.Assess(Time.unscaledTime, hostOwned, NativeAreaCovered, ArrivalObjectsReady,
            exactComplete, complete,
            snapshots.Active is null ? double.PositiveInfinity : Time.unscaledTime - lastCompleteReply);
        timeline.Observe(Time.unscaledTime, StreamComplete);
        // When objects are ready but the stream is not, the next check runs without waiting.
        if (preparation.ObjectsReady && !StreamComplete) nextReadyCheck = Time.unscaledTime;
        // Latches true the first time the stream is complete.
        preparedOnce |= StreamComplete;
        if (previousPath != preparation.Path)
            PortalDiagnostics.Event("readiness_path",
                "path=" + ReadinessPath +
                " native_coverage=" + NativeAreaCovered + " objects_ready=" + ArrivalObjectsReady +
                " nearby_host=" + nearbyHostDestination + " stream_requested=" + requests.Started);
        if (!StreamComplete) State = "Preparing destination";
        if (StreamComplete != wasReady)
        {
            PortalDiagnostics.Readiness(this, StreamComplete);
            wasReady = StreamComplete;
        }
    }
    /// <summary>
    /// True within 6 m of Target, since 36 is 6 squared.
    /// </summary>
    internal bool ReadyFor(Vector3 arrival) =>
        Target is not null && StreamComplete &&
        (arrival - Target.GetPosition()).sqrMagnitude < 36f;
    /// <summary>
    /// Counts objects in the sectors around Target that have a known prefab but no instance,
    /// rebuilding terrainInputs and queueing missing objects the scheduler allows.
    /// grassTerrainReady starts from terrainData and the arrival zone's state, and any missing
    /// terrain object makes it false.
    /// </summary>
    void ProbeMissingObjects(bool terrainData)
    {
        missingInstances = missingNativeInstances = missingRemoteInstances = firstMissingPrefab = 0;
        firstMissingName = "none";
        firstMissingZoneReady = true;
        grassTerrainReady = terrainData && ZoneSystem.instance.IsZoneLoaded(Target.GetPosition()) &&
            ZoneSystem.instance.IsZoneReadyForType(ZoneSystem.GetZone(Target.GetPosition()), ZDO.ObjectType.Default);
        terrainInputs.Clear();
        // With arrival objects ready, the counts stay zero and terrainInputs stays empty.
        if (ArrivalObjectsReady) return;
        Vector2s referenceSector = ZoneSystem.GetZone(Target.GetPosition());
        ZNet network = ZNet.instance;
        bool policyInputsValid = network is not null && Selected is not null &&
            Plugin.Preload.Value && PortalNetwork.Destination(Source) == Target;
        Vector2s activeSector = ZoneSystem.GetZone(network != null
            ? network.GetReferencePosition() : default);
        SimulationDistance syncedSimulation = network != null
            ? network.GetSyncedSimulationDistance() : default;
        readinessObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Target.GetPosition()), new SimulationDistance(1, 0, false), readinessObjects);
        foreach (ZDO z in readinessObjects)
        {
            if (z is null || !scene.HasPrefab(z.GetPrefab()) || scene.FindInstance(z) is not null ||
                PortalReadiness.IsTransientSound(scene, z)) continue;
            missingInstances++;
            if (TerrainInput(z))
                terrainInputs.Add(z.m_uid, SectorKey.Pack(z.GetSector().x, z.GetSector().y));
            bool nativeArea = network is not null && ZNetScene.InActiveArea(z.GetPosition(), activeSector);
            if (nativeArea) missingNativeInstances++;
            else missingRemoteInstances++;
            if (z.Type == ZDO.ObjectType.Terrain) grassTerrainReady = false;
            if (missingInstances == 1)
            {
                firstMissingPrefab = z.GetPrefab();
                firstMissingName = scene.GetPrefab(firstMissingPrefab)?.name ?? "unknown";
                firstMissingZoneReady = ZoneSystem.instance.IsZoneLoaded(z.GetSector()) &&
                    ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type);
            }
            Vector2s sector = z.GetSector();
            bool nativeResidency = NativeSceneResidency.WantedInScan(z, sector,
                referenceSector, nativeArea, activeSector, syncedSimulation,
                policyInputsValid);
            // Objects already deferred are not queued twice. After a first readiness, and for the
            // target, location proxies, prioritized objects and terrain, they are queued as
            // urgent.
            if (!deferredObjects.Contains(z) && PreparationScheduler.QueueMissing(true,
                nativeResidency, Plugin.Preload.Value, PendingObjects, Plugin.ObjectLimit.Value))
                QueueDestination(z, preparedOnce || z == Target || z.GetPrefab() == locationProxyPrefab || z.Type == ZDO.ObjectType.Prioritized || z.Type == ZDO.ObjectType.Terrain);
        }
    }
    /// <summary>
    /// Returns -1 markers when the world or target is missing.
    /// </summary>
    internal string MissingSummary()
    {
        if (Target is null || scene is null || ZDOMan.instance is null || ZoneSystem.instance is null)
            return "missing_data=-1 missing_instances=-1";
        return "missing_data=" + missingData +
            " stale_data=" + staleData +
            " dormant_destinations=" + dormant.Count +
            " missing_instances=" + missingInstances +
            " first_missing_prefab=" + firstMissingPrefab +
            " deferred_cold_probes=" + deferredColdProbes +
            " ignored_manifest_cosmetics=" + ignoredManifestCosmetics +
            " first_data_gap=" + firstDataGap +
            " gap_absent=" + gapAbsent +
            " gap_data_local=" + gapLocalData + " gap_data_required=" + gapRequiredData +
            " gap_owner_local=" + gapLocalOwner + " gap_owner_required=" + gapRequiredOwner +
            " stale_data_revisions=" + staleDataRevisions +
            " stale_owner_revisions=" + staleOwnerRevisions +
            " ignored_transient_cosmetics=" + PortalReadiness.LastIgnored +
            " missing_native_instances=" + missingNativeInstances +
            " missing_remote_instances=" + missingRemoteInstances +
            " first_missing_name=" + firstMissingName +
            " first_missing_zone_ready=" + firstMissingZoneReady +
            " arrival_zone_loaded=" + ZoneSystem.instance.IsZoneLoaded(Target.GetPosition()) +
            " location_work_pending=" + LocationPreparation.PendingInArea(Target.GetPosition()) +
            " terrain_rebuilds_pending=" + RemoteTerrainRebuild.Count +
            " arrival_terrain_pending=" + RemoteTerrainRebuild.CountInArea(Target.GetPosition()) +
            " pending_objects=" + PendingObjects +
            " deferred_async_objects=" + deferredObjects.Count +
            " staged_objects=" + PortalAsync.Count +
            " grass_terrain_ready=" + grassTerrainReady +
            " paint_pending=" + (Target is not null && PaintLoadingBridge.PendingInArea(Target.GetPosition()));
    }
    /// <summary>
    /// Forces a readiness check. For a previously prepared selection with a fresh full manifest and
    /// budget available, it runs one repair build and checks again before applying CurrentReadiness
    /// and a final area check.
    /// </summary>
    internal bool ReadyForSeamless(TeleportWorld portal, out string reason)
    {
        reason = "destination_not_prepared";
        if (assessingReady) { reason = "readiness_check_in_progress"; return false; }
        if (portal is null || Selected != portal || Target is null) return false;
        AssessReady(force: true);
        if (!ArrivalObjectsReady && preparedOnce && Plugin.Preload.Value && FullManifest &&
            ReplyAge <= 2.5 && workCadence.Due(Time.unscaledTime) &&
            PreparationAllowance >= 0.1)
        {
            int missingBefore = missingInstances;
            BuildRemoteObjects(repairOnly: true);
            workCadence.Record(Time.unscaledTime, objectBudget.SpentMs,
                StreamingController.CadenceMaximum, Budget.BaselineMs);
            AssessReady(force: true);
            if (ArrivalObjectsReady)
                PortalDiagnostics.Event("crossing_repaired", "missing_before=" + missingBefore +
                    " created_this_frame=" + objectBudget.Created +
                    " work_ms=" + objectBudget.SpentMs.ToString("F2"));
        }
        if (!CurrentReadiness(portal, out reason)) return false;
        if (!PortalReadiness.IsAreaReady(scene, Target.GetPosition()))
        { reason = "arrival_objects_missing"; return false; }
        reason = "ready";
        return true;
    }

    /// <summary>
    /// Ordered checks; the first one that fails sets reason. Manifest completeness and freshness
    /// come first, then data gaps, missing objects, paint, and finally stability through
    /// CrossingRules.
    /// </summary>
    internal bool CurrentReadiness(TeleportWorld portal, out string reason)
    {
        reason = "destination_not_prepared";
        if (portal is null || Selected != portal || Source is null || Target is null ||
            scene is null || streamPlan?.Valid != true) return false;
        if (!FullManifest)
        {
            // Reports whether no manifest was requested yet, the first one is awaited, the
            // incoming one exceeded its object cap, or it is incomplete.
            reason = snapshots.Generation == 0
                ? (requests.Started ? "awaiting_first_manifest" : "stream_not_requested")
                : (!snapshots.IncomingFull ? "object_cap_exceeded" : "manifest_incomplete");
            return false;
        }
        if (!localArea && snapshots.Pending) { reason = "manifest_refresh_pending"; return false; }
        if (ReplyAge > 2.5) { reason = "server_reply_stale"; return false; }
        if (staleData > 0) { reason = "destination_data_stale"; return false; }
        if (!ArrivalObjectsReady && missingData == 0 && missingInstances > 0) { reason = "arrival_objects_missing"; return false; }
        if (PaintLoadingBridge.PendingInArea(Target.GetPosition())) { reason = "arrival_paint_pending"; return false; }
        if (!ArrivalObjectsReady)
        {
            reason = missingData > 0 ? "destination_data_missing"
                : LocationPreparation.PendingInArea(Target.GetPosition()) ? "arrival_locations_pending"
                : RemoteTerrainRebuild.PendingInArea(Target.GetPosition()) ? "arrival_terrain_pending"
                : "arrival_objects_missing";
            return false;
        }
        if (!StreamComplete) { reason = "arrival_settling"; return false; }
        if (!CrossingRules.Fresh(StreamComplete, preparation.ObjectsReady,
            PortalNetwork.Destination(Source) == Target, ReplyAge,
            preparation.StableSeconds(Time.unscaledTime)))
            return false;
        reason = "ready";
        return true;
    }
    /// <summary>
    /// Finishes a seamless crossing and, when possible, immediately prepares the trip back through
    /// the arrival portal.
    /// </summary>
    internal void CompleteSeamlessArrival()
    {
        Budget.Arrived(Time.unscaledTime);
        PortalArrival.Begin();
        BuildingVisuals.BeginReturn(Player.m_localPlayer.transform.position);
        ZDO departure = Source, arrival = Target;
        TeleportWorld returned = arrival is null ? null :
            scene.FindInstance(arrival)?.GetComponent<TeleportWorld>();
        ClearSelection(true, "arrival");
        nextSelect = Time.unscaledTime + 0.1f;
        // Return preparation needs preload, the arrival portal's instance, a reciprocal link, and
        // the player within 6 m of that portal. Otherwise held objects are rechecked at once.
        if (!Plugin.Preload.Value || returned is null || PortalNetwork.Destination(arrival) != departure ||
            departure is null || Player.m_localPlayer is null ||
            (Player.m_localPlayer.transform.position - returned.transform.position).sqrMagnitude > 36f)
        { Adopt(true); return; }
        try
        {
            // Roles swap: the arrival portal becomes the source and the departure becomes the
            // target, so walking back is prepared.
            Select(returned, arrival, departure);
            lostAt = Time.unscaledTime;
            // The departure area is pinned before requesting data, so that its instances stay
            // held.
            PinReturnArea(departure, "return_retained");
            RequestData();
            AssessReady(force: true);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Return preparation unavailable: " + ex); ClearSelection(true, "return_preparation_error"); }
    }
    /// <summary>
    /// Keeps the departure area's existing instances as held objects for a return trip. When the
    /// transfer would exceed ObjectLimit, it first retires dormant destinations to make room. Only
    /// instances that already exist are pinned, the departure portal first.
    /// </summary>
    void PinReturnArea(ZDO departure, string phase)
    {
        RememberReturn(departure);
        returnAnchor = PortalNetwork.Destination(departure);
        returnAnchorId = returnAnchor?.m_uid ?? ZDOID.None;
        clock.Restart();
        Adopt(true);
        work.Clear();
        presentationQueue.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(departure.GetPosition()), new SimulationDistance(1, 0, true), work);
        int areaObjects = work.Count;
        int newObjects = 0, pinned = 0, alreadyRetained = 0, optionalRetired = 0;
        // Predicts from the whole area whether retirement may be needed, before counting new
        // instances.
        bool predictedBudget = ReturnReservation.NeedsRetirement(
            ResidentCount, PortalAsync.Count, areaObjects, Plugin.ObjectLimit.Value);
        Vector2s referenceSector = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        SimulationDistance syncedSimulation = ZNet.instance.GetSyncedSimulationDistance();
        foreach (ZDO z in work)
        {
            if (z is null || z.m_uid == ZDOID.None) continue;
            if (Held.ContainsKey(z))
            {
                if (roster.Matches(z, z.m_uid)) { alreadyRetained++; continue; }
                ForgetHeld(z);
            }
            // Counts instances that would newly enter Held, excluding those already counted by
            // SectorResidency.
            if (predictedBudget && !SectorResidency.Contains(z) && scene.FindInstance(z) is not null) newObjects++;
        }
        if (ReturnReservation.NeedsRetirement(ResidentCount, PortalAsync.Count, newObjects,
                Plugin.ObjectLimit.Value))
        {
            returnRetirementZones.Clear();
            Vector2s currentReturnZone = ZoneSystem.GetZone(departure.GetPosition());
            bool hasPlayerDestination = Selected is not null && Target is not null;
            Vector2s playerDestinationZone = hasPlayerDestination
                ? ZoneSystem.GetZone(Target.GetPosition()) : default;
            // Counts held instances per sector that ReturnRetirement allows releasing, which
            // excludes the return zone and the player's destination.
            foreach (KeyValuePair<ZDO, ZNetView> retained in Held)
            {
                ZDO retainedZDO = retained.Key;
                if (retainedZDO is null || retainedZDO.m_uid == ZDOID.None) continue;
                Vector2s sector = retainedZDO.GetSector();
                if (!ReturnRetirement.CanReleaseSector(sector.x, sector.y,
                        currentReturnZone.x, currentReturnZone.y,
                        hasPlayerDestination, playerDestinationZone.x, playerDestinationZone.y))
                    continue;
                int sectorKey = SectorKey.Pack(sector.x, sector.y);
                returnRetirementZones.TryGetValue(sectorKey, out int existingInstances);
                returnRetirementZones[sectorKey] = existingInstances + 1;
            }
            // Example: 900 resident, 50 staged, 100 new and a limit of 1000 give needed = 50.
            long needed = Math.Max(0L, (long)ResidentCount + PortalAsync.Count +
                newObjects - Plugin.ObjectLimit.Value);
            long retiredEstimate = ReturnRetirement.Choose(dormant, returnRetirementZones,
                needed, Time.unscaledTime, returnRetiredDestinations);
            foreach (ZDO retiredTarget in returnRetiredDestinations)
            {
                optionalRetired++;
                PortalDiagnostics.Event("cache_evicted", "reason=return_priority target=" + retiredTarget.m_uid);
            }
            PortalDiagnostics.Event("return_retirement_plan", "needed=" + needed +
                " planned=" + retiredEstimate + " caches_retired=" + optionalRetired +
                " caches_kept=" + dormant.Count +
                " existing_instances_only=true paced_cleanup=true");
            returnRetirementZones.Clear();
            returnRetiredDestinations.Clear();
            // Retirement also asks SectorResidency to yield, raises drain priority and makes
            // draining due at once.
            SectorResidency.YieldForPortal();
            returnPriorityRetirement = true;
            nextDrain = 0;
        }
        // The departure portal is pinned first, so that it is kept even when the limit stops the
        // loop.
        bool accepted = PinExisting(departure, alreadyRetained);
        if (accepted) pinned++;
        int nativeOverlap = accepted &&
            NativeSceneResidency.KeepsAt(departure, referenceSector, syncedSimulation) ? 1 : 0;
        int outerRetained = pinned;
        foreach (ZDO z in work)
        {
            // Pinning stops when retained plus pinned reaches ObjectLimit.
            if (alreadyRetained + pinned >= Plugin.ObjectLimit.Value) break;
            if (PinExisting(z, alreadyRetained + pinned))
            {
                pinned++;
                if (NativeSceneResidency.KeepsAt(z, referenceSector, syncedSimulation))
                    nativeOverlap++;
            }
        }
        returnRing = false;
        // Every held view is queued to have its remote presentation re-applied.
        foreach (KeyValuePair<ZDO, ZNetView> retained in Held)
            if (retained.Value) presentationQueue.Enqueue(retained.Value);
        // When the new target is the departure, as after an arrival, a ready area counts as
        // verified residency.
        if (ReferenceEquals(Target, departure) &&
            PortalReadiness.IsAreaReady(scene, departure.GetPosition()))
        { retainedResidency = true; preparation.RememberVerifiedResidency(Time.unscaledTime); }
        // Pending queues are emptied and scanning is made due, so construction restarts from the
        // pinned state.
        terrainInputs.Clear();
        work.Clear();
        pendingObjects.Clear();
        deferredObjects.Clear();
        nextScan = nextReadyCheck = 0f;
        clock.Stop();
        PortalDiagnostics.Event(phase, "instances=" + pinned + " held=" + Held.Count +
            " area_objects=" + areaObjects + " outer_retained=" + (pinned - outerRetained) +
            " native_overlap_reserved=" + nativeOverlap +
            " already_retained=" + alreadyRetained + " optional_caches_retired=" + optionalRetired +
            " handoff_over_cap=" + Math.Max(0, ResidentCount - Plugin.ObjectLimit.Value) +
            " existing_instances_only=true object_cap=" + Plugin.ObjectLimit.Value +
            " retained_residency=" + retainedResidency + " cpu_ms=" + clock.Elapsed.TotalMilliseconds.ToString("F2"));
    }
    /// <summary>
    /// Moves an existing, consistent instance into Held when the reservation rule allows; its own
    /// SectorResidency slot is excluded from the count.
    /// </summary>
    bool PinExisting(ZDO z, int pinned)
    {
        if (z is null || z.m_uid == ZDOID.None || Held.ContainsKey(z) ||
            !ReturnReservation.CanTransferExisting(ResidentCount - (SectorResidency.Contains(z) ? 1 : 0),
                PortalAsync.Count, pinned, Plugin.ObjectLimit.Value)) return false;
        ZNetView view = scene.FindInstance(z);
        if (view is null || view.GetZDO() != z) return false;
        SectorResidency.TransferToPortal(z);
        TrackHeld(z, view);
        return true;
    }
    /// <summary>
    /// Renders or hides the preview, advances its fade, reports visibility changes at most every
    /// 0.5 s, and draws labels.
    /// </summary>
    internal void Render(Camera main)
    {
        RenderView(main);
        view.AdvanceFade();
        if (view.Visibility != lastViewReason && Time.unscaledTime >= nextViewDiagnostic)
        {
            nextViewDiagnostic = Time.unscaledTime + 0.5f;
            lastViewReason = view.Visibility;
            PortalDiagnostics.Event("preview_gate", "reason=" + view.Visibility +
                " objects_ready=" + ArrivalObjectsReady + " stream_ready=" + StreamComplete +
                " " + SeamlessTravel.PreviewProbeDetails);
        }
        Labels.Draw(main, view, Budget);
    }
    /// <summary>
    /// Gates in order: eligibility, looking away, range, link, camera side, crossing readiness,
    /// loaded destination, terrain for a first frame, then the budget decision. The first failing
    /// gate sets the hide reason.
    /// </summary>
    void RenderView(Camera main)
    {
        if (!RenderAvailable || !Plugin.Preview.Value || Selected is null || Target is null ||
            Player.m_localPlayer is null || Player.m_localPlayer.IsTeleporting()) { view.Hide("ineligible", true); return; }
        if (lostAt > 0) { view.Hide("looking_away"); return; }
        bool continuing = view.Matches(Selected, Target);
        Vector3 delta = Player.m_localPlayer.transform.position - Selected.transform.position;
        // An image that is already showing may stay visible at a different range than a new one.
        if (!PreviewDisplay.InRange(delta.sqrMagnitude, Plugin.ApproachRange.Value,
            continuing && view.HasImage)) { view.Hide("outside_preview_range"); return; }
        if (PortalNetwork.Destination(Source) != Target) { view.Hide("link_changed", true); return; }
        if (main is null || Selected.transform.InverseTransformPoint(main.transform.position).z <= .1f)
        { view.Hide("camera_behind_plane", true); return; }
        if (!CurrentReadiness(Selected, out string instantReason) ||
            !SeamlessTravel.PreviewReady(this, Player.m_localPlayer, out instantReason))
        { view.Hide("instant_not_ready_" + instantReason); return; }
        if (scene.FindInstance(Target) is null || !ZoneSystem.instance.IsZoneLoaded(Target.GetPosition()))
        { view.Hide("destination_not_loaded", true); return; }
        if (!grassTerrainReady && !continuing) { view.Hide("destination_terrain_preparing"); return; }
        bool paused = Budget.Paused(Time.unscaledTime);
        // Decide chooses between rendering, holding the last frame, or waiting for a first frame,
        // from whether the view is continuing, the pause state and render headroom.
        PreviewAction action = PreviewDisplay.Decide(continuing, paused,
            Budget.CanRender(Time.unscaledDeltaTime * 1000f,
                Plugin.MinimumFps.Value, Plugin.PreviewFps.Value));
        if (action == PreviewAction.Hold) { view.Hold(paused ? "held_for_budget" : "held_for_headroom", main); return; }
        if (action == PreviewAction.Render) view.Render(main, Selected, Source, Target, Budget);
        else view.Hide("awaiting_first_frame");
    }

    /// <summary>
    /// Rechecks held objects in paced sweeps. Invalid entries are released. Objects that
    /// NativeSceneResidency keeps at the current sector are released when neither the selection nor
    /// a dormant area wants them, or have their presentation restored once back in the active area.
    /// Release restores and forgets; it does not destroy.
    /// </summary>
    void Adopt(bool force = false)
    {
        if (Held.Count == 0) return;
        ZNet network = ZNet.instance;
        if (network is null || ZoneSystem.instance is null || ZNetScene.instance is null ||
            ZDOMan.instance is null) return;
        Vector3 reference = network.GetReferencePosition();
        Vector2s currentSector = ZoneSystem.GetZone(reference);
        if (force || residencySchedule.Due(Time.unscaledTime, currentSector.x, currentSector.y))
            adoptRemaining = roster.Count;
        if (adoptRemaining <= 0) return;
        SimulationDistance distance = network.GetSyncedSimulationDistance();
        release.Clear();
        // A sweep handles at most 96 entries per call and stops after 0.22 ms, though the first
        // entry always runs. A forced sweep covers the whole roster.
        int scan = force ? roster.Count : Math.Min(96, Math.Min(roster.Count, adoptRemaining));
        long adoptStart = Stopwatch.GetTimestamp();
        for (int i = 0; i < scan; i++)
        {
            if (!force && i != 0 &&
                (Stopwatch.GetTimestamp() - adoptStart) * 1000.0 / Stopwatch.Frequency >= 0.22) break;
            ZDO z = roster.Next(ref adoptCursor);
            if (z is null) break;
            adoptRemaining--;
            if (!Held.TryGetValue(z, out ZNetView instance)) continue;
            if (instance is null || instance.GetZDO() != z || z.m_uid == ZDOID.None ||
                !roster.Matches(z, z.m_uid)) { release.Add(z); continue; }
            Vector2s zone = z.GetSector();
            // Refreshes the recorded sector, since a held object may have moved.
            roster.Track(z, z.m_uid, SectorKey.Pack(zone.x, zone.y));
            if (!NativeSceneResidency.KeepsAt(z, currentSector, distance)) continue;
            if (!Wanted(z) && !DormantWants(z)) release.Add(z);
            else if (ZNetScene.InActiveArea(z.GetPosition(), reference))
                instance.GetComponent<RemotePresentation>()?.Restore();
        }
        foreach (ZDO z in release)
        {
            if (Held.TryGetValue(z, out ZNetView instance) && instance is not null)
                instance.GetComponent<RemotePresentation>()?.Restore();
            ForgetHeld(z);
        }
    }
    bool Wanted(ZDO z)
    {
        return Target is not null && Selected is not null &&
            InFootprint(z, Target);
    }
    bool DormantWants(ZDO z)
    {
        return z is not null && z.m_uid != ZDOID.None &&
            dormant.ContainsZone(z.GetSector().x, z.GetSector().y, Time.unscaledTime);
    }
    /// <summary>
    /// Cancels every staged async job and charges the time; without jobs it does nothing.
    /// </summary>
    void CancelTravelPreparation()
    {
        if (PortalAsync.Count == 0) return;
        long started = Stopwatch.GetTimestamp();
        int count = PortalAsync.Count;
        PortalAsync.CancelAll();
        objectBudget.Spend((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
        PortalDiagnostics.Event("async_stage_cancelled", "reason=streaming_suspended jobs=" +
            count + " retry_penalty=false");
    }
    /// <summary>
    /// Keeps dormant areas alive in small steps. Each call pokes at most nine zone slots within
    /// min(0.25 ms, remaining budget), drops entries that went invalid or moved, and renews entries
    /// whose near portal the player is standing by. After a full walk it waits 1 s.
    /// </summary>
    void MaintainDormant()
    {
        if (dormant.Count == 0) { dormantAreas.Clear(); cacheMaintenanceSector = 0; cacheMaintenanceIndex = 0; return; }
        if (Time.unscaledTime < nextCacheMaintenance) return;
        long start = Stopwatch.GetTimestamp();
        double maintenanceAllowance = Math.Min(0.25, RemainingPreparation);
        // Below 0.01 ms of allowance the call is skipped without charge.
        if (maintenanceAllowance <= 0.01) return;
        try
        {
        if (dormantAreas.Count == 0)
        {
            dormant.CopyTo(dormantAreas, Time.unscaledTime);
            cacheMaintenanceSector = cacheMaintenanceIndex = 0;
        }
        int sectors = 0;
        while (cacheMaintenanceIndex < dormantAreas.Count && sectors < 9 &&
               (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency < maintenanceAllowance)
        {
            ResidencyEntry<ZDO> entry = dormantAreas[cacheMaintenanceIndex];
            ZDO z = entry.Key;
            Vector2s sector = z?.GetSector() ?? default;
            // Entries whose ZDO vanished, lost its link, moved sectors or expired are removed from
            // the cache.
            if (z is null || z.m_uid == ZDOID.None || !dormant.Contains(z, Time.unscaledTime) ||
                ZDOMan.instance.GetZDO(z.m_uid) != z || PortalNetwork.Destination(z) is null ||
                sector.x != entry.X || sector.y != entry.Y)
            {
                dormant.Take(z, Time.unscaledTime, out _);
                cacheMaintenanceIndex++;
                cacheMaintenanceSector = 0;
                continue;
            }
            // Renewal is considered once per entry, at its first slot, and only with idle
            // construction on and no pressure.
            if (Plugin.IdleConstruction.Value && !livePolicy.Pressured &&
                cacheMaintenanceSector == 0 && KeepNearbyCache(z) &&
                dormant.RenewNearby(z, Time.unscaledTime))
                PortalDiagnostics.Event("cache_kept_nearby",
                    "target=" + z.m_uid + " verified_residency=" + entry.Verified +
                    " extension_seconds=" + DestinationResidency<ZDO>.Lifetime(entry.Verified) +
                    " partial_max_since_selection_s=30" +
                    " fresh_readiness_required=true");
            Vector2s offset = offsets[cacheMaintenanceSector++];
            sectors++;
            if (cacheMaintenanceSector == offsets.Length)
            {
                cacheMaintenanceIndex++;
                cacheMaintenanceSector = 0;
            }
            Vector2s zone = new(sector.x + offset.x, sector.y + offset.y);
            // Only zones that belong to a dormant area and already have a root are poked.
            if (dormant.ContainsZone(zone.x, zone.y, Time.unscaledTime) &&
                Api.HasZoneRoot(ZoneSystem.instance, zone))
                Api.Poke.Invoke(ZoneSystem.instance, zone);
        }
        if (cacheMaintenanceIndex >= dormantAreas.Count)
        {
            dormantAreas.Clear();
            cacheMaintenanceSector = cacheMaintenanceIndex = 0;
            nextCacheMaintenance = Time.unscaledTime + 1f;
        }
        }
        finally
        {
            objectBudget.Spend((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);
        }
    }
    /// <summary>
    /// True when the portal on the near side of a dormant destination is in the active area, within
    /// prepare range, has a live matching instance, and still links back to that destination.
    /// </summary>
    bool KeepNearbyCache(ZDO target)
    {
        Player player = Player.m_localPlayer;
        if (!Plugin.Preload.Value || player is null || player.IsDead() || player.IsTeleporting() ||
            !Application.isFocused || Time.timeScale <= 0) return false;
        ZDO linked = PortalNetwork.Destination(target);
        if (linked is null || !NormallyActive(linked.GetPosition()) ||
            !Rules.ValidDistance((linked.GetPosition() - player.transform.position).sqrMagnitude,
                Plugin.PrepareRange.Value)) return false;
        return scene.FindInstance(linked)?.GetComponent<TeleportWorld>() is { } nearby &&
            nearby.gameObject.activeInHierarchy &&
            nearby.GetComponent<ZNetView>()?.GetZDO() == linked && PortalNetwork.Destination(linked) == target;
    }
    
/// <summary>
/// Parks the selection when focus or time is lost, then runs only upkeep: trim, dormant
/// maintenance, adoption and a drain that keeps nothing for a selection.
/// </summary>
void SuspendPreparation()
    {
        if (Selected)
        {
            ClearSelection(true, "application_paused");
            PortalDiagnostics.Event("preparation_suspended", "focused=" + Application.isFocused +
                " time_scale=" + Time.timeScale.ToString("F2") + " held=" + Held.Count +
                " dormant=" + dormant.Count + " max_verified_seconds=45" +
                " fresh_readiness_required=true");
        }
        nearVerifiedReturn = false;
        TrimLiveCache();
        MaintainDormant();
        Adopt();
        Drain(false);
    }
    /// <summary>
    /// Foreground work only. When resident plus staged reaches ObjectLimit minus a runway for
    /// missing remote objects, it frees room by asking SectorResidency first, then dropping the
    /// return ring, then evicting the oldest dormant destination; the last two start draining.
    /// </summary>
    void RelieveCachePressure()
    {
        // Background arrival priority.
        if (backgroundSelection || Selected is null || ArrivalObjectsReady ||
            Target is null || draining) return;
        int arrivalReserve = ArrivalCapacity.ForegroundRunway(Plugin.ObjectLimit.Value,
            missingRemoteInstances);
        if (ResidentCount + PortalAsync.Count < Plugin.ObjectLimit.Value - arrivalReserve) return;
        if (SectorResidency.YieldForPortal()) return;
        if (returnRing)
        {
            returnRing = false;
            nextDrain = 0;
            draining = true;
            return;
        }
        if (dormant.EvictOldest(out ZDO oldest))
        {
            nextDrain = 0;
            draining = true;
            PortalDiagnostics.Event("cache_evicted", "reason=object_budget target=" + oldest.m_uid + " held=" + Held.Count);
        }
    }
    /// <summary>
    /// True when the ZDO's sector lies within radius sectors of the target's zone on both axes; the
    /// default radius gives the 3x3 block.
    /// </summary>
    static bool InFootprint(ZDO z, ZDO target, int radius = 1)
    {
        if (z is null || z.m_uid == ZDOID.None || target is null) return false;
        Vector2s a = ZoneSystem.GetZone(target.GetPosition());
        Vector2s b = z.GetSector();
        return Math.Abs(a.x - b.x) <= radius && Math.Abs(a.y - b.y) <= radius;
    }
    /// <summary>
    /// Pins the departure area once per selection when the source lies outside the active area and
    /// Travel allows it; failures are logged. When SectorResidency is unavailable, every consistent
    /// held object is added to distant.
    /// </summary>
    internal void Retain(List<ZDO> near, List<ZDO> distant)
    {
        if (!nativeDeparturePinned && Plugin.Preload.Value && Source is not null &&
            Source.m_uid != ZDOID.None && Target is not null &&
            PortalNetwork.Destination(Source) == Target &&
            !NormallyActive(Source.GetPosition()) &&
            Travel.CanRetainDeparture(Target.GetPosition()))
        {
            nativeDeparturePinned = true;
            try { PinReturnArea(Source, "native_return_retained"); }
            catch (Exception ex) { Plugin.Log.LogWarning("Native return retention unavailable: " + ex); }
        }
        if (SectorResidency.Available) return;
        foreach (KeyValuePair<ZDO, ZNetView> pair in Held)
            if (pair.Value && ReferenceEquals(pair.Value.GetZDO(), pair.Key) &&
                pair.Key.m_uid != ZDOID.None && roster.Matches(pair.Key, pair.Key.m_uid)) distant.Add(pair.Key);
    }

    

    /// <summary>
    /// Ends the current selection. notify false, inactive or world change wipe the caches
    /// completely. Other listed reasons try to park a prepared remote Target in the dormant cache
    /// before per-selection state is reset. Ending a session cancels async jobs; otherwise only
    /// unwanted ones are trimmed.
    /// </summary>
    void ClearSelection(bool notify, string reason = "selection_changed")
    {
        terrainInputs.Clear();
        // A timed-out or relinked plan is discarded so that it is not reused.
        if (reason == "stream_timeout" || reason == "link_changed") streams.ForgetSelected();
        // Scene/world shutdown cancels in PortalAsync.CancelAll; avoid a hot-path CPU measurement
        // during settlement when no portal work can remain in the old world.
        bool sessionEnded = !notify || reason == "world_changed" ||
            reason == "application_paused" ||
            (reason == "inactive_or_disabled" && !WorldStreaming.Active);
        if (!notify || reason == "inactive_or_disabled" || reason == "world_changed")
        {
            streams.Clear();
            returnAnchor = null;
            returnAnchorId = ZDOID.None;
            aimedHeavy = confirmedAim = null;
            dormant.Clear();
            ResetLiveCache();
            dormantAreas.Clear();
            cacheMaintenanceSector = cacheMaintenanceIndex = 0;
            nextCacheMaintenance = 0;
            nextBackgroundReport = nextBackground = lastPreparationIntent = 0;
            backgroundReason = "not_evaluated";
        }
        else if (Selected && Target is not null && Plugin.Preload.Value &&
            Held.Count > 0 &&
            (reason == "selection_changed" || reason == "neighbor_preparation" ||
             reason == "crossing_focus" || reason == "outside_preparation_range" ||
             reason == "unprepared_visibility_timeout" || reason == "application_paused" ||
             reason == "native_destination_mismatch") &&
            PortalNetwork.Destination(Source) == Target && !NormallyActive(Target.GetPosition()))
        {
            Vector2s zone = ZoneSystem.GetZone(Target.GetPosition());
            bool nearestVerified = preparedOnce || retainedResidency;
            // Parking needs cache admission under the live object budget. Store may evict another
            // destination to make room.
            if (AdmitLive(Target, nearestVerified) &&
                dormant.Store(Target, zone.x, zone.y, Time.unscaledTime,
                nearestVerified, out ZDO parked))
            {
                PortalDiagnostics.Event("cache_stored", "reason=" + reason + " target=" + Target.m_uid +
                    " seconds=" + Math.Min(PortalCachePolicy.LeaseSeconds, DestinationResidency<ZDO>.Lifetime(nearestVerified)) +
                    " dormant=" + dormant.Count + " capacity=" + dormant.Capacity + " held=" + Held.Count +
                    " verified_residency=" + nearestVerified);
                if (parked is not null)
                    PortalDiagnostics.Event("cache_evicted", "reason=destination_slots target=" +
                        parked.m_uid + " capacity=" + dormant.Capacity + " held=" + Held.Count);
            }
            else
            {
                // A destination that is not retained raises drain priority so that its objects are
                // released sooner.
                returnPriorityRetirement = true;
                PortalDiagnostics.Event("cache_not_retained", "reason=cache_policy target=" +
                    Target.m_uid + " verified_residency=" + nearestVerified + " dormant=" + dormant.Count +
                    " capacity=" + dormant.Capacity + " held=" + Held.Count);
            }
        }
        // Sends a request with a null id when the session ends while something is selected.
        if (Selected && notify && (reason == "inactive_or_disabled" || reason == "world_changed"))
            Plugin.Instance?.Network?.Request(ZDOID.None, Epoch, false);
        if (Selected)
            PortalDiagnostics.Event("selection_end", "reason=" + reason +
                " prepared_s=" + PreparationSeconds.ToString("F2") + " held=" + Held.Count +
                " prepared_cache=" + preparedOnce +
                " background=" + backgroundSelection +
                " pending_objects=" + PendingObjects +
                 " missing_instances=" + missingInstances +
                 " invisible_s=" + (lostAt == 0 ? 0f : Time.unscaledTime - lostAt).ToString("F2"));
        Selected = null; Source = Target = null;
        streamPlan = null;
        streams.Deselect();
        challenger = null; backgroundSelection = false;
        if (sessionEnded) PortalAsync.CancelAll();
        else PortalAsync.TrimUnwanted();
        reportCreateMs = reportMaximumMs = reportWorkerStartMs = 0;
        reportCreated = reportNativeCreated = reportRepeated = reportLocationStarted = 0;
        reportWoken = reportDeferred = 0;
        reportZoneCacheHits = reportBeforeZone = 0;
        reportZoneBlocked = reportWorkerWait = reportCountLimited = reportBudgetLimited = 0;
        reportMeasuredExpansions = 0;
        reportCountUnusedMs = reportCountUnusedMaxMs = reportMaximumIterationMs = 0;
        workZoneReadiness.Clear();
        reportLocationTurns = reportReusedLocationTurns = 0;
        reportReusedLocationMs = 0;
        coldTiles = tileKeepalives = 0;
        capacityYields = 0;
        reportResidentLimited = 0;
        reportPipelineYields = 0;
        reportSlowest = "none";
        lastSlowObject = ZDOID.None;
        nextObjectReport = 0;
        upcomingObjects.Clear();
        Labels.Hide();
        preparation.Clear();
        ArrivalObjectsReady = wasReady = preparedOnce = nativeDeparturePinned = retainedResidency = false;
        NativeAreaCovered = false;
        nextDrain = 0; scanRemaining = 0; draining = false;
        drainCandidates.Clear();
        work.Clear(); readinessObjects.Clear(); emptyPending.Clear();
        emptyDeferred.Clear(); presentationQueue.Clear();
        view.Reset();
        Clutter.Clear(); State = "Idle";
        grassTerrainReady = false; missingData = staleData = missingInstances = missingNativeInstances = missingRemoteInstances = 0;
    }
    /// <summary>
    /// Runs once: later errors after the preview is disabled are ignored.
    /// </summary>
    internal void DisableRendering(Exception e)
    {
        if (!RenderAvailable) return;
        RenderAvailable = false;
        view.Dispose();
        Labels.Hide();
        Plugin.Log.LogError("Portal preview disabled after a render error. " + e);
    }
    /// <summary>
    /// Clears the selection and caches, then drains by force until nothing is held. The finally
    /// block resets async work and releases the view even if draining throws.
    /// </summary>
    public void Dispose()
    {
        try { ClearSelection(false); if (scene is not null) while (Held.Count > 0) Drain(false, force: true); }
        finally { PortalAsync.Reset(); Held.Clear(); roster.Clear(); view.Dispose(); Labels.Dispose(); }
    }

    /// <summary>
    /// Returns price, lifting the live budget to this area's cost, only for a verified recent
    /// return near its anchor with no sustained stall and room for the handoff; otherwise 0.
    /// </summary>
    int LargeReturnLimit(ZDO z, bool verified, int price)
    {
        return verified && nearVerifiedReturn && !livePolicy.SustainedStall && RecentReturn(z) &&
            PortalCachePolicy.RoomForHandoff(ResidentCount, Plugin.ObjectLimit.Value, price) ? price : 0;
    }
    internal bool UnderCachePressure => livePolicy.Pressured;
    /// <summary>
    /// True only for the exact ZDO remembered as the last return, still under the same id, before
    /// its window expires, and still the live ZDO for that id.
    /// </summary>
    bool RecentReturn(ZDO z) =>
        z is not null && z.m_uid != ZDOID.None && ReferenceEquals(z, returnKey) &&
        z.m_uid == returnId && Time.unscaledTime < returnUntil &&
        ZDOMan.instance is not null && ZDOMan.instance.GetZDO(returnId) is not null &&
        ReferenceEquals(ZDOMan.instance.GetZDO(returnId), z);

    /// <summary>
    /// Starts a return window of PortalCachePolicy.NearReturnSeconds for the departure;
    /// RefreshReturnAnchor re-verifies the nearby flag.
    /// </summary>
    void RememberReturn(ZDO z)
    {
        nearVerifiedReturn = false;
        returnKey = z;
        returnId = z.m_uid;
        returnBegan = Time.unscaledTime;
        returnUntil = returnBegan + PortalCachePolicy.NearReturnSeconds;
    }
    void ResetLiveCache()
    {
        nearVerifiedReturn = false;
        returnKey = null; returnId = ZDOID.None;
        returnBegan = returnUntil = nextTrim = nextLiveReport = 0;
        lastLiveCost = 0;
        livePolicy.Reset(); ledgerAreas.Clear(); chargedSectors.Clear();
    }
    /// <summary>
    /// Held and roster must always be updated together; these two helpers are the only places that
    /// do so.
    /// </summary>
    void TrackHeld(ZDO z, ZNetView v)
    {
        Vector2s s = z.GetSector();
        roster.Track(z, z.m_uid, SectorKey.Pack(s.x, s.y));
        Held[z] = v;
    }
    void ForgetHeld(ZDO z)
    {
        roster.Remove(z);
        Held.Remove(z);
    }
    /// <summary>
    /// True when the view is the one Held recorded for the ZDO and roster still matches its id.
    /// </summary>
    internal bool OwnsRetentionCandidate(ZDO z, ZNetView view)
    {
        return z is not null && z.m_uid != ZDOID.None &&
            Held.TryGetValue(z, out ZNetView owned) &&
            ReferenceEquals(owned, view) && roster.Matches(z, z.m_uid);
    }
    /// <summary>
    /// Sums roster counts over the 3x3 sectors around (cx, cy). Sectors outside the short range,
    /// sectors already charged, and sectors within one of active's sector are skipped. Example:
    /// with center (5,5) and active at (6,6), sectors (5..6, 5..6) are skipped and five are
    /// counted.
    /// </summary>
    int Charge(int cx, int cy, ZDO active)
    {
        Vector2s activeSector = active?.GetSector() ?? default;
        int total = 0;
        for (int x = cx - 1; x <= cx + 1; x++)
        for (int y = cy - 1; y <= cy + 1; y++)
        {
            if (x < short.MinValue || x > short.MaxValue || y < short.MinValue || y > short.MaxValue) continue;
            if (active is not null && Math.Abs(x - activeSector.x) <= 1 && Math.Abs(y - activeSector.y) <= 1) continue;
            if (!chargedSectors.Add(SectorKey.Pack((short)x, (short)y))) continue;
            total += roster.InSector(x, y);
        }
        return total;
    }
    /// <summary>
    /// Decides whether Target may be parked in the dormant cache. If Park accepts its cost, up to
    /// three passes check the total count and live cost of all kept areas plus this one, choosing
    /// at most two victims to retire; failing after two victims rejects the admission.
    /// </summary>
    bool AdmitLive(ZDO target, bool verified)
    {
        if (dormant.Capacity == 0) return false;
        Vector2s s = target.GetSector();
        chargedSectors.Clear();
        // The sectors around the incoming target are not charged.
        int costHere = Charge(s.x, s.y, handoffTarget);
        bool recentReturn = RecentReturn(target);
        int largeReturnLimit = LargeReturnLimit(target, verified, costHere);
        if (!PortalCachePolicy.Park(verified, recentReturn, backgroundSelection, PreparationSeconds,
            costHere, Math.Max(largeReturnLimit,
            PortalCachePolicy.LiveBudget(Plugin.ObjectLimit.Value, livePolicy.Pressured,
            recentReturn || verified && !livePolicy.SustainedStall)))) return false;
        dormant.CopyTo(ledgerAreas, Time.unscaledTime);
        ZDO recentRetirement = null; ZDO secondRecentRetirement = null;
        for (int attempt = 0; attempt <= 2; attempt++)
        {
            chargedSectors.Clear();
            int running = Charge(s.x, s.y, handoffTarget);
            // retained starts at 1 for the area being admitted.
            int retained = 1; ResidencyEntry<ZDO> victim = default;
            foreach (ResidencyEntry<ZDO> area in ledgerAreas)
            {
                if (area.Key == target || area.Key == recentRetirement || area.Key == secondRecentRetirement) continue;
                retained++; running += Charge(area.X, area.Y, handoffTarget);
                bool recent = RecentReturn(area.Key);
                // Victims are never recent returns. Verified areas can only be chosen for a
                // verified or recent-return admission, unverified areas are preferred, then the
                // least recently used.
                if (!recent && (verified || recentReturn || !area.Verified) &&
                    (victim.Key is null || !area.Verified && victim.Verified ||
                     area.Verified == victim.Verified && area.LastUsed < victim.LastUsed)) victim = area;
            }
            // Under pressure only the new area may be kept; otherwise up to the cache capacity.
            if (retained <= (livePolicy.Pressured ? 1 : dormant.Capacity) &&
                running <= Math.Max(largeReturnLimit,
                PortalCachePolicy.LiveBudget(Plugin.ObjectLimit.Value, livePolicy.Pressured,
                recentReturn || verified && !livePolicy.SustainedStall))) break;
            if (victim.Key is null || recentRetirement is not null && secondRecentRetirement is not null) return false;
            if (recentRetirement is null) recentRetirement = victim.Key; else secondRecentRetirement = victim.Key;
        }
        // Victims are taken out only once admission has succeeded, and their instances are drained
        // with priority.
        if (recentRetirement is not null && dormant.Take(recentRetirement, Time.unscaledTime, out _))
            WakeRetirement(recentRetirement, "admission_budget");
        if (secondRecentRetirement is not null && dormant.Take(secondRecentRetirement, Time.unscaledTime, out _))
            WakeRetirement(secondRecentRetirement, "admission_budget");
        return true;
    }
    /// <summary>
    /// Forces an immediate drain sweep with priority limits for the retired destination's objects.
    /// </summary>
    void WakeRetirement(ZDO target, string reason)
    {
        nextDrain = 0;
        scanRemaining = 0;
        draining = true;
        returnPriorityRetirement = true;
        PortalDiagnostics.Event("cache_evicted", "reason=" + reason + " target=" + target.m_uid +
            " held=" + Held.Count);
    }
    /// <summary>
    /// Every 0.25 s, retires dormant destinations until the kept areas fit the live budget. Any
    /// area idle beyond the lease goes first. Under pressure only one candidate, the recent return
    /// or a small standby, may stay. At most three retirements happen per call.
    /// </summary>
    void TrimLiveCache()
    {
        float now = Time.unscaledTime;
        if (now < nextTrim) return;
        nextTrim = now + 0.25f;
        // A return window that has lapsed is forgotten.
        if (returnKey is not null && !RecentReturn(returnKey)) { returnKey = null; returnId = ZDOID.None; }
        int cost = 0;
        bool recent = false;
        bool shortStandby = false;
        for (int attempt = 0; attempt <= 2; attempt++)
        {
        int before = dormant.Count;
        dormant.CopyTo(ledgerAreas, now);
        // If copying pruned entries, the drain sweep restarts.
        if (before != dormant.Count) { nextDrain = 0; scanRemaining = 0; }
        int large = 0; ZDO candidate = null; bool candidateRecent = false; double candidateAge = double.NegativeInfinity;
        // Under pressure, picks the single area to keep: recent returns first, then the most
        // recently used area that fits the pressured budget.
        if (livePolicy.Pressured) foreach (ResidencyEntry<ZDO> area in ledgerAreas)
        {
            chargedSectors.Clear();
            int price = Charge(area.X, area.Y, Target);
            bool isRecent = RecentReturn(area.Key);
            if (isRecent || (!livePolicy.SustainedStall &&
                PortalCachePolicy.SmallStandby(area.Verified, now - area.LastUsed, price, Plugin.ObjectLimit.Value)))
            {
                if (price <= Math.Max(LargeReturnLimit(area.Key, area.Verified, price),
                    PortalCachePolicy.LiveBudget(Plugin.ObjectLimit.Value, true, true)) &&
                    (candidate is null || isRecent && !candidateRecent ||
                     isRecent == candidateRecent && area.LastUsed > candidateAge))
                { candidate = area.Key; candidateRecent = isRecent; candidateAge = area.LastUsed; }
            }
        }
        // One charge total for all kept areas, so overlapping areas are counted once.
        chargedSectors.Clear();
        cost = 0; recent = shortStandby = false; ZDO pressureVictim = null;
        string victimReason = "live_object_budget";
        foreach (ResidencyEntry<ZDO> area in ledgerAreas)
        {
            if (now - area.LastUsed >= PortalCachePolicy.LeaseSeconds)
            {
                pressureVictim = area.Key;
                victimReason = "idle_lease";
                break;
            }
            bool isRecent = RecentReturn(area.Key);
            if (livePolicy.Pressured && !ReferenceEquals(area.Key, candidate))
            {
                pressureVictim = area.Key;
                victimReason = "frame_pressure";
                break;
            }
            int price = Charge(area.X, area.Y, Target);
            if (isRecent) large = LargeReturnLimit(area.Key, area.Verified, price);
            recent |= isRecent;
            shortStandby |= livePolicy.Pressured && ReferenceEquals(area.Key, candidate) && !isRecent;
            cost += price;
        }
        // A victim found in the walk is retired, and the next attempt re-evaluates the cache.
        if (pressureVictim is not null)
        {
            if (dormant.Take(pressureVictim, now, out _))
                WakeRetirement(pressureVictim, victimReason);
        }
        else
        {
            // Otherwise stop once the cost fits; if it does not, evict an area other than a recent
            // return, or the oldest one.
            if (cost <= Math.Max(large, PortalCachePolicy.LiveBudget(Plugin.ObjectLimit.Value, livePolicy.Pressured, recent || shortStandby))) break;
            if (!dormant.EvictExcept(recent ? returnKey : null, out ZDO victim) && !dormant.EvictOldest(out victim)) break;
            WakeRetirement(victim, livePolicy.Pressured ? "frame_pressure" : "live_object_budget");
        }
        }
        lastLiveCost = cost;
        if (now >= nextLiveReport)
        {
            nextLiveReport = now + 5f;
            PortalDiagnostics.Event("live_cache", "dormant=" + dormant.Count +
                " dormant_objects=" + lastLiveCost +
                " live_budget=" + PortalCachePolicy.LiveBudget(Plugin.ObjectLimit.Value,
                livePolicy.Pressured, recent || shortStandby) +
                " exact_return_near=" + nearVerifiedReturn +
                " held_total=" + Held.Count +
                " frame_pressure=" + livePolicy.Pressured + " plans=" + streams.Count +
                " recent_return=" + recent + " short_verified_standby=" + shortStandby + " idle_construction=" + Plugin.IdleConstruction.Value);
        }
    }
    /// <summary>
    /// Releases held objects in two phases: a paced roster scan collects up to 64 candidates,
    /// skipping kept sectors, and a removal phase destroys or hands back up to 12 or 32 of them per
    /// frame. force ignores time limits and pacing and is not charged to the budget.
    /// </summary>
    void Drain(bool keepSelected, bool force = false)
    {
        if (Held.Count == 0)
        {
            draining = false;
            scanRemaining = 0;
            return;
        }
        // Without pending candidates, nothing runs before nextDrain unless forced.
        if (!force && drainCandidates.Count == 0 && Time.unscaledTime < nextDrain) return;
        long started = Stopwatch.GetTimestamp();
        try
        {
        // Scan caps of 96 entries per call or 256 when forced, and a scan time budget of 0.16 ms;
        // the first entry always runs.
        const int maximumCandidates = 64;
        const int iterationScanWork = 96;
        const int fullSweepScanWork = 256;
        const double measuredBudgetMs = 0.16;
        if (drainCandidates.Count == 0)
        {
            bool retainSelected = keepSelected && Selected is not null && Target is not null;
            Vector2s destinationZone = retainSelected ? Target.GetSector() : default;
            drainZoneKeep.Clear();
            if (scanRemaining <= 0 || force) scanRemaining = roster.Count;
            int scan = force ? Math.Min(fullSweepScanWork, roster.Count) :
                Math.Min(iterationScanWork, Math.Min(scanRemaining, roster.Count));
            for (int i = 0; i < scan; i++)
            {
                if (!force && i != 0 &&
                    (Stopwatch.GetTimestamp() - started) * 1000.0 /
                        Stopwatch.Frequency >= measuredBudgetMs) break;
                ZDO z = roster.Next(ref drainCursor);
                if (z is null) break;
                scanRemaining--;
                drainScanned++;
                if (z.m_uid != ZDOID.None && roster.Matches(z, z.m_uid))
                {
                    Vector2s zone = z.GetSector();
                    if (!drainZoneKeep.TryGetValue(zone, out bool keepZone))
                    {
                        // Sectors within one ring of the kept destination, or inside a dormant
                        // area, are kept; entries failing roster.Matches become candidates anyway.
                        keepZone = retainSelected && RegionStreamingPolicy.Ring(
                            zone.x, zone.y, destinationZone.x, destinationZone.y) <= 1 ||
                            dormant.ContainsZone(zone.x, zone.y, Time.unscaledTime);
                        drainZoneKeep.Add(zone, keepZone);
                    }
                    if (keepZone) continue;
                }
                drainCandidates.Enqueue(new DrainEntry(z));
                if (drainCandidates.Count >= maximumCandidates) break;
            }
            nextDrain = 0;
            // A completed sweep with nothing to release ends return priority and waits 0.5 s
            // before scanning again.
            if (scanRemaining <= 0 && drainCandidates.Count == 0)
            {
                returnPriorityRetirement = false;
                nextDrain = Time.unscaledTime + 0.5f;
            }
        }
        int removalsPerFrame = returnPriorityRetirement || livePolicy.Pressured ? 32 : 12;
        double drainBudget = returnPriorityRetirement || livePolicy.Pressured ? 0.4 : 0.18;
        // Removal time is the larger of the base budget and the remaining preparation time, capped
        // at 0.5 ms. Example: 0.18 ms base with 1.2 ms remaining gives 0.5 ms.
        double effectiveDrainBudget = Math.Min(0.5, Math.Max(drainBudget,
            RemainingPreparation));
        for (int n = 0; n < removalsPerFrame && drainCandidates.Count > 0 &&
                        (force || n == 0 || (Stopwatch.GetTimestamp() - started) * 1000.0 /
                            Stopwatch.Frequency < effectiveDrainBudget); n++)
        {
            DrainEntry entry = drainCandidates.Dequeue();
            ZDO z = entry.Data;
            // Stale entries are skipped: the ZDO changed id or is no longer held.
            if (z is null || z.m_uid != entry.Id || !Held.TryGetValue(z, out ZNetView view)) continue;
            if (!roster.Matches(z, z.m_uid))
            {
                if (view) view.GetComponent<RemotePresentation>()?.Restore();
                ForgetHeld(z);
                continue;
            }
            // Objects wanted by the kept selection or by a dormant area are left in place.
            if (keepSelected && Wanted(z)) continue;
            if (DormantWants(z)) continue;
            bool canClearCurrentDestination = !NativeSceneResidency.Keeps(z);
            if (view is not null && ReferenceEquals(view.GetZDO(), z) && z.m_uid != ZDOID.None && canClearCurrentDestination)
            {
                // When the scene no longer maps this ZDO to the held view, the view is only
                // restored and forgotten, never destroyed.
                Dictionary<ZDO, ZNetView> createdInstances = Api.Instances.Invoke(scene);
                if (!createdInstances.TryGetValue(z, out ZNetView scheduledInstance) ||
                    !ReferenceEquals(scheduledInstance, view))
                {
                    view.GetComponent<RemotePresentation>()?.Restore();
                    ForgetHeld(z);
                    continue;
                }
            }
            // When RetirementPacing refuses, the entry goes back to the end of the queue and
            // removal stops for this frame.
            if (view is not null && ReferenceEquals(view.GetZDO(), z) && z.m_uid != ZDOID.None && canClearCurrentDestination &&
                !force && !RetirementPacing.Take(
                    Plugin.SectorRemovalsPerFrame.Value, livePolicy.Pressured))
            {
                drainCandidates.Enqueue(entry);
                break;
            }
            // Destruction unhooks the view from the scene's instance map and from its ZDO before
            // the game object is destroyed.
            if (view is not null && ReferenceEquals(view.GetZDO(), z) && z.m_uid != ZDOID.None && canClearCurrentDestination)
            {
                BuildingVisuals.NoteRemoval(view, z);
                Api.Instances.Invoke(scene).Remove(z);
                if (view.GetZDO() is not null) view.ResetZDO();
                StreamingTerrainUnload.Destroy(view.gameObject);
                drainRemoved++;
            }
            else if (view) view.GetComponent<RemotePresentation>()?.Restore(); // keep a reclaimed native reference rendered
            ForgetHeld(z);
        }
        // Draining continues on later frames while candidates remain.
        draining = drainCandidates.Count > 0;
        }
        finally
        {
            double spent = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            if (!force) objectBudget.Spend(spent);
            drainCpu += spent; drainMax = Math.Max(drainMax, spent);
            if (Time.unscaledTime >= nextDrainReport)
            {
                nextDrainReport = Time.unscaledTime + 5f;
                PortalDiagnostics.Event("residency_cleanup", "scanned=" + drainScanned +
                    " removed=" + drainRemoved + " sector_decisions=" + drainZoneKeep.Count +
                    " active_construction_priority_frames=3/4" +
                    " pending=" + drainCandidates.Count + " return_priority=" + returnPriorityRetirement +
                    " resident_over_cap=" + Math.Max(0, ResidentCount - Plugin.ObjectLimit.Value) +
                    " cpu_ms=" + drainCpu.ToString("F2") + " max_ms=" + drainMax.ToString("F2"));
                drainCpu = drainMax = 0; drainRemoved = drainScanned = 0;
            }
        }
    }

    /// <summary>
    /// Makes a portal the foreground selection for a crossing. An unresolved link only triggers a
    /// link request and a diagnostic. An already valid selection just refreshes data; otherwise the
    /// selection switches and readiness is forced.
    /// </summary>
    internal void FocusForCrossing(TeleportWorld portal)
    {
        if (portal is null) return;
        backgroundSelection = false;
        lastPreparationIntent = Time.unscaledTime;
        ZDO source = portal.GetComponent<ZNetView>()?.GetZDO();
        ZDO target = PortalNetwork.Destination(source);
        if (target is null || scene is null || ZNet.instance is null)
        {
            if (source is not null) RequestLinkData(source);
            PortalDiagnostics.Event("crossing_focus_unavailable",
                "source=" + (source?.m_uid.ToString() ?? "none") +
                " linked_target=" + (source?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).ToString() ?? "none") +
                " reciprocal_link=" + (target is not null) +
                " selected_source=" + (Source?.m_uid.ToString() ?? "none"));
            return;
        }

        if (Selected == portal && Source == source && Target == target &&
            (streamPlan?.Valid ?? false))
        {
            lostAt = 0;
            RequestData();
            return;
        }
        SwitchSelection(portal, source, target, "crossing_focus");
        RequestData();
        AssessReady(true);
    }

    /// <summary>
    /// Matches a native teleport to the current preparation. The target must lie within 6 m of the
    /// arrival point while the plugin runs with preload in the same scene. A failed match clears
    /// any selection as a destination mismatch.
    /// </summary>
    internal void BeginNativeTransit(TeleportWorld portal, Vector3 arrival)
    {
        ZDO source = portal is null ? null :
            portal.GetComponent<ZNetView>()?.GetZDO();
        ZDO target = PortalNetwork.Destination(source);
        bool matched = InstaPort.Plugin.Instance?.Running == true &&
            Plugin.Preload.Value && scene is not null && ZNetScene.instance == scene &&
            ZNet.instance is not null && target is not null &&
            (target.GetPosition() - arrival).sqrMagnitude < 36f;
        string previousTarget = Target?.m_uid.ToString() ?? "none";
        if (matched) FocusForCrossing(portal);
        // Rechecked after FocusForCrossing, because focusing can fail to produce a valid plan.
        matched = matched && Selected == portal && Source == source && Target == target &&
            (streamPlan?.Valid ?? false);
        if (!matched && Selected is not null) ClearSelection(true, "native_destination_mismatch");
        PortalDiagnostics.Event("native_destination_focus",
            "source=" + (source?.m_uid.ToString() ?? "none") +
            " target=" + (target?.m_uid.ToString() ?? "none") +
            " previous_target=" + previousTarget + " matched=" + matched +
            " arrival=" + arrival.ToString("F1") + " native_validation_retained=true");
    }
}
