/*
 * Two static helpers serve portal travel: PortalDiagnostics builds tagged log lines and
 * PortalEffects hides or fades particle renderers. PortalDiagnostics works only while the Timings
 * setting is on. It queues each event line and writes a small, time-limited batch to the plugin
 * log on each Flush call. Tick samples frame times into three buffers and emits five-second frame,
 * resource and preparation summaries, while the lifecycle hooks record selection, readiness and
 * crossing events. PortalEffects keeps a per-renderer hold count, the first-seen enabled state and
 * captured tint colours, so nested Hold/Release calls and fades can be undone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace InstaPort
{
    internal static class PortalDiagnostics
    {
        /// <summary>
        /// The buffer is sized by its constructor argument. recent feeds the rolling frame report
        /// and the pre-crossing snapshot; after collects only during the three seconds after a
        /// crossing; interval is cleared after every five-second report.
        /// </summary>
        private static readonly FrameSamples recent = new FrameSamples(600);
        private static readonly FrameSamples after = new FrameSamples(4096);
        private static readonly FrameSamples interval = new FrameSamples(4096);
        /// <summary>
        /// Lines wait here between Event and Flush, so building a line never writes to the log
        /// inside the measured code.
        /// </summary>
        private static readonly DiagnosticQueue output = new DiagnosticQueue(2048);
        /// <summary>
        /// selection counts portal selections and trip counts crossings; both prefix every event
        /// line so a log reader can group lines by attempt.
        /// </summary>
        private static int selection, trip;
        /// <summary>
        /// All three are unscaled-time deadlines; afterUntil of 0 means no post-crossing window is
        /// open.
        /// </summary>
        private static float nextSummary, afterUntil, nextFrameReport;
        /// <summary>
        /// Comparing against this detects a change of local player, including logout to null, which
        /// resets baselines and samples.
        /// </summary>
        private static Player observedPlayer;
        /// <summary>
        /// GC collection counts at the last report; the frame report prints differences from these.
        /// flushed counts lines written since the last output report.
        /// </summary>
        private static int gc0, gc1, gc2, flushed;
        /// <summary>
        /// Set only by events other than diagnostic_output, so the writer's own report cannot keep
        /// re-arming itself when nothing else is logged.
        /// </summary>
        private static bool measuredTraffic;
        private static double flushMs, maxFlushMs;
        private static float nextFlushReport;
        private static bool Active { get { return Plugin.Timings != null && Plugin.Timings.Value; } }
        internal static void Event(string phase, string text)
        {
            if (!Active) return;
            // Excluding the self-report phase is what lets Flush stop reporting once real traffic
            // ends.
            if (phase != "diagnostic_output") measuredTraffic = true;
            // The timestamp is taken here at enqueue time, not when the line is written, so
            // delayed writes keep accurate sample times.
            output.Enqueue("[IP DIAG] selection=" + selection + " trip=" + trip + " phase=" + phase + " t=" + Time.realtimeSinceStartup.ToString("F3") + " " + text);
        }
        internal static void Flush(bool shutdown = false)
        {
            // When diagnostics are off, queued lines are discarded rather than written; shutdown
            // still drains them.
            if (!Active && !shutdown) { output.Clear(); measuredTraffic = false; return; }
            // Returns early when the queue is empty and either no traffic was seen or the next
            // five-second report is not yet due.
            if (!shutdown && output.Count == 0 && (!measuredTraffic || Time.unscaledTime < nextFlushReport)) return;
            long started = Stopwatch.GetTimestamp();
            int count = 0;
            string entry;
            // Outside shutdown, each call writes at most 8 lines and stops taking new ones once
            // 0.35 ms has passed. Ticks become milliseconds as ticks*1000/Frequency, so 3,500
            // ticks at 10,000,000 per second is 0.35 ms. The time check runs before each take, so
            // a single slow write can exceed the limit.
            while ((shutdown || count < 8 && (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency < 0.35) && output.TryTake(out entry)) { Plugin.Log.LogInfo(entry); count++; }
            double milliseconds = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            flushed += count; flushMs += milliseconds; maxFlushMs = Math.Max(maxFlushMs, milliseconds);
            // The report line is queued, not written, so it appears in a later Flush; the counters
            // then reset for the next five-second period.
            if (!shutdown && measuredTraffic && Time.unscaledTime >= nextFlushReport)
            {
                nextFlushReport = Time.unscaledTime + 5f;
                Event("diagnostic_output", "written=" + flushed + " pending=" + output.Count + " dropped=" + output.TakeDropped() + " write_ms=" + flushMs.ToString("F2") + " max_frame_write_ms=" + maxFlushMs.ToString("F2") + " original_sample_times=true");
                measuredTraffic = false; flushed = 0; flushMs = maxFlushMs = 0;
            }
        }
        /// <summary>
        /// Intended to run once per frame; every report it emits is rate-limited to once per five
        /// seconds.
        /// </summary>
        internal static void Tick()
        {
            if (!Active) return;
            Player player = Player.m_localPlayer;
            if (player != observedPlayer)
            {
                observedPlayer = player;
                gc0 = GC.CollectionCount(0); gc1 = GC.CollectionCount(1); gc2 = GC.CollectionCount(2);
                recent.Clear(); after.Clear(); interval.Clear(); afterUntil = 0; nextFrameReport = Time.unscaledTime + 5f;
                // Mode is "solo" for a server with no peers, "host" for a server with peers, and
                // "client" otherwise.
                if (player != null) Event("session", "mode=" + (ZNet.instance.IsServer() ? (ZNet.instance.GetPeers().Count == 0 ? "solo" : "host") : "client") + " protocol=" + PortalNetwork.WireVersion + " game=" + Version.GetVersionString(false) + " version=0.3.42 cpu=" + SystemInfo.processorType + " gpu=" + SystemInfo.graphicsDeviceName + " preload=" + Plugin.Preload.Value + " async_preload=" + Plugin.AsyncPreload.Value + " seamless=" + Plugin.Seamless.Value + " preview_cap_fps=" + Plugin.PreviewFps.Value + " auto_fit=" + Plugin.AutoFit.Value + " texture_cap=" + Plugin.Resolution.Value + " grass=" + Plugin.Grass.Value + " biome_lighting=" + Plugin.BiomeLighting.Value + " detailed_diagnostics=" + Plugin.DetailedDiagnostics.Value + " batch_loading_terrain=" + Plugin.BatchLoadingTerrain.Value + " async_location_visuals=" + Plugin.AsyncLocationVisuals.Value + " compact_locations=" + Plugin.CompactLocations.Value + " scheduler=instaport_sources_v2 sector_reuse=" + Plugin.SectorReuse.Value + " sector_hook_available=" + SectorResidency.Available + " return_scenery_s=" + Plugin.ReturnScenerySeconds.Value + " asset_integration_pacing=" + Plugin.PaceAssetIntegration.Value + " sector_cache_cap=" + Plugin.SectorCacheObjects.Value + " sector_grace_s=" + Plugin.SectorGrace.Value + " static_removals_per_frame=" + Plugin.SectorRemovalsPerFrame.Value + " nearby_asset_warmup=" + Plugin.NearbyAssetWarmup.Value + " nearby_asset_portals=" + Plugin.NearbyAssetPortals.Value + " nearby_destination_preparation=" + Plugin.PrepareNeighbors.Value + " cached_destination_limit=" + Plugin.CachedDestinations.Value + " object_cap=" + Plugin.ObjectLimit.Value + " prep_m=" + Plugin.PrepareRange.Value + " guard_fps=" + Plugin.MinimumFps.Value + " work_ms=" + Plugin.WorkMs.Value);
            }
            // Frames without a player, while unfocused, or with time stopped are not sampled, so
            // menus and pauses do not skew the statistics.
            if (player == null || !Application.isFocused || Time.timeScale <= 0) return;
            // Frame time in milliseconds; for example, 0.0167 s becomes 16.7 ms.
            float delta = Time.unscaledDeltaTime * 1000f;
            recent.Add(delta); interval.Add(delta);
            if (Time.unscaledTime >= nextFrameReport)
            {
                nextFrameReport = Time.unscaledTime + 5f;
                Frames("frame_window_recent", recent); Frames("frame_interval", interval); interval.Clear();
                // GC counts are shown as differences since the previous report, after which the
                // baselines move forward.
                int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
                Event("frame_resources", "gc0=" + (g0 - gc0) + " gc1=" + (g1 - gc1) + " gc2=" + (g2 - gc2) + " managed_mb=" + (GC.GetTotalMemory(false) / 1048576.0).ToString("F1") + " scene_instances=" + (ZNetScene.instance == null ? 0 : Api.Instances.Invoke(ZNetScene.instance).Count) + " location_jobs=" + LocationPreparation.Count + " staged_objects=" + PortalAsync.Count + " pending_asset_loads=" + PortalAssetWarmup.PendingAssets + " background_loading_priority=" + Application.backgroundLoadingPriority + " retained_objects=" + (Plugin.Instance.Client == null ? 0 : Plugin.Instance.Client.Held.Count) + " sector_retained_objects=" + SectorResidency.Count + " building_pieces=" + WearNTear.GetAllInstances().Count + " player_sector_x=" + ZoneSystem.GetZone(player.transform.position).x + " player_sector_y=" + ZoneSystem.GetZone(player.transform.position).y + " player_x=" + player.transform.position.x.ToString("F1") + " player_z=" + player.transform.position.z.ToString("F1") + " native_loading=" + player.IsTeleporting() + " inventory_ui=" + InventoryGui.IsVisible() + " placement_mode=" + player.InPlaceMode() + " frame=" + Time.frameCount + " preview_removed=True");
                gc0 = g0; gc1 = g1; gc2 = g2;
            }
            // Frames are collected until the three-second deadline and then summarised once;
            // resetting afterUntil to 0 closes the window.
            if (afterUntil > 0) { after.Add(delta); if (Time.unscaledTime >= afterUntil) { Frames("after_cross_3s", after); afterUntil = 0; } }
            PortalClient client = Plugin.Instance.Client;
            // Selection pushes nextSummary five seconds ahead, so the first preparing summary
            // arrives five seconds after a portal is chosen.
            if (client != null && client.Selected != null && Time.unscaledTime >= nextSummary)
            {
                nextSummary = Time.unscaledTime + 5f;
                // location_turn is true only when location work is pending and the frame count is
                // even.
                Event("preparing", "elapsed_s=" + client.PreparationSeconds.ToString("F2") + " state=" + client.State + " readiness_path=" + client.ReadinessPath + " native_coverage=" + client.NativeAreaCovered + " objects_ready=" + client.ArrivalObjectsReady + " stream_requested=" + client.StreamRequested + " preview_fps=" + client.PreviewFps.ToString("F1") + " scheduled_fps=" + client.ScheduledFps.ToString("F1") + " preview_gap_p95_ms=" + client.PreviewGapP95Ms.ToString("F1") + " preview_gap_max_ms=" + client.PreviewGapMaxMs.ToString("F1") + " preview_frame_age_ms=" + client.PreviewFrameAgeMs.ToString("F1") + " render_tier=" + client.Budget.Tier + " render_paused=" + client.Budget.Paused(Time.unscaledTime) + " preview_visible=" + client.PreviewVisible + " pause_remaining_s=" + Math.Max(0d, client.Budget.PauseUntil - Time.unscaledTime).ToString("F2") + " recoveries=" + client.Budget.RecoveryCount + " texture_px=" + client.TextureSize + " environment=" + client.EnvironmentName + " surface_shader=" + client.SurfaceShader + " texture_format=" + client.TextureFormat + " render_path=" + client.RenderPath + " preview_image=" + client.PreviewVisibility + " camera_passes=" + client.CameraPasses + " visibility_changes=" + client.PreviewVisibilityChanges + " preview_opacity=" + client.PreviewOpacity.ToString("F2") + " cadence_scale=" + client.Budget.CadenceScale.ToString("F2") + " preparation_cooldown_ms=" + (client.PreparationCooldown*1000d).ToString("F1") + " native_previous_ms=" + PortalArrival.PreviousCreationMs(Time.frameCount).ToString("F2") + " required_work=" + (client.NeedsDestinationPreparation || LocationPreparation.HasPendingWork) + " location_turn=" + (LocationPreparation.HasPendingWork && ((Time.frameCount & 1) == 0)) + " prepared_cache=" + client.PreparedCache + " grass=" + client.Clutter.Status + " grass_cpu_ms=" + client.Clutter.CpuMs.ToString("F2") + " grass_draws=" + client.Clutter.Draws + " grass_draw_limit=" + client.Clutter.DrawLimitHit + " stable_s=" + client.StableSeconds.ToString("F3") + " manifest=" + client.ReceivedCount + "/" + client.ManifestCount + " held=" + client.Held.Count + " " + client.MissingSummary() + " reply_age_s=" + client.ReplyAge.ToString("F2") + " object_cpu_ms=" + client.LastObjectMs.ToString("F2") + " object_scan_ms=" + client.LastObjectScanMs.ToString("F2") + " prefab_create_ms=" + client.LastPrefabCreateMs.ToString("F2") + " readiness_cpu_ms=" + client.LastReadinessMs.ToString("F2") + " readiness_max_ms=" + client.ReadinessMaxMs.ToString("F2") + " readiness_total_ms=" + client.ReadinessTotalMs.ToString("F2") + " readiness_checks=" + client.ReadinessChecks + " terrain_cpu_ms=" + client.LastZoneMs.ToString("F2") + " render_cpu_ema_ms=" + client.RenderCpuMs.ToString("F2") + " render_setup_ms=" + client.RenderSetupMs.ToString("F2") + " local_names_hidden=" + client.Labels.LocalHidden + " portal_names=" + client.Labels.RemoteShown + " label_cpu_ema_ms=" + client.Labels.CpuMs.ToString("F3") + " frame_ema_ms=" + client.Budget.FrameMs.ToString("F2") + " observed_frame_ms=" + client.Budget.ObservedFrameMs.ToString("F2") + " preparation_allowance_ms=" + client.PreparationAllowance.ToString("F2") + " idle_ema_ms=" + client.Budget.BaselineMs.ToString("F2") + " managed_mb=" + (GC.GetTotalMemory(false) / 1048576.0).ToString("F1"));
            }
        }
        /// <summary>
        /// Reads client.Selected, Source and Target without null checks, so these must already be
        /// set.
        /// </summary>
        internal static void Selection(PortalClient client)
        {
            selection++; nextSummary = Time.unscaledTime + 5f;
            Player player = Player.m_localPlayer;
            // This is the player position in the selected portal's local space, measured from the
            // aperture centre. A local z of 0.5 is reported as "front", -0.5 as "rear", and
            // anything within ±0.1 as "plane".
            Vector3 approachSource = player == null ? Vector3.zero : client.Selected.transform.InverseTransformPoint(player.transform.position) - PortalAperture.Get(client.Selected, client.Source).Center;
            Event("selection_begin", "source=" + client.Source.m_uid + " target=" + client.Target.m_uid + " distance_m=" + Vector3.Distance(client.Source.GetPosition(), client.Target.GetPosition()).ToString("F1") + " approach_m=" + (Player.m_localPlayer == null ? -1 : Vector3.Distance(Player.m_localPlayer.transform.position, client.Source.GetPosition())).ToString("F1") + " approach_side=" + (player == null ? "unknown" : approachSource.z > .1f ? "front" : approachSource.z < -.1f ? "rear" : "plane") + " approach_local_z=" + approachSource.z.ToString("F3") + " portal_tag=" + Tag(client.Source));
        }
        /// <summary>
        /// Keeps the tag from breaking the space-separated key=value log format. An empty tag
        /// becomes "untagged", the tag is cut to 64 characters, and whitespace, control characters
        /// and '=' become underscores, so "my home=1" becomes "my_home_1".
        /// </summary>
        private static string Tag(ZDO source)
        {
            string tag = source.GetString(ZDOVars.s_tag, "");
            if (string.IsNullOrEmpty(tag)) return "untagged";
            char[] characters = tag.Substring(0, Math.Min(tag.Length, 64)).ToCharArray();
            for (int i = 0; i < characters.Length; i++) if (char.IsWhiteSpace(characters[i]) || char.IsControl(characters[i]) || characters[i] == '=') characters[i] = '_';
            return new string(characters);
        }
        internal static void Readiness(PortalClient client, bool ready)
        {
            // The missing-object summary is appended only when readiness is lost.
            Event(ready ? "ready" : "readiness_lost", "elapsed_s=" + client.PreparationSeconds.ToString("F2") + " background=" + client.BackgroundPreparation + " " + client.PreparationTiming + " readiness_path=" + client.ReadinessPath + " objects_ready=" + client.ArrivalObjectsReady + " objects=" + client.ManifestCount + " held=" + client.Held.Count + " reply_age_s=" + client.ReplyAge.ToString("F3") + " stable_s=" + client.StableSeconds.ToString("F3") + (ready ? "" : " " + client.MissingSummary()));
        }
        internal static void BeforeCross(string mode, PortalClient client)
        {
            // trip is incremented before the event, so the crossing line and everything after it
            // carry the new trip number. client may be null here.
            trip++;
            Event("crossing_" + mode, "preparation_s=" + (client == null ? 0f : client.PreparationSeconds).ToString("F2") + " " + (client == null ? "" : client.PreparationTiming));
            // Snapshots the recent window as it stood just before the crossing.
            Frames("before_cross_recent", recent);
        }
        internal static void Crossed(PortalClient client, double milliseconds, float before, float current)
        {
            // Unlike BeforeCross, this dereferences client directly, so it must not be null.
            Event("seamless_complete", "cpu_ms=" + milliseconds.ToString("F2") + " speed_before=" + before.ToString("F2") + " speed_after=" + current.ToString("F2") + " preparation_s=" + client.PreparationSeconds.ToString("F2") + " native_teleport_requested=false hud_visibility=see_IP_LOAD held=" + client.Held.Count + " " + client.PreparationTiming);
            StartAfter();
        }
        /// <summary>
        /// Restarts the three-second post-crossing window and discards any samples from an
        /// unfinished earlier window.
        /// </summary>
        internal static void StartAfter() { after.Clear(); afterUntil = Time.unscaledTime + 3f; }
        private static void Frames(string phase, FrameSamples samples)
        {
            if (!Active) return;
            float average, p95, maximum; int slow;
            // Returns the number of samples summarised; slow is reported under the over_50ms
            // label.
            int result = samples.Summarize(out average, out p95, out maximum, out slow);
            Event(phase, "frames=" + result + " avg_ms=" + average.ToString("F2") + " p95_ms=" + p95.ToString("F2") + " max_ms=" + maximum.ToString("F2") + " over_50ms=" + slow);
        }
    }
    internal static class PortalEffects
    {
        /// <summary>
        /// One captured colour per material slot: Original is the slot's property block before
        /// fading, and Working is the copy that receives the faded colour.
        /// </summary>
        private sealed class Tint { internal int Index, Property; internal Color Color; internal MaterialPropertyBlock Original, Working; }
        /// <summary>
        /// Count is the hold nesting depth, Enabled is the renderer's enabled state when the entry
        /// was created, and Opacity is the last requested fade.
        /// </summary>
        private sealed class Entry { internal int Count; internal bool Enabled; internal float Opacity = 1; internal List<Tint> Tints; }
        private static readonly Dictionary<ParticleSystemRenderer, Entry> entries = new Dictionary<ParticleSystemRenderer, Entry>();
        private static readonly int[] tintProperties = { Shader.PropertyToID("_TintColor"), Shader.PropertyToID("_BaseColor"), Shader.PropertyToID("_Color") };
        /// <summary>
        /// The enabled state is captured only when the entry is created, so restores use the state
        /// from the first Hold or fade.
        /// </summary>
        private static Entry Get(ParticleSystemRenderer r) { Entry e; if (!entries.TryGetValue(r, out e)) entries[r] = e = new Entry { Enabled = r.enabled }; return e; }

        internal static void Hold(ParticleSystemRenderer[] renderers)
        {
            if (renderers == null) return;
            foreach (ParticleSystemRenderer r in renderers)
            {
                if (r == null) continue;
                // Each Hold increments the count, so two Holds need two Releases before the
                // renderer can show again.
                ++Get(r).Count;
                r.enabled = false;
            }
        }

        internal static void Release(ParticleSystemRenderer[] renderers)
        {
            if (renderers == null) return;
            foreach (ParticleSystemRenderer r in renderers)
            {
                Entry e;
                // ReferenceEquals skips only true null slots. A destroyed Unity object still
                // reaches the lookup because Unity's == treats it as null but ReferenceEquals does
                // not.
                if (ReferenceEquals(r, null) || !entries.TryGetValue(r, out e)) continue;
                // When the last hold is released, the renderer is restored. The entry stays while
                // a partial fade is active so its captured tints survive, and is dropped if the
                // renderer was destroyed or is fully opaque.
                if (--e.Count <= 0)
                {
                    if (r != null) Apply(r, e);
                    if (r == null || e.Opacity >= 1) entries.Remove(r);
                }
            }
        }

        internal static void Opacity(ParticleSystemRenderer[] renderers, float opacity)
        {
            if (renderers == null) return;
            // Values are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
            opacity = Mathf.Clamp01(opacity);
            foreach (ParticleSystemRenderer r in renderers)
            {
                if (ReferenceEquals(r, null)) continue;
                // A destroyed renderer's entry is dropped without being applied.
                if (r == null) entries.Remove(r);
                else if (opacity >= 1 && !entries.ContainsKey(r)) continue;
                else
                {
                    Entry e = Get(r);
                    e.Opacity = opacity;
                    Apply(r, e);
                    // An entry is dropped once it is neither held nor faded.
                    if (e.Count == 0 && opacity >= 1) entries.Remove(r);
                }
            }
        }

        private static void Apply(ParticleSystemRenderer r, Entry e)
        {
            // Shown only if it was enabled when first tracked, is not held, and has some opacity.
            r.enabled = e.Enabled && e.Count == 0 && e.Opacity > 0;
            // At opacity 0 the renderer is simply disabled, and at opacity 1 no tint is needed, so
            // in both cases any captured property blocks are put back.
            if (e.Opacity <= 0 || e.Opacity >= 1)
            {
                Restore(r, e);
                return;
            }
            if (!e.Enabled) return;
            // Tints are captured once and reused across fade steps until Restore clears them.
            if (e.Tints == null)
            {
                e.Tints = new List<Tint>();
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                {
                    Material material = materials[i];
                    if (material == null) continue;
                    // Uses the first of _TintColor, _BaseColor and _Color that the material has,
                    // then stops at the break.
                    foreach (int property in tintProperties)
                    {
                        if (!material.HasProperty(property)) continue;
                        MaterialPropertyBlock original = new MaterialPropertyBlock();
                        r.GetPropertyBlock(original, i);
                        MaterialPropertyBlock working = new MaterialPropertyBlock();
                        r.GetPropertyBlock(working, i);
                        // If the slot has no per-material block, the renderer-wide block is used
                        // as the base so its overrides are kept.
                        if (working.isEmpty) r.GetPropertyBlock(working);
                        // Uses the block's own colour if one is set, otherwise the material's
                        // colour, as the full-opacity reference.
                        e.Tints.Add(new Tint { Index = i, Property = property, Original = original, Working = working, Color = working.HasColor(property) ? working.GetColor(property) : material.GetColor(property) });
                        break;
                    }
                }
            }
            foreach (Tint tint in e.Tints)
            {
                // The whole colour, alpha included, is scaled: (1, 0.5, 0.2, 0.8) at opacity 0.5
                // becomes (0.5, 0.25, 0.1, 0.4).
                tint.Working.SetColor(tint.Property, tint.Color * e.Opacity);
                r.SetPropertyBlock(tint.Working, tint.Index);
            }
        }

        private static void Restore(ParticleSystemRenderer r, Entry e)
        {
            if (e.Tints == null) return;
            // An empty original block is restored as null, which removes the override from that
            // slot. Clearing Tints afterwards makes the next fade capture fresh colours.
            foreach (Tint tint in e.Tints) r.SetPropertyBlock(tint.Original.isEmpty ? null : tint.Original, tint.Index);
            e.Tints = null;
        }
    }
}
