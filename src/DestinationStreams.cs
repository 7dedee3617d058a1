/*
 * Keeps a small cache of destination streams keyed by source portal id. Each Plan pins a source
 * and target object by id, prefab and position, holds a ticket and the received snapshot, and
 * stops being reused once that pinning no longer matches. Select admits the foreground plan the
 * player is using. Tick, run every frame, admits background plans for nearby portals and for up to
 * two onward portals past the selected exit, and spaces route requests between them. Replies come
 * back through Match, ReserveManifest and Received, and every removal goes through Drop so the
 * route held under that plan's ticket is released.
 */
using InstaPort.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InstaPort;

internal sealed class DestinationStreams
{
    /// <summary>
    /// One admitted stream for a single source portal: the identity captured at admission, request
    /// timing, the received snapshot and its preparation queues.
    /// </summary>
    internal sealed class Plan
    {
        internal ZDO Source, Target;
        /// <summary>
        /// AnchorSource is the source id of the plan this one was found from as an onward portal,
        /// or ZDOID.None for plans admitted directly.
        /// </summary>
        internal ZDOID SourceId, TargetId, AnchorSource;
        internal Vector3 SourcePosition, TargetPosition;
        internal int Ticket, SourcePrefab, TargetPrefab;
        /// <summary>
        /// LastRequest starts at -100 so a new plan is at once old enough to be requested by Tick,
        /// and Ensure's LastRequest &lt; 0 test treats it as never requested.
        /// </summary>
        internal float Touched, LastRequest = -100f, LastReply, LastComplete, NextResync;
        internal readonly SnapshotBuffer<PortalRecord> Snapshot = new();
        internal readonly List<ZDOID> PortalHints = new();
        /// <summary>
        /// Indexed is the snapshot array PortalHints was built from, and HintCursor is how far into
        /// it the scan has reached.
        /// </summary>
        internal PortalRecord[] Indexed;
        internal int HintCursor;
        internal readonly StreamRequests Requests = new();
        internal readonly PreparationQueue<ZDO> Pending = new(ReferenceIdentity<ZDO>.Instance);
        internal readonly DeferredPreparation<ZDO> Deferred = new(32, ReferenceIdentity<ZDO>.Instance);
        /// <summary>
        /// Builds PortalHints a slice at a time: each call scans at most 256 more records and stops
        /// once 64 portal ids are held. A 1000-record snapshot therefore needs four calls unless
        /// the 64 limit is hit first. A new Active array restarts the scan from zero.
        /// </summary>
        internal void IndexHints()
        {
            PortalRecord[] active = Snapshot.Active;
            if (!ReferenceEquals(active, Indexed))
            {
                Indexed = active;
                HintCursor = 0;
                PortalHints.Clear();
            }
            if (active == null)
                return;
            int end = Math.Min(active.Length, HintCursor + 256);
            while (HintCursor < end && PortalHints.Count < 64)
            {
                PortalRecord record = active[HintCursor++];
                if (PortalNetwork.PortalPrefab(record.Prefab))
                    PortalHints.Add(record.Id);
            }
        }
        /// <summary>
        /// True only while both objects are still the live instances under the captured ids, keep
        /// their captured prefabs and positions, and the source still links to this target. Unity's
        /// Vector3 == is approximate, so tiny position drift still passes.
        /// </summary>
        internal bool Valid => ZDOMan.instance != null && Source != null && Target != null
            && Source.m_uid == SourceId && Target.m_uid == TargetId
            && ReferenceEquals(ZDOMan.instance.GetZDO(SourceId), Source) && ReferenceEquals(ZDOMan.instance.GetZDO(TargetId), Target)
            && Source.GetPrefab() == SourcePrefab && Target.GetPrefab() == TargetPrefab
            && Source.GetPosition() == SourcePosition && Target.GetPosition() == TargetPosition
            && ReferenceEquals(PortalNetwork.Destination(Source), Target);
    }

