/*
 * Tests each diagnostics setting of the plug-in by building a world with PluginWorld, then walking
 * the player north or running engine frames and matching the lines written to its log. The helpers
 * register extra BepInEx plug-ins with the chainloader and move the spawn point close to the
 * portal, so the diagnostics have other mods and a crossing to report on. SlowMod and the hitch
 * test share a static frame counter: the test sets it and SlowMod's Update consumes it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace InstaPort.Tests
{
    /// <summary>
    /// Its GUID, name and version are the values the loading test expects to see in the warning
    /// text and in "hoecam=0.1.9".
    /// </summary>
    [BepInPlugin("valheim.hoecam", "Hoe Cam", "0.1.9")]
    public class HoeCam : BaseUnityPlugin { }

    [BepInPlugin("test.slowmod", "Slow Mod", "1.0.0")]
    public class SlowMod : BaseUnityPlugin
    {
        /// <summary>
        /// Frames still to stall: each Update takes one and sleeps 90 ms, so setting it to 3 gives
        /// exactly three slow frames before it stops at zero.
        /// </summary>
        internal static int SlowFrames;
        void Update() { if (SlowFrames > 0) { SlowFrames--; Thread.Sleep(90); } }
    }

    // The "4. Diagnostics" settings, each run from the start's world and judged by the lines it writes.
    public class DiagnosticsTests
    {
        static readonly Vector3 North = new Vector3(0f, 0f, 4f);
        /// <summary>
        /// Extra setting passed to some worlds, fixing SettingsRevision in "5. Internal" to "10".
        /// </summary>
        static readonly (string, string, string) Current = ("5. Internal", "SettingsRevision", "10");

        /// <summary>
        /// Escaping makes the brackets and dots in markers such as "[IP DIAG]" match literally, and
        /// non-overlapping matches are the ones counted.
        /// </summary>
        static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

        // BepInEx lists every loaded plug-in: a component on its own GameObject, its Info in Chainloader.PluginInfos.
        static void Load<T>() where T : BaseUnityPlugin
        {
            T plugin = new GameObject(typeof(T).Name).AddComponent<T>();
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        }

        /// <summary>
        /// Puts the spawn 14 units south of the portal entry, so the 4-unit-per-step walk north
        /// reaches the portal.
        /// </summary>
        static void NearPortal(Program.World world) => Game.instance.m_spawnPoint = Program.Ground(Program.Entry.x, Program.Entry.z - 14f);

        [Fact]
        public void TimingDiagnostics_WritesStagesCrossingAndFrameSamples_NothingWhenOff()
        {
            // The same walk runs once with the setting on and once with it off, and the off run
            // must not write a single [IP DIAG] or [IP LOAD] line.
            foreach (string on in new[] { "true", "false" })
                using (var w = new PluginWorld(NearPortal, ("4. Diagnostics", "TimingDiagnostics", on)))
                {
                    w.Walk(North, 330); w.Frames(150);
                    if (on == "false") { Assert.DoesNotContain("[IP DIAG]", w.Log); Assert.DoesNotContain("[IP LOAD]", w.Log); continue; }
                    foreach (string phase in new[] { "session", "selection_begin", "before_cross_recent", "frame_window_recent" })
                        Assert.Contains("phase=" + phase + " ", w.Log);
                    Assert.Matches(@"phase=crossing_(armed|native) .*preparation_s=[\d.]+", w.Log);
                    // At least one diagnostic line, but no more than 150 across 330 walk steps and
                    // 150 extra frames.
                    Assert.InRange(Count(w.Log, "[IP DIAG]"), 1, 150);
                    Assert.DoesNotContain("Selected portal", w.Log); // VerboseLogging is off by default
                }
        }

        [Fact]
        public void VerboseLogging_TracesSelectionAndStreamingSummary()
        {
            using var w = new PluginWorld(("4. Diagnostics", "VerboseLogging", "true"));
            w.Walk(North, 120);
            // The selection line must show numbered endpoints that end in ":1" and ":2".
            Assert.Matches(@"\[Info   :InstaPort\] Selected portal \d+:1 -> \d+:2", w.Log);
            Assert.Matches(@"\[Info   :InstaPort\] Preview: .*; manifest=\d+/\d+; complete=", w.Log);
        }

        [Fact]
        public void DetailedDiagnostics_TimesNativeMethodsTerrainActivationAndCpuPhases()
        {
            void Wood(Program.World world)
            {
                // A wooded base around the player, so that ZNetScene.Update costs what it does in the game (the 3 start objects stay under the report threshold).
                for (int i = 0; i < 600; i++)
                    ZDOMan.instance.CreateNewZDO(new Vector3(-30f + i % 40 * 1.5f, 0f, -70f + i / 40 * 1.5f), "Beech1".GetStableHashCode()).Persistent = true;
            }
            // Wood adds 600 persistent Beech1 ZDOs in a grid 40 wide with 1.5 spacing: x runs from
            // -30 to 28.5 and z from -70 to -49.
            using var w = new PluginWorld(Wood, ("4. Diagnostics", "DetailedDiagnostics", "true"), Current);
            w.Walk(North, 320);
            Assert.Contains("phase=detail_available ", w.Log);
            Assert.Matches(@"phase=detail_cpu .*part=ZNetScene\.Update kind=native_method calls=\d+", w.Log);
            Assert.Matches(@"phase=terrain_cpu_work .*method=Heightmap\.Regenerate calls=[1-9]", w.Log);
            Assert.Matches(@"phase=activation_work .*prefab=(wood_wall|Beech1|portal_wood) calls=[1-9]", w.Log);
            Assert.Matches(@"phase=cpu_breakdown .*frames=\d+ .*client_per_frame_ms=[\d.]+ .*client_calls=[1-9]\d* .*world_streaming_calls=[1-9]", w.Log);
        }

        [Fact]
        public void AutomaticHitchCapture_TimesScriptsAfterASlowFrame_AtMostOncePerTenSeconds()
        {
            using var w = new PluginWorld(_ => Load<SlowMod>(), ("4. Diagnostics", "AutomaticHitchCapture", "true"), Current);
            w.Frames(120);
            Assert.Contains("phase=script_capture_available ", w.Log);
            Assert.DoesNotContain("phase=script_capture_begin ", w.Log);
            // The slow mod stalls three frames for 90 ms each; the engine reports each as the next frame's unscaled delta.
            SlowMod.SlowFrames = 3;
            // The two 0.1 s frames report the stalls. The lone 0.1 s frame after 90 frames of 0.04
            // s comes about 3.6 s later, inside the ten-second limit, so the test expects only one
            // capture to begin.
            EngineLoop.RunFrame(Program.Step); EngineLoop.RunFrame(0.1f); EngineLoop.RunFrame(0.1f);
            for (int i = 0; i < 90; i++) EngineLoop.RunFrame(0.04f);
            EngineLoop.RunFrame(0.1f);
            for (int i = 0; i < 150; i++) EngineLoop.RunFrame(0.04f);
            Assert.Equal(1, Count(w.Log, "phase=script_capture_begin "));
            // A max_ms of 90 or more matches the 90 ms sleep in SlowMod.Update.
            Assert.Matches(@"phase=script_work .*method=InstaPort\.Tests:InstaPort\.Tests\.SlowMod\.Update calls=\d+ total_ms=[\d.]+ max_ms=(9\d|\d{3})", w.Log);
            Assert.Matches(@"phase=script_work .*method=assembly_valheim:ZNetScene\.Update", w.Log);
            // 100.00 ms is the 0.1 s delta given to RunFrame.
            Assert.Matches(@"phase=hitch_frame .*frame_ms=100\.00", w.Log);
            Assert.Contains("phase=frame_attribution ", w.Log);
            Assert.Matches(@"phase=mod_update_work .*plugin=test\.slowmod calls=\d+ .*max_method=SlowMod\.Update", w.Log);
            Assert.Matches(@"phase=native_manager_work .*plugin=ZNetScene\.Update", w.Log);
            Assert.Matches(@"phase=engine_timing_available t=[\d.]+ recorders=[1-9]", w.Log);
            Assert.Matches(@"phase=engine_timing t=[\d.]+ marker=Main_Thread samples=[1-9]\d* total_ms=[\d.]+ max_ms=(9\d|\d{3,})", w.Log);
        }

        [Fact]
        public void LoadingDiagnostics_DescribeTheLoadingScreen_AndWarnAboutHoeCam019()
        {
            // With SeamlessRunThrough off, the crossing is expected to use the native teleport and
            // its loading screen, as the [IP LOAD] pattern checks.
            using var w = new PluginWorld(world => { NearPortal(world); Load<HoeCam>(); }, ("1. Features", "SeamlessRunThrough", "false"));
            w.Walk(North, 260);
            Assert.Matches(@"\[IP LOAD\] t=[\d.]+ hud_visible=True .*native_teleporting=True .*tracked_portal=True", w.Log);
            Assert.Contains("[Warning:InstaPort] Hoe Cam 0.1.9 forces saved terrain carriers to spawn synchronously", w.Log);
            Assert.Contains("hoecam=0.1.9 ", w.Log);
        }
    }
}
