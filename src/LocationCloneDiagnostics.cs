/*
 * Counts location clone work per prefab hash while timings are enabled, and logs it every five
 * seconds. Observe finds or creates an Entry for each request and returns it as a handle. The
 * caller passes that handle to Constructed, Completed, Activated and Compact, which all ignore a
 * null handle, so prefabs that are disabled or over capacity cost nothing further. Tick logs the
 * twelve costliest entries plus a summary, then clears the per-window counters but keeps entries,
 * their graph sizes and the identity window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace InstaPort;

/// <summary>
/// Fixed-window location clone costs: requests, direct and asynchronous
/// construction, completion latency, activation and compaction timings.
/// </summary>
internal static class LocationCloneDiagnostics
{
    /// <summary>
    /// Graph fields are measured once, when the entry is created; the other fields accumulate
    /// within each reporting window.
    /// </summary>
    internal sealed class Entry
    {
        internal int Hash, Nodes, NetworkNodes, InactiveSelf;
        internal string Name;
        internal int Requests, Local, Repeated, Direct, Async, Completed, Commits;
        internal double DirectMs, DirectMax, SnapshotMs, SnapshotMax, LatencyMax;
        internal double CommitMs, CommitMax;
        internal int CompactBuilds, CompactHits, RemovedNodes;
        internal double CompactBuildMs, CompactHitMs, CompactHitMax;

        /// <summary>
        /// Leaves the identity fields, graph counts and RemovedNodes intact, so those persist
        /// across windows.
        /// </summary>
        internal void Clear()
        {
            Requests = Local = Repeated = Direct = Async = Completed = Commits = 0;
            DirectMs = DirectMax = SnapshotMs = SnapshotMax = LatencyMax = CommitMs = CommitMax = 0;
            CompactBuilds = CompactHits = 0; CompactBuildMs = CompactHitMs = CompactHitMax = 0;
        }
    }

    static readonly Dictionary<int, Entry> entries = new();
    /// <summary>
    /// seen and identityOrder together form a first-in, first-out window of recent ZDO ids, used to
    /// detect repeated requests.
    /// </summary>
    static readonly HashSet<ZDOID> seen = new();
    static readonly Queue<ZDOID> identityOrder = new();
    static readonly List<Entry> reports = new(MaximumPrefabs);
    const int MaximumPrefabs = 128;
    const int MaximumIdentities = 4096;
    static int omitted;
    static double sampleMs;
    static float next;

    /// <summary>
    /// A missing setting counts as disabled.
    /// </summary>
    static bool enabled => Plugin.Timings?.Value ?? false;

    /// <summary>Bounded request accounting while timings are enabled.</summary>
    internal static Entry Observe(GameObject prefab, int hash, ZDOID id, bool local)
    {
        if (!enabled) return null;
        var before = Stopwatch.GetTimestamp();
        try
        {
            if (!entries.TryGetValue(hash, out var entry))
            {
                // Once 128 distinct prefabs are tracked, each new hash is counted as omitted and
                // gets no entry and no later timings.
                if (entries.Count >= MaximumPrefabs) { ++omitted; return null; }
                entry = new Entry { Hash = hash, Name = prefab.name.Replace(' ', '_') };
                // The true argument includes inactive children, so Nodes counts the whole
                // hierarchy.
                var transforms = prefab.GetComponentsInChildren<Transform>(true);
                entry.Nodes = transforms.Length;
                foreach (var t in transforms)
                    if (!t.gameObject.activeSelf) ++entry.InactiveSelf;
                entry.NetworkNodes = prefab.GetComponentsInChildren<ZNetView>(true).Length;
                entries.Add(hash, entry);
            }
            ++entry.Requests;
            if (local) ++entry.Local;
            if (seen.Contains(id))
                ++entry.Repeated;
            else
            {
                // Once 4096 ids are held, the oldest is evicted before a new one is added, so an
                // id seen again after 4096 newer ones counts as new.
                if (identityOrder.Count >= MaximumIdentities)
                    seen.Remove(identityOrder.Dequeue());
                seen.Add(id);
                identityOrder.Enqueue(id);
            }
            return entry;
        }
        catch { ++omitted; return null; }
        finally { sampleMs += (Stopwatch.GetTimestamp() - before) * 1000.0 / Stopwatch.Frequency; }
    }

    internal static void Constructed(Entry e, bool asynchronous, double ms)
    {
        if (e == null) return;
        if (asynchronous)
        {
            ++e.Async; e.SnapshotMs += ms; e.SnapshotMax = Math.Max(e.SnapshotMax, ms);
        }
        else
        {
            ++e.Direct; e.DirectMs += ms; e.DirectMax = Math.Max(e.DirectMax, ms);
        }
    }

    internal static void Completed(Entry e, double latencyMs)
    {
        if (e == null) return;
        ++e.Completed; e.LatencyMax = Math.Max(e.LatencyMax, latencyMs);
    }

    internal static void Activated(Entry e, double ms)
    {
        if (e == null) return;
        ++e.Commits; e.CommitMs += ms; e.CommitMax = Math.Max(e.CommitMax, ms);
    }

    /// <summary>Records compaction cost and the number of removed nodes.</summary>
    internal static void Compact(Entry e, bool built, int removed, double ms)
    {
        if (e == null) return;
        // RemovedNodes keeps only the latest value, not a sum.
        e.RemovedNodes = removed;
        if (built) { ++e.CompactBuilds; e.CompactBuildMs += ms; }
        else
        {
            ++e.CompactHits; e.CompactHitMs += ms;
            e.CompactHitMax = Math.Max(e.CompactHitMax, ms);
        }
    }

    internal static void Tick()
    {
        // Runs at most once per five seconds of unscaled time.
        if (!enabled || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 5f;
        reports.Clear();
        foreach (var entry in entries.Values)
            if (entry.Requests + entry.Commits + entry.Completed > 0) reports.Add(entry);
        // Sorts in descending order of direct, snapshot and commit time combined.
        reports.Sort((a, b) =>
            (b.DirectMs + b.SnapshotMs + b.CommitMs).CompareTo(a.DirectMs + a.SnapshotMs + a.CommitMs));
        int rows = Math.Min(12, reports.Count);
        for (int i = 0; i < rows; ++i)
        {
            var e = reports[i];
            PortalDiagnostics.Event("location_clone_work", "prefab=" + e.Name +
                " hash=" + e.Hash + " graph_nodes=" + e.Nodes + " graph_network_nodes=" + e.NetworkNodes +
                " graph_inactive_self=" + e.InactiveSelf + " requests=" + e.Requests + " local=" + e.Local +
                " repeated_identity=" + e.Repeated + " direct=" + e.Direct +
                " direct_cpu_ms=" + e.DirectMs.ToString("F2") + " direct_max_ms=" + e.DirectMax.ToString("F2") +
                " async=" + e.Async + " async_snapshot_cpu_ms=" + e.SnapshotMs.ToString("F2") +
                " snapshot_max_ms=" + e.SnapshotMax.ToString("F2") + " async_completed=" + e.Completed +
                " async_latency_max_ms=" + e.LatencyMax.ToString("F2") + " commits=" + e.Commits +
                " commit_cpu_ms=" + e.CommitMs.ToString("F2") + " commit_max_ms=" + e.CommitMax.ToString("F2") +
                " compact_builds=" + e.CompactBuilds + " compact_build_ms=" + e.CompactBuildMs.ToString("F2") +
                " compact_hits=" + e.CompactHits + " compact_hit_ms=" + e.CompactHitMs.ToString("F2") +
                " compact_hit_max_ms=" + e.CompactHitMax.ToString("F2") +
                " compact_removed_nodes=" + e.RemovedNodes);
        }
        if (reports.Count > 0 || omitted > 0)
            PortalDiagnostics.Event("location_clone_diagnostics",
                "prefabs=" + entries.Count + " omitted_rows=" + (Math.Max(0, reports.Count - rows) + omitted) +
                " identity_window=" + seen.Count + " identity_window_cap=" + MaximumIdentities +
                " probe_cpu_ms=" + sampleMs.ToString("F2") +
                " async_locations=" + Plugin.AsyncLocationVisuals.Value);
        // Counters reset after each report, so every row covers one five-second window.
        foreach (var e in entries.Values) e.Clear();
        omitted = 0; sampleMs = 0;
    }

    /// <summary>
    /// Unlike Tick, also drops the entries and the identity window, and lets the next Tick report
    /// at once.
    /// </summary>
    internal static void Reset()
    {
        entries.Clear(); seen.Clear(); identityOrder.Clear(); reports.Clear();
        omitted = 0; sampleMs = 0; next = 0;
    }
}
