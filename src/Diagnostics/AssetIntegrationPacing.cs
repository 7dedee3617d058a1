/*
 * Paces Unity's background asset work while a portal destination is being prepared, and records
 * diagnostics about that work. AssetIntegrationPacing asks a TemporarySetting lease what
 * Application.backgroundLoadingPriority to use. AsyncIntegrationBudget asks an
 * IntegrationTimeLease what per-frame time AsyncInstantiateOperation may spend integrating.
 * AsyncIntegrationDiagnostics gathers async root completions between Begin and End and keeps the
 * four slowest phases until Report logs and clears them. BaseJoinPacing restarts its frame
 * statistics whenever the scene or local player object changes, and logs when its BaseJoinWindow
 * first yields and when it stops watching. Each class throttles or limits its own events.
 */
using HarmonyLib;
using InstaPort.Core;
using System;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InstaPort
{
        /// <summary>
        /// Decides on every Tick whether destination work is pending and which loading priority to
        /// request, and writes the priority only when the lease's answer differs from the engine's
        /// current value.
        /// </summary>
        internal static class AssetIntegrationPacing
        {
                private static readonly TemporarySetting<ThreadPriority> lease=new TemporarySetting<ThreadPriority>();
                /// <summary>
                /// Unscaled time before which another priority event is suppressed. Priority
                /// changes are still applied during that wait.
                /// </summary>
                private static float nextReport;

                internal static void Tick()
                {
                        Plugin plugin=Plugin.Instance;
                        PortalClient client=plugin?.Client;
                        // True only when the plugin is running, pacing is enabled, streaming is
                        // active, a client exists, and at least one of the four pending-work
                        // signals is set. A null plugin makes the Running comparison false.
                        bool destination=plugin?.Running == true &&
                                Plugin.PaceAssetIntegration.Value && StreamingController.Active &&
                                client!=null && (client.NeedsDestinationPreparation ||
                                PortalAssetWarmup.PendingAssets>0 || LocationPreparation.HasPendingWork ||
                                PortalArrival.LocalStreamingBusy);
                        // Compares the display frame with the frame time for the minimum FPS. For
                        // example, a setting of 30 gives 33.3 ms, so a 20 ms frame requests
                        // BelowNormal and a 40 ms frame requests Low.
                        bool emergency=client!=null && client.DisplayFrameMs<1000.0/Plugin.MinimumFps.Value;
                        Adjust(destination,emergency?ThreadPriority.BelowNormal:ThreadPriority.Low);
                }

                private static void Adjust(bool active,ThreadPriority desired)
                {
                        ThreadPriority original=Application.backgroundLoadingPriority;
                        // Only these four enum values count as known. The last argument is true
                        // only for a known current priority that is numerically above the request.
                        // With Unity's values Low 0, BelowNormal 1, Normal 2 and High 4, Normal
                        // over Low is true and Low over BelowNormal is false.
                        bool known=original==ThreadPriority.Low || original==ThreadPriority.Normal ||
                                   original==ThreadPriority.High || original==ThreadPriority.BelowNormal;
                        ThreadPriority applied=lease.Adjust(active,original,desired,
                                known && original>desired);
                        // Nothing is written or logged when the lease returns the current
                        // priority.
                        if (applied==original) return;
                        Application.backgroundLoadingPriority=applied;
                        // Logs at most one event per 5 s of unscaled time.
                        if (Time.unscaledTime>=nextReport)
                        {
                                nextReport=Time.unscaledTime+5f;
                                PortalDiagnostics.Event("asset_integration_priority",
                                        "active="+active+" previous="+original+" current="+applied+
                                        " pending_assets="+PortalAssetWarmup.PendingAssets+
                                        " location_pending="+LocationPreparation.HasPendingWork+
                                        " single_asset_can_exceed_budget=true");
                        }
                }

                /// <summary>
                /// Passes active as false so the lease handles it as inactive. The Low request is
                /// still passed along.
                /// </summary>
                internal static void Reset() { Adjust(false,ThreadPriority.Low); }
        }

        /// <summary>
        /// Mirrors the priority pacing for the async-instantiate integration time. The lease
        /// decides the value in milliseconds to use.
        /// </summary>
        internal static class AsyncIntegrationBudget
        {
                private static readonly IntegrationTimeLease lease=new IntegrationTimeLease();
                private static float nextReport;

                internal static void Update(bool work)
                {
                        float original=AsyncInstantiateOperation.GetIntegrationTimeMS();
                        // Requests 2 ms per frame when the streaming controller reports hidden
                        // headroom, and 1 ms otherwise.
                        float target=lease.Adjust(work,original,StreamingController.HiddenIntegrationHeadroom?2f:1f);
                        // The lease has already been consulted at this point, even when the engine
                        // value is NaN. A NaN or unchanged value is never written back.
                        if (float.IsNaN(original) || target==original) return;
                        AsyncInstantiateOperation.SetIntegrationTimeMS(target);
                        if (Time.unscaledTime>=nextReport)
                        {
                                // Budget events are throttled to one every 2 s.
                                nextReport=Time.unscaledTime+2f;
                                PortalDiagnostics.Event("async_integration_budget",
                                        "previous_ms="+original.ToString("F2")+" target_ms="+target.ToString("F2")+
                                        " active="+work);
                        }
                }

                /// <summary>
                /// Update with false asks the lease for its inactive value. The 1 ms or 2 ms
                /// request is computed as usual.
                /// </summary>
                internal static void Reset() { Update(false); }
        }

        /// Links a measured engine frame phase to the async root completions
        /// delivered during it. This is a correlation only, not a cause.
        internal static class AsyncIntegrationDiagnostics
        {
                /// <summary>
                /// Snapshot of one engine phase: pending counts at its start, completions during
                /// it, up to eight sampled prefab names, and its measured duration.
                /// </summary>
                private sealed class Sample
                {
                        internal int Frame;
                        internal int Locations;
                        internal int Scenery;
                        internal int LocationDone;
                        internal int SceneryDone;
                        internal int Names;
                        /// <summary>
                        /// Only the first Names entries of these parallel arrays are meaningful.
                        /// Completions past eight raise the counters but store no name.
                        /// </summary>
                        internal readonly string[] Prefabs=new string[8];
                        internal readonly bool[] IsLocation=new bool[8];
                        internal double Ms;
                        internal bool Charged;
                        /// <summary>
                        /// Copies array contents rather than references, so a stored worst sample
                        /// is not changed when current is reused for the next phase.
                        /// </summary>
                        internal void CopyFrom(Sample s)
                        {
                                Frame=s.Frame; Locations=s.Locations; Scenery=s.Scenery;
                                LocationDone=s.LocationDone; SceneryDone=s.SceneryDone; Names=s.Names; Ms=s.Ms;
                                Charged=s.Charged;
                                Array.Copy(s.Prefabs,Prefabs,8); Array.Copy(s.IsLocation,IsLocation,8);
                        }
                        /// <summary>
                        /// Leaves Frame, the pending counts, Charged and IsLocation alone. Begin
                        /// and End overwrite the first ones, and IsLocation is read only below
                        /// Names.
                        /// </summary>
                        internal void Clear()
                        {
                                Ms=0; Names=LocationDone=SceneryDone=0;
                                Array.Clear(Prefabs,0,8);
                        }
                }

                private static readonly Sample current=new Sample();
                /// <summary>
                /// The four slowest phases of at least 2 ms since the last Report or Reset. Cleared
                /// slots have Ms 0.
                /// </summary>
                private static readonly Sample[] worst={new Sample(),new Sample(),new Sample(),new Sample()};
                private static bool collecting;
                /// <summary>
                /// Counts completions that arrive while no phase is open. It is reported and zeroed
                /// by Report.
                /// </summary>
                private static int outsidePhase;

                /// <summary>
                /// Starts a phase. It records how many location and scenery operations were still
                /// awaiting completion at that moment.
                /// </summary>
                internal static void Begin(int frame)
                {
                        current.Clear();
                        current.Frame=frame;
                        current.Locations=LocationPreparation.PendingOperations;
                        current.Scenery=PortalAsync.PendingOperations;
                        collecting=true;
                }

                internal static void Completion(bool location,string prefab)
                {
                        // When the timings setting is off or missing, completions are neither
                        // counted nor sampled.
                        if (Plugin.Timings?.Value!=true) return;
                        if (!collecting) { outsidePhase++; return; }
                        if (location) current.LocationDone++; else current.SceneryDone++;
                        // Once eight names are stored, further completions only raise the counts.
                        // Report derives how many were left out.
                        if (current.Names==8) return;
                        current.IsLocation[current.Names]=location;
                        current.Prefabs[current.Names++]=prefab;
                }

                internal static void End(double milliseconds,bool charged)
                {
                        if (!collecting) return;
                        collecting=false;
                        current.Ms=milliseconds;
                        current.Charged=charged;
                        // Phases under 2 ms are dropped after their values are stored in current.
                        if (milliseconds<2.0) return;
                        int minimum=0;
                        // Replaces the slot with the smallest duration. For example, with slots
                        // {5, 3, 0, 7} a 4 ms phase fills the empty slot, and a following 3.5 ms
                        // phase then replaces the 3 ms one.
                        for (int i=1;i<worst.Length;i++)
                                if (worst[i].Ms<worst[minimum].Ms) minimum=i;
                        if (milliseconds>worst[minimum].Ms) worst[minimum].CopyFrom(current);
                }

                internal static void Report()
                {
                        foreach (Sample s in worst)
                        {
                                // Skips empty or cleared slots.
                                if (s.Ms<2) continue;
                                var names=new System.Text.StringBuilder();
                                for (int i=0;i<s.Names;i++)
                                {
                                        if (i>0) names.Append(',');
                                        // Spaces become underscores so each name stays one token
                                        // in the space-separated event. A null prefab adds only
                                        // its prefix.
                                        names.Append(s.IsLocation[i]?"location:":"scenery:")
                                                .Append(s.Prefabs[i]?.Replace(' ','_'));
                                }
                                // The omitted count is the number of completions beyond the stored
                                // names. For example, 10 completions with 8 names gives 2.
                                PortalDiagnostics.Event("async_integration_frame",
                                        "frame="+s.Frame+" engine_ms="+s.Ms.ToString("F2")+
                                        " location_awaiting="+s.Locations+" scenery_awaiting="+s.Scenery+
                                        " location_completed="+s.LocationDone+
                                        " scenery_completed="+s.SceneryDone+
                                        " completion_sample="+names+
                                        " sample_omitted="+Math.Max(0,s.LocationDone+s.SceneryDone-s.Names)+
                                        " budget_charged="+s.Charged+
                                        " correlation_only=True");
                                // Clearing sets Ms to 0, so each slow phase is reported once.
                                s.Clear();
                        }
                        if (outsidePhase>0)
                                PortalDiagnostics.Event("async_completion_delivery","outside_engine_phase="+outsidePhase);
                        outsidePhase=0;
                }

                internal static void Reset()
                {
                        // Drops any open phase and all stored samples without logging them.
                        collecting=false; outsidePhase=0; current.Clear();
                        foreach (Sample s in worst) s.Clear();
                }
        }

        /// <summary>
        /// Tracks the frame rate while the local player joins a scene and logs base-join busy and
        /// release events together with frame statistics.
        /// </summary>
        internal static class BaseJoinPacing
        {
                private static readonly BaseJoinWindow window=new BaseJoinWindow();
                private static Player observed;
                private static ZNetScene scene;
                private static int yields;
                // Buckets are 1 ms wide; the final bucket means >=127 ms.
                private static readonly int[] histogram=new int[128];
                /// <summary>
                /// Number of positive, non-NaN frame times recorded since the last restart.
                /// </summary>
                private static int samples;
                /// <summary>
                /// Unscaled time of the last scene or player change, used for the elapsed time in
                /// the release event.
                /// </summary>
                private static float first;
                private static float worst;

                private static void ClearStats() { yields=samples=0; worst=0; Array.Clear(histogram,0,histogram.Length); }
                /// <summary>
                /// Returns the first 1 ms bucket at which the running count reaches 95% of samples.
                /// With 100 samples, that is the bucket where the count first hits 95. With no
                /// samples it returns 0.
                /// </summary>
                private static int P95()
                {
                        int n=0;
                        for (int i=0;i<histogram.Length;i++) { n+=histogram[i]; if (n*20>=samples*19) return i; }
                        return 127;
                }

                internal static bool Headless => Application.isBatchMode || ZNet.instance!=null && ZNet.instance.IsDedicated();
                internal static bool YieldOptional => window.YieldOptional;

                internal static void Tick()
                {
                        ZNetScene currentScene=ZNetScene.instance;
                        Player p=Player.m_localPlayer;
                        // Reference comparison means any new scene or player object restarts the
                        // window and statistics, including a change to null.
                        if (!ReferenceEquals(scene,currentScene) || !ReferenceEquals(observed,p))
                        {
                                scene=currentScene; observed=p; window.Reset(); ClearStats();
                                first=Time.unscaledTime;
                        }
                        // Statistics and events stop while the window is not watching, while the
                        // scene or player is missing, or on a dedicated server.
                        if (!window.Watching || currentScene==null || p==null || ZNet.instance==null || ZNet.instance.IsDedicated()) return;

                        // Counts the scene's instance collection, read through Api.Instances.
                        int objects=Api.Instances.Invoke(currentScene).Count;
                        int buildingPieces=WearNTear.GetAllInstances().Count;
                        float now=Time.unscaledTime;
                        float frameMs=Time.unscaledDeltaTime*1000f;
                        // Zero or NaN frame times are left out of the statistics but are still
                        // passed to the window.
                        if (frameMs>0 && !float.IsNaN(frameMs))
                        {
                                samples++;
                                worst=Math.Max(frameMs,worst);
                                // Rounds up to whole milliseconds. For example, 16.2 ms goes to
                                // bucket 17, and anything above 127 ms goes to the last bucket.
                                histogram[(int)Math.Min(127.0,Math.Ceiling(frameMs))]++;
                        }
                        if (window.Sample(now,frameMs,Plugin.MinimumFps.Value,objects,buildingPieces))
                        {
                                // Only the first yielding frame after a restart logs the busy
                                // phase.
                                if (yields++==0) PortalDiagnostics.Event("base_join","phase=busy objects="+objects+
                                        " building_pieces="+buildingPieces);
                        }
                        // Logs the release on the tick where Sample ends watching. While Watching
                        // stays false, later ticks return early at the guard above and do not log
                        // it again.
                        if (!window.Watching && yields>0) PortalDiagnostics.Event("base_join",
                                "phase=released elapsed_s="+(now-first).ToString("F2")+" yielded_frames="+yields+
                                " objects="+objects+" samples="+samples+" frame_p95_ms_bin="+P95()+
                                " max_frame_ms="+worst.ToString("F2")+
                                NativeSpawnOrdering.Stats);
                }
        }
}