    /// <summary>
    /// One plan per source portal id.
    /// </summary>
    private readonly Dictionary<ZDOID, Plan> plans = new();
    /// <summary>
    /// Source ids refused background admission until the stored time.
    /// </summary>
    private readonly Dictionary<ZDOID, float> deniedUntil = new();
    /// <summary>
    /// Scratch lists reused between scans. Removals are collected first because Drop edits plans,
    /// which cannot change while it is being enumerated.
    /// </summary>
    private readonly List<ZDOID> remove = new();
    private readonly List<TeleportWorld> nearby = new();
    private readonly List<ZDO> onward = new();
    /// <summary>
    /// Source id of the plan whose exit the onward list was built around, or ZDOID.None.
    /// </summary>
    private ZDOID onwardAnchor;
    private readonly PortalClient client;
    /// <summary>
    /// Clear does not reset ticket, so later tickets stay distinct from earlier ones. The other
    /// three counters are reset after each report.
    /// </summary>
    private int ticket, reused, prefetchReplies, admitted;
    private float nextScan, nextRequest, nextReport;
    /// <summary>
    /// Set by the first reply. Until then Tick lets only probePlan be requested.
    /// </summary>
    private bool serverVerified;
    private Plan probePlan;
    internal Plan Selected;
    internal IReadOnlyList<ZDO> Onward => onward;
    internal int Count => plans.Count;
    internal DestinationStreams(PortalClient client) { this.client = client; }
    private int Capacity => Plugin.PrepareNeighbors.Value ? 3 : 1;
    /// <summary>
    /// Admits or reuses the foreground plan and marks it Selected. It throws when Ensure returns
    /// null, which a foreground call does on a null argument or when the cache is full and no plan
    /// other than Selected can be evicted. A reused snapshot is logged, but readiness must still be
    /// checked afresh.
    /// </summary>
    internal Plan Select(ZDO source, ZDO target)
    {
        Plan plan = Ensure(source, target, true) ?? throw new InvalidOperationException("Unable to admit foreground destination stream.");
        Selected = plan;
        plan.Touched = Time.unscaledTime;
        if (plan.Snapshot.Active != null)
        {
            reused++;
            PortalDiagnostics.Event("destination_stream_reused", "target=" + plan.TargetId + " objects=" + plan.Snapshot.Total + " reply_age_s=" + (Time.unscaledTime - plan.LastComplete).ToString("F3")
                + " pending_objects=" + plan.Pending.Count + " fresh_readiness_required=true");
        }
        return plan;
    }
    /// <summary>
    /// Background calls (foreground false) are refused for denied sources and may not replace a
    /// stale Selected. When the cache is full they may evict only if they carry an anchor.
    /// Foreground calls may always evict the stalest plan that is neither Selected nor the anchor.
    /// </summary>
    private Plan Ensure(ZDO source, ZDO target, bool foreground, ZDOID anchor = default)
    {
        if (source == null || target == null)
            return null;
        float now = Time.unscaledTime;
        if (!foreground && deniedUntil.TryGetValue(source.m_uid, out float until) && now < until)
            return null;
        if (plans.TryGetValue(source.m_uid, out Plan plan))
        {
            // Reuse needs a valid plan that was not touched in the future and was never requested
            // or requested under 6 s ago. For example, with a request at t=10, a call at t=15
            // reuses the plan, while a call at t=17 drops it and admits a new one with a fresh
            // ticket.
            if (plan.Valid && now >= plan.Touched && (plan.LastRequest < 0f || now - plan.LastRequest < 6d))
            {
                plan.Touched = now;
                if (anchor != ZDOID.None)
                    plan.AnchorSource = anchor;
                return plan;
            }
            if (!foreground && ReferenceEquals(plan, Selected))
                return null;
            Drop(plan);
        }
        // Eviction takes the least recently touched plan, skipping Selected and the incoming
        // plan's anchor, so an onward plan never evicts its own anchor.
        if (plans.Count >= Capacity)
        {
            Plan stalest = null;
            foreach (Plan item in plans.Values)
                if (!ReferenceEquals(item, Selected) && item.SourceId != anchor
                        && (stalest == null || item.Touched < stalest.Touched))
                    stalest = item;
            if (stalest == null || (!foreground && anchor == ZDOID.None))
                return null;
            Drop(stalest);
        }
        // Keeps tickets positive: after int overflow the counter restarts at 1.
        if (++ticket <= 0)
            ticket = 1;
        plan = new()
        {
            Source = source, Target = target, SourceId = source.m_uid, TargetId = target.m_uid, SourcePrefab = source.GetPrefab(),
            TargetPrefab = target.GetPrefab(), SourcePosition = source.GetPosition(), TargetPosition = target.GetPosition(),
            Ticket = ticket, Touched = now, AnchorSource = anchor,
        };
        plans[plan.SourceId] = plan;
        admitted++;
        return plan;
    }
    /// <summary>
    /// A missing snapshot yields false, because comparing a null length with 2048 is false.
    /// </summary>
    internal bool KnownLarge(ZDO source) => source != null && plans.TryGetValue(source.m_uid, out Plan plan)
        && ReferenceEquals(plan.Source, source) && plan.SourceId == source.m_uid && plan.Target != null
        && plan.Target.m_uid == plan.TargetId && plan.Snapshot.Active?.Length >= 2048;
    /// <summary>
    /// Looks up the plan by source id and leaves acceptance to RegionStreamPolicy, using the
    /// ticket, the plan's validity and whether the target matches.
    /// </summary>
    internal Plan Match(int received, ZDOID source, ZDOID target)
        => plans.TryGetValue(source, out Plan plan) && RegionStreamPolicy.Accept(plan.Ticket, received, plan.Valid, plan.TargetId == target)
            ? plan : null;
    /// <summary>
    /// Checks whether count records fit beside all other plans' snapshots under the shared
    /// capacity. A background plan that does not fit is dropped and denied for 10 s. The selected
    /// plan instead evicts others, sparing its anchor, in dictionary order until the total fits,
    /// then reports whether it does.
    /// </summary>
    internal bool ReserveManifest(Plan plan, int count)
    {
        if (count < 1 || count > Plugin.ObjectLimit.Value)
            return false;
        int total = count;
        foreach (Plan item in plans.Values)
            if (!ReferenceEquals(item, plan))
                total += item.Snapshot.Total;
        if (total <= RegionStreamPolicy.ManifestCapacity(Plugin.ObjectLimit.Value))
            return true;
        if (!ReferenceEquals(plan, Selected))
        {
            // Clearing everything keeps the map at 16 entries or fewer, at the cost of forgetting
            // earlier denials.
            if (deniedUntil.Count >= 16)
                deniedUntil.Clear();
            deniedUntil[plan.SourceId] = Time.unscaledTime + 10f;
            Drop(plan);
            return false;
        }
        remove.Clear();
        foreach (var item in plans)
            if (!ReferenceEquals(item.Value, plan) && item.Key != plan.AnchorSource)
            {
                remove.Add(item.Key);
                total -= item.Value.Snapshot.Total;
                if (total <= RegionStreamPolicy.ManifestCapacity(Plugin.ObjectLimit.Value))
                    break;
            }
        foreach (ZDOID id in remove)
            if (plans.TryGetValue(id, out Plan victim))
                Drop(victim);
        return total <= RegionStreamPolicy.ManifestCapacity(Plugin.ObjectLimit.Value);
    }
    /// <summary>
    /// The first reply marks the server verified and ends probing. LastComplete advances only when
    /// the committed generation has caught up with the current one. The client is told about
    /// changes only for the selected stream.
    /// </summary>
    internal void Received(Plan plan, bool changed)
    {
        serverVerified = true;
        probePlan = null;
        plan.LastReply = Time.unscaledTime;
        if (plan.Snapshot.CommittedGeneration == plan.Snapshot.Generation)
            plan.LastComplete = Time.unscaledTime;
        if (!ReferenceEquals(plan, Selected))
            prefetchReplies++;
        if (changed && ReferenceEquals(plan, Selected))
            client.StreamChanged();
    }
    /// <summary>
    /// Also clears probePlan if it pointed here, and releases the network route held under this
    /// plan's ticket.
    /// </summary>
    private void Drop(Plan plan)
    {
        plans.Remove(plan.SourceId);
        if (ReferenceEquals(probePlan, plan))
            probePlan = null;
        Plugin.Instance?.Network?.ReleaseRoute(plan.SourceId, plan.Ticket);
    }
    /// <summary>
    /// Discards the selected stream. Deselect below only unmarks it and leaves the plan cached for
    /// reuse.
    /// </summary>
    internal void ForgetSelected()
    {
        if (Selected != null)
            Drop(Selected);
        Selected = null;
    }
    internal void Deselect() => Selected = null;
    internal void Clear()
    {
        plans.Clear();
        deniedUntil.Clear();
        remove.Clear();
        nearby.Clear();
        onward.Clear();
        onwardAnchor = ZDOID.None;
        Selected = probePlan = null;
        serverVerified = false;
        nextScan = nextRequest = nextReport = 0f;
        reused = prefetchReplies = admitted = 0;
    }
    /// <summary>
    /// A source is in range if the player is within preparation range of it. It also counts if it
    /// is a current onward portal of a valid anchor plan, OnwardPreparation.Reachable accepts the
    /// distances, and the player is within range of the anchor's source.
    /// </summary>
    internal bool SourceInRange(ZDO source, Vector3 position)
    {
        if (source == null)
            return false;
        if (Rules.ValidDistance((position - source.GetPosition()).sqrMagnitude, Plugin.PrepareRange.Value))
            return true;
        if (!Plugin.PrepareOnward.Value || !plans.TryGetValue(source.m_uid, out Plan edge) || !edge.Valid
                || edge.AnchorSource == ZDOID.None || edge.AnchorSource != onwardAnchor || !onward.Contains(source)
                || !plans.TryGetValue(edge.AnchorSource, out Plan anchor) || !anchor.Valid)
            return false;
        return OnwardPreparation.Reachable(true, !ReferenceEquals(source, anchor.Target),
                (position - anchor.SourcePosition).sqrMagnitude, (source.GetPosition() - anchor.TargetPosition).sqrMagnitude)
            && Rules.ValidDistance((position - anchor.SourcePosition).sqrMagnitude, Plugin.PrepareRange.Value);
    }
    /// <summary>
    /// From the anchor's hints, keeps portals within distance 24 of the anchor's exit whose
    /// destination is neither the anchor source nor a NormallyActive position. It keeps the two
    /// nearest the exit and admits anchored background plans for them.
    /// </summary>
    private void DiscoverOnward(Player player)
    {
        onward.Clear();
        onwardAnchor = ZDOID.None;
        if (!Plugin.PrepareOnward.Value || Capacity <= 1)
        {
            RetireOnward(player);
            return;
        }
        // The anchor is Selected while the player is within range of its source; otherwise the
        // plan Selected was anchored to is tried.
        Plan anchor = Selected;
        if (anchor != null && !Rules.ValidDistance((player.transform.position - anchor.SourcePosition).sqrMagnitude, Plugin.PrepareRange.Value)
                && !plans.TryGetValue(anchor.AnchorSource, out anchor))
            anchor = null;
        if (anchor == null || !anchor.Valid || anchor.Snapshot.Active == null
                || !Rules.ValidDistance((player.transform.position - anchor.SourcePosition).sqrMagnitude, Plugin.PrepareRange.Value))
        {
            RetireOnward(player);
            return;
        }
        onwardAnchor = anchor.SourceId;
        // Here indexing runs only for a new snapshot array. Tick advances Selected's indexing
        // every frame.
        if (!ReferenceEquals(anchor.Indexed, anchor.Snapshot.Active))
            anchor.IndexHints();
        foreach (ZDOID id in anchor.PortalHints)
        {
            ZDO candidate = ZDOMan.instance.GetZDO(id);
            if (candidate == null || ReferenceEquals(candidate, anchor.Target)
                    || !Rules.ValidDistance((candidate.GetPosition() - anchor.TargetPosition).sqrMagnitude, 24f))
                continue;
            ZDO destination = PortalNetwork.Destination(candidate);
            if (destination == null)
                client.RequestLinkData(candidate);
            else if (!ReferenceEquals(destination, anchor.Source) && !PortalClient.NormallyActive(destination.GetPosition()))
                onward.Add(candidate);
        }
        onward.Sort((a, b) => (a.GetPosition() - anchor.TargetPosition).sqrMagnitude.CompareTo((b.GetPosition() - anchor.TargetPosition).sqrMagnitude));
        if (onward.Count > 2)
            onward.RemoveRange(2, onward.Count - 2);
        // Retiring first frees slots held by plans that are out of range and no longer onward.
        RetireOnward(player);
        foreach (ZDO candidate in onward)
        {
            bool existed = plans.ContainsKey(candidate.m_uid);
            Plan prepared = Ensure(candidate, PortalNetwork.Destination(candidate), false, anchor.SourceId);
            if (prepared != null && !existed)
                PortalDiagnostics.Event("onward_discovered", "anchor=" + anchor.SourceId + " exit=" + anchor.TargetId
                    + " source=" + prepared.SourceId + " target=" + prepared.TargetId + " depth=1 shared_budgets=true");
        }
    }
    /// <summary>
    /// Drops each plan other than Selected whose source is out of the player's range and that is
    /// not a current onward portal of onwardAnchor.
    /// </summary>
    private void RetireOnward(Player player)
    {
        remove.Clear();
        foreach (var item in plans)
        {
            Plan plan = item.Value;
            if (!ReferenceEquals(plan, Selected) && !Rules.ValidDistance((player.transform.position - plan.SourcePosition).sqrMagnitude, Plugin.PrepareRange.Value)
                    && (plan.AnchorSource != onwardAnchor || !onward.Contains(plan.Source)))
                remove.Add(item.Key);
        }
        foreach (ZDOID id in remove)
            if (plans.TryGetValue(id, out Plan plan))
                Drop(plan);
    }
    /// <summary>
    /// With neighbor preparation off, it only trims the cache down to Selected. Otherwise, while
    /// the player is alive and not teleporting, the window is focused and time runs, it scans every
    /// 0.5 s, sends at most one background request per 0.1 s, and reports every 5 s. The elapsed
    /// time is charged to the client's preparation budget even if a step throws.
    /// </summary>
    internal void Tick()
    {
        Player player = Player.m_localPlayer;
        if (!Plugin.PrepareNeighbors.Value)
        {
            if (plans.Count > (Selected != null ? 1 : 0))
            {
                remove.Clear();
                foreach (Plan item in plans.Values)
                    if (!ReferenceEquals(item, Selected))
                        remove.Add(item.SourceId);
                foreach (ZDOID id in remove)
                    if (plans.TryGetValue(id, out Plan stale))
                        Drop(stale);
                onward.Clear();
                onwardAnchor = ZDOID.None;
            }
            return;
        }
        if (!Plugin.Preload.Value || Capacity <= 1 || player == null || player.IsTeleporting() || player.IsDead()
                || !Application.isFocused || Time.timeScale <= 0f)
            return;
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
        float now = Time.unscaledTime;
        if (Plugin.PrepareOnward.Value && Selected != null)
            Selected.IndexHints();
        // Onward discovery runs before nearby admission, so anchored onward plans can still evict.
        // Nearby portals, which cannot evict, then fill the free slots nearest first.
        if (now >= nextScan)
        {
            nextScan = now + 0.5f;
            nearby.Clear();
            remove.Clear();
            foreach (var item in plans)
            {
                Plan plan = item.Value;
                if (plan.Valid && SourceInRange(plan.Source, player.transform.position))
                    plan.Touched = now;
                else if (!ReferenceEquals(plan, Selected))
                    remove.Add(item.Key);
            }
            foreach (ZDOID id in remove)
                if (plans.TryGetValue(id, out Plan plan))
                    Drop(plan);
            foreach (TeleportWorld portal in PortalClient.Portals)
            {
                if (portal != null && portal.gameObject.activeInHierarchy
                        && Rules.ValidDistance((portal.transform.position - player.transform.position).sqrMagnitude, Plugin.PrepareRange.Value))
                    nearby.Add(portal);
            }
            nearby.Sort((a, b) => (a.transform.position - player.transform.position).sqrMagnitude.CompareTo((b.transform.position - player.transform.position).sqrMagnitude));
            DiscoverOnward(player);
            foreach (TeleportWorld portal in nearby)
            {
                ZDO candidate = portal.GetComponent<ZNetView>()?.GetZDO();
                ZDO destination = PortalNetwork.Destination(candidate);
                if (destination != null && !PortalClient.NormallyActive(destination.GetPosition()))
                    Ensure(candidate, destination, false);
            }
        }
        if (now >= nextRequest)
        {
            Plan selected = null;
            // Picks the valid background plan requested longest ago, and only if at least 2 s have
            // passed since its last request. Before any reply, only the probe plan, or any plan
            // while none is probing, qualifies.
            foreach (Plan plan in plans.Values)
                if (!ReferenceEquals(plan, Selected) && plan.Valid && (serverVerified || probePlan == null || ReferenceEquals(probePlan, plan)) && now - plan.LastRequest >= 2d
                        && (selected == null || plan.LastRequest < selected.LastRequest))
                    selected = plan;
            if (selected != null)
            {
                if (!serverVerified)
                    probePlan = selected;
                nextRequest = now + 0.1f;
                bool sent = Plugin.Instance.Network.RequestRoute(selected.SourceId, selected.Ticket,
                    selected.Snapshot.Pending && selected.Snapshot.Received == 0, false, false);
                // LastRequest moves only on a successful send, so a plan that was not sent stays
                // first in line on the next pass.
                if (sent)
                    selected.LastRequest = now;
                selected.Requests.Attempt(now, sent, selected.Snapshot.Generation > 0);
            }
        }
        if (now >= nextReport && plans.Count > 0)
        {
            nextReport = now + 5f;
            int complete = 0, total = 0;
            foreach (Plan plan in plans.Values)
            {
                total += plan.Snapshot.Total;
                if (plan.Snapshot.Active != null && !plan.Snapshot.Pending)
                    complete++;
            }
            PortalDiagnostics.Event("destination_streams", "sources=" + plans.Count + " complete_manifests=" + complete
                + " metadata_records=" + total + " metadata_cap=" + RegionStreamPolicy.ManifestCapacity(Plugin.ObjectLimit.Value)
                + " admitted=" + admitted
                + " reused=" + reused + " background_replies=" + prefetchReplies
                + " server_verified=" + serverVerified + " onward_sources=" + onward.Count
                + " lookahead_depth=1 shared_peer_budget=true facing_required=false");
            reused = prefetchReplies = admitted = 0;
        }
        }
        finally
        {
            // Converts Stopwatch ticks to milliseconds as ticks × 1000 / Frequency.
            client.SpendPreparation((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000d / System.Diagnostics.Stopwatch.Frequency);
        }
    }
}
