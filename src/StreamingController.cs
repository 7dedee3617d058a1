/*
 * Works out, for each frame, how many milliseconds of loading work may run and which loading work
 * goes ahead. Mode comes from the game singletons, the player and the portal state. Allowance
 * turns the mode, the display frame time and last frame's loading cost into a limit cached by
 * frame number, and PreparationLimit, NativeShouldYield and CadenceMaximum read that limit.
 * ObserveFrame feeds frame times to Recovery, which can hold preparation back. BeginNativeBatch
 * and EndNativeBatch bracket native creation so that NativeShouldYield can defer it. Tick reports
 * the state, the Harmony postfix holds portal arrival until pending area work is done, and Reset
 * clears all shared state.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace InstaPort
{
    internal static class StreamingController
    {
        /// <summary>
        /// Last Recovery.Holding value that was logged, so ObserveFrame emits an event only when
        /// the hold state flips.
        /// </summary>
        private static bool reportedRecovery;
        /// <summary>
        /// Unscaled time before which Tick stays quiet unless the mode has changed.
        /// </summary>
        private static float nextReport;
        /// <summary>
        /// Cached by Allowance once per frame and then only lowered by the clamp on later reads in
        /// the same frame.
        /// </summary>
        private static double frameAllowance;
        /// <summary>
        /// Last frame's preparation plus native milliseconds, passed to the allowance calculation
        /// and shown in Tick's report.
        /// </summary>
        private static double previousLoading;
        /// <summary>
        /// Per-frame cap on the allowance: WorkMs normally, or the HiddenBudget result while
        /// loading is hidden.
        /// </summary>
        private static double frameMaximum;
        /// <summary>
        /// Not readonly because Reset replaces the whole budget object.
        /// </summary>
        internal static InstaPort.Core.StreamingFrameBudget Budget = new InstaPort.Core.StreamingFrameBudget();
        internal static readonly InstaPort.Core.PreloadRecovery Recovery = new InstaPort.Core.PreloadRecovery();
        /// <summary>
        /// During portal transit a Recovery hold is ignored, so arrival preparation keeps running
        /// under frame pressure.
        /// </summary>
        internal static bool PreparationHeld => Recovery.Holding && !Transit;
        /// <summary>
        /// True only while login population is loading, every network and zone singleton exists,
        /// the app has focus and time is not paused. When true, Mode skips the policy call and
        /// returns InitialLoading.
        /// </summary>
        internal static bool InitialLoading => LoginPopulation.InitialLoading
                                               && Plugin.Instance?.Running == true
                                               && ZNetScene.instance != null
                                               && ZoneSystem.instance != null
                                               && ZNet.instance != null
                                               && ZDOMan.instance != null
                                               && Application.isFocused
                                               && Time.timeScale > 0f;
        internal static InstaPort.Core.StreamingMode Mode => !InitialLoading
            ? InstaPort.Core.RegionStreamingPolicy.Mode(Plugin.Instance?.Running == true,
                ZNetScene.instance != null && ZoneSystem.instance != null && ZNet.instance != null && ZDOMan.instance != null,
                Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(), Application.isFocused, Time.timeScale > 0f,
                Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting(), Travel.PortalInFlight,
                Travel.PendingPortalCompletion)
            : InstaPort.Core.StreamingMode.InitialLoading;
        internal static bool Active => Mode != InstaPort.Core.StreamingMode.Suspended;
        internal static bool Transit => Mode == InstaPort.Core.StreamingMode.PortalTransit;
        /// <summary>
        /// Requires the boost setting, an actual teleport, no connected peers when hosting, and an
        /// opaque loading screen as reported by PortalLoadingDiagnostics. Only then may work exceed
        /// the configured budget.
        /// </summary>
        internal static bool HiddenTransit => Transit && Plugin.HiddenLoadingBoost.Value
                                                      && Player.m_localPlayer.IsTeleporting()
                                                      && (!ZNet.instance.IsServer() || ZNet.instance.GetPeerConnections() == 0)
                                                      && PortalLoadingDiagnostics.Opaque();
        /// <summary>
        /// The same peer check applies during initial loading, so a host with connected players
        /// never gets the raised budget.
        /// </summary>
        private static bool LoadingThroughput => HiddenTransit || (InitialLoading && Plugin.HiddenLoadingBoost.Value && (!ZNet.instance.IsServer() || ZNet.instance.GetPeerConnections() == 0));
        // Hidden loading may probe spare headroom while destination work is pending.
        internal static bool HiddenIntegrationHeadroom => LoadingThroughput && Allowance > Plugin.WorkMs.Value;
        // Remote rebuilds use the same capped headroom after the ordinary work
        // request has been spent. On constrained clients this is never larger
        // than the configured work budget.
        internal static double CadenceMaximum { get { _ = Allowance; return frameMaximum; } }
        // Native creation is paced only while this mod owns the loading state.
        internal static bool NativePacingActive => Plugin.Instance?.Running == true
                                                   && ZNetScene.instance != null && ZoneSystem.instance != null
                                                   && ZNet.instance != null && ZDOMan.instance != null
                                                   && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                                                   && Time.timeScale > 0f
                                                   && (!Player.m_localPlayer.IsTeleporting() || Transit);
        /// <summary>
        /// Run once per frame to feed Recovery the unscaled frame time in milliseconds.
        /// </summary>
        internal static void ObserveFrame()
        {
            var client = Plugin.Instance?.Client;
            // Without a client, a 16.67 ms baseline (about 60 fps) stands in. The last argument
            // tells Recovery whether the player is in ordinary play.
            Recovery.Sample(Time.frameCount, Time.unscaledTime, Time.unscaledDeltaTime * 1000f, client != null ? client.Budget.BaselineMs : 16.67, Plugin.MinimumFps.Value, Mode == InstaPort.Core.StreamingMode.Playing);
            // Logs only on a change of hold state, not every frame.
            if (reportedRecovery != Recovery.Holding)
            {
                reportedRecovery = Recovery.Holding;
                PortalDiagnostics.Event("preload_recovery", "holding=" + Recovery.Holding + " frame_ms=" + Recovery.LastFrameMs.ToString("F2")
                    + " holds=" + Recovery.Holds + " recoveries=" + Recovery.Recoveries
                    + " enter_ms=" + Recovery.EnterThresholdMs.ToString("F2")
                    + " release_ms=" + Recovery.ReleaseThresholdMs.ToString("F2")
                    + " caches_preserved=true native_creation_paced=true probe_interval_s=1 probe_max_ms=0.25");
            }
        }
        // Game loop only: opens young asynchronous work when frame pressure is low.
        internal static bool CanStartAsync(int pending, int started) => Recovery.CanLaunch(pending, started, Transit);
        /// <summary>
        /// Each entry point calls this before reading Budget, passing the current frame number.
        /// </summary>
        internal static void BeginFrame() => Budget.Begin(Time.frameCount);
        internal static double Allowance
        {
            get
            {
                // The early returns of 0 happen before the cache check, so with no client or in
                // Suspended mode the cached values stay from an earlier frame.
                var client = Plugin.Instance?.Client;
                if (client == null) return 0;
                BeginFrame();
                var mode = Mode;
                if (mode == InstaPort.Core.StreamingMode.Suspended) return 0;
                // Only the first read in a frame recomputes the values. Later reads reuse them,
                // apart from the clamp below.
                if (allowanceFrame != Time.frameCount)
                {
                    allowanceFrame = Time.frameCount;
                    previousLoading = Budget.Preparation.PreviousMs(Time.frameCount) + Budget.Native.PreviousMs(Time.frameCount);
                    frameMaximum = Plugin.WorkMs.Value;
                    var hidden = LoadingThroughput;
                    // HiddenBudget may raise the cap above WorkMs from the display frame time and
                    // the minimum fps.
                    if (hidden) frameMaximum = InstaPort.Core.PortalCachePolicy.HiddenBudget(frameMaximum, client.DisplayFrameMs, Plugin.MinimumFps.Value);
                    // The final flag marks pending destination work of any kind, which the service
                    // may treat as a reason to grant more time.
                    frameAllowance = InstaPort.Core.StreamingService.Allowance(client.DisplayFrameMs, client.Budget.BaselineMs, Plugin.MinimumFps.Value, frameMaximum, previousLoading,
                        client.NeedsDestinationPreparation || LocationPreparation.HasPendingWork || Transit || InitialLoading);
                    // Hidden loading with a display frame of up to 50 ms grants the whole cap. For
                    // example, a 30 ms frame with a hidden cap of 6 gives an allowance of 6, while
                    // a frame of 0 or 60 ms keeps the service value.
                    if (hidden && client.DisplayFrameMs <= 50d && client.DisplayFrameMs > 0d) frameAllowance = frameMaximum;
                }
                // The clamp runs on every read, so values cached while hidden loading was on are
                // cut back to WorkMs if it turns off later in the same frame. For example, a cap
                // of 6 and allowance of 6 become 2 and 2 when WorkMs is 2.
                if (!LoadingThroughput)
                {
                    frameMaximum = Math.Min(frameMaximum, Plugin.WorkMs.Value);
                    frameAllowance = Math.Min(frameAllowance, frameMaximum);
                }
                return frameAllowance;
            }
        }
        internal static double PreparationLimit
        {
            get
            {
                var client = Plugin.Instance?.Client;
                // Recovery may narrow the shared allowance for preparation, depending on whether
                // destination or location work is pending and on transit.
                var allowance = Recovery.Limit(Time.frameCount, Time.unscaledTime, Allowance,
                    client != null && (client.NeedsDestinationPreparation || LocationPreparation.HasPendingWork), Transit);
                return Budget.PreparationLimit(allowance, false);
            }
        }
        /// <summary>
        /// A value of -1 matches no frame, so the first Allowance read after start or Reset always
        /// recomputes.
        /// </summary>
        private static int allowanceFrame = -1;
        private static readonly InstaPort.Core.NativeBatchAdmission nativeAdmission = new InstaPort.Core.NativeBatchAdmission();
        internal static void BeginNativeBatch()
        {
            BeginFrame();
            var client = Plugin.Instance?.Client;
            // Native creation is admitted for preparation only when streaming is active, not held,
            // and destination or location work is pending. The cooldown state and the preparation
            // time already spent are also passed on.
            nativeAdmission.Begin(Time.frameCount, Active && !PreparationHeld
                && client != null && (client.NeedsDestinationPreparation || LocationPreparation.HasPendingWork),
                client != null && client.PreparationCooldown <= 0, Budget.Preparation.SpentMs);
        }
        internal static void EndNativeBatch()
        {
            nativeAdmission.End();
        }
        private static int nativeYields;
        internal static bool NativeShouldYield()
        {
            // Outside the states where pacing applies, native creation never waits.
            if (!NativePacingActive) return false;
            BeginFrame();
            // A batch deferred by admission yields without checking the time budget.
            if (nativeAdmission.Deferred)
            {
                ++nativeYields;
                return true;
            }
            // Creation may use all remaining destination-pass headroom. Once
            // that allocation is spent, native work waits for the next frame.
            var limit = Active
                ? Math.Min(Math.Max(0.5, Allowance), frameMaximum)
                : Math.Min(1f, Plugin.WorkMs.Value);
            // Allowance is evaluated before frameMaximum, which refreshes the cap first. For
            // example, an allowance of 0.2 with a cap of 2 gives a limit of 0.5, and a cap of 0.3
            // gives 0.3. When not active, a WorkMs of 3 gives 1.
            var yield = !Budget.CanCreate(limit, PortalArrival.NativeCountLimit);
            if (yield) ++nativeYields;
            return yield;
        }
        internal static void NativeCreated() {}
        /// <summary>
        /// True when the sector lies within ring 1 of the current focus: the reference position
        /// during initial loading, the arrival point in transit, and otherwise the client's target.
        /// It is false when there is no target.
        /// </summary>
        internal static bool DestinationSector(Vector2s sector)
        {
            if (InitialLoading)
            {
                var reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                return InstaPort.Core.RegionStreamingPolicy.Ring(sector.x, sector.y, reference.x, reference.y) <= 1;
            }
            if (Transit)
            {
                var arrival = ZoneSystem.GetZone(Travel.ArrivalPosition);
                return InstaPort.Core.RegionStreamingPolicy.Ring(sector.x, sector.y, arrival.x, arrival.y) <= 1;
            }
            var target = Plugin.Instance?.Client?.Target;
            if (target == null) return false;
            var destination = target.GetSector();
            return InstaPort.Core.RegionStreamingPolicy.Ring(sector.x, sector.y, destination.x, destination.y) <= 1;
        }
        internal static int Priority(Vector2s sector)
        {
            var client = Plugin.Instance?.Client;
            var network = ZNet.instance;
            // Without a network instance the sector is measured against itself, so the player ring
            // is the sector's distance to itself.
            var player = network == null ? sector : ZoneSystem.GetZone(network.GetReferencePosition());
            var playerRing = InstaPort.Core.RegionStreamingPolicy.Ring(sector.x, sector.y, player.x, player.y);
            // int.MaxValue stands for no destination, for when neither transit nor a client target
            // applies.
            var destinationRing = int.MaxValue;
            var current = false;
            if (Transit)
            {
                var arrival = ZoneSystem.GetZone(Travel.ArrivalPosition);
                destinationRing = InstaPort.Core.RegionStreamingPolicy.Ring(sector.x, sector.y, arrival.x, arrival.y);
                current = true;
            }
            else if (client?.Target != null)
            {
                var destination = client.Target.GetSector();
                destinationRing = InstaPort.Core.RegionStreamingPolicy.Ring(sector.x, sector.y, destination.x, destination.y);
                // The player counts as at the source when within 8 units of it, since the squared
                // distance is compared with 64.
                current = Transit || (client.Source != null && Player.m_localPlayer != null && (client.Source.GetPosition() - Player.m_localPlayer.transform.position).sqrMagnitude < 64f);
            }
            return InstaPort.Core.RegionStreamingPolicy.Priority(playerRing, destinationRing, current);
        }
        internal static bool NativeWanted(ZDO z) => Active && NativeSceneResidency.Keeps(z);
        /// <summary>
        /// Arrival counts as committed only when no location, terrain rebuild or paint work is
        /// pending in the area around the point.
        /// </summary>
        internal static bool ArrivalCommitted(Vector3 point) => !LocationPreparation.PendingInArea(point)
                                                               && !RemoteTerrainRebuild.PendingInArea(point)
                                                               && !PaintLoadingBridge.PendingInArea(point);
        private static int countedFrame = -1;
        private static int transitFrames;
        /// <summary>
        /// Counts transit frames once per frame, however many times Tick is called, and reports at
        /// most every 5 seconds unless the mode changes.
        /// </summary>
        internal static void Tick()
        {
            var mode = Mode;
            if (countedFrame != Time.frameCount)
            {
                countedFrame = Time.frameCount;
                if (mode == InstaPort.Core.StreamingMode.PortalTransit) ++transitFrames;
            }
            // Outside these cases nothing is reported, and the counters keep accumulating.
            if (mode == reportedMode && Time.unscaledTime < nextReport) return;
            nextReport = Time.unscaledTime + 5f; reportedMode = mode;
            // The timer and mode are already updated here, so a skipped report waits for the next
            // mode change or interval.
            if (Player.m_localPlayer == null && !InitialLoading) return;
            BeginFrame();
            PortalDiagnostics.Event("streaming_scheduler", "mode=" + mode + " shared_limit_ms=" + Allowance.ToString("F2")
                + " preparation_ms=" + Budget.Preparation.SpentMs.ToString("F2") + " native_ms=" + Budget.Native.SpentMs.ToString("F2")
                + " previous_loading_ms=" + previousLoading.ToString("F2") + " reservations_ms=0 work_conserving=true native_yields=" + nativeYields
                + " transit_frames=" + transitFrames + " integration_tracked=" + FramePhases.IntegrationTracked + " location_staging_ready=" + PortalAsync.LocationReady
                + " terrain_pending=" + RemoteTerrainRebuild.Count + " retained_clone_jobs=" + PortalAsync.ParkedCount);
            // The counters cover only the span since the last report.
            nativeYields = transitFrames = 0;
        }
        private static InstaPort.Core.StreamingMode reportedMode;
        /// <summary>
        /// Puts every static back to its starting state. reportedMode is set to Suspended, so the
        /// first Tick only reports early if the mode then differs.
        /// </summary>
        internal static void Reset()
        {
            Budget = new InstaPort.Core.StreamingFrameBudget();
            Recovery.Reset();
            reportedRecovery = false;
            nativeAdmission.Reset();
            nextReport = 0f; allowanceFrame = -1;
            PortalLoadingDiagnostics.ClearScreenReference();
            previousLoading = frameAllowance = frameMaximum = 0;
            nativeYields = transitFrames = 0; countedFrame = -1; reportedMode = InstaPort.Core.StreamingMode.Suspended;
        }
    }
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
    internal static class WaitForStreamingCommit
    {
        /// <summary>
        /// Applies only while a local portal trip is updating. It can turn a ready result into not
        /// ready but never the reverse, and each check is recorded for diagnostics.
        /// </summary>
        private static void Postfix(Vector3 __0, ref bool __result)
        {
            if (Plugin.Instance?.Running == true && Travel.UpdatingLocal && Travel.PortalInFlight)
            {
                var committed = StreamingController.ArrivalCommitted(__0);
                PortalLoadingDiagnostics.AreaGate(__result, committed);
                if (__result && !committed) __result = false;
            }
        }
    }
}
