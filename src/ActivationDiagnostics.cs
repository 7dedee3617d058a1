/*
 * Measures how long selected game component callbacks take while a caller holds an activation
 * scope, and charges the time to a group for each prefab name. Tick runs Setup once while
 * diagnostics are enabled; Setup Harmony-patches the listed methods, plus other owners' patches on
 * Piece.Awake, with Prefix and Finalizer. Begin opens a scope that sets the shared `current`
 * group, hooked calls inside it add nested timings to that group's counters, and disposing the
 * Scope runs Finish to close it. Every five seconds Tick logs the costliest groups and callbacks
 * and then zeroes the counters. The recording paths ignore calls from any thread other than the
 * one that ran Setup, and Reset unpatches everything and drops all state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace InstaPort;

internal static class ActivationDiagnostics
{
    internal const string Owner = "com.lorvofen.instaport.activation_diagnostics";
    /// <summary>
    /// Caps how many methods get hooked, and sizes each group's Counter array and the nesting
    /// tracker. Install stops adding at this count, so every Entry.Index stays within a group's
    /// array.
    /// </summary>
    private const int MaximumMethods = 64;
    /// <summary>
    /// Caps distinct prefab groups. Activations of further new names are charged to `other`.
    /// </summary>
    private const int MaximumPrefabs = 64;
    private static Harmony harmony;
    /// <summary>
    /// Set before any patching so Setup runs at most once per enable. Reset clears it, so enabling
    /// again reinstalls the hooks.
    /// </summary>
    private static bool attempted;
    private static int mainThread;
    /// <summary>
    /// Advanced by every Begin and Reset. Scopes and samples carry the value they saw, so a late
    /// Dispose or Finalizer from an earlier scope cannot charge the current group.
    /// </summary>
    private static int epoch;
    private static int failedHooks;
    private static int omittedPrefabs;
    /// <summary>
    /// Lets Prefix find the Entry for the original method Harmony passes in.
    /// </summary>
    private static readonly Dictionary<System.Reflection.MethodBase, Entry> methods = new();
    private static readonly List<Entry> entries = new(MaximumMethods);
    private static readonly Dictionary<string, Group> groups = new(StringComparer.Ordinal);
    private static readonly List<Group> reports = new(MaximumPrefabs + 1);
    private static readonly List<Entry> methodReports = new(MaximumMethods);
    private static readonly Queue<string> metadata = new();
    /// <summary>
    /// Prefabs already queued for a shape description. This keeps each prefab from being described
    /// twice and holds the total to 32 until Reset.
    /// </summary>
    private static readonly HashSet<GameObject> described = [];
    private static readonly Queue<GameObject> shapes = new();
    private static readonly NestedTiming nesting = new(MaximumMethods);
    /// <summary>
    /// Group of the open scope. Null means no scope is open, and Begin refuses to nest a second
    /// one.
    /// </summary>
    private static Group current;
    private static readonly Group other = new() { Name = "other_prefabs" };
    private static long started;
    private static float next;

    private static bool Enabled =>
        Plugin.Timings?.Value == true &&
        (Plugin.DetailedDiagnostics?.Value == true || Plugin.HitchCapture?.Value == true) &&
        Player.m_localPlayer != null;

    /// <summary>
    /// Returns a default Scope (Epoch 0), whose Dispose does nothing, when hooks are absent, the
    /// thread is wrong, diagnostics are off or a scope is already open. Otherwise it picks or
    /// creates the group and starts the clock.
    /// </summary>
    internal static Scope Begin(string prefab, bool world)
    {
        if (harmony == null || Thread.CurrentThread.ManagedThreadId != mainThread || !Enabled || current != null)
            return default;

        prefab ??= "unknown";
        if (!groups.TryGetValue(prefab, out current))
        {
            // The group cap is only tested for names not seen yet, so known prefabs keep their own
            // rows. omittedPrefabs counts activations, not distinct names.
            if (groups.Count >= MaximumPrefabs)
            {
                current = other;
                omittedPrefabs++;
            }
            else
            {
                // The dictionary key stays the raw name, while the reported name has spaces
                // replaced: "Stone wall" is looked up as is but logged as "Stone_wall".
                current = new Group { Name = prefab.Replace(' ', '_') };
                groups.Add(prefab, current);
            }
        }

        current.Calls++;
        if (world) current.World++;
        else current.Remote++;
        // Clears nesting from an earlier scope so its leftover frames cannot skew this one.
        nesting.Reset();
        // Zero is skipped because a Scope with Epoch 0 means "nothing to finish". After wrapping
        // from -1 the counter becomes 0 and then 1.
        if (++epoch == 0) epoch++;
        started = Stopwatch.GetTimestamp();
        return new Scope { Epoch = epoch };
    }

    private static void Finish(int scope)
    {
        if (current == null || scope != epoch || Thread.CurrentThread.ManagedThreadId != mainThread)
            return;

        // Clamped so a negative timestamp difference is never added.
        var elapsed = Math.Max(0, Stopwatch.GetTimestamp() - started);
        current.Total += elapsed;
        if (elapsed > current.Maximum)
        {
            current.Maximum = elapsed;
            current.MaxFrame = Time.frameCount;
        }
        current.Managed += nesting.OuterTicks;
        // Scope time that the tracker's outer total does not cover. A 10 ms scope with 7 ms of
        // outer hooked time adds 3 ms here.
        current.Unaccounted += Math.Max(0, elapsed - nesting.OuterTicks);
        current.OmittedDepth += nesting.Omitted;
        current.Invalid += nesting.Invalid;
        current = null;
    }

    /// <summary>
    /// Harmony passes __state from this prefix to Finalizer. The default state carries Epoch 0,
    /// which never equals an epoch set by Begin while `current` is non-null, so calls outside a
    /// scope are not recorded.
    /// </summary>
    private static void Prefix(System.Reflection.MethodBase __originalMethod, out Sample __state)
    {
        __state = default;
        if (current == null || Thread.CurrentThread.ManagedThreadId != mainThread ||
            !methods.TryGetValue(__originalMethod, out var entry))
            return;

        __state = new Sample
        {
            Timing = nesting.Begin(Stopwatch.GetTimestamp()),
            Epoch = epoch,
            Index = entry.Index
        };
        return;
    }

    /// <summary>
    /// Runs even when the original method throws. It returns the incoming exception unchanged, so
    /// Harmony rethrows any failure and a normal return stays normal.
    /// </summary>
    private static Exception Finalizer(Sample __state, Exception __exception)
    {
        if (current != null && __state.Epoch == epoch &&
            Thread.CurrentThread.ManagedThreadId == mainThread &&
            nesting.End(__state.Timing, Stopwatch.GetTimestamp(), out var elapsed, out var self))
        {
            // Taken by ref so the increments change the array element rather than a copy of the
            // struct.
            ref var counter = ref current.Methods[__state.Index];
            counter.Calls++;
            counter.Total += elapsed;
            counter.Self += self;
            counter.Maximum = Math.Max(counter.Maximum, elapsed);
        }
        return __exception;
    }

    /// <summary>
    /// Looks the type up in the assembly that defines Player and hooks every declared overload with
    /// a matching name. Each overload gets its own Entry under the same reported name.
    /// </summary>
    private static void Install(string typeName, params string[] names)
    {
        var type = typeof(Player).Assembly.GetType(typeName);
        if (type == null) return;
        foreach (var name in names)
        {
            foreach (var candidate in type.GetMethods(System.Reflection.BindingFlags.Public |
                         System.Reflection.BindingFlags.NonPublic |
                         System.Reflection.BindingFlags.Instance |
                         System.Reflection.BindingFlags.Static |
                         System.Reflection.BindingFlags.DeclaredOnly))
            {
                // Skips abstract or open generic methods, anything already hooked, and everything
                // once the method cap is reached.
                if (candidate.Name != name || candidate.IsAbstract ||
                    candidate.ContainsGenericParameters || methods.ContainsKey(candidate) ||
                    entries.Count >= MaximumMethods) continue;
                var entry = new Entry { Name = typeName + "." + name, Index = entries.Count };
                // Patch owners are read before this instance patches, so the logged list shows
                // only the other owners.
                var prior = Harmony.GetPatchInfo(candidate)?.Owners;
                var owners = prior == null || prior.Count == 0 ? "none" : string.Join(",", prior);
                // Registered before patching and removed again on failure. Because entries only
                // grows on success, a failed method's index is reused by the next one.
                methods.Add(candidate, entry);
                try
                {
                    harmony.Patch(candidate,
                        prefix: new HarmonyMethod(typeof(ActivationDiagnostics), nameof(Prefix))
                        { priority = Priority.First },
                        finalizer: new HarmonyMethod(typeof(ActivationDiagnostics), nameof(Finalizer))
                        { priority = Priority.Last });
                    entries.Add(entry);
                    metadata.Enqueue("method=" + entry.Name + " owners=" + owners);
                }
                catch { methods.Remove(candidate); failedHooks++; }
            }
        }
    }

    private static void Setup()
    {
        attempted = true;
        mainThread = Thread.CurrentThread.ManagedThreadId;
        harmony = new Harmony(Owner);
        Install("ZNetView", "Awake", "LoadFields");
        Install("ZNetScene", "AddInstance");
        Install("TreeBase", "Awake", "OnEnable");
        Install("TreeLog", "Awake", "OnEnable");
        Install("Piece", "Awake", "OnEnable");
        Install("WearNTear", "Awake", "OnEnable", "SetupColliders", "UpdateVisual",
            "UpdateSnowVisual", "GetHighlightRenderers");
        Install("Destructible", "Awake", "OnEnable");
        Install("MineRock", "Awake", "OnEnable");
        Install("MineRock5", "Awake", "OnEnable");
        Install("StaticPhysics", "Awake", "OnEnable");
        Install("SlowUpdate", "Awake");
        Install("ZSyncTransform", "Awake", "OnEnable");
        Install("ZSyncAnimation", "Awake", "OnEnable");
        Install("LodFadeIn", "Awake", "OnEnable");
        Install("LodFadeInOut", "Awake", "OnEnable");
        Install("LodGroup", "Awake", "OnEnable");
        Install("RandomSpawn", "Awake", "OnEnable");
        Install("SnapToGround", "Awake", "OnEnable");
        Install("SpawnArea", "Awake", "OnEnable");
        Install("TimedDestruction", "Awake", "OnEnable");
        Install("TerrainModifier", "Awake", "OnEnable");
        Install("TerrainComp", "Awake", "OnEnable");
        InstallPieceHooks();
        PortalDiagnostics.Event("activation_diagnostics_available",
            "hooks=" + entries.Count + " failed_hooks=" + failedHooks + " prefab_cap=" +
            MaximumPrefabs + " callback_depth_cap=" + MaximumMethods +
            " scoped_only=True remainder_unclassified=True");
    }

    /// <summary>
    /// Times other owners' prefix, postfix and finalizer methods on Piece.Awake one by one. It
    /// skips any owner that starts with this mod's id, adds at most 16 of them, and stops once the
    /// global method cap is hit.
    /// </summary>
    private static void InstallPieceHooks()
    {
        var awake = AccessTools.Method(typeof(Piece), "Awake");
        var patches = awake == null ? null : Harmony.GetPatchInfo(awake);
        if (patches == null) return;

        var patchesToInspect = new List<Patch>();
        patchesToInspect.AddRange(patches.Prefixes);
        patchesToInspect.AddRange(patches.Postfixes);
        patchesToInspect.AddRange(patches.Finalizers);
        var installed = 0;

        foreach (var patch in patchesToInspect)
        {
            var method = patch.PatchMethod;
            if (installed >= 16) break;
            if (entries.Count >= MaximumMethods) return;
            if (patch.owner == null || patch.owner.StartsWith("com.lorvofen.instaport", StringComparison.Ordinal) ||
                method == null || method.IsAbstract || method.ContainsGenericParameters ||
                methods.ContainsKey(method)) continue;

            var entry = new Entry
            {
                Name = "hook:" + patch.owner + ":" + method.DeclaringType.Name + "." + method.Name,
                Index = entries.Count
            };
            methods.Add(method, entry);
            try
            {
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(ActivationDiagnostics), nameof(Prefix))
                    { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(ActivationDiagnostics), nameof(Finalizer))
                    { priority = Priority.Last });
                entries.Add(entry);
                installed++;
                metadata.Enqueue("method=" + entry.Name + " owner=" + patch.owner +
                    " attribution=individual_hook");
            }
            catch
            {
                methods.Remove(method);
                failedHooks++;
            }
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds with two decimals. At a frequency of 10,000,000,
    /// 25,000 ticks becomes "2.50".
    /// </summary>
    private static string Ms(long ticks) =>
        (ticks * 1000.0 / Stopwatch.Frequency).ToString("F2");

    /// <summary>
    /// Queues a prefab for one later shape description when its activation took at least 2 ms, as
    /// long as fewer than 32 prefabs have been queued.
    /// </summary>
    internal static void SlowPrefab(GameObject prefab, double milliseconds)
    {
        if (Enabled && prefab != null && milliseconds >= 2 && described.Count < 32 &&
            described.Add(prefab)) shapes.Enqueue(prefab);
    }

    /// <summary>
    /// Describes at most one queued prefab per Tick, and only when the client's remaining
    /// preparation budget is at least 0.2 ms. The time spent is charged back to that budget in
    /// finally, even if inspection throws.
    /// </summary>
    private static void DescribeOne()
    {
        if (shapes.Count == 0 || (Plugin.Instance?.Client?.RemainingPreparation ?? 0) < .2) return;
        var prefab = shapes.Dequeue();
        // A prefab that Unity destroyed after it was queued compares equal to null and is dropped.
        if (prefab == null) return;
        var started = Stopwatch.GetTimestamp();
        try
        {
            var colliders = prefab.GetComponentsInChildren<Collider>(true);
            var mesh = 0; var readable = 0; var convex = 0; long vertices = 0;
            foreach (var collider in colliders)
            {
                if (collider is not MeshCollider typed) continue;
                mesh++;
                if (typed.convex) convex++;
                if (typed.sharedMesh != null)
                {
                    if (typed.sharedMesh.isReadable) readable++;
                    vertices += typed.sharedMesh.vertexCount;
                }
            }
            PortalDiagnostics.Event("activation_shape",
                "prefab=" + prefab.name.Replace(' ', '_') + " colliders=" + colliders.Length +
                " mesh_colliders=" + mesh + " convex=" + convex + " readable_meshes=" +
                readable + " collider_vertices=" + vertices + " renderers=" +
                prefab.GetComponentsInChildren<Renderer>(true).Length + " skinned_renderers=" +
                prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length +
                " snapshot_only=true physics_cause_unproven=true");
        }
        finally
        {
            Plugin.Instance?.Client?.SpendPreparation(
                (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
        }
    }

    internal static void Tick()
    {
        try
        {
            // Turning diagnostics off unpatches at once, so no hook cost remains while disabled.
            if (!Enabled) { if (harmony != null) Reset(); return; }
            if (!attempted) Setup();
            DescribeOne();

            // Writes out at most four queued hook-owner lines per tick.
            for (var i = 0; i < 4 && metadata.Count > 0; i++)
                PortalDiagnostics.Event("activation_patch_owners", metadata.Dequeue());
            // A report goes out every five seconds of unscaled time. Since Reset sets `next` to 0,
            // the first enabled tick reports right away.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 5f;

            reports.Clear();
            foreach (var group in groups.Values)
                if (group.Calls > 0) reports.Add(group);
            if (other.Calls > 0) reports.Add(other);
            // Groups are ranked by total scope time, largest first, and only the top four are
            // logged.
            reports.Sort((a, b) => b.Total.CompareTo(a.Total));
            var shown = Math.Min(4, reports.Count);
            for (var r = 0; r < shown; r++)
            {
                var group = reports[r];
                PortalDiagnostics.Event("activation_work", "prefab=" + group.Name +
                    " calls=" + group.Calls + " world=" + group.World + " remote=" + group.Remote +
                    " total_ms=" + Ms(group.Total) + " max_ms=" + Ms(group.Maximum) +
                    " max_frame=" + group.MaxFrame + " managed_outer_ms=" + Ms(group.Managed) +
                    " unclassified_ms=" + Ms(group.Unaccounted) + " omitted_depth=" + group.OmittedDepth +
                    " invalid_samples=" + group.Invalid);

                methodReports.Clear();
                foreach (var entry in entries)
                    if (group.Methods[entry.Index].Calls > 0) methodReports.Add(entry);
                // Callbacks are ranked by exclusive time, so a wrapper whose cost lies mostly in
                // nested hooked calls ranks below them. The top six are logged.
                methodReports.Sort((a, b) => group.Methods[b.Index].Self.CompareTo(group.Methods[a.Index].Self));
                for (var m = 0; m < Math.Min(6, methodReports.Count); m++)
                {
                    var entry = methodReports[m]; var counter = group.Methods[entry.Index];
                    PortalDiagnostics.Event("activation_callback", "prefab=" + group.Name +
                        " method=" + entry.Name + " calls=" + counter.Calls +
                        " inclusive_ms=" + Ms(counter.Total) + " exclusive_ms=" + Ms(counter.Self) +
                        " max_call_ms=" + Ms(counter.Maximum) + " includes_patches=True");
                }
            }

            // "prefabs" counts named groups, not the `other` row. The omitted rows are groups that
            // had calls but fell outside the top four.
            if (reports.Count > 0)
                PortalDiagnostics.Event("activation_diagnostics", "prefabs=" + groups.Count +
                    " omitted_prefab_rows=" + Math.Max(0, reports.Count - shown) +
                    " grouped_overflow_activations=" + omittedPrefabs +
                    " nested_totals=True hook_overhead_not_measured=True");

            // Only the counters are zeroed. The groups themselves remain, so the prefab cap keeps
            // applying until Reset.
            foreach (var group in groups.Values) group.Clear();
            other.Clear(); omittedPrefabs = 0;
        }
        catch (Exception exception)
        {
            // Sets attempted again after Reset so a failing setup or report is not retried on
            // every tick while diagnostics stay enabled.
            Reset(); attempted = true;
            PortalDiagnostics.Event("activation_diagnostics_unavailable", "cause=" +
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Bumps epoch so any scope or sample still open is ignored when it finishes, then unpatches
    /// and clears all collected state.
    /// </summary>
    internal static void Reset()
    {
        current = null; epoch++;
        harmony?.UnpatchSelf(); harmony = null; attempted = false;
        failedHooks = 0; methods.Clear(); entries.Clear(); groups.Clear(); reports.Clear();
        methodReports.Clear();
        metadata.Clear(); described.Clear(); shapes.Clear(); nesting.Reset();
        omittedPrefabs = 0;
        other.Clear(); next = 0;
    }

    private sealed class Entry { internal string Name; internal int Index; }
    private sealed class Group
    {
        internal string Name;
        internal int Calls, World, Remote, OmittedDepth, Invalid, MaxFrame;
        internal long Total, Maximum, Managed, Unaccounted;
        /// <summary>
        /// Indexed by Entry.Index. Each group keeps its own counters for every hooked method.
        /// </summary>
        internal readonly Counter[] Methods = new Counter[MaximumMethods];
        internal void Clear()
        {
            Calls = World = Remote = OmittedDepth = Invalid = MaxFrame = 0;
            Total = Maximum = Managed = Unaccounted = 0;
            Array.Clear(Methods, 0, Methods.Length);
        }
    }
    /// <summary>
    /// Meant to be disposed when activation ends, which closes the scope opened by Begin only if
    /// the epochs still match.
    /// </summary>
    internal struct Scope : IDisposable
    {
        internal int Epoch;
        public void Dispose() { if (Epoch != 0) Finish(Epoch); }
    }
    private struct Counter { internal int Calls; internal long Total, Self, Maximum; }
    /// <summary>
    /// Per-call state passed from Prefix to Finalizer: the nesting frame, the epoch at entry and
    /// the counter index.
    /// </summary>
    private struct Sample { internal NestedTiming.Sample Timing; internal int Epoch, Index; }
}
