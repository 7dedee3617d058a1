/*
 * Pre-creates network-object clones with Unity's InstantiateAsync under an inactive staging root.
 * When the game's ZNetView initialization later instantiates the same prefab for the same ZDO, it
 * hands over the finished clone instead of cloning natively. WaitFor admits jobs for requested
 * objects and StageWorld admits speculative world jobs; both share per-frame start counters and
 * pending caps. Maintain and Pump walk live jobs each frame to poll completion, park background
 * jobs, retire unused ones and time out stalled ones, and Instantiate consumes a clone. Pump first
 * builds the staging root and runs a probe proving staged clones stay dormant until activation.
 * Any probe failure or caught exception calls Disable, which cancels all jobs and holds until
 * Reset.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace InstaPort
{
    internal static class PortalAsync
    {
        /// <summary>
        /// One staged clone request. Lease carries the claimed, consumed and cancelled flags that
        /// every loop in this class checks before acting on the job.
        /// </summary>
        private sealed class Job
        {
            internal ZDO Data;
            /// <summary>
            /// Captured at launch so Valid can tell whether the ZDO object now carries a different
            /// uid or is no longer the one registered under this id.
            /// </summary>
            internal ZDOID Id;
            internal ZNetScene Scene;
            internal UnityEngine.GameObject Prefab;
            internal UnityEngine.GameObject Clone;
            internal AsyncInstantiateOperation<UnityEngine.GameObject> Operation;
            /// <summary>
            /// Started is the launch time, used for oldest-first eviction and unused retirement.
            /// WaitStarted is the timeout base, and Park moves it forward by time spent parked.
            /// </summary>
            internal float Started;
            internal float WaitStarted;
            /// <summary>
            /// Set when the result is accepted; Instantiate measures how long the finished clone
            /// waited for its consumer from this value.
            /// </summary>
            internal float CompletedAt;
            internal bool World;
            internal bool Distant;
            internal Action<ZDO> Ready;
            /// <summary>
            /// Negative means not parked; otherwise this is the unscaled time the job was last
            /// found in the background.
            /// </summary>
            internal float ParkedAt = -1f;
            internal readonly InstaPort.Core.AsyncCloneLease Lease = new InstaPort.Core.AsyncCloneLease();
        }
        /// <summary>
        /// Holds at most one job per ZDO; both launch paths look the ZDO up before Start calls Add,
        /// which would throw on a duplicate key.
        /// </summary>
        private static readonly Dictionary<ZDO, Job> jobs = new Dictionary<ZDO, Job>(InstaPort.Core.ReferenceIdentity<ZDO>.Instance);
        /// <summary>
        /// Launch order for Pump's walk; Discard and consumption remove entries so it tracks the
        /// dictionary.
        /// </summary>
        private static readonly InstaPort.Core.AsyncStageQueue<Job> integrationOrder = new InstaPort.Core.AsyncStageQueue<Job>();
        private static readonly InstaPort.Core.CloneThroughput throughput = new InstaPort.Core.CloneThroughput();
        private static readonly InstaPort.Core.CloneThroughput worldThroughput = new InstaPort.Core.CloneThroughput();
        private static readonly InstaPort.Core.IntegrationCompletionWindow completionWindow = new InstaPort.Core.IntegrationCompletionWindow();
        private static readonly InstaPort.Core.SnapshotAdmission snapshotAdmission = new InstaPort.Core.SnapshotAdmission();
        /// <summary>
        /// Last limit returned by snapshotAdmission; 7 is the starting value and the value Reset
        /// restores, and it is reported in diagnostics.
        /// </summary>
        private static int lastLaunchLimit = 7;
        private static int expandedLaunches;
        private static bool measuringIntegration;
        private static bool integrationMixed;
        /// <summary>
        /// Caches the Eligible verdict per prefab, so the component scan runs once per prefab until
        /// Reset.
        /// </summary>
        private static readonly Dictionary<UnityEngine.GameObject, bool> eligible = new Dictionary<UnityEngine.GameObject, bool>();
        private static readonly HashSet<UnityEngine.GameObject> reportedExpensive = new HashSet<UnityEngine.GameObject>();
        private static readonly Dictionary<UnityEngine.GameObject, InstaPort.Core.AsyncRetry> retries = new Dictionary<UnityEngine.GameObject, InstaPort.Core.AsyncRetry>();
        private static readonly Dictionary<Type, bool> componentSafety = new Dictionary<Type, bool>();
        /// <summary>
        /// Reused snapshot list, so Cancel can remove entries from jobs while a loop is walking
        /// them.
        /// </summary>
        private static readonly List<Job> scratch = new List<Job>();
        /// <summary>
        /// Inactive parent of every async clone; because it stays inactive, staged clones are not
        /// active in the hierarchy until detached.
        /// </summary>
        private static UnityEngine.GameObject root;
        private static UnityEngine.GameObject probeTemplate;
        private static AsyncInstantiateOperation<UnityEngine.GameObject> probe;
        private static bool verified;
        private static bool disabled;
        /// <summary>
        /// Set by GuardAwake when a network view wakes under the staging root; the next Maintain or
        /// Pump turns staging off.
        /// </summary>
        private static bool prematureAwake;
        internal static bool Available;
        internal static bool ProbeActivation;
        private static float probeStarted;
        private static float nextReport;
        /// <summary>
        /// Starts at -1 so the first BeginFrame always resets the per-frame counters.
        /// </summary>
        private static int frame = -1;
        private static int startedThisFrame;
        /// <summary>
        /// Frame in which a remote admission was refused; LaunchSaturated reports saturation for
        /// the rest of that frame.
        /// </summary>
        private static int admissionBlockedFrame = -1;
        private static int worldStartedThisFrame;
        private static int worldCount;
        private static int integratedThisFrame;
        private static int staged;
        private static int activated;
        private static int discarded;
        private static int eligiblePrefabs;
        private static int nativePrefabs;
        private static int reportedPrefabs;
        private static int polledCompletions;
        private static int worldStaged;
        private static int worldConsumed;
        private static int worldFallback;
        private static int worldDistantCount;
        private static int unusedRetired;
        private static int admitted;
        private static int operationTimeouts;
        private static int launchCountDenied;
        private static int launchPendingDenied;
        private static int launchBudgetDenied;
        private static int peakPending;
        private static int parkedEvictions;
        private static int handoffConsumed;
        private static int locationQueueBlocked;
        private static int locationStartsBlocked;
        private static double snapshotMs;
        private static double activationMs;
        private static double maxLatencyMs;
        private static double engineIntegrationMs;
        private static double maxEngineIntegrationMs;
        private static double readyWaitMs;
        private static double maxReadyWaitMs;
        private static int readyWaitSamples;
        private static double deactivateMs;
        private static double poseMs;
        private static double detachMs;
        private static double awakeMs;
        private static double maxAwakeMs;
        private static string slowestAwake = "none";

        /// <summary>
        /// Includes location preparation jobs, so every cap checked against Count shares capacity
        /// with location work.
        /// </summary>
        internal static int Count { get { return jobs.Count + LocationPreparation.Count; } }
        /// <summary>
        /// Counts jobs holding a finished clone that has been neither handed over nor cancelled.
        /// </summary>
        internal static int CompletedWaiting
        {
            get
            {
                int completed = 0;
                foreach (Job job in jobs.Values)
                    if (job.Clone != null && !job.Lease.Cancelled && !job.Lease.Consumed) completed++;
                return completed;
            }
        }
        /// <summary>
        /// Invokes the callback inside a foreach over the dictionary, so the callback must not add
        /// or remove jobs or the enumeration throws.
        /// </summary>
        internal static void PrioritizeCompleted(Action<ZDO> ready)
        {
            foreach (Job job in jobs.Values)
                if (job.Clone != null && !job.Lease.Cancelled && !job.Lease.Consumed) ready(job.Data);
        }
        /// <summary>
        /// Counts jobs whose result has not yet been claimed; claimed, consumed or cancelled jobs
        /// are excluded.
        /// </summary>
        internal static int PendingOperations
        {
            // A cancelled Unity operation still occupies effort until its
            // completion callback runs; treating it as free created a
            // start/cancel/start churn loop.
            get
            {
                int operations = 0;
                foreach (Job job in jobs.Values)
                    if (!job.Lease.ResultClaimed && !job.Lease.Cancelled && !job.Lease.Consumed) operations++;
                return operations;
            }
        }
        internal static bool LocationReady
        {
            get { return Enabled && verified && root != null; }
        }
        internal static Transform StagingParent { get { return root.transform; } }
        /// <summary>
        /// Refuses before verification or when the streaming controller rejects the combined remote
        /// and location pending operations. The two counters note when the 32 queue or 32 start
        /// limit has been reached, and the last call makes the decision with 32 as the cap.
        /// </summary>
        internal static bool CanStartLocation()
        {
            BeginFrame();
            if (!LocationReady || !StreamingController.CanStartAsync(PendingOperations + LocationPreparation.PendingOperations, startedThisFrame))
                return false;
            if (Count >= 32) locationQueueBlocked++;
            if (startedThisFrame >= 32) locationStartsBlocked++;
            return InstaPort.Core.PrerequisiteCapacity.CanStartLocation(Count, startedThisFrame, 32);
        }
        /// <summary>
        /// Books the slot in the same startedThisFrame counter generic starts use, so location
        /// starts reduce what WaitFor and StageWorld may launch this frame.
        /// </summary>
        internal static bool ReserveLocationStart()
        {
            if (!CanStartLocation()) return false;
            startedThisFrame++;
            return true;
        }
        /// <summary>
        /// Allows a fixed number of location integrations per frame, computed from display frame
        /// time, baseline cost, the configured minimum FPS and remaining preparation budget. A
        /// granted slot also keeps the integration budget active.
        /// </summary>
        internal static bool ReserveLocationIntegration()
        {
            BeginFrame();
            PortalClient client = Plugin.Instance?.Client;
            if (client == null || !LocationReady || integratedThisFrame >= InstaPort.Core.AsyncPreparation.IntegrationLimit(
                client.DisplayFrameMs, client.Budget.BaselineMs, Plugin.MinimumFps.Value, client.RemainingPreparation))
                return false;
            AsyncIntegrationBudget.Update(true);
            integratedThisFrame++;
            return true;
        }
        internal static int WorldCount { get { return worldCount; } }
        internal static bool Contains(ZDO z) { return jobs.ContainsKey(z); }
        internal static int ParkedCount { get { int parked = 0; foreach (var job in jobs.Values) if (job.ParkedAt >= 0f) parked++; return parked; } }
        /// <summary>
        /// A job counts as foreground while the streaming controller wants its object natively or
        /// the client has selected it for staging.
        /// </summary>
        private static bool Foreground(Job job)
        {
            return StreamingController.NativeWanted(job.Data) ||
                Plugin.Instance?.Client?.StageSelected(job.Data) == true;
        }
        /// <summary>
        /// Returns true when the job is in the background. Returning to the foreground credits the
        /// parked span to the timeout: parked at 10 s and foreground again at 12 s moves
        /// WaitStarted 2 s later. A job parked past the policy limit is evicted.
        /// </summary>
        private static bool Park(Job job)
        {
            if (Foreground(job))
            {
                if (job.ParkedAt >= 0f) { job.WaitStarted += Math.Max(0f, Time.unscaledTime - job.ParkedAt); job.ParkedAt = -1f; }
                return false;
            }
            if (job.ParkedAt < 0f) job.ParkedAt = Time.unscaledTime;
            if (InstaPort.Core.RegionStreamingPolicy.ParkExpired(Time.unscaledTime, job.ParkedAt)) { parkedEvictions++; Cancel(job); }
            return true;
        }
        /// <summary>
        /// Only when Count has reached GenericPendingLimit, it cancels the one background job with
        /// the earliest Started time. If every job is foreground, nothing is cancelled.
        /// </summary>
        private static void MakeRoom()
        {
            if (Count < InstaPort.Core.PrerequisiteCapacity.GenericPendingLimit) return;
            Job victim = null;
            foreach (Job job in jobs.Values)
                if (!Foreground(job) && (victim == null || job.Started < victim.Started)) victim = job;
            if (victim != null) { parkedEvictions++; Cancel(victim); }
        }
        /// <summary>
        /// Generic starts here use a limit of 8.
        /// </summary>
        internal static bool LaunchSaturated
        {
            get
            {
                BeginFrame();
                // A refused take was already measured against observed frame
                // effort in this same update. Keep that cadence stable instead
                // of rebooking a just-refused completion before generic work.
                return admissionBlockedFrame == Time.frameCount ||
                    !InstaPort.Core.PrerequisiteCapacity.CanStartGeneric(Count, startedThisFrame, 8);
            }
        }
        // Managed code cannot determine the independent CPU portions inside
        // one opaque engine call. Attribute that call as a batch only when a
        // location completion was pending during the same call.
        internal static void BeginIntegration()
        {
            // Whether location work was pending is captured when the call starts, so completions
            // during the call are attributed against that state.
            measuringIntegration = true;
            integrationMixed = LocationPreparation.PendingOperations > 0;
        }
        /// <summary>
        /// Ignored unless BeginIntegration armed it, so a stray call adds no sample. The completion
        /// window splits the measured time into a sample that both throughput estimators record;
        /// with no jobs the window is told it is idle.
        /// </summary>
        internal static void EndIntegration(double milliseconds)
        {
            if (!measuringIntegration) return;
            measuringIntegration = false;
            engineIntegrationMs += milliseconds;
            maxEngineIntegrationMs = Math.Max(maxEngineIntegrationMs, milliseconds);
            InstaPort.Core.IntegrationCompletionWindow.Sample sample = completionWindow.Phase(Time.frameCount, milliseconds, integrationMixed);
            if (jobs.Count == 0) completionWindow.Idle();
            throughput.Integration(Time.frameCount, sample.Milliseconds, sample.Completed, sample.Mixed);
            worldThroughput.Integration(Time.frameCount, sample.Milliseconds, sample.Completed, sample.Mixed);
        }
        /// <summary>
        /// True only for a live job still waiting on Unity; once a clone arrives it is ready rather
        /// than pending.
        /// </summary>
        internal static bool IsPending(ZDO z)
        {
            Job job;
            return jobs.TryGetValue(z, out job) && !job.Lease.Cancelled && !job.Lease.Consumed && job.Clone == null;
        }
        private static bool Enabled
        {
            get
            {
                // Staging needs the probe to be available, integration tracking, no disable, the
                // preload option on, a running plugin and an active streaming controller; any
                // false makes Maintain and Pump cancel all jobs.
                return Available && FramePhases.IntegrationTracked && !disabled && Plugin.AsyncPreload.Value &&
                    (Plugin.Instance?.Running ?? false) && StreamingController.Active;
            }
        }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds, for example 25,000 ticks at a frequency of
        /// 10,000,000 gives 2.5 ms.
        /// </summary>
        private static double Elapsed(long t)
        {
            return (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
        }
        /// <summary>
        /// Resets the integration, start and world-start counters once per Unity frame, on the
        /// first call that sees a new frameCount.
        /// </summary>
        private static void BeginFrame()
        {
            if (frame != Time.frameCount) { frame = Time.frameCount; integratedThisFrame = startedThisFrame = worldStartedThisFrame = 0; }
        }
        /// <summary>
        /// Returns the milliseconds spent; any exception turns async staging off for good until
        /// Reset rather than propagating into the frame.
        /// </summary>
        internal static double Maintain()
        {
            long t0 = Stopwatch.GetTimestamp();
            try { MaintainCore(); }
            catch (Exception ex) { Disable("maintenance_" + ex.GetType().Name); }
            return Elapsed(t0);
        }
        private static void MaintainCore()
        {
            // Keeps the integration budget engaged only while remote or location operations are
            // actually pending.
            AsyncIntegrationBudget.Update(Enabled && (PendingOperations > 0 || LocationPreparation.PendingOperations > 0));
            if (!Enabled) { CancelAll(); return; }
            if (prematureAwake) { Disable("premature_network_awake"); return; }
            scratch.Clear(); scratch.AddRange(jobs.Values);
            // Walks a snapshot in dictionary order; Pump does the same pass in launch order.
            foreach (Job job in scratch)
                if (!job.Lease.Cancelled && !job.Lease.Consumed)
                {
                    if (!Valid(job)) Cancel(job);
                    else
                    {
                        // Polls before parking so a finished operation is claimed even if the job
                        // is then found to be in the background.
                        Poll(job);
                        if (!Park(job))
                        {
                            // Asks the world policy whether a world job nobody selected should be
                            // dropped, given whether its clone exists and its age in seconds.
                            if (InstaPort.Core.WorldPreparation.RetireUnused(job.World && !Plugin.Instance.Client.StageSelected(job.Data), job.Clone != null, Time.unscaledTime - job.Started))
                            {
                                unusedRetired++; Cancel(job);
                            }
                            else if (!job.Lease.Cancelled && Enabled && job.Clone == null && InstaPort.Core.AsyncPreparation.Expired(Time.unscaledTime, job.WaitStarted)) Timeout(job);
                        }
                    }
                }
            // Covers a probe that never completes while Pump is not being called; the same 3
            // second limit is checked in Pump.
            if (!verified && probe != null && !probe.isDone && Time.unscaledTime - probeStarted > 3f) Disable("probe_timeout");
        }
        /// <summary>
        /// After verification this returns 0 at once, so boot only pays for pumping while the probe
        /// is outstanding.
        /// </summary>
        internal static double Warmup()
        {
            // While verification is pending, boot repeatedly registers itself as
            // a cheap frame callback. Stop then instead of spending measurable
            // CPU polling an unused inactive Unity operation for the whole boot.
            if (!Enabled || verified) return 0.0;
            return Pump();
        }

        // Inactive asynchronous staging cannot use Unity's activation priority
        // modes, so completed clones are activated on demand. A single coarse
        // timestamp measures this phase without adding per-prefab
        // monotonic-clock overhead to the hot path.
        internal static double Pump()
        {
            long t0 = Stopwatch.GetTimestamp();
            try { PumpCore(); }
            catch (Exception ex) { Disable("pump_" + ex.GetType().Name); }
            return Elapsed(t0);
        }
        private static void PumpCore()
        {
            if (!Enabled) { CancelAll(); return; }
            if (prematureAwake) { Disable("premature_network_awake"); return; }
            BeginFrame();
            // First pass builds the staging root and a probe template holding a PortalAsyncProbe
            // component, then starts one async clone of it under the root.
            if (root == null)
            {
                root = new UnityEngine.GameObject("InstaPortInactiveStaging");
                root.SetActive(false);
                probeTemplate = new UnityEngine.GameObject("InstaPortActivationProbe");
                probeTemplate.SetActive(false);
                probeTemplate.transform.SetParent(root.transform, false);
                probeTemplate.AddComponent<PortalAsyncProbe>();
                // The template is active itself but inactive in the hierarchy under root, matching
                // how real prefab clones sit while staged.
                probeTemplate.SetActive(true);
                probeStarted = Time.unscaledTime;
                try { probe = UnityEngine.Object.InstantiateAsync(probeTemplate, root.transform, Vector3.zero, Quaternion.identity); }
                catch (Exception ex) { Disable("probe_start_" + ex.GetType().Name); return; }
            }
            if (!verified)
            {
                if (probe == null) { Disable("probe_missing"); return; }
                if (!probe.isDone)
                {
                    if (Time.unscaledTime - probeStarted > 3f) Disable("probe_timeout");
                    return;
                }
                // Accepts only a result of exactly one object; anything else fails the probe.
                UnityEngine.GameObject result = probe.Result != null && probe.Result.Length == 1 ? probe.Result[0] : null;
                PortalAsyncProbe component = result == null ? null : result.GetComponent<PortalAsyncProbe>();
                // The staged probe must be inactive in the hierarchy, parented to root and not yet
                // woken.
                bool ok = component != null && !result.activeInHierarchy && result.transform.parent == root.transform && component.Awakes == 0;
                try
                {
                    // Exercise the activation path on a disposable unparented
                    // hierarchy rather than reactivating the probe installed in staging.
                    if (ok)
                    {
                        // Repeats the handoff sequence Instantiate uses: deactivate, detach
                        // keeping world pose, activate. It must produce exactly one Awake and one
                        // enable, with InScope set while ProbeActivation is raised.
                        result.SetActive(false);
                        result.transform.SetParent(null, true);
                        ProbeActivation = true;
                        try { result.SetActive(true); ok = component.Awakes == 1 && component.Enabled == 1 && component.InScope; }
                        finally { ProbeActivation = false; }
                    }
                    if (ok)
                        ok = VerifyDirectClone();
                }
                finally
                {
                    // Probe objects are destroyed whether or not the checks passed, and clearing
                    // probe means verification never restarts without Reset.
                    if (result != null) UnityEngine.Object.Destroy(result);
                    if (probeTemplate != null) UnityEngine.Object.Destroy(probeTemplate);
                    probeTemplate = null;
                    probe = null;
                }
                if (!ok) { Disable("inactive_activation_probe_failed"); return; }
                verified = true;
                PortalDiagnostics.Event("async_stage_ready", "inactive_awake_verified=True direct_awake_verified=True max_pending=32 integration_mode=engine_budgeted fallback_snapshot_starts=7 measured_snapshot_max=31");
            }
            // Launch order, so earlier launches get polled, parked or timed out first within the
            // frame.
            integrationOrder.CopyTo(scratch);
            foreach (Job job in scratch)
                if (!job.Lease.Cancelled && !job.Lease.Consumed)
                {
                    if (!Valid(job)) Cancel(job);
                    else
                    {
                        Poll(job);
                        if (!Park(job))
                        {
                            if (InstaPort.Core.WorldPreparation.RetireUnused(job.World && !Plugin.Instance.Client.StageSelected(job.Data), job.Clone != null, Time.unscaledTime - job.Started))
                            {
                                unusedRetired++; Cancel(job);
                            }
                            else if (!job.Lease.Cancelled && Enabled && job.Clone == null && InstaPort.Core.AsyncPreparation.Expired(Time.unscaledTime, job.WaitStarted)) Timeout(job);
                        }
                    }
                }

            // Reports at most every 2 seconds and only when something happened or new prefabs were
            // classified; the counters then restart for the next window.
            if (Time.unscaledTime >= nextReport)
            {
                if (staged + activated + discarded > 0 || jobs.Count > 0 || reportedPrefabs != eligible.Count)
                {
                    nextReport = Time.unscaledTime + 2f;
                    PortalDiagnostics.Event("async_stage_work", "pending=" + jobs.Count +
                        " completed_waiting=" + CompletedWaiting + " staged=" + staged + " activated=" + activated + " discarded=" + discarded +
                        " mean_completed_wait_ms=" + (readyWaitSamples > 0 ? readyWaitMs / readyWaitSamples : 0).ToString("F2") +
                        " max_completed_wait_ms=" + maxReadyWaitMs.ToString("F2") + " consumed_samples=" + readyWaitSamples +
                        " snapshot_ms=" + snapshotMs.ToString("F2") +
                        " activation_ms=" + activationMs.ToString("F2") + " max_stage_latency_ms=" + maxLatencyMs.ToString("F2") +
                        " deactivate_ms=" + deactivateMs.ToString("F2") + " pose_ms=" + poseMs.ToString("F2") + " detach_ms=" + detachMs.ToString("F2") +
                        " awake_enable_ms=" + awakeMs.ToString("F2") + " max_awake_enable_ms=" + maxAwakeMs.ToString("F2") + " slowest_awake_prefab=" + slowestAwake + " eligible_prefabs=" + eligiblePrefabs + " native_only_prefabs=" + nativePrefabs + " retry_prefabs=" + retries.Count +
                        " polled_completions=" + polledCompletions + " inspected_component_types=" + componentSafety.Count +
                        " integration_mode=engine_budgeted inactive_parent=true engine_admissions=" + admitted +
                        " engine_integration_ms=" + engineIntegrationMs.ToString("F3") + " max_engine_integration_ms=" + maxEngineIntegrationMs.ToString("F3") +
                        " measured_integration_samples=" + throughput.IntegrationSamples +
                        " observed_completions=" + completionWindow.ObservedCompletions + " outside_phase_completions=" + completionWindow.OutsideCompletions +
                        " unmeasured_completions=" + completionWindow.UnmeasuredCompletions + " integration_cost_windows=" + completionWindow.Samples +
                        " snapshot_samples=" + snapshotAdmission.Samples + " last_snapshot_launch_limit=" + lastLaunchLimit + " measured_extra_launches=" + expandedLaunches +
                        " snapshot_count_denials=" + launchCountDenied + " pending_denials=" + launchPendingDenied +
                        " dispatch_late_denials=" + launchBudgetDenied + " peak_pending=" + peakPending +
                        " estimated_clone_ms=" + throughput.EstimatedMs.ToString("F3") + " estimated_remote_clone_ms=" + throughput.EstimatedMs.ToString("F3") + " estimated_world_clone_ms=" + worldThroughput.EstimatedMs.ToString("F3") +
                        " measured_admission=true admission_policy=snapshot_cost_and_pending fallback_start_cap=7 measured_start_cap=31 unchanged_pending_cap=32" +
                        " prerequisite_pending_reserve=1 prerequisite_start_reserve=1" +
                        " location_queue_denials=" + locationQueueBlocked + " location_start_denials=" + locationStartsBlocked +
                        " operation_timeouts=" + operationTimeouts +
                        " parked=" + ParkedCount + " parked_evictions=" + parkedEvictions +
                        " source_handoffs_consumed=" + handoffConsumed +
                        " retired_unused=" + unusedRetired + " distant_pending=" + worldDistantCount +
                        " world_pending=" + worldCount + " world_staged=" + worldStaged + " world_consumed=" + worldConsumed + " world_native_fallback=" + worldFallback);
                    // Setting reportedPrefabs to the current eligible count means the next report
                    // fires on activity or when another prefab is classified.
                    staged = activated = discarded = polledCompletions = 0; snapshotMs = activationMs = maxLatencyMs = 0; readyWaitMs = maxReadyWaitMs = 0; readyWaitSamples = 0; deactivateMs = poseMs = detachMs = awakeMs = maxAwakeMs = 0; slowestAwake = "none"; admitted = operationTimeouts = 0; peakPending = launchBudgetDenied = launchPendingDenied = launchCountDenied = 0; expandedLaunches = 0; unusedRetired = worldFallback = worldConsumed = worldStaged = 0; parkedEvictions = handoffConsumed = 0; locationQueueBlocked = locationStartsBlocked = 0; reportedPrefabs = eligible.Count; engineIntegrationMs = maxEngineIntegrationMs = 0;
                }
            }
        }

        /// <summary>
        /// A direct clone under the inactive root must report zero Awake and zero enable calls,
        /// then exactly one of each after being deactivated, detached and activated. The clone is
        /// destroyed in every case.
        /// </summary>
        private static bool VerifyDirectClone()
        {
            UnityEngine.GameObject clone = null;
            try
            {
                clone = UnityEngine.Object.Instantiate(probeTemplate, Vector3.zero, Quaternion.identity, root.transform);
                var component = clone?.GetComponent<PortalAsyncProbe>();
                if (component == null || clone.activeInHierarchy || clone.transform.parent != root.transform || component.Awakes != 0 || component.Enabled != 0)
                    return false;
                clone.SetActive(false);
                clone.transform.SetParent(null, true);
                ProbeActivation = true;
                try
                {
                    clone.SetActive(true);
                    return component.Awakes == 1 && component.Enabled == 1 && component.InScope;
                }
                finally { ProbeActivation = false; }
            }
            finally { if (clone != null) UnityEngine.Object.Destroy(clone); }
        }
        /// <summary>
        /// True tells the caller to hold off native creation for now; false means proceed, either
        /// natively or, when a staged clone is already finished, through Instantiate. Any exception
        /// disables staging and answers false.
        /// </summary>
        internal static bool WaitFor(ZDO z, int resident, bool urgent, Action<ZDO> ready, double remaining = 0, bool allowNativeProbe = false)
        {
            try { return WaitForCore(z, resident, urgent, ready, remaining, allowNativeProbe); }
            catch (Exception ex) { Disable("schedule_" + ex.GetType().Name); return false; }
        }
        private static bool WaitForCore(ZDO z, int resident, bool urgent, Action<ZDO> ready, double remaining, bool allowNativeProbe)
        {
            Job job;
            if (jobs.TryGetValue(z, out job))
            {
                if (!Valid(job)) { Cancel(job); return false; }
                // Parking here only updates state; its result does not stop an existing job from
                // being reported as waiting.
                Park(job);
                Poll(job);
                if (job.Lease.Cancelled || !Enabled) return false;
                // A finished clone returns false so the caller proceeds and the Instantiate hook
                // consumes it.
                if (job.Clone != null) return false;
                // A non-urgent request keeps waiting until the wait time expires; an urgent or
                // expired request cancels the job and goes native.
                if (!urgent && !InstaPort.Core.AsyncPreparation.Expired(Time.unscaledTime, job.WaitStarted)) return true;
                Cancel(job); return false;
            }
            // Urgent requests never launch new work, and nothing launches before the probe has
            // passed.
            if (urgent || !Enabled || !verified) return false;
            BeginFrame();
            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            InstaPort.Core.AsyncRetry retry;
            // Prefabs in retry backoff or failing Eligible go native.
            if (prefab == null || retries.TryGetValue(prefab, out retry) && !retry.Due(Time.unscaledTime) || !Eligible(prefab))
                return false;
            if (MeasuredNativeCreation.CanUse(prefab, allowNativeProbe)) return false;
            MakeRoom();
            lastLaunchLimit = snapshotAdmission.Limit(Time.frameCount, startedThisFrame, remaining,
                Plugin.AdaptiveObjectBatching.Value,
                Plugin.Instance.Client.NeedsDestinationPreparation, LocationPreparation.HasPendingWork);
            // Both checks get the snapshot limit plus one. A refusal is sorted into pending or
            // object-limit denial versus start-count denial, marks the frame as blocked and
            // returns true so the caller defers instead of cloning natively.
            if (!InstaPort.Core.PrerequisiteCapacity.CanStartGeneric(Count, startedThisFrame, lastLaunchLimit + 1) ||
                !InstaPort.Core.AsyncPreparation.CanReserve(resident, Count, Plugin.ObjectLimit.Value,
                    startedThisFrame, lastLaunchLimit + 1))
            {
                if (Count >= InstaPort.Core.PrerequisiteCapacity.GenericPendingLimit ||
                    resident + Count >= Plugin.ObjectLimit.Value) launchPendingDenied++;
                else launchCountDenied++;
                admissionBlockedFrame = Time.frameCount;
                return true;
            }
            // Counts launches made beyond the first 7 in a frame.
            if (startedThisFrame >= 7) expandedLaunches++;
            return Start(z, prefab, ready, false, false, remaining, resident, lastLaunchLimit);
        }
        /// <summary>
        /// Speculative world staging with no ready callback. Returns true only when a world job for
        /// this ZDO already exists and is valid, or a new launch was accepted or budget-deferred.
        /// Exceptions disable staging and answer false.
        /// </summary>
        internal static bool StageWorld(ZDO z, int resident, bool distant = false, bool destination = false)
        {
            try
            {
                if (!Enabled || !verified || !WorldStreaming.Wants(z)) return false;
                if (distant && DistantTreePacing.DeferSpeculation(z)) return false;
                BeginFrame();
                // A destination snapshot scheduled by its exact intent is a
                // higher-priority consumer of the prepared-object credit.  Do
                // not accept a second speculative world clone while it waits.
                bool preferDestination = Plugin.Instance.Client.DestinationWorkPriority;
                bool localDestination = destination && !distant && Plugin.Instance.Client.WantsLocalDestination(z);
                // While destination work has priority, non-local requests are admitted only if the
                // portal staging policy allows, given the object's cost and current world counts.
                if (preferDestination && !localDestination &&
                    !InstaPort.Core.WorldPreparation.CanStageDuringPortal(
                        WorldStreaming.Expensive(z), worldCount, worldStartedThisFrame)) return false;
                // A ZDO already staged for a remote request is never turned into a world job.
                if (jobs.TryGetValue(z, out Job existing))
                    return existing.World && Valid(existing);
                if (distant && !InstaPort.Core.WorldPreparation.CanStageDistant(worldDistantCount)) return false;
                double remaining = Plugin.Instance?.Client?.RemainingSpeculation ?? 0d;
                MakeRoom();
                // Refuses when remaining speculation is under 0.1 or world, generic (limit 8) or
                // object-limit capacity is exhausted.
                if (remaining < 0.1 || !InstaPort.Core.WorldPreparation.CanStage(worldCount, worldStartedThisFrame) ||
                    !InstaPort.Core.PrerequisiteCapacity.CanStartGeneric(Count, startedThisFrame, 8) ||
                    !InstaPort.Core.AsyncPreparation.CanReserve(resident, Count, Plugin.ObjectLimit.Value,
                        startedThisFrame, 8)) return false;
                UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                InstaPort.Core.AsyncRetry worldRetry;
                if (prefab == null || retries.TryGetValue(prefab, out worldRetry) && !worldRetry.Due(Time.unscaledTime)) return false;
                bool eligible = Eligible(prefab);
                // Logs each expensive prefab once, up to 128 distinct prefabs, naming the first
                // missing or unsafe component that keeps it off the async path.
                if (WorldStreaming.Expensive(z) && reportedExpensive.Count < 128 && reportedExpensive.Add(prefab))
                {
                    string unsafeComponent = "none";
                    foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                        if (component == null || !SafeComponent(component.GetType())) { unsafeComponent = component == null ? "missing" : component.GetType().FullName; break; }
                    PortalDiagnostics.Event("async_expensive_prefab", "prefab=" + prefab.name + " eligible=" + eligible + " rigidbodies=" + prefab.GetComponentsInChildren<Rigidbody>(true).Length + " unsafe_component=" + unsafeComponent);
                }
                if (!eligible) return false;
                if (MeasuredNativeCreation.CanUse(prefab, false)) return false;
                // World launches use a fixed start limit of 7 rather than the measured snapshot
                // limit.
                return Start(z, prefab, null, true, distant, remaining, resident, 7);
            }
            catch (Exception ex) { Disable("world_schedule_" + ex.GetType().Name); return false; }
        }
        private static bool Start(ZDO z, UnityEngine.GameObject prefab, Action<ZDO> ready, bool world, bool distant, double remaining, int resident, int genericLimit)
        {
            // The caller's budget is capped by the client's remaining preparation time. On refusal
            // the call still returns true so callers defer; only remote refusals block the rest of
            // the frame.
            remaining = Math.Min(remaining, Plugin.Instance.Client.RemainingPreparation);
            if (!StreamingController.CanStartAsync(PendingOperations + LocationPreparation.PendingOperations, startedThisFrame) ||
                !InstaPort.Core.CloneDispatchAdmission.CanDispatch(remaining, Count, startedThisFrame, genericLimit, resident, Plugin.ObjectLimit.Value))
            {
                launchBudgetDenied++;
                if (!world) admissionBlockedFrame = Time.frameCount;
                return true;
            }
            Job job = new Job { Data = z, Id = z.m_uid, Scene = ZNetScene.instance, Prefab = prefab, Started = Time.unscaledTime, WaitStarted = Time.unscaledTime, Ready = ready, World = world, Distant = distant };
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                AsyncIntegrationBudget.Update(true);
                // Clones under the inactive root at the ZDO's pose, so the clone stays dormant
                // until Instantiate detaches and activates it.
                job.Operation = UnityEngine.Object.InstantiateAsync(prefab, root.transform, z.GetPosition(), z.GetRotation());
                admitted++;
                // Registration happens only after InstantiateAsync returns, so a throwing launch
                // never leaves a job in the dictionary.
                jobs.Add(z, job); integrationOrder.Add(job); startedThisFrame++; staged++; peakPending = Math.Max(peakPending, Count);
                if (world)
                {
                    worldCount++; worldStartedThisFrame++; worldStaged++; if (distant) worldDistantCount++;
                }
                // The callback can arrive in a later frame; Completed claims the result through
                // the lease, so the callback and Poll handle it only once.
                job.Operation.completed += _ => Completed(job);
                return true;
            }
            catch (Exception ex)
            {
                // A failed launch puts the prefab into retry backoff and answers false so the
                // caller clones natively.
                Cancel(job); RetryLater(prefab, ex.GetType().Name); return false;
            }
            finally { double snapshot = Elapsed(t0); snapshotMs += snapshot; snapshotAdmission.Record(Time.frameCount, snapshot, job.Operation != null && jobs.ContainsKey(z)); }
        }
        private static bool Eligible(UnityEngine.GameObject prefab)
        {
            bool ok;
            if (eligible.TryGetValue(prefab, out ok)) return ok;
            // Requires an active prefab with one network view in its hierarchy, a piece, tree,
            // destructible or rock component, and no character, item drop, portal, rigidbody,
            // location proxy or heightmap anywhere in it.
            ok = prefab.activeSelf && prefab.GetComponent<ZNetView>() != null &&
                (prefab.GetComponent<Piece>() != null || prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<Destructible>() != null || prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null) &&
                prefab.GetComponentInChildren<Character>(true) == null && prefab.GetComponentInChildren<ItemDrop>(true) == null &&
                prefab.GetComponentInChildren<TeleportWorld>(true) == null && prefab.GetComponentInChildren<Rigidbody>(true) == null &&
                prefab.GetComponentInChildren<LocationProxy>(true) == null && prefab.GetComponentInChildren<Heightmap>(true) == null &&
                prefab.GetComponentsInChildren<ZNetView>(true).Length == 1;
            // Every MonoBehaviour must pass SafeComponent; a missing script also rejects the
            // prefab.
            if (ok) foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                    if (component == null || !SafeComponent(component.GetType())) { ok = false; break; }
            eligible[prefab] = ok;
            if (ok) eligiblePrefabs++; else nativePrefabs++;
            return ok;
        }
        internal static bool SafeComponent(Type type)
        {
            bool safe;
            if (componentSafety.TryGetValue(type, out safe)) return safe;
            // Accept only game-owned or known tested components; components
            // from unrelated mods fall back to native creation.
            safe = (type.Assembly == typeof(ZNetView).Assembly || type == typeof(SimpleMeshCombine)) &&
                   !typeof(ISerializationCallbackReceiver).IsAssignableFrom(type) && !HasParentCallback(type);
            componentSafety[type] = safe; return safe;
        }
        private static bool HasParentCallback(Type type)
        {
            // Walks the type and each base type with DeclaredOnly, so inherited callbacks are
            // found once per declaring class; any method with a matching name counts, whatever its
            // signature.
            for (Type current = type; current != null; current = current.BaseType)
                foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.Name == "OnTransformParentChanged" || method.Name == "OnBeforeTransformParentChanged" || method.Name == "OnTransformChildrenChanged") return true;
            return false;
        }
        private static void RetryLater(UnityEngine.GameObject prefab, string cause)
        {
            if (prefab == null) return;
            InstaPort.Core.AsyncRetry entry;
            if (!retries.TryGetValue(prefab, out entry)) retries[prefab] = entry = new InstaPort.Core.AsyncRetry();
            // The entry is created on the first failure; the event is logged only when Failed
            // returns true.
            if (!entry.Failed(Time.unscaledTime)) return;
            PortalDiagnostics.Event("async_stage_retry", "prefab=" + prefab.name + " cause=" + cause + " retry_s=" + (entry.RetryAt - Time.unscaledTime).ToString("F1") + " native_fallback=True");
        }
        private static void Timeout(Job job)
        {
            operationTimeouts++;
            RetryLater(job.Prefab, "timeout_async_operation");
            // The prefab enters backoff before the job is cancelled, so the next request for it
            // goes native.
            Cancel(job);
        }
        private static void Poll(Job job)
        {
            // Picks up an operation Unity reports done before its completed callback has run.
            try { if (!job.Lease.ResultClaimed && !job.Lease.Consumed && !job.Lease.Cancelled && job.Operation != null && job.Operation.isDone) { polledCompletions++; Completed(job); } }
            catch (Exception ex) { Disable("poll_" + ex.GetType().Name); }
        }
        /// <summary>
        /// The retention policy receives: same scene, ZDO still registered under the launch uid,
        /// prefab mapping unchanged, whether a live instance already exists, and the native-wanted,
        /// stage-selected and existing-stage flags.
        /// </summary>
        private static bool Valid(Job j) { return InstaPort.Core.RegionStreamingPolicy.KeepClone(j.Scene == ZNetScene.instance, ZDOMan.instance != null && j.Data.m_uid == j.Id && ZDOMan.instance.GetZDO(j.Id) == j.Data, j.Scene != null && j.Scene.GetPrefab(j.Data.GetPrefab()) == j.Prefab, j.Scene != null && j.Scene.FindInstance(j.Data) != null, StreamingController.NativeWanted(j.Data), Plugin.Instance?.Client?.StageSelected(j.Data) == true, Plugin.Instance?.Client?.WantsExistingStage(j.Data) == true); }
        private static void Completed(Job job)
        {
            try
            {
                // Only the first claim proceeds, whether it comes from Poll or from Unity's
                // callback.
                if (!job.Lease.TryClaimResult(job.Operation.isDone)) return;
                if (Plugin.Timings?.Value ?? false) AsyncIntegrationDiagnostics.Completion(false, job.Prefab == null ? "destroyed_prefab" : job.Prefab.name);
                UnityEngine.GameObject[] result = job.Operation.Result;
                job.Clone = result != null && result.Length == 1 ? result[0] : null;
                // Late results for cancelled, disabled or invalid jobs are destroyed.
                if (job.Lease.Cancelled || !Enabled || !Valid(job)) { Discard(job); return; }
                ZNetView netView = job.Clone == null ? null : job.Clone.GetComponent<ZNetView>();
                // A clone that has no network view, is active, sits outside the root or already
                // holds a ZDO breaks the staging guarantees, so all async staging is turned off.
                if (netView == null || job.Clone.activeInHierarchy || root == null || job.Clone.transform.parent != root.transform || netView.GetZDO() != null)
                { Disable("staging_invariant_failed"); return; }
                completionWindow.Completion(Time.frameCount, measuringIntegration);
                maxLatencyMs = Math.Max(maxLatencyMs, (Time.unscaledTime - job.Started) * 1000.0);
                InstaPort.Core.AsyncRetry retry;
                if (retries.TryGetValue(job.Prefab, out retry)) retry.Succeeded(job.Started);
                job.CompletedAt = Time.unscaledTime;
                if (job.Ready != null) job.Ready(job.Data);
            }
            catch (Exception ex)
            {
                // Exceptions on an already cancelled job only discard; otherwise staging is
                // disabled.
                if (job.Lease.Cancelled) Discard(job);
                else Disable("completion_" + ex.GetType().Name);
            }
        }
        // Dispatch only the exact initialization just created for this child.
        // Any other Instantiate while the guard is set is original and native.
        internal static UnityEngine.GameObject Instantiate(UnityEngine.GameObject original, Vector3 position, Quaternion rotation)
        {
            // The ZDO being initialized identifies the job; a hand-over also requires init-ZDO
            // mode, a finished clone, the same prefab, a valid job and a successful consume.
            ZDO data = ZNetView.m_initZDO;
            if (data != null && jobs.TryGetValue(data, out Job job))
            {
                Poll(job);
                if (Enabled && ZNetView.m_useInitZDO && job.Clone != null && job.Prefab == original && Valid(job) && job.Lease.TryConsume())
                {
                    double wait = Math.Max(0, (Time.unscaledTime - job.CompletedAt) * 1000.0);
                    readyWaitMs += wait; maxReadyWaitMs = Math.Max(maxReadyWaitMs, wait); readyWaitSamples++;
                    UnityEngine.GameObject clone = job.Clone;
                    // The job leaves both collections before activation, so no later lookup finds
                    // it and cancellation cannot destroy the handed-over clone.
                    job.Clone = null; jobs.Remove(data); integrationOrder.Remove(job);
                    if (job.World) { worldCount--; if (job.Distant) worldDistantCount--; }
                    if (job.ParkedAt >= 0f || (!job.World && StreamingController.NativeWanted(data))) handoffConsumed++;
                    long t0 = Stopwatch.GetTimestamp();
                    try
                    {
                        // Unity's inactive-preload APIs select an activation
                        // priority only, so the expensive initial graph tick
                        // remains in one complete tail activation.
                        long subT0 = Stopwatch.GetTimestamp();
                        // Deactivating before detaching keeps the clone from waking the moment it
                        // leaves the inactive root; GuardAwake then sees no root parent when
                        // activation runs.
                        clone.SetActive(false); deactivateMs += Elapsed(subT0);
                        subT0 = Stopwatch.GetTimestamp();
                        clone.transform.SetPositionAndRotation(position, rotation); poseMs += Elapsed(subT0);
                        subT0 = Stopwatch.GetTimestamp();
                        // Keeps the world pose just applied while removing the staging parent.
                        clone.transform.SetParent(null, true); detachMs += Elapsed(subT0);
                        subT0 = Stopwatch.GetTimestamp();
                        using (ActivationDiagnostics.Scope scope = ActivationDiagnostics.Begin(original.name, job.World))
                            clone.SetActive(true);
                        double awake = Elapsed(subT0); awakeMs += awake;
                        ActivationDiagnostics.SlowPrefab(original, awake);
                        if (awake > maxAwakeMs) { maxAwakeMs = awake; slowestAwake = original.name; }
                        activated++; if (job.World) { worldConsumed++; WorldStreaming.CloneConsumed(); }
                        return clone;
                    }
                    finally { double activation = Elapsed(t0); activationMs += activation; (job.World ? worldThroughput : throughput).Activation(activation); }
                }
                // Any mismatch cancels the job and the call falls through to native instantiation.
                if (job.World) worldFallback++;
                Cancel(job);
            }
            return UnityEngine.Object.Instantiate(original, position, rotation);
        }
        internal static bool GuardAwake(ZNetView view)
        {
            // A view waking under the root means a staged clone activated early; returning false
            // flags it so the next pass disables staging.
            if (root != null && view.transform.parent == root.transform) { prematureAwake = true; return false; }
            return true;
        }
        private static void Cancel(Job job)
        {
            // Lease.Cancel admits only the first call, so repeated cancellation is harmless.
            // Unity's operation is cancelled only if still running; a throw is logged and the late
            // result is discarded by Completed.
            if (!job.Lease.Cancel()) return;
            try { if (job.Operation != null && !job.Operation.isDone) job.Operation.Cancel(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Async clone cancellation deferred to completion: " + ex.GetType().Name); }
            Discard(job);
        }
        private static void Discard(Job job)
        {
            integrationOrder.Remove(job);
            Job current;
            // Removes the dictionary entry and world counts only if it still maps to this job, so
            // a stale job cannot evict a newer one for the same ZDO.
            if (jobs.TryGetValue(job.Data, out current) && ReferenceEquals(current, job))
            {
                jobs.Remove(job.Data); discarded++;
                if (job.World) { worldCount--; if (job.Distant) worldDistantCount--; }
            }
            try { if (job.Clone != null) UnityEngine.Object.Destroy(job.Clone); }
            catch (Exception ex) { Plugin.Log.LogWarning("Async clone cleanup: " + ex.GetType().Name); }
            finally { job.Clone = null; }
        }
        internal static void CancelAll()
        {
            if (jobs.Count == 0) return;
            // Copies the values first because Cancel removes entries from the dictionary.
            foreach (Job job in jobs.Values.ToArray()) Cancel(job);
        }
        internal static void CancelRemote()
        {
            // When every job is a world job, there is nothing remote to cancel.
            if (jobs.Count == worldCount) return;
            foreach (Job job in jobs.Values.ToArray()) if (!job.World) Cancel(job);
        }
        internal static void TrimUnwanted()
        {
            foreach (Job job in jobs.Values.ToArray())
            {
                if (!Valid(job)) Cancel(job);
                else Park(job);
            }
        }
        internal static void CancelWorld()
        {
            if (worldCount == 0) return;
            foreach (Job job in jobs.Values.ToArray()) if (job.World) Cancel(job);
        }
        /// <summary>
        /// Cancels in dictionary order until at most allowance jobs remain; a negative allowance
        /// means zero. With 10 jobs and allowance 6, four are cancelled.
        /// </summary>
        internal static void Trim(int allowance)
        {
            if (jobs.Count <= allowance) return;
            foreach (Job job in jobs.Values.ToArray())
            {
                if (jobs.Count <= Math.Max(0, allowance)) break;
                Cancel(job);
            }
        }
        private static void Disable(string reason)
        {
            // Only the first reason is reported; staging stays off until Reset clears the flag.
            if (disabled) return;
            disabled = true; CancelAll(); CancelProbe();
            PortalDiagnostics.Event("async_stage_disabled", "reason=" + reason + " native_fallback=True");
        }
        /// <summary>
        /// Returns everything to the initial state, destroying the staging root and clearing
        /// verification so the next Pump builds a new probe.
        /// </summary>
        internal static void Reset()
        {
            engineIntegrationMs = maxEngineIntegrationMs = 0; admissionBlockedFrame = -1;
            readyWaitMs = maxReadyWaitMs = 0; readyWaitSamples = 0;
            AsyncIntegrationBudget.Reset();
            LocationPreparation.Reset();
            CancelAll(); CancelProbe(); probe = null;
            if (root != null) UnityEngine.Object.Destroy(root);
            probeTemplate = null; root = null; eligible.Clear(); reportedExpensive.Clear(); retries.Clear(); componentSafety.Clear(); integrationOrder.Clear(); ProbeActivation = prematureAwake = disabled = verified = false;
            throughput.Reset(); worldThroughput.Reset(); completionWindow.Reset(); snapshotAdmission.Reset(); measuringIntegration = integrationMixed = false; expandedLaunches = 0; lastLaunchLimit = 7;
            peakPending = launchBudgetDenied = launchPendingDenied = launchCountDenied = locationQueueBlocked = locationStartsBlocked = polledCompletions = reportedPrefabs = nativePrefabs = eligiblePrefabs = discarded = activated = staged = 0; maxLatencyMs = activationMs = snapshotMs = 0; frame = -1;
            nextReport = 0f; maxAwakeMs = awakeMs = detachMs = poseMs = deactivateMs = 0; slowestAwake = "none"; admitted = operationTimeouts = 0; unusedRetired = worldFallback = worldConsumed = worldStaged = worldStartedThisFrame = worldDistantCount = worldCount = parkedEvictions = handoffConsumed = 0;
        }
        private static void CancelProbe()
        {
            // Only a running probe is cancelled; a failure is logged instead of thrown.
            try { if (probe != null && !probe.isDone) probe.Cancel(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Async probe cleanup: " + ex.GetType().Name); }
        }
    }
}
