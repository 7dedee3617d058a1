/*
 * Hooks a fixed list of game methods, grouped updater callbacks, and the update methods and
 * iterator steps of other loaded plugins with a first-priority prefix and a last-priority
 * finalizer that time each call on the main thread. Tick drives everything once per frame: it
 * installs the hooks on the first active tick, drains patch-owner notes, logs frame spikes, and
 * every five seconds reports the costliest entries and zeroes their counters. Timings accumulate
 * per entry and per frame, so each report carries a call count, a total, the worst single call and
 * the worst frame. When diagnostics turn off, Reset unpatches every hook and clears all counters;
 * after a failure, Tick resets the same way and stops retrying.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace InstaPort;

/// Temporary main-thread method timers, removed again when diagnostics are switched off.
/// Nested hooks report parent and child cost separately.
internal static class DetailedTimings
{
    /// <summary>
    /// Accumulated timing for one hooked method or one named group; the totals cover the current
    /// report window, and FrameMs covers the frame in Frame.
    /// </summary>
    private sealed class Entry
    {
        internal string Name, Kind;
        internal int Calls, Frame = -1, PeakFrame;
        internal double Total, Maximum, FrameMs, PeakFrameMs;
        /// <summary>
        /// Example: calls of 1.2 and 0.8 ms in frame 100 leave FrameMs at 2.0; when frame 101
        /// arrives, this commits PeakFrameMs 2.0 and PeakFrame 100 if that beats the earlier peak.
        /// </summary>
        internal void FinishFrame() { if (FrameMs > PeakFrameMs) { PeakFrameMs = FrameMs; PeakFrame = Frame; } FrameMs = 0; }
    }
    /// <summary>
    /// A Started of zero marks a call that began while inactive, so the finalizer records nothing.
    /// </summary>
    internal struct Sample { internal long Started; internal int Frame; }
    private static Harmony harmony;
    private static bool attempted;
    private static float next, nextSpike;
    /// <summary>
    /// mainThread is set by Setup; until then Active accepts any thread.
    /// </summary>
    private static int hooks, helperHooks, coroutineHooks, failures, skippedHelpers, mainThread;
    private static readonly Dictionary<MethodBase, Entry> methods = new();
    private static readonly Dictionary<string, Entry> groups = new(StringComparer.Ordinal);
    private static readonly List<Entry> entries = new(), reports = new();
    private static readonly Queue<string> metadata = new();

    /// <summary>
    /// Checked on every call, so hooks stay installed but record nothing off the main thread or
    /// without a local player.
    /// </summary>
    internal static bool Active => Plugin.Timings?.Value == true && Plugin.DetailedDiagnostics?.Value == true &&
                                  (mainThread == 0 || Thread.CurrentThread.ManagedThreadId == mainThread) &&
                                  Player.m_localPlayer != null;

    private static void Prefix(out Sample __state) => __state = Active
        ? new Sample { Started = Stopwatch.GetTimestamp(), Frame = Time.frameCount }
        : default;
    /// <summary>
    /// Returns the exception unchanged so hooked methods keep their behaviour; only methods still
    /// present in methods are recorded.
    /// </summary>
    private static Exception Finalizer(MethodBase __originalMethod, Sample __state, Exception __exception)
    {
        if (__state.Started != 0 && methods.TryGetValue(__originalMethod, out var entry)) Record(entry, __state);
        return __exception;
    }
    /// <summary>
    /// __2 binds the hooked method's third argument, a string naming the group; timing starts
    /// exactly as in Prefix.
    /// </summary>
    private static void GroupPrefix(string __2, out Sample __state) => Prefix(out __state);
    private static Exception GroupFinalizer(string __2, Sample __state, Exception __exception)
    {
        if (__state.Started != 0 && __2 != null)
        {
            // A group entry is created on first sight of each name, capped at 64 names; calls with
            // later unknown names are dropped.
            if (!groups.TryGetValue(__2, out var entry) && groups.Count < 64)
            {
                entry = new Entry { Name = __2, Kind = "native_group" };
                groups.Add(__2, entry); entries.Add(entry);
            }
            if (entry != null) Record(entry, __state);
        }
        return __exception;
    }

    private static void Record(Entry entry, Sample sample)
    {
        double ms = (Stopwatch.GetTimestamp() - sample.Started) * 1000.0 / Stopwatch.Frequency;
        // The first call in a new frame closes the previous frame's sum before starting a new one.
        if (entry.Frame != sample.Frame)
        {
            entry.FinishFrame();
            entry.Frame = sample.Frame;
        }
        entry.FrameMs += ms;
        entry.Total += ms;
        entry.Maximum = Math.Max(entry.Maximum, ms);
        entry.Calls++;
    }
    private static void Install(MethodInfo method, string kind, bool group = false)
    {
        // Abstract, open generic and already hooked methods are skipped, so repeated names in the
        // lists cannot hook a method twice.
        if (method == null || method.IsAbstract || method.ContainsGenericParameters || methods.ContainsKey(method)) return;
        var entry = new Entry { Name = method.DeclaringType.FullName + "." + method.Name, Kind = kind };
        var owners = Harmony.GetPatchInfo(method)?.Owners;
        // Other patch owners are queued for logging before this instance adds its own hooks.
        if (owners != null && owners.Count > 0) metadata.Enqueue("method=" + entry.Name + " owners=" + string.Join(",", owners));
        methods[method] = entry;
        try
        {
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(DetailedTimings), group ? nameof(GroupPrefix) : nameof(Prefix)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(DetailedTimings), group ? nameof(GroupFinalizer) : nameof(Finalizer)) { priority = Priority.Last });
            // Group hooks are not added to entries; their per-name entries are added by
            // GroupFinalizer instead.
            if (!group) entries.Add(entry);
            hooks++;
        }
        catch (Exception) { methods.Remove(method); failures++; }
    }
    private static void InstallGame(string type, params string[] names)
    {
        // Types are looked up by name in the assembly that defines Player; a missing type counts
        // as one failure.
        var candidate = typeof(Player).Assembly.GetType(type);
        if (candidate == null) { failures++; return; }
        // Every declared overload with a listed name is hooked.
        foreach (var method in candidate.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            if (names.Contains(method.Name)) Install(method, "native_method");
    }
    private static void Setup()
    {
        // attempted is set first, so a Setup that throws part-way is not repeated on every tick.
        attempted = true; mainThread = Thread.CurrentThread.ManagedThreadId;
        harmony = new Harmony("com.lorvofen.instaport.detail");
        InstallGame("Player", "Update", "UpdatePlacement", "UpdatePlacementGhost", "UpdateHover", "UpdateAvailablePiecesList");
        InstallGame("InventoryGui", "Update", "UpdateCraftingPanel", "UpdateRecipeList", "UpdateRecipe", "UpdateRepair", "RepairOneItem");
        InstallGame("Hud", "Update", "UpdateBuild", "UpdateCrosshair");
        InstallGame("MonoUpdaters", "Update", "FixedUpdate", "LateUpdate");
        InstallGame("SlowUpdater", "Update", "LateUpdate");
        InstallGame("Game", "Update");
        InstallGame("ZNet", "Update");
        InstallGame("ZNetScene", "Update");
        InstallGame("ZDOMan", "RPC_ZDOData", "SendZDOs", "CreateSyncList");
        InstallGame("Minimap", "Update"); InstallGame("EnvMan", "Update"); InstallGame("GameCamera", "LateUpdate");
        InstallGame("DungeonGenerator", "Update", "SpawnDungeon", "Generate", "Load");
        InstallGame("HeightmapBuilder", "RequestTerrainSync"); InstallGame("ZoneSystem", "SpawnZone", "SpawnProxyLocation");
        InstallGame("LocationProxy", "SpawnLocation"); InstallGame("TerrainLod", "Update", "RebuildAllHeightmaps", "RebuildHeightmap");
        foreach (var type in new[] { "ZNetView", "Piece", "WearNTear", "LocationProxy", "TerrainModifier", "TerrainComp", "Heightmap", "TreeBase", "StaticPhysics", "SlowUpdate" })
            InstallGame(type, "OnDestroy", "OnDisable");
        // These types are only scanned for existing patch owners, not hooked.
        foreach (var type in new[] { typeof(Heightmap), typeof(TerrainModifier), typeof(TerrainComp) })
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                var owners = Harmony.GetPatchInfo(method)?.Owners;
                if (owners != null && owners.Count > 0) metadata.Enqueue("method=" + type.Name + "." + method.Name + " owners=" + string.Join(",", owners));
            }
        var extra = typeof(Player).Assembly.GetType("MonoUpdatersExtra");
        if (extra != null)
            foreach (var method in extra.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var parameters = method.GetParameters();
                // Only methods whose third parameter is a string are hooked as groups, matching
                // the __2 binding in GroupPrefix.
                if (parameters.Length >= 3 && parameters[2].ParameterType == typeof(string)) Install(method, "native_group", true);
            }

        var assemblies = new HashSet<Assembly>();
        foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
        {
            // Each plugin assembly is scanned once, and this plugin is excluded by its GUID.
            if (plugin.Instance == null || plugin.Metadata.GUID == "com.lorvofen.instaport" || !assemblies.Add(plugin.Instance.GetType().Assembly)) continue;
            Type[] types;
            try { types = plugin.Instance.GetType().Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                if (typeof(System.Collections.IEnumerator).IsAssignableFrom(type))
                {
                    var move = type.GetMethod("MoveNext",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    // At most 64 iterator MoveNext methods are hooked; the counter rises only when
                    // Install actually added a hook.
                    if (move != null && move.ReturnType == typeof(bool) && coroutineHooks < 64)
                    {
                        int before = hooks; Install(move, "mod_iterator");
                        if (hooks > before) coroutineHooks++;
                    }
                }
                // Plugin classes themselves are skipped; other MonoBehaviours get their
                // parameterless void update callbacks hooked.
                if (!typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(BepInEx.BaseUnityPlugin).IsAssignableFrom(type)) continue;
                foreach (var name in new[] { "Update", "FixedUpdate", "LateUpdate", "OnGUI" })
                {
                    var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method == null || method.ReturnType != typeof(void)) continue;
                    // Beyond 128 helper hooks, further matches are only counted as skipped.
                    if (helperHooks >= 128) { skippedHelpers++; continue; }
                    int before = hooks; Install(method, "mod_helper"); if (hooks > before) helperHooks++;
                }
            }
        }
        PortalDiagnostics.Event("detail_available",
            "hooks=" + hooks + " helper_hooks=" + helperHooks + " iterator_hooks=" + coroutineHooks +
            " skipped_helpers=" + skippedHelpers + " failed_hooks=" + failures + " nested_totals=True");
    }
    internal static void Tick()
    {
        try
        {
            // Turning diagnostics off unpatches everything, so a later re-enable runs Setup again.
            if (!Active) { if (harmony != null) Reset(); return; }
            if (!attempted) Setup();
            // Owner notes are drained four per tick to spread the logging over several frames.
            for (int n = 0; n < 4 && metadata.Count > 0; n++) PortalDiagnostics.Event("patch_owners", metadata.Dequeue());
            // A frame of 30 ms or more is logged at most once every two seconds, tagged with the
            // previous frame number because the delta describes that frame.
            if (Time.unscaledDeltaTime >= 0.03f && Time.unscaledTime >= nextSpike)
            {
                nextSpike = Time.unscaledTime + 2;
                var player = Player.m_localPlayer;
                PortalDiagnostics.Event("frame_spike", "frame=" + (Time.frameCount - 1) +
                    " frame_ms=" + (Time.unscaledDeltaTime * 1000).ToString("F2") +
                    " inventory_ui=" + InventoryGui.IsVisible() + " placement_mode=" + player.InPlaceMode() +
                    " native_loading=" + player.IsTeleporting() + " selected=" + (Plugin.Instance.Client.Selected != null) +
                    " pending=" + Plugin.Instance.Client.PendingObjects +
                    " location_pending=" + LocationPreparation.HasPendingWork + " terrain_pending=" + RemoteTerrainRebuild.Count);
                FramePhases.ReportFrame(Time.frameCount - 1);
            }
            // Detailed reports run at most once every five seconds.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 5;
            long at = Stopwatch.GetTimestamp();
            reports.Clear();
            int total = 0;
            foreach (var entry in entries)
            {
                // Closes each entry's pending frame so its peak counts in this window.
                entry.FinishFrame();
                total += entry.Calls;
                // Only entries with at least 5 ms total or one call of 2 ms or more in the window
                // qualify; the top 32 by total are logged.
                if (entry.Calls > 0 && (entry.Total >= 5 || entry.Maximum >= 2)) reports.Add(entry);
            }
            reports.Sort((a, b) => b.Total.CompareTo(a.Total));
            int count = Math.Min(32, reports.Count);
            for (int n = 0; n < count; n++)
            {
                var entry = reports[n];
                PortalDiagnostics.Event("detail_cpu", "part=" + entry.Name + " kind=" + entry.Kind + " calls=" + entry.Calls +
                    " total_ms=" + entry.Total.ToString("F2") + " max_call_ms=" + entry.Maximum.ToString("F2") +
                    " max_frame_cpu_ms=" + entry.PeakFrameMs.ToString("F2") + " peak_frame=" + entry.PeakFrame);
            }
            // Counters reset per window; Frame is kept, so a further call in the same frame adds
            // to the already zeroed FrameMs.
            foreach (var entry in entries) { entry.Total = entry.Maximum = entry.PeakFrameMs = 0; entry.Calls = 0; }
            PortalDiagnostics.Event("detail_overhead", "instrumented_calls=" + total + " reported=" + count +
                " omitted=" + (reports.Count - count) + " report_cpu_ms=" + ((Stopwatch.GetTimestamp() - at) * 1000.0 / Stopwatch.Frequency).ToString("F2") +
                " hook_overhead_not_measured=True");
        }
        catch (Exception e) { Reset(); attempted = true; PortalDiagnostics.Event("detail_unavailable", "cause=" + e.GetType().Name); }
    }
    internal static void Reset()
    {
        // UnpatchSelf removes only the hooks made under this instance's Harmony id; clearing
        // attempted lets the next active tick install them again.
        harmony?.UnpatchSelf(); harmony = null; attempted = false; methods.Clear(); groups.Clear(); entries.Clear(); metadata.Clear(); reports.Clear();
        hooks = helperHooks = coroutineHooks = failures = skippedHelpers = 0; next = nextSpike = 0;
    }
}
