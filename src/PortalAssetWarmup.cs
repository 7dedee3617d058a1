/*
 * Warms location assets near portal destinations ahead of a teleport. Each Tick, while the client
 * has preparation time left, Scan keeps a small set of routes: the nearest portal, then onward
 * sources, then the other nearby portals. RequestNext asks the server, by routed RPC, for the
 * location hashes found around one route's destination. The server builds those lists in
 * ReceiveRequest, caches each for 20 seconds and limits how often each peer may ask. ReceiveReply
 * stores the list on its route, and RebuildAssets merges every route's hashes into one asset list.
 * WarmOne then polls one asset per step until it is ready to spawn, and all this state is static
 * and cleared by Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InstaPort
{
    internal static class PortalAssetWarmup
    {
        /// <summary>
        /// One source portal being prepared, keyed in routes by the source's id.
        /// </summary>
        private sealed class Route
        {
            internal ZDOID Source;
            internal ZDOID Target;
            /// <summary>
            /// Ticket of the latest request; a reply with another ticket is ignored.
            /// </summary>
            internal int Ticket;
            /// <summary>
            /// Starting at -100 lets a new route pass both the 20 second and the 3 second gates in
            /// RequestNext at once.
            /// </summary>
            internal float Requested = -100f, Received = -100f;
            /// <summary>
            /// Location hashes from the last accepted reply; empty until one arrives.
            /// </summary>
            internal int[] Hashes = Array.Empty<int>();
        }
        /// <summary>
        /// Server-side hash list for one destination, reused until Until passes.
        /// </summary>
        private sealed class CachedPlan
        {
            internal int[] Hashes;
            internal float Until;
        }
        /// <summary>
        /// Warm-up state of one location hash, kept across RebuildAssets while the hash is still
        /// wanted.
        /// </summary>
        private sealed class Asset
        {
            internal int Hash;
            /// <summary>
            /// Started with Ready false means the asset is still loading and holds one of the two
            /// polling slots in WarmOne.
            /// </summary>
            internal bool Ready, Started, SlowReported;
            /// <summary>
            /// Next is the earliest time WarmOne may poll again; Began is when the current load
            /// started.
            /// </summary>
            internal float Next, Began;
        }
        private const string RequestRpc = "EasyInstaPort_Assets_v1_Request";
        private const string ReplyRpc = "EasyInstaPort_Assets_v1_Reply";
        /// <summary>
        /// MaximumAssets also serves as the byte cap for an incoming request in ReceiveRequest.
        /// </summary>
        private const int Version = 1, MaximumAssets = 32, MaximumPlans = 16;
        private const int MaximumServerPlans = 64;
        private static ZRoutedRpc rpc;
        private static ZNetScene scene;
        private static readonly Dictionary<ZDOID, Route> routes =
            new Dictionary<ZDOID, Route>();
        private static readonly Dictionary<ZDOID, CachedPlan> serverPlans =
            new Dictionary<ZDOID, CachedPlan>();
        /// <summary>
        /// Per sender, the time before which the server ignores its next request.
        /// </summary>
        private static readonly Dictionary<long, float> peerNext = new Dictionary<long, float>();
        /// <summary>
        /// These collections are reused between calls and hold no state from one call to the next.
        /// </summary>
        private static readonly List<TeleportWorld> nearby = new List<TeleportWorld>();
        private static readonly List<ZDOID> remove = new List<ZDOID>();
        private static readonly List<ZDO> objects = new List<ZDO>();
        private static readonly HashSet<int> wanted = new HashSet<int>();
        private static readonly List<int> ordered = new List<int>();
        private static readonly List<Asset> assets = new List<Asset>();
        private static int ticket;
        private static float nextScan, nextRequest, nextAsset, nextServerScan, nextReport;
        private static bool disabled;
        /// <summary>
        /// Read by reflection; when the field is not found, WarmOne does nothing.
        /// </summary>
        private static readonly FieldInfo locations = AccessTools.Field(
            typeof(ZoneSystem), "m_locationsByHash");
        /// <summary>
        /// Number of assets whose load has started but is not yet ready.
        /// </summary>
        internal static int PendingAssets
        {
            get
            {
                int result = 0;
                foreach (Asset asset in assets) if (asset.Started && !asset.Ready) result++;
                return result;
            }
        }
        /// <summary>
        /// Milliseconds elapsed since a Stopwatch timestamp.
        /// </summary>
        private static double Ms(long began)
        {
            return (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
        }
        private static bool Enabled => !disabled && (Plugin.Instance?.Running ?? false)
            && Plugin.Preload.Value && Plugin.NearbyAssetWarmup.Value;

        /// <summary>
        /// Clears all state first, so handlers from an earlier network session never act on stale
        /// routes.
        /// </summary>
        internal static void Register(ZRoutedRpc current)
        {
            Reset();
            rpc = current;
            if (current == null) return;
            current.Register<ZPackage>(RequestRpc, ReceiveRequest);
            current.Register<ZPackage>(ReplyRpc, ReceiveReply);
        }

        internal static void Reset()
        {
            routes.Clear(); serverPlans.Clear(); peerNext.Clear(); nearby.Clear();
            objects.Clear(); wanted.Clear(); ordered.Clear(); assets.Clear();
            remove.Clear();
            scene = null; nextReport = nextServerScan = nextAsset =
                nextRequest = nextScan = 0f; disabled = false;
        }

        internal static void Tick()
        {
            // A new scene means a new world, so every route, plan and asset is dropped.
            if (scene != ZNetScene.instance) { Reset(); scene = ZNetScene.instance; }
            Player player = Player.m_localPlayer;
            PortalClient client = Plugin.Instance?.Client;
            if (!Enabled || rpc == null || scene == null || ZoneSystem.instance == null
                || player == null || client == null || player.IsTeleporting()
                || player.IsDead() || player.InInterior() || !Application.isFocused
                || Time.timeScale <= 0f) return;
            // Work only happens when at least 0.25 ms of preparation time remains and the frame
            // budget allows it.
            if (client.RemainingPreparation < 0.25
                || !client.Budget.CanWork(client.DisplayFrameMs, Plugin.MinimumFps.Value))
                return;
            long began = Stopwatch.GetTimestamp();
            try
            {
                // Each timer below is checked against unscaled time, so the pace holds while the
                // game's time scale changes.
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 1f;
                    Scan(player);
                }
                if (Time.unscaledTime >= nextRequest) RequestNext();
                // WarmOne runs only while the budget still covers the time already spent in this
                // Tick plus 0.1 ms.
                if (Time.unscaledTime >= nextAsset
                    && client.RemainingPreparation > Ms(began) + 0.1)
                {
                    nextAsset = Time.unscaledTime + 0.1f;
                    WarmOne();
                }
                if (Time.unscaledTime >= nextReport && routes.Count > 0)
                {
                    nextReport = Time.unscaledTime + 5f;
                    int ready = 0, loading = 0;
                    foreach (Asset entry in assets)
                    {
                        if (entry.Ready) ready++; else if (entry.Started) loading++;
                    }
                    PortalDiagnostics.Event("nearby_asset_work",
                        "routes=" + routes.Count
                        + " assets=" + assets.Count
                        + " ready_assets=" + ready
                        + " loading_assets=" + loading
                        + " facing_required=false cpu_ms=" + Ms(began).ToString("F2"));
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the warm-up until the next Reset, rather than failing on
                // every frame.
                disabled = true;
                PortalDiagnostics.Event("nearby_assets_disabled",
                    "cause=" + ex.GetType().Name);
            }
            finally { client.SpendPreparation(Ms(began)); }
        }

        /// <summary>
        /// Runs once a second from Tick; the route limit is the smaller of 16 and the configured
        /// portal count.
        /// </summary>
        private static void Scan(Player player)
        {
            nearby.Clear();
            float range = Plugin.PrepareRange.Value;
            foreach (TeleportWorld portal in PortalClient.Portals)
                if (portal != null && portal.gameObject.activeInHierarchy
                    && Core.Rules.ValidDistance(
                        (portal.transform.position - player.transform.position).sqrMagnitude,
                        range) && PortalNetwork.Destination(
                            portal.GetComponent<ZNetView>()?.GetZDO()) != null)
                    nearby.Add(portal);
            // Nearest first, so nearby[0] is the closest portal that has a destination.
            nearby.Sort((a, b) =>
            {
                float left = (a.transform.position - player.transform.position).sqrMagnitude;
                return left.CompareTo((b.transform.position - player.transform.position).sqrMagnitude);
            });
            // Every current route starts out marked for removal; KeepRoute unmarks the ones chosen
            // in this pass.
            remove.Clear(); remove.AddRange(routes.Keys);
            int kept = 0, limit = Math.Min(MaximumPlans, Plugin.NearbyAssetPortals.Value);
            // The nearest portal is taken before onward sources so they can never crowd it out;
            // the loop below then starts at index 1.
            if (nearby.Count > 0 && kept < limit && KeepRoute(
                nearby[0].GetComponent<ZNetView>()?.GetZDO())) kept++;
            if (Plugin.PrepareOnward.Value
                && !Plugin.Instance.Client.NeedsDestinationPreparation)
                foreach (ZDO source in Plugin.Instance.Client.OnwardSources)
                {
                    if (kept >= limit) break;
                    if (KeepRoute(source)) kept++;
                }
            for (int i = 1; i < nearby.Count && kept < limit; i++)
                if (KeepRoute(nearby[i].GetComponent<ZNetView>()?.GetZDO())) kept++;
            // Routes not chosen in this pass are dropped, and the asset list is rebuilt from those
            // left.
            foreach (ZDOID source in remove) routes.Remove(source);
            RebuildAssets();
        }

        /// <summary>
        /// Returns false when the source has no destination, so it uses no slot.
        /// </summary>
        private static bool KeepRoute(ZDO source)
        {
            ZDO target = PortalNetwork.Destination(source);
            if (target == null) return false;
            remove.Remove(source.m_uid);
            // A route whose target changed is replaced, which clears its ticket, times and hashes,
            // so a late reply for the old target fails the checks in ReceiveReply.
            if (!routes.TryGetValue(source.m_uid, out Route route)
                || route.Target != target.m_uid)
                routes[source.m_uid] = new Route { Source = source.m_uid, Target = target.m_uid };
            return true;
        }

        /// <summary>
        /// Sends at most one request per call, and after a send waits at least 1.1 seconds before
        /// the next.
        /// </summary>
        private static void RequestNext()
        {
            long server = PortalNetwork.ServerId();
            if (server == 0) return;
            Route selected = null;
            // A route qualifies once 20 seconds have passed since its last reply and 3 since its
            // last request; among those, the one requested longest ago wins. For example, at time
            // 10 a route requested at 8 is skipped, while a new route at -100 is chosen.
            foreach (Route route in routes.Values)
                if (Time.unscaledTime - route.Received >= 20f
                    && Time.unscaledTime - route.Requested >= 3f
                    && (selected == null || route.Requested < selected.Requested))
                    selected = route;
            if (selected == null) return;
            nextRequest = Time.unscaledTime + 1.1f;
            selected.Requested = Time.unscaledTime;
            selected.Ticket = ++ticket;
            ZPackage package = new ZPackage(); package.Write(Version);
            package.Write(selected.Ticket); package.Write(selected.Source);
            package.SetPos(0);
            // On the server the request is handled in place, without a network round trip.
            if (ZNet.instance.IsServer()) ReceiveRequest(ZNet.GetUID(), package);
            else rpc.InvokeRoutedRPC(server, RequestRpc, package);
        }

        /// <summary>
        /// Runs on the server and answers with the location hashes near the source's destination.
        /// </summary>
        private static void ReceiveRequest(long sender, ZPackage pkg)
        {
            if (!Enabled || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || rpc == null) return;
            try
            {
                // A request holds only the version, a ticket and a source id, so any larger
                // package is refused.
                if (pkg.Size() > MaximumAssets || pkg.ReadInt() != Version) return;
                int localTicket = pkg.ReadInt(); ZDOID sourceId = pkg.ReadZDOID();
                bool local = sender == ZNet.GetUID();
                ZNetPeer peer = local ? null : ZNet.instance.GetPeer(sender);
                // Remote senders must be ready peers with a character before their position can be
                // checked.
                if (!local && (peer == null || !peer.IsReady()
                    || peer.m_characterID == ZDOID.None)) return;
                Vector3 position = local && Player.m_localPlayer != null
                    ? Player.m_localPlayer.transform.position
                    : peer == null ? Vector3.positiveInfinity : peer.GetRefPos();
                ZDO source = ZDOMan.instance.GetZDO(sourceId);
                ZDO destination = PortalNetwork.Destination(source);
                // The network rules decide whether this sender, at this position, may prepare this
                // source.
                if (destination == null || Plugin.Instance.Network?.CanPrepareSource(
                    sender, source, position) != true) return;
                if (peerNext.TryGetValue(sender, out float pausedUntil)
                    && Time.unscaledTime < pausedUntil) return;
                // When the table is full and the sender is new, entries whose pause has passed are
                // removed to make room.
                if (peerNext.Count >= MaximumServerPlans && !peerNext.ContainsKey(sender))
                {
                    // A peer whose pause has passed holds no place.
                    List<long> expired = new List<long>();
                    foreach (KeyValuePair<long, float> entry in peerNext)
                        if (Time.unscaledTime >= entry.Value) expired.Add(entry.Key);
                    foreach (long id in expired) peerNext.Remove(id);
                }
                if (peerNext.Count >= MaximumServerPlans
                    && !peerNext.ContainsKey(sender)) return;
                // The sender is paused for one second from here, even when the cache throttle
                // below then returns without a reply.
                peerNext[sender] = Time.unscaledTime + 1f;
                if (!serverPlans.TryGetValue(destination.m_uid, out CachedPlan cached)
                    || Time.unscaledTime > cached.Until)
                {
                    // Building a new plan happens at most once every 0.25 seconds across all
                    // peers; a throttled request gets no reply, and the client asks again after 3
                    // seconds.
                    if (Time.unscaledTime < nextServerScan) return;
                    nextServerScan = Time.unscaledTime + .25f;
                    objects.Clear(); ZDOMan.instance.FindSectorObjects(
                        destination.GetSector(), new SimulationDistance(1, 0, true),
                        objects, null);
                    List<int> hashes = new List<int>();
                    HashSet<int> unique = new HashSet<int>();
                    int examined = 0;
                    foreach (ZDO item in objects)
                    {
                        // At most 16384 objects are examined and at most 32 unique hashes kept.
                        if (examined++ >= 16384 || hashes.Count >= MaximumAssets) break;
                        // Objects without a location value give 0 and are skipped.
                        int hash = item == null ? 0 : item.GetInt(ZDOVars.s_location, 0);
                        if (hash != 0 && unique.Add(hash)) hashes.Add(hash);
                    }
                    cached = new CachedPlan
                    {
                        Hashes = hashes.ToArray(), Until = Time.unscaledTime + 20f
                    };
                    // A full cache is emptied entirely, not trimmed.
                    if (serverPlans.Count >= MaximumServerPlans) serverPlans.Clear();
                    serverPlans[destination.m_uid] = cached;
                    objects.Clear();
                }
                ZPackage reply = new ZPackage(); reply.Write(Version);
                reply.Write(localTicket); reply.Write(sourceId);
                // The reply echoes the ticket and source so the client can match it to its route.
                reply.Write(destination.m_uid); reply.Write(cached.Hashes.Length);
                foreach (int hash in cached.Hashes) reply.Write(hash);
                reply.SetPos(0);
                // The local reply is handed over directly, matching the local request path in
                // RequestNext.
                if (local) ReceiveReply(sender, reply);
                else rpc.InvokeRoutedRPC(sender, ReplyRpc, reply);
            }
            catch (Exception ex) { Plugin.Trace("Asset plan rejected: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Accepts a hash list only from the current server and only for a route it still matches.
        /// </summary>
        private static void ReceiveReply(long sender, ZPackage pkg)
        {
            if (!Enabled || sender != PortalNetwork.ServerId() || ZDOMan.instance == null)
                return;
            try
            {
                // With 32 hashes the list alone takes 128 bytes, so 192 covers the header as well.
                if (pkg.Size() > 192 || pkg.ReadInt() != Version) return;
                int localTicket = pkg.ReadInt(); ZDOID sourceId = pkg.ReadZDOID();
                ZDOID target = pkg.ReadZDOID(); int count = pkg.ReadInt();
                // The reply is dropped if the count is out of range, the route is gone, the ticket
                // is not the latest, or the source now leads elsewhere than the reply's target.
                if (count < 0 || count > MaximumAssets
                    || !routes.TryGetValue(sourceId, out Route route)
                    || localTicket != route.Ticket || target != route.Target
                    || PortalNetwork.Destination(ZDOMan.instance.GetZDO(sourceId))
                        ?.m_uid != target) return;
                int[] hashes = new int[count];
                for (int i = 0; i < count; ++i) hashes[i] = pkg.ReadInt();
                route.Hashes = hashes; route.Received = Time.unscaledTime;
                RebuildAssets();
                PortalDiagnostics.Event("nearby_asset_plan",
                    "source=" + sourceId + " target=" + target + " assets=" + count
                    + " reply_ms=" + ((Time.unscaledTime - route.Requested) * 1000f)
                        .ToString("F1"));
            }
            catch (Exception ex) { Plugin.Trace("Asset reply rejected: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Forms the union of all route hashes, in route order, capped at 32.
        /// </summary>
        private static void RebuildAssets()
        {
            wanted.Clear(); ordered.Clear();
            foreach (Route route in routes.Values)
                foreach (int hash in route.Hashes)
                    if (hash != 0 && ordered.Count < MaximumAssets && wanted.Add(hash))
                        ordered.Add(hash);
            // Assets no longer wanted are dropped; those still wanted keep their state, so a load
            // in progress is not restarted.
            assets.RemoveAll(delegate(Asset a) { return !wanted.Contains(a.Hash); });
            foreach (int hash in ordered)
                if (!assets.Exists(delegate(Asset a) { return a.Hash == hash; }))
                    assets.Add(new Asset { Hash = hash });
        }

        /// <summary>
        /// Polls one asset per call, taking the eligible one with the earliest Next.
        /// </summary>
        private static void WarmOne()
        {
            if (locations == null) return;
            Dictionary<int, ZoneSystem.ZoneLocation> map =
                locations.GetValue(ZoneSystem.instance)
                as Dictionary<int, ZoneSystem.ZoneLocation>;
            if (map == null) return;
            int polling = 0;
            foreach (Asset entry in assets) if (entry.Started && !entry.Ready) polling++;
            Asset selected = null;
            foreach (Asset entry in assets)
            {
                if (Time.unscaledTime < entry.Next) continue;
                // An asset still loading can always be chosen; an unstarted or already ready one
                // only while fewer than two are loading, which caps concurrent loads at two.
                if ((entry.Started && !entry.Ready || polling < 2)
                    && (selected == null || entry.Next < selected.Next)) selected = entry;
            }
            if (selected == null) return;
            selected.Next = Time.unscaledTime + 1f;
            // A hash unknown to the zone system is not retried for 20 seconds.
            if (!map.ContainsKey(selected.Hash))
            {
                selected.Next = Time.unscaledTime + 20f; return;
            }
            // The asset counts as ready once proxy location spawning for its hash would no longer
            // be delayed.
            bool ready = !ZoneSystem.instance.ShouldDelayProxyLocationSpawning(selected.Hash);
            if (ready && !selected.Ready)
                PortalDiagnostics.Event("nearby_asset_ready",
                    "hash=" + selected.Hash + " load_ms="
                    + (selected.Started
                        ? (Time.unscaledTime - selected.Began) * 1000f
                        : 0f).ToString("F1"));
            // A fresh load, or a poll of an asset that was ready, restarts the timer used for load
            // time and the slow report.
            if (!selected.Started || selected.Ready)
            {
                selected.Began = Time.unscaledTime; selected.SlowReported = false;
            }
            selected.Ready = ready; selected.Started = true;
            // An asset still not ready after 15 seconds is reported once per load, and polling
            // goes on every second.
            if (!ready && !selected.SlowReported && Time.unscaledTime - selected.Began > 15f)
            {
                selected.SlowReported = true;
                PortalDiagnostics.Event("nearby_asset_slow",
                    "hash=" + selected.Hash + " elapsed_s="
                    + (Time.unscaledTime - selected.Began).ToString("F2")
                    + " polling_continues=true"
                    + " outstanding_slot_retained=true");
            }
        }
    }
}
