/*
 * Two cooperating features are wired into the game through Harmony patches. RealtimePlayerMap
 * makes map pins jump straight to the latest reported player positions, and sends position and
 * player-list updates early when a position really changes, paced by two MapSendGate objects.
 * RemoteTerrainRebuild keeps heightmap rebuilds that were requested during loading, or for
 * streaming destination sectors, in a pending table. It then releases at most one scheduled
 * rebuild per frame, within the streaming budget, through the CustomLateUpdate, Regenerate and
 * OnDestroy patches below. The ZoneSystem patch makes lower object types wait for terrain in
 * sectors that still have pending rebuilds, and RetirementPacing feeds frame timing into a shared
 * rate limiter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort
{
    /// <summary>
    /// All state belongs to one ZNet instance, and any method that sees a different instance first
    /// resets everything through Ensure.
    /// </summary>
    internal static class RealtimePlayerMap
    {
        /// <summary>
        /// The ZNet that the rest of the state describes; a null value means nothing has been
        /// sampled since the last Reset.
        /// </summary>
        private static ZNet? owner;
        /// <summary>
        /// The local player that the client gate was built for; when the local player changes,
        /// sampling and the client gate start over.
        /// </summary>
        private static Player? traveller;
        private static Vector3 sentPosition;
        /// <summary>
        /// sampled stays false until the first Sample call. failed is sticky: Reset never clears
        /// it, so after one failure Enabled stays false for the rest of the session.
        /// </summary>
        private static bool sampled, sentPublic, failed;
        /// <summary>
        /// client paces this machine's position sends to the server; server paces the player-list
        /// broadcasts made while hosting.
        /// </summary>
        private static MapSendGate client = new MapSendGate(), server = new MapSendGate();
        /// <summary>
        /// These delegates are bound in Install to non-public ZNet methods and stay null if binding
        /// fails, which is why their later uses carry the null-forgiving operator.
        /// </summary>
        private static Action<ZNet, ZNetPeer>? sendPosition;
        private static Action<ZNet>? sendList;
        private static Func<ZNet, ZRpc, ZNetPeer>? getPeer;

        internal static bool Enabled => !failed && Plugin.Instance != null && Plugin.Instance.Running
            && Plugin.RealtimeMap?.Value == true;

        /// <summary>
        /// Every applied patch is recorded, so that if any lookup or patch throws, the patches
        /// already applied are removed again and the feature falls back to vanilla through Fail.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            List<Tuple<System.Reflection.MethodInfo, System.Reflection.MethodInfo>> installed = new List<Tuple<System.Reflection.MethodInfo, System.Reflection.MethodInfo>>();
            try
            {
                // The delegates are bound before any patch is applied, so a missing method aborts
                // the install while nothing has been patched yet.
                sendPosition = AccessTools.MethodDelegate<Action<ZNet, ZNetPeer>>(
                    AccessTools.Method(typeof(ZNet), "SendServerSyncPlayerData"));
                sendList = AccessTools.MethodDelegate<Action<ZNet>>(AccessTools.Method(typeof(ZNet), "SendPlayerList"));
                getPeer = AccessTools.MethodDelegate<Func<ZNet, ZRpc, ZNetPeer>>(
                    AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) }));
                Patch(typeof(Minimap), "UpdatePlayerPins", nameof(Pins), true);
                Patch(typeof(ZNet), "Update", nameof(Tick));
                Patch(typeof(ZNet), "OnDestroy", nameof(NetDestroyed));
                Patch(typeof(Player), "LateUpdate", nameof(LocalPositionReady));
                Patch(typeof(ZNet), "SendServerSyncPlayerData", nameof(PositionSent));
                Patch(typeof(ZNet), "SendPlayerList", nameof(ListSent));
                // The receive RPC gets both a prefix and a postfix, so the server can compare a
                // peer's reference position before and after the message is applied.
                System.Reflection.MethodInfo original = AccessTools.Method(typeof(ZNet), "RPC_ServerSyncedPlayerData");
                System.Reflection.MethodInfo before = AccessTools.Method(typeof(RealtimePlayerMap), nameof(BeforeReceive));
                System.Reflection.MethodInfo after = AccessTools.Method(typeof(RealtimePlayerMap), nameof(AfterReceive));
                harmony.Patch(original, prefix: new HarmonyMethod(before), postfix: new HarmonyMethod(after));
                installed.Add(Tuple.Create(original, before)); installed.Add(Tuple.Create(original, after));
                Plugin.Log.LogInfo("Player map: latest reported positions; changed-position updates enabled.");
            }
            catch (Exception ex)
            {
                foreach (Tuple<System.Reflection.MethodInfo, System.Reflection.MethodInfo> item in installed) harmony.Unpatch(item.Item1, item.Item2);
                Fail(ex);
            }

            // Local helper that shares harmony and installed with Install. Pins becomes a
            // transpiler, and every other patch method becomes a postfix.
            void Patch(Type type, string name, string patch, bool transpiler = false)
            {
                System.Reflection.MethodInfo original = AccessTools.Method(type, name);
                System.Reflection.MethodInfo method = AccessTools.Method(typeof(RealtimePlayerMap), patch);
                if (transpiler) harmony.Patch(original, transpiler: new HarmonyMethod(method));
                else harmony.Patch(original, postfix: new HarmonyMethod(method));
                installed.Add(Tuple.Create(original, method));
            }
        }

        /// <summary>
        /// Requires exactly one Vector3.MoveTowards call in UpdatePlayerPins. Any other count
        /// throws, the patch fails, and Install catches this and keeps the vanilla map.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Pins(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            System.Reflection.MethodInfo native = AccessTools.Method(typeof(Vector3), nameof(Vector3.MoveTowards),
                new[] { typeof(Vector3), typeof(Vector3), typeof(float) });
            if (code.Count(i => i.Calls(native)) != 1) throw new MissingMethodException("Unrecognized Minimap.UpdatePlayerPins movement; retaining vanilla map.");
            System.Reflection.MethodInfo latest = AccessTools.Method(typeof(RealtimePlayerMap), nameof(LatestPosition));
            foreach (CodeInstruction instruction in code)
                if (instruction.Calls(native)) { instruction.opcode = OpCodes.Call; instruction.operand = latest; }
            return code;
        }

        /// <summary>
        /// Example: with current (0,0,0), target (10,0,0) and step 2, the pin moves to (10,0,0)
        /// while the feature is enabled, and to (2,0,0) through the vanilla stepping otherwise.
        /// </summary>
        internal static Vector3 LatestPosition(Vector3 current, Vector3 target, float step)
        {
            return Enabled && Finite(target) ? target : Vector3.MoveTowards(current, target, step);
        }

        /// <summary>
        /// Rejects a position if any of its components is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
                && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        private static void Ensure(ZNet net)
        {
            if (ReferenceEquals(owner, net)) return;
            Reset();
            owner = net;
        }

        /// <summary>
        /// Clears per-session tracking but keeps failed, sentPosition and sentPublic; sampled=false
        /// makes the stale sentPosition unused.
        /// </summary>
        internal static void Reset()
        {
            owner = null; traveller = null; sampled = false;
            client = new MapSendGate(); server = new MapSendGate();
        }

        /// <summary>
        /// ZNet.OnDestroy postfix; it only resets when the destroyed instance is the tracked one.
        /// </summary>
        internal static void NetDestroyed(ZNet __instance)
        {
            if (ReferenceEquals(owner, __instance)) Reset();
        }

        /// <summary>
        /// Logs the warning only on the first failure; later failures just reset again.
        /// </summary>
        private static void Fail(Exception ex)
        {
            if (!failed) Plugin.Log.LogWarning("Realtime player map disabled; native updates retained: " + ex.Message);
            failed = true; Reset();
        }

        /// <summary>
        /// ZNet.Update postfix, also called from the local player's LateUpdate, so it can run twice
        /// in one frame. The gates decide whether anything is actually sent.
        /// </summary>
        internal static void Tick(ZNet __instance)
        {
            if (!Enabled)
            {
                if (owner != null) Reset();
                return;
            }

            try
            {
                Ensure(__instance);
                Player? local = Player.m_localPlayer;
                if (!ReferenceEquals(traveller, local)) { traveller = local; sampled = false; client = new MapSendGate(); }
                Vector3 pos = __instance.GetReferencePosition();
                // The reference position is only trusted when it lies within 0.25 units of the
                // player (0.0625 = 0.25²) and the camera is not in free fly.
                bool normal = local != null && !GameCamera.InFreeFly() && Finite(pos)
                    && (pos - local.transform.position).sqrMagnitude <= 0.0625f;
                if (normal)
                {
                    bool pub = __instance.IsReferencePositionPublic();
                    // A move counts only above 0.01 units (0.0001 = 0.01²) and only while the
                    // position is public. For a private position, only a switch between public and
                    // private counts as a change.
                    bool changed = sampled && (pub != sentPublic || pub && (pos - sentPosition).sqrMagnitude > 0.0001f);
                    if (!sampled || changed)
                    {
                        // An update is urgent on the first sample, on a visibility switch, or on a
                        // jump of at least 32 units (1024 = 32²). Example: a move by (20,0,25)
                        // gives 400+625=1025, so it is urgent.
                        bool urgent = !sampled || pub != sentPublic || (pos - sentPosition).sqrMagnitude >= 1024f;
                        // The server samples at once because it broadcasts by itself. A client
                        // with a public or previously public position only marks its gate and
                        // leaves sampling to PositionSent after the real send. A position that is
                        // private and was private is sampled without any send.
                        if (__instance.IsServer()) { if (pub || sampled && sentPublic) server.Mark(urgent); Sample(pos, pub); }
                        else if (pub || sampled && sentPublic) client.Mark(urgent);
                        else Sample(pos, pub);
                    }
                    // Sends only to the first ready server peer and then stops.
                    if (!__instance.IsServer() && client.Due(Time.unscaledTime))
                        foreach (ZNetPeer peer in __instance.GetPeers())
                            if (peer.m_server && peer.IsReady()) { sendPosition!(__instance, peer); break; }
                }
                if (__instance.IsServer() && server.Due(Time.unscaledTime)) sendList!(__instance);
            }
            catch (Exception ex) { Fail(ex); }
        }

        private static void Sample(Vector3 position, bool pub)
        {
            sampled = true; sentPosition = position; sentPublic = pub;
        }

        internal static void LocalPositionReady(Player __instance)
        {
            if (__instance == Player.m_localPlayer && ZNet.instance != null) Tick(ZNet.instance);
        }

        /// <summary>
        /// Postfix on every SendServerSyncPlayerData call, vanilla ones included, so any real send
        /// records the sent position and restarts the client gate.
        /// </summary>
        internal static void PositionSent(ZNet __instance, ZNetPeer peer)
        {
            if (!Enabled || __instance.IsServer() || !peer.m_server || !peer.IsReady()) return;
            Ensure(__instance); traveller = Player.m_localPlayer;
            Sample(__instance.GetReferencePosition(), __instance.IsReferencePositionPublic());
            client.Sent(Time.unscaledTime);
        }

        /// <summary>
        /// Any player-list send, vanilla or forced, restarts the server gate.
        /// </summary>
        internal static void ListSent(ZNet __instance)
        {
            if (!Enabled || !__instance.IsServer()) return;
            Ensure(__instance); server.Sent(Time.unscaledTime);
        }

        /// <summary>
        /// Snapshot of a peer's reference position, carried from BeforeReceive to AfterReceive
        /// through Harmony's __state.
        /// </summary>
        internal struct ReceivedState
        {
            internal ZNetPeer? Peer;
            internal Vector3 Position;
            internal bool Public;
        }

        /// <summary>
        /// The default state has a null Peer, which makes the postfix a no-op on clients, while
        /// disabled, or when the peer is unknown or not ready.
        /// </summary>
        internal static void BeforeReceive(ZNet __instance, ZRpc rpc, out ReceivedState __state)
        {
            __state = new ReceivedState();
            if (!Enabled || !__instance.IsServer()) return;
            try
            {
                ZNetPeer peer = getPeer!(__instance, rpc);
                if (peer != null && peer.IsReady())
                    __state = new ReceivedState { Peer = peer, Position = peer.m_refPos, Public = peer.m_publicRefPos };
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Marks the server gate when the peer's visibility switched, or when its finite public
        /// position moved more than 0.01 units. The mark is urgent on a switch or on a move of at
        /// least 32 units.
        /// </summary>
        internal static void AfterReceive(ZNet __instance, ReceivedState __state)
        {
            if (!Enabled || __state.Peer == null) return;
            Ensure(__instance);
            ZNetPeer peer = __state.Peer;
            bool publicChanged = __state.Public != peer.m_publicRefPos;
            float move = (peer.m_refPos - __state.Position).sqrMagnitude;
            if (publicChanged || peer.m_publicRefPos && Finite(peer.m_refPos) && move > 0.0001f)
                server.Mark(publicChanged || move >= 1024f);
        }
    }

    /// <summary>
    /// Pending entries are keyed by heightmap and also indexed by packed sector key, so sector
    /// queries need not scan the whole table.
    /// </summary>
    internal static class RemoteTerrainRebuild
    {
        /// <summary>
        /// Loading marks a batched request. Immediate forces the entry's next rebuild through at
        /// once. Commit records request times and the generation that a rebuild must complete.
        /// </summary>
        private sealed class Pending
        {
            internal Vector2s Sector;
            internal bool Loading, Immediate;
            internal readonly TerrainCommit Commit = new TerrainCommit();
        }

        private static readonly Dictionary<Heightmap, Pending> pending = new Dictionary<Heightmap, Pending>();
        /// <summary>
        /// Scratch list, so that entries can be removed after the dictionary has been enumerated
        /// rather than during it.
        /// </summary>
        private static readonly List<Heightmap> stale = new List<Heightmap>();
        /// <summary>
        /// Reverse index from packed sector to its pending heightmaps; Remove drops a set once it
        /// is empty.
        /// </summary>
        private static readonly Dictionary<int, HashSet<Heightmap>> sectors = new Dictionary<int, HashSet<Heightmap>>();
        /// <summary>
        /// An existing collision mesh with vertices tells the batching policy that the heightmap
        /// already has geometry.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> collision = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
        /// <summary>
        /// Lets Pump drive a heightmap's own late update, and so its rebuild, outside the normal
        /// update order.
        /// </summary>
        private static readonly Action<Heightmap, float> update = AccessTools.MethodDelegate<Action<Heightmap, float>>(AccessTools.Method(typeof(Heightmap), "CustomLateUpdate"));
        /// <summary>
        /// dispatching is the map Pump is updating, which Allow must let through. choice is the
        /// winner of this frame's scheduler scan.
        /// </summary>
        private static Heightmap? dispatching, choice;
        /// <summary>
        /// frame and rebuilt count the scheduled rebuilds in the current frame; choiceFrame marks
        /// the frame that choice was computed in.
        /// </summary>
        private static int choiceFrame = -1, frame = -1, schedulerScans, candidateChecks;
        /// <summary>
        /// Non-zero while a prerequisite readiness check runs, which stops
        /// WaitForRemoteTerrainRebuild from holding that check back.
        /// </summary>
        internal static int InputDepth;
        /// <summary>
        /// Diagnostic counters, reported and zeroed every five seconds by Tick.
        /// </summary>
        private static int rebuilt, requests, coalesced, deferred, loadingRequests, unloadRequests, loadingRebuilt, urgent, dependencyWaits, budgetWaits, destinationCommits, generationPreserved;
        private static double cpu, maxAge;
        private static float nextReport;

        /// <summary>
        /// The finally block restores the previous depth even if the check throws, so nested calls
        /// unwind correctly.
        /// </summary>
        internal static bool ReadyForInput(Vector2s sector, ZDO.ObjectType type, bool prerequisite)
        {
            int depth = InputDepth;
            if (prerequisite) InputDepth++;
            try { return ZoneSystem.instance.IsZoneReadyForType(sector, type); }
            finally { InputDepth = depth; }
        }

        private static bool Enabled => (Plugin.Instance?.Running ?? false)
            && (Player.m_localPlayer != null || StreamingController.InitialLoading);
        internal static int Count => pending.Count;

        /// <summary>
        /// True when any live, active heightmap has a queued rebuild that the scheduler is holding
        /// back rather than letting through at once.
        /// </summary>
        internal static bool NeedsBudget
        {
            get
            {
                foreach (KeyValuePair<Heightmap, Pending> entry in pending)
                    if (entry.Key != null && entry.Key.gameObject.activeInHierarchy
                        && entry.Key.HaveQueuedRebuild() && !Immediate(entry.Key, entry.Value))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Near means within 12 units of the heightmap's edge (144 = 12²), using half its world
        /// width. With no player, this is true except during initial loading; during hidden
        /// transit, nothing is near.
        /// </summary>
        private static bool NearPlayer(Heightmap map)
        {
            Player? player = Player.m_localPlayer;
            if (player == null) return !StreamingController.InitialLoading;
            Vector3 delta = player.transform.position - map.transform.position;
            return !StreamingController.HiddenTransit && TerrainBatchPolicy.EdgeDistanceSquared(delta.x, delta.z, map.m_width * map.m_scale * 0.5) <= 144.0;
        }

        /// <summary>
        /// Everything is immediate while disabled. A loading entry is immediate if batching is off,
        /// if the player is teleporting outside streaming transit, or if it is near. Any other
        /// entry is immediate only when near.
        /// </summary>
        private static bool Immediate(Heightmap map, Pending entry)
        {
            return !Enabled || entry.Immediate || entry.Loading && (!Plugin.BatchLoadingTerrain.Value
                || (Player.m_localPlayer?.IsTeleporting() ?? false) && !StreamingController.Transit
                || NearPlayer(map))
                || !entry.Loading && NearPlayer(map);
        }

        /// <summary>
        /// Harmony prefix for every Heightmap.Poke. A tracked request rewrites delayed to 2.
        /// </summary>
        internal static void Request(Heightmap map, ref int delayed)
        {
            if (map == null) return;
            Mesh? mesh = collision(map);
            bool batch = Enabled && Plugin.BatchLoadingTerrain.Value && TerrainBatchPolicy.CanBatch(
                LoadingTerrainScope.Active, delayed, mesh != null && mesh.vertexCount > 0,
                Player.m_localPlayer?.IsTeleporting() is true && !StreamingController.Transit,
                NearPlayer(map));
            // An unbatched request for an entry that is still loading promotes it to immediate,
            // even if this call returns early below.
            if (!batch && pending.TryGetValue(map, out Pending waiting) && waiting.Loading) waiting.Immediate = true;
            if (!Enabled || map.IsDistantLod || !map.gameObject.activeInHierarchy) return;
            Vector2s sector = ZoneSystem.GetZone(map.transform.position);
            // A destination map is one with preload on, a position that is not normally active,
            // and a sector that is a streaming destination.
            bool destination = Plugin.Preload.Value && !PortalClient.NormallyActive(map.transform.position)
                && StreamingController.DestinationSector(sector);
            // Only destination or batched requests are tracked; all others keep the vanilla
            // behaviour.
            if (!destination && !batch) return;
            float now = Time.unscaledTime;
            if (!pending.TryGetValue(map, out Pending entry))
            {
                // Beyond 512 entries, new heightmaps are simply left to vanilla rebuilding.
                if (pending.Count >= 512) return;
                pending[map] = entry = new Pending { Sector = sector };
                int key = SectorKey.Pack(sector.x, sector.y);
                if (!sectors.TryGetValue(key, out HashSet<Heightmap>? members))
                    sectors.Add(key, members = new HashSet<Heightmap>());
                members.Add(map);
            }
            else coalesced++;
            requests++;
            entry.Commit.Request(now);
            if (batch)
            {
                entry.Loading = true;
                loadingRequests++;
                if (StreamingTerrainUnload.Active) unloadRequests++;
            }
            delayed = 2;
        }

        private static void BeginFrame()
        {
            if (frame != Time.frameCount) { frame = Time.frameCount; rebuilt = 0; }
        }

        /// <summary>
        /// An entry is a candidate only if it has a queued rebuild, is being held back, and is due
        /// according to RegionStreamingPolicy. Pending location preparation or pending terrain
        /// inputs near its sector feed that decision, and an entry that is not yet due while such
        /// work is pending counts as a dependency wait.
        /// </summary>
        private static bool Eligible(Heightmap map, Pending entry, float now)
        {
            candidateChecks++;
            if (map == null || !map.gameObject.activeInHierarchy || !map.HaveQueuedRebuild()
                || Immediate(map, entry)) return false;
            bool dependencies = LocationPreparation.PendingNearSector(entry.Sector)
                || Plugin.Instance!.Client.PendingTerrainInputs(entry.Sector);
            if (RegionStreamingPolicy.TerrainDue(now, entry.Commit.First, entry.Commit.Last,
                StreamingController.DestinationSector(entry.Sector), dependencies))
                return true;
            if (dependencies) dependencyWaits++;
            return false;
        }

        /// <summary>
        /// Returns null once this frame has already had a scheduled rebuild or once the streaming
        /// budget is spent. Allow and Pump may both call it in one frame, so the chosen map is
        /// cached per frame and only rechecked afterwards.
        /// </summary>
        private static Heightmap? Next()
        {
            BeginFrame();
            if (!Enabled || !StreamingController.Active || rebuilt > 0) return null;
            StreamingController.BeginFrame();
            if (StreamingController.Budget.Spent >= StreamingController.Allowance) { budgetWaits++; return null; }
            float now = Time.unscaledTime;
            if (choiceFrame == Time.frameCount)
                return choice != null && pending.TryGetValue(choice, out Pending? cached) && Eligible(choice, cached, now) ? choice : null;
            choiceFrame = Time.frameCount; choice = null; schedulerScans++;
            // The first eligible entry wins at once; after that, RegionStreamingPolicy.Before
            // decides by priority and first-request time.
            Pending? best = null; int bestPriority = int.MaxValue;
            foreach (KeyValuePair<Heightmap, Pending> entry in pending)
            {
                Heightmap map = entry.Key; Pending value = entry.Value;
                if (!Eligible(map, value, now)) continue;
                int priority = StreamingController.Priority(value.Sector);
                if (choice == null || RegionStreamingPolicy.Before(priority, value.Commit.First, bestPriority,
                    best!.Commit.First, now)) { choice = map; best = value; bestPriority = priority; }
            }
            return choice;
        }

        /// <summary>
        /// Untracked maps, and immediate ones, always update. A held-back map only updates when it
        /// is the one being pumped or the one chosen for this frame.
        /// </summary>
        internal static bool Allow(Heightmap map)
        {
            if (!pending.TryGetValue(map, out Pending entry)) return true;
            if (Immediate(map, entry) || !StreamingController.Active) { urgent++; return true; }
            if (dispatching == map || Next() == map) return true;
            deferred++;
            return false;
        }

        /// <summary>
        /// Runs the chosen map's late update directly, so a scheduled rebuild happens even if its
        /// own update was skipped this frame.
        /// </summary>
        internal static void Pump()
        {
            Heightmap? map = Next();
            if (map == null) return;
            dispatching = map;
            try { update(map, 0f); }
            finally { dispatching = null; }
        }
        /// <summary>
        /// A default Work (Started 0) means the map was not tracked when its rebuild began.
        /// </summary>
        internal readonly struct Work
        {
            internal readonly long Started, Generation;
            internal Work(long started, long generation) { Started = started; Generation = generation; }
        }

        internal static Work Begin(Heightmap map)
        {
            return pending.TryGetValue(map, out Pending entry) ? new Work(Stopwatch.GetTimestamp(), entry.Commit.Generation) : default;
        }

        /// <summary>
        /// A successful rebuild removes the entry only if Commit.Complete accepts the generation
        /// captured in Begin. Otherwise the entry is kept, and a failed rebuild is poked again.
        /// Elapsed ms = ticks*1000/Frequency; for example, 30000 ticks at 10 MHz is 3 ms.
        /// </summary>
        internal static void End(Heightmap map, Work work, bool success)
        {
            if (work.Started == 0) return;
            BeginFrame(); rebuilt++;
            if (pending.TryGetValue(map, out Pending entry))
            {
                if (entry.Loading) loadingRebuilt++;
                if (StreamingController.DestinationSector(entry.Sector)) destinationCommits++;
                maxAge = Math.Max(maxAge, Time.unscaledTime - entry.Commit.First);
                if (success && entry.Commit.Complete(work.Generation)) Remove(map);
                else
                {
                    generationPreserved++;
                    // This Poke passes through the Request prefix again, and an error from it is
                    // only recorded as a diagnostic.
                    if (!success) try { map.Poke(2); } catch (Exception ex) { PortalDiagnostics.Event("terrain_retry_failed", "cause=" + ex.GetType().Name); }
                }
            }
            double elapsed = (Stopwatch.GetTimestamp() - work.Started) * 1000.0 / Stopwatch.Frequency;
            cpu += elapsed; Plugin.Instance?.Client?.SpendPreparation(elapsed);
        }

        /// <summary>
        /// Keeps the sector index in step with the pending table.
        /// </summary>
        private static void Remove(Heightmap map)
        {
            if (!pending.TryGetValue(map, out Pending entry)) return;
            pending.Remove(map);
            int key = SectorKey.Pack(entry.Sector.x, entry.Sector.y);
            if (sectors.TryGetValue(key, out HashSet<Heightmap>? members))
            {
                members.Remove(map); if (members.Count == 0) sectors.Remove(key);
            }
        }

        /// <summary>
        /// Destroyed heightmaps left in the set compare equal to null through Unity's overload and
        /// are not counted.
        /// </summary>
        internal static bool PendingInSector(Vector2s sector)
        {
            if (sectors.TryGetValue(SectorKey.Pack(sector.x, sector.y), out HashSet<Heightmap>? members))
                foreach (Heightmap map in members) if (map != null) return true;
            return false;
        }

        /// <summary>
        /// Counts live pending maps whose sector lies within ring 1 of the zone containing point,
        /// as measured by RegionStreamingPolicy.Ring.
        /// </summary>
        internal static int CountInArea(Vector3 point)
        {
            Vector2s center = ZoneSystem.GetZone(point);
            int count = 0;
            foreach (KeyValuePair<Heightmap, Pending> entry in pending)
                if (entry.Key != null && RegionStreamingPolicy.Ring(entry.Value.Sector.x, entry.Value.Sector.y, center.x, center.y) <= 1) count++;
            return count;
        }

        internal static bool PendingInArea(Vector3 point)
        {
            return CountInArea(point) > 0;
        }

        /// <summary>
        /// Also drops a cached choice, so that a destroyed map cannot be chosen again in this
        /// frame.
        /// </summary>
        internal static void Forget(Heightmap map)
        {
            Remove(map);
            if (choice == map) choice = null;
        }

        /// <summary>
        /// Pumps on every call. Every five seconds it also prunes entries whose heightmap is
        /// destroyed, or that have no queued rebuild and a clean commit, then reports and zeroes
        /// the counters.
        /// </summary>
        internal static void Tick()
        {
            Pump();
            if (Time.unscaledTime < nextReport) return;
            nextReport = Time.unscaledTime + 5f;
            stale.Clear();
            foreach (KeyValuePair<Heightmap, Pending> entry in pending)
                if (entry.Key == null || !entry.Key.HaveQueuedRebuild() && !entry.Value.Commit.Dirty) stale.Add(entry.Key);
            foreach (Heightmap map in stale) Remove(map);
            stale.Clear();
            // Reports only when there were requests or deferred callbacks in the interval.
            if (requests + deferred > 0)
                PortalDiagnostics.Event("terrain_coalescing", "pending=" + pending.Count + " requests=" + requests
                    + " merged=" + coalesced + " deferred_callbacks=" + deferred + " rebuild_cpu_ms=" + cpu.ToString("F2")
                    + " loading_requests=" + loadingRequests + " unload_requests=" + unloadRequests
                    + " loading_rebuilds=" + loadingRebuilt + " urgent_flushes=" + urgent + " max_pending_age_ms=" + (maxAge * 1000.0).ToString("F2")
                    + " local_batching=" + Plugin.BatchLoadingTerrain.Value
                    + " dependency_waits=" + dependencyWaits + " budget_waits=" + budgetWaits
                    + " destination_commits=" + destinationCommits + " generation_preserved=" + generationPreserved
                    + " scheduler_scans=" + schedulerScans + " candidate_checks=" + candidateChecks
                    + " scheduler=regional_commits");
            urgent = loadingRebuilt = unloadRequests = loadingRequests = deferred = coalesced = requests = 0;
            schedulerScans = candidateChecks = generationPreserved = destinationCommits = 0;
            budgetWaits = dependencyWaits = 0; cpu = maxAge = 0;
        }

        /// <summary>
        /// Also resets the loading scope and the diagnostics and unload state of the companion
        /// components.
        /// </summary>
        internal static void Reset()
        {
            pending.Clear(); sectors.Clear(); stale.Clear();
            choice = dispatching = null; choiceFrame = frame = -1;
            urgent = loadingRebuilt = unloadRequests = loadingRequests = deferred = coalesced = requests = rebuilt = 0;
            schedulerScans = candidateChecks = generationPreserved = destinationCommits = budgetWaits = 0; dependencyWaits = 0;
            cpu = maxAge = 0; nextReport = 0; InputDepth = 0;
            LoadingTerrainScope.Active = false;
            TerrainRebuildDiagnostics.Reset();
            StreamingTerrainUnload.Reset();
        }
    }

    /// <summary>
    /// Active is true during a modifier's PokeHeightmaps call when the first argument is true and
    /// it is not a trigger-on-placed modifier, or whenever streaming unload is active. Request
    /// passes Active into the batching policy.
    /// </summary>
    [HarmonyPatch(typeof(TerrainModifier), "PokeHeightmaps")]
    internal static class LoadingTerrainScope
    {
        internal static bool Active;

        private static void Prefix(bool __0, bool ___m_triggerOnPlaced, out bool __state)
        {
            __state = Active;
            Active = __0 && !___m_triggerOnPlaced || StreamingTerrainUnload.Active;
        }

        /// <summary>
        /// Restores the outer value even when the call throws, so nested calls unwind; returning
        /// __exception rethrows the exception unchanged.
        /// </summary>
        private static Exception? Finalizer(bool __state, Exception? __exception)
        {
            Active = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Runs before every Poke; the prefix may rewrite delayed before vanilla uses it.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Poke))]
    internal static class CoalesceRemoteTerrainRequests
    {
        private static void Prefix(Heightmap __instance, ref int delayed, bool paintOnly)
        {
            TerrainTimings.TraceRequest(__instance, delayed, paintOnly);
            RemoteTerrainRebuild.Request(__instance, ref delayed);
        }
    }

    /// <summary>
    /// Returning false skips this frame's late update, so the queued rebuild stays in place for a
    /// later frame or for Pump.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "CustomLateUpdate")]
    internal static class PaceRemoteTerrainRebuild
    {
        private static bool Prefix(Heightmap __instance)
        {
            return RemoteTerrainRebuild.Allow(__instance);
        }
    }

    /// <summary>
    /// Begin and End bracket every Regenerate, and the finalizer reports success only when no
    /// exception escaped.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "Regenerate")]
    internal static class CompleteRemoteTerrainRebuild
    {
        private static void Prefix(Heightmap __instance, out RemoteTerrainRebuild.Work __state)
        {
            __state = RemoteTerrainRebuild.Begin(__instance);
        }

        private static Exception? Finalizer(Heightmap __instance, RemoteTerrainRebuild.Work __state, Exception? __exception)
        {
            RemoteTerrainRebuild.End(__instance, __state, __exception == null);
            return __exception;
        }
    }

    /// <summary>
    /// Removes the entry before the heightmap is destroyed.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "OnDestroy")]
    internal static class ForgetRemoteTerrainRebuild
    {
        private static void Prefix(Heightmap __instance) { RemoteTerrainRebuild.Forget(__instance); }
    }

    /// <summary>
    /// Readiness for object types numbered below Terrain is reported as false while the sector
    /// still has live pending rebuilds, unless the check runs inside ReadyForInput with a
    /// prerequisite.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneReadyForType))]
    internal static class WaitForRemoteTerrainRebuild
    {
        private static void Postfix(Vector2s __0, ZDO.ObjectType __1, ref bool __result)
        {
            if (__result && RemoteTerrainRebuild.InputDepth == 0 && (int)__1 < (int)ZDO.ObjectType.Terrain && RemoteTerrainRebuild.PendingInSector(__0)) __result = false;
        }
    }

    /// <summary>
    /// Wraps a single shared RetirementRate and feeds it the frame number, unscaled time and frame
    /// duration in milliseconds.
    /// </summary>
    internal static class RetirementPacing
    {
        private static readonly RetirementRate rate = new RetirementRate();

        internal static bool Take(int configured, bool pressured)
        {
            return rate.Take(Time.frameCount, Time.unscaledTime, Time.unscaledDeltaTime * 1000f,
                configured, pressured);
        }

        internal static void Reset()
        {
            rate.Reset();
        }
    }
}
