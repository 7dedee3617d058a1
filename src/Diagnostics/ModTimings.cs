/*
 * Measures how long selected methods run by wrapping each one in a shared Harmony prefix and
 * finalizer, which add the elapsed milliseconds to a per-group Entry. Tick drives the work. On its
 * first call with profiling enabled and a local player, it queues the targets: other plugins'
 * Unity message methods, other mods' hooks on a fixed set of game methods and, with hitch capture,
 * chosen game managers, UI rebuilds and coroutines. It then patches one queued method per frame.
 * Every ten seconds it emits one event per group that saw calls and zeroes that group's counters.
 * Reset unpatches everything and clears the shared state, so scheduling runs again on the next
 * eligible Tick.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace InstaPort;

/// <summary>
/// Same-frame inclusive timers for optional mods' behaviours and existing Harmony hooks. One prefix
/// plus finalizer is installed gradually; exceptions propagate unchanged and are never swallowed.
/// </summary>
internal static class ModTimings
{
    /// <summary>
    /// One reporting group. Several methods can map to the same Entry, so Calls and Total sum over
    /// all of them, and MaximumMethod names whichever single call was slowest.
    /// </summary>
    private sealed class Entry
    {
        internal string Id = "";
        /// <summary>
        /// Kind becomes the event name when the group is reported.
        /// </summary>
        internal string Kind = "mod_update_work";
        internal int Calls;
        internal double Total;
        internal double Maximum;
        internal string MaximumMethod = "none";
        internal int MaximumFrame;
    }

    /// <summary>
    /// Groups in reporting order; a plugin group is added only once at least one of its methods is
    /// queued.
    /// </summary>
    private static readonly List<Entry> entries = new();
    /// <summary>
    /// Maps each original method to its group. Finalizer records timing only for methods still
    /// present here, and a method whose install fails is removed.
    /// </summary>
    private static readonly Dictionary<MethodBase, Entry> methods = new();
    /// <summary>
    /// Methods waiting to be patched, drained one per frame by TickCore.
    /// </summary>
    private static readonly Queue<MethodInfo> pending = new();
    /// <summary>
    /// installFrame holds the frame of the last patch attempt, so a second Tick in the same frame
    /// installs nothing.
    /// </summary>
    private static int installed, installFrame = -1, failedHooks;
    private static Harmony? harmony;
    private static bool attempted;
    /// <summary>
    /// Unscaled time of the next report; its initial zero makes the first eligible Tick report at
    /// once.
    /// </summary>
    private static float next;

    /// <summary>
    /// A zero state marks the call as untimed, so calls made while timings are off or no local
    /// player exists add nothing.
    /// </summary>
    private static void Prefix(out long __state) => __state = Plugin.Timings?.Value == true && Player.m_localPlayer != null ? Stopwatch.GetTimestamp() : 0L;

    /// <summary>
    /// Runs after the original whether it returned or threw. Returning the received exception hands
    /// it back to Harmony unchanged, or null when the call succeeded.
    /// </summary>
    private static Exception? Finalizer(MethodBase __originalMethod, long __state, Exception? __exception)
    {
        if (__state != 0L && methods.TryGetValue(__originalMethod, out Entry? entry))
        {
            // Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000 and 25,000
            // elapsed ticks, this gives 2.5 ms.
            double ms = (Stopwatch.GetTimestamp() - __state) * 1000d / Stopwatch.Frequency;
            entry.Total += ms; entry.Calls++;
            if (ms > entry.Maximum)
            {
                entry.Maximum = ms;
                entry.MaximumMethod = __originalMethod.DeclaringType!.Name + "." + __originalMethod.Name;
                entry.MaximumFrame = Time.frameCount;
            }
        }
        return __exception;
    }

    internal static void Tick()
    {
        try { TickCore(); }
        catch (Exception exception)
        {
            // Any failure removes all patches. Setting attempted after Reset keeps TickCore from
            // scheduling again until Reset is called once more.
            Reset();
            attempted = true;
            PortalDiagnostics.Event("mod_timings_unavailable", "cause=" + exception.GetType().Name);
        }
    }

    private static void TickCore()
    {
        // Turning profiling off or losing the local player removes every hook. Reset also clears
        // attempted, so targets are collected afresh once both conditions return.
        if (!Plugin.ProfileHotPaths || Player.m_localPlayer == null)
        {
            if (harmony != null) Reset();
            return;
        }

        if (!attempted)
        {
            // Set before collecting, so scheduling happens at most once per Reset even if a later
            // step throws.
            attempted = true;
            harmony = new Harmony("com.lorvofen.instaport.timings");
            if ((Plugin.DetailedDiagnostics?.Value ?? false) || (Plugin.HitchCapture?.Value ?? false))
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    // Skips plugins without a live instance, this plugin itself, and any plugin
                    // once 32 groups exist.
                    if (info.Instance == null || info.Metadata.GUID == "com.lorvofen.instaport" || entries.Count >= 32) continue;
                    Entry entry = new() { Id = info.Metadata.GUID };
                    bool scheduled = false;
                    foreach (string name in new[] { "Update", "FixedUpdate", "LateUpdate", "OnGUI" })
                    {
                        // Only a parameterless method declared on the plugin's own type is
                        // considered, not an inherited one.
                        MethodInfo? method = info.Instance.GetType().GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (method is not { ReturnType: { } returnType } || returnType != typeof(void) || method.IsAbstract || method.ContainsGenericParameters) continue;
                        methods[method] = entry;
                        try { pending.Enqueue(method); scheduled = true; }
                        catch (Exception)
                        {
                            methods.Remove(method);
                        }
                    }
                    // A plugin that has none of the four methods gets no group.
                    if (scheduled) entries.Add(entry);
                }

            // Groups foreign hooks by their Harmony owner id, with at most 32 owners.
            Dictionary<string, Entry> byOwner = new();
            foreach (MethodInfo? target in new[] { AccessTools.Method(typeof(Piece), nameof(Piece.Awake)),
                AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Start)), AccessTools.Method(typeof(WearNTear), nameof(WearNTear.OnDestroy)),
                AccessTools.Method(typeof(TerrainComp), "Awake"), AccessTools.Method(typeof(TerrainComp), nameof(TerrainComp.ApplyToHeightmap)),
                AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Regenerate)), AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh"),
                AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh"), AccessTools.Method(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation)) })
            {
                if (target is null) continue;
                Patches? info = Harmony.GetPatchInfo(target);
                if (info is null) continue;
                // The patch methods themselves are timed, so each group measures the time another
                // mod's hook code spends on these game methods.
                List<HarmonyLib.Patch> patches = [.. info.Prefixes, .. info.Postfixes, .. info.Finalizers];
                foreach (HarmonyLib.Patch hook in patches)
                {
                    MethodInfo method = hook.PatchMethod;
                    // Skips hooks whose owner starts with this plugin's id. It also stops adding
                    // once 128 methods are mapped in total, a count that includes the plugin scan
                    // above.
                    if (hook.owner == null || hook.owner.StartsWith("com.lorvofen.instaport", StringComparison.Ordinal) || method == null || method.IsAbstract || method.ContainsGenericParameters || methods.Count >= 128 || methods.ContainsKey(method)) continue;
                    // Once 32 owners exist, hooks from a new owner leave entry null and are
                    // skipped below.
                    if (!byOwner.TryGetValue(hook.owner, out Entry? entry) && byOwner.Count < 32)
                    {
                        entry = new Entry { Id = hook.owner, Kind = "mod_loading_hooks" };
                        byOwner.Add(hook.owner, entry);
                        entries.Add(entry);
                    }
                    if (entry == null) continue;
                    methods[method] = entry;
                    try { pending.Enqueue(method); }
                    catch (Exception)
                    {
                        methods.Remove(method);
                    }
                }
            }
            if (Plugin.HitchCapture?.Value ?? false)
            {
                // Only the parameterless overload is chosen.
                MethodInfo? dungeon = AccessTools.Method(typeof(DungeonGenerator), nameof(DungeonGenerator.Spawn), Type.EmptyTypes);
                if (dungeon != null && dungeon.ReturnType == typeof(void) && !methods.ContainsKey(dungeon))
                {
                    Entry entry = new() { Id = "DungeonGenerator.Spawn", Kind = "native_callback_work" };
                    methods[dungeon] = entry;
                    try { pending.Enqueue(dungeon); entries.Add(entry); }
                    catch (Exception)
                    {
                        methods.Remove(dungeon);
                    }
                }
            }
            if (Plugin.HitchCapture?.Value ?? false)
                foreach (string selector in new[] {
                    "Pathfinding|Update", "EnvMan|Update", "AudioMan|Update", "Minimap|Update", "Game|SavePlayerProfile", "Game|CollectResources",
                    "Minimap|GetMapData", "Hud|Update", "ZNetScene|Update", "SpawnSystem|UpdateSpawning",
                    "UnityEngine.UI.CanvasUpdateRegistry|PerformUpdate", "UnityEngine.UI.LayoutRebuilder|Rebuild", "UnityEngine.UI.Graphic|Rebuild", "TMPro.TextMeshProUGUI|GenerateTextMesh" })
                {
                    // Selectors have the form "type|method"; a type that cannot be resolved is
                    // skipped.
                    string[] parts = selector.Split('|'); Type? type = AccessTools.TypeByName(parts[0]);
                    if (type == null) continue;
                    MethodInfo? method = null;
                    // Takes the single declared method with that name. If a second match appears,
                    // the name is ambiguous: method is reset to null and the selector is skipped.
                    foreach (MethodInfo candidate in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                        if (candidate.Name == parts[1] && !candidate.IsAbstract && !candidate.ContainsGenericParameters)
                            if (method != null) { method = null; break; } else method = candidate;
                    if (method == null || methods.ContainsKey(method)) continue;
                    // Type names containing a dot are reported as UI callback work, and bare game
                    // type names as native manager work.
                    Entry entry = new() { Id = type.FullName + "." + method.Name, Kind = parts[0].Contains(".") ? "ui_callback_work" : "native_manager_work" };
                    methods[method] = entry;
                    try { pending.Enqueue(method); entries.Add(entry); }
                    catch (Exception)
                    {
                        methods.Remove(method);
                    }
                }

            if (Plugin.HitchCapture?.Value ?? false)
                foreach (string owner in new[] { "SlowUpdater", "LightLod", "StaticPhysics", "Game", "ZNet", "ZoneSystem" })
                {
                    // Each nested IEnumerator type's MoveNext is timed, so every call measures one
                    // resumption step of a coroutine declared in these game types.
                    Type? type = typeof(Player).Assembly.GetType(owner); if (type == null) continue;
                    foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) if (typeof(System.Collections.IEnumerator).IsAssignableFrom(nested))
                        {
                            MethodInfo? method = nested.GetMethod("MoveNext", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (method == null || methods.ContainsKey(method)) continue;
                            Entry entry = new() { Id = owner + "." + nested.Name + ".MoveNext", Kind = "native_coroutine_work" }; methods[method] = entry;
                            entries.Add(entry); pending.Enqueue(method);
                        }
                }

            PortalDiagnostics.Event("mod_timings_scheduled", $"groups={entries.Count} methods={methods.Count} install_per_frame=1");
        }

        // One hook per frame bounds installation spikes while preserving the native call.
        if (pending.Count > 0 && installFrame != Time.frameCount && Application.isFocused && Time.unscaledDeltaTime < .05f)
        {
            // Installs run only while the window is focused and the last frame took under 50 ms.
            // Recording the frame first means a failed patch still uses up this frame's single
            // attempt.
            installFrame = Time.frameCount;
            MethodInfo method = pending.Dequeue();
            long installStarted = Stopwatch.GetTimestamp();
            // Every target shares the same prefix and finalizer; Finalizer finds the right group
            // through methods, keyed by the original method.
            try { harmony!.Patch(method, new HarmonyMethod(typeof(ModTimings), nameof(Prefix)), null, null, new HarmonyMethod(typeof(ModTimings), nameof(Finalizer))); installed++; }
            catch (Exception) { methods.Remove(method); failedHooks++; }
            double installCpu = (Stopwatch.GetTimestamp() - installStarted) * 1000d / Stopwatch.Frequency;
            // A single install that takes 8 ms or more is reported along with the method name.
            if (installCpu >= 8)
                PortalDiagnostics.Event("diagnostic_install_slow", "method=" + method.DeclaringType!.Name + "." + method.Name + " cpu_ms=" + installCpu.ToString("F2"));
            // Reached on the frame the last queued method is tried.
            if (pending.Count == 0)
                PortalDiagnostics.Event("mod_timings_available", $"groups={entries.Count} methods={installed} failed_hooks={failedHooks} install_per_frame=1");
        }

        if (Time.unscaledTime < next) return;
        // Reports every ten seconds of unscaled time, so pausing or changing the time scale does
        // not stretch the interval.
        next = Time.unscaledTime + 10;
        foreach (Entry entry in entries)
        {
            if (entry.Calls > 0)
                PortalDiagnostics.Event(entry.Kind, $"plugin={entry.Id.Replace(' ', '_')} calls={entry.Calls} total_ms={entry.Total:F2} max_ms={entry.Maximum:F2} max_method={entry.MaximumMethod} max_frame={entry.MaximumFrame} inclusive=true");
            // Every group's counters are zeroed, so each report covers only the interval since the
            // previous one.
            entry.Calls = 0; entry.Total = entry.Maximum = 0; entry.MaximumMethod = "none"; entry.MaximumFrame = 0;
        }
    }

    internal static void Reset()
    {
        // UnpatchSelf removes only the patches made under this Harmony id.
        harmony?.UnpatchSelf(); harmony = null; attempted = false; methods.Clear(); entries.Clear(); pending.Clear();
        installed = failedHooks = 0; installFrame = -1; next = 0;
    }
}
