/*
 * Drives the plugin's server-side and client-side network jobs inside a PluginWorld, with each
 * remote machine faked as an extra ZNetPeer. A peer's outgoing traffic is read from its ZRpc
 * outbox with Sent, and incoming routed calls are injected with Deliver. Several tests run in two
 * or three phases. Each phase flips the static server flag, records packages in one world and
 * replays them in the next, so a client's request is checked byte for byte against what the server
 * answered. The static ZNet role flag is always put back in a finally block so later tests run as
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace InstaPort.Tests
{
    // Server and network jobs. A remote player is one more ZNetPeer; what the server sends to it is read back from its
    // ZRpc outbox, and what it sends is handed to this machine's ZRoutedRpc handlers (the test plays the transport).
    public class NetworkJobsTests
    {
        /// <summary>
        /// Shared location for peer reference positions and for the objects placed in several
        /// tests.
        /// </summary>
        static readonly Vector3 Spot = new Vector3(-300f, 0f, 300f);

        /// <summary>
        /// Registers the peer with both ZNet's peer list and ZDOMan, so it takes part in both
        /// player networking and object sync.
        /// </summary>
        static ZNetPeer AddPeer(long uid, bool server, Vector3 at)
        {
            var peer = new ZNetPeer(new ZPlayFabSocket(), server) { m_uid = uid, m_refPos = at, m_publicRefPos = true, m_playerName = "p" + uid };
            ZNet.instance.GetPeers().Add(peer);
            ZDOMan.instance.AddPeer(peer);
            return peer;
        }

        /// <summary>
        /// Rewinds the package because it was usually written or read earlier. It then calls the
        /// private routed-call handler with ZDOID.None and the method's stable hash, as if the
        /// sender's call had arrived over the wire.
        /// </summary>
        static void Deliver(long sender, string method, ZPackage sent)
        {
            sent.SetPos(0);
            AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC").Invoke(ZRoutedRpc.instance,
                new object[] { sender, ZDOID.None, method.GetStableHashCode(), sent });
        }

        /// <summary>
        /// Returns the last package sent under that method name. When there is none it returns
        /// null, because the default pair's Value is null.
        /// </summary>
        static ZPackage Sent(ZNetPeer peer, string method) => peer.m_rpc.m_outbox.LastOrDefault(m => m.Key == method).Value;

        // Whether a ZDOData package (id, owner revision, data revision, owner, position, data; ZDOID.None ends it) carries the object.
        static bool Carries(ZPackage sent, ZDOID id)
        {
            sent.SetPos(0);
            ZPackage data = sent.ReadPackage();
            for (ZDOID z = data.ReadZDOID(); z != ZDOID.None; z = data.ReadZDOID())
            {
                if (z == id) return true;
                // Skips the rest of a non-matching row in the layout above, so the next read lands
                // on the following id.
                data.ReadUShort(); data.ReadUInt(); data.ReadLong(); data.ReadVector3(); data.ReadPackage();
            }
            return false;
        }

        // A routed call's ZPackage argument, as the sender wraps it.
        static ZPackage Wire(Action<ZPackage> write) { var p = new ZPackage(); write(p); var o = new ZPackage(); o.Write(p); return o; }

        /// <summary>
        /// The server flag is a static field, so it applies to every PluginWorld created afterwards
        /// until it is set again.
        /// </summary>
        static void SetServer(bool server) => AccessTools.Field(typeof(ZNet), "m_isServer").SetValue(null, server);

        /// <summary>
        /// Objects are persistent unless asked otherwise, which decides whether they count as
        /// temporary in the cleanup test.
        /// </summary>
        static ZDO Make(string prefab, Vector3 at, bool persistent = true)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            zdo.Persistent = persistent;
            return zdo;
        }

        [Fact]
        public void RealtimePlayerMap_PinJumpsToLatestReportAndPlayerListGoesOutAtOnce()
        {
            ZNetPeer peer = null;
            // The peer starts at (100, 0, 100), so a pin at the later reported position shows the
            // report took effect.
            using var w = new PluginWorld(world => peer = AddPeer(77, false, new Vector3(100f, 0f, 100f)));
            // The 150 frames let the world settle and the routine player lists go out before the
            // baseline count.
            w.Frames(150);
            int lists = peer.m_rpc.m_outbox.Count(m => m.Key == "PlayerList");
            var report = new ZPackage();
            // The report is a position and a flag, rewound so the handler reads it from the start.
            report.Write(new Vector3(900f, 0f, 900f)); report.Write(true); report.SetPos(0);
            // The handler is called directly on this peer's rpc, as if the remote player had sent
            // its data.
            AccessTools.Method(typeof(ZNet), "RPC_ServerSyncedPlayerData").Invoke(ZNet.instance, new object[] { peer.m_rpc, report });
            w.Frames(20);
            var pins = (Dictionary<ZNetPeer, Vector3>)AccessTools.Field(typeof(Minimap), "m_playerPins").GetValue(Minimap.instance);
            // Exact equality after 20 frames means the pin sits at the reported position rather
            // than somewhere between.
            Assert.Equal(new Vector3(900f, 0f, 900f), pins[peer]);
            // The report triggers an extra player list beyond those counted before it.
            Assert.True(peer.m_rpc.m_outbox.Count(m => m.Key == "PlayerList") > lists);
            Assert.Contains("Player map: latest reported positions", w.Log);
        }

        [Fact]
        public void DisconnectedPlayFabGrace_ClosesSuspendedSilentPeerWhileAnotherIsHealthy()
        {
            ZNetPeer healthy = null, stalled = null;
            using var w = new PluginWorld(world =>
            {
                healthy = AddPeer(11, false, Vector3.zero);
                stalled = AddPeer(12, false, Vector3.zero);
                // Only the stalled peer's socket gets a party reset timeout, which sets it apart
                // from the healthy one.
                AccessTools.Field(typeof(ZPlayFabSocket), "m_partyResetTimeout").SetValue(stalled.m_socket, 30f);
            }, ("2. Performance", "DisconnectedPlayFabGraceSeconds", "10"));
            FieldInfo ping = AccessTools.Field(typeof(ZRpc), "m_timeSinceLastPing");
            int frames = 0;
            // The healthy peer's ping timer is reset every frame so only the stalled peer looks
            // silent; the loop stops when the stalled socket closes or after 1500 frames.
            for (; frames < 1500 && stalled.m_socket.IsConnected(); frames++) { ping.SetValue(healthy.m_rpc, 0f); w.Frames(1); }
            // With 600 frames to a 10 s walk elsewhere in this file, the 600-frame floor matches
            // the 10-second grace configured above.
            Assert.InRange(frames, 600, 1500);
            // One more frame lets the closed peer be taken out of ZNet's peer list.
            w.Frames(1);
            Assert.False(stalled.m_socket.IsConnected());
            Assert.DoesNotContain(stalled, ZNet.instance.GetPeers());
            Assert.True(healthy.m_socket.IsConnected());
            Assert.Contains("phase=disconnected_peer_recovery", w.Log);
            Assert.Contains(" peer=12 suspended_s=", w.Log);
        }

        [Fact]
        public void DisconnectCleanup_OrphanRemovalReadsTheTemporaryIndex()
        {
            using var w = new PluginWorld();
            ZNetPeer peer = AddPeer(55, false, Spot);
            // The objects below are all made after this reset, so the counts in the log refer only
            // to them.
            ZDOMan.instance.ResetBeforeLoad();
            // The wall is persistent, and the beech is temporary but not owned by the leaving
            // peer; neither may be removed.
            ZDO wall = Make("wood_wall", Spot), hostTemp = Make("Beech1", Spot, false);
            var orphans = Enumerable.Range(0, 3).Select(i => Make("Beech1", Spot + new Vector3(i, 0f, 0f), false)).ToList();
            // Owner 55 is the uid of the peer that is about to disconnect.
            foreach (ZDO z in orphans) z.SetOwner(55);
            peer.m_socket.Close();
            w.Frames(30);
            Assert.All(orphans, z => Assert.Null(ZDOMan.instance.GetZDO(z.m_uid)));
            Assert.NotNull(ZDOMan.instance.GetZDO(wall.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(hostTemp.m_uid));
            // Four temporary objects were checked: the three orphans and the host's beech. The
            // persistent wall is not in the temporary index.
            Assert.Contains("scan=temporary_index temporary_checked=4", w.Log);
        }

        [Fact]
        public void OrderLargeSpawnQueues_CreatesInTheGamesTypeThenDistanceOrder()
        {
            var made = new List<ZDO>();
            using var w = new PluginWorld(world =>
            {
                // The fixed seed keeps the layout the same on every run: about a third walls, and
                // the rest trees in an 80 by 80 square from -140 to -60.
                var random = new System.Random(5);
                for (int i = 0; i < 560; i++)
                {
                    bool wall = random.Next(3) == 0;
                    ZDO z = Make(wall ? "wood_wall" : "Beech1", new Vector3(-140f + 80f * (float)random.NextDouble(), 0f, -140f + 80f * (float)random.NextDouble()));
                    z.Type = wall ? ZDO.ObjectType.Solid : ZDO.ObjectType.Default;
                    made.Add(z);
                }
                // The spawn point at (-100, -100) is the reference for the distance part of the
                // ordering.
                Game.instance.m_spawnPoint = Program.Ground(-100f, -100f);
            }, false);
            // Taking a snapshot of the stats lets the last assert show that the ordering code
            // actually ran.
            string before = NativeSpawnOrdering.Stats;
            int frames = 0;
            while (!made.Any(z => ZNetScene.instance.FindInstance(z)) && frames++ < 120) w.Frames(1);
            var created = made.Where(z => ZNetScene.instance.FindInstance(z)).ToList();
            // Expected objects are higher Type values first, then the nearest to the spawn point,
            // cut to the size of the created batch.
            var expected = made.OrderByDescending(z => (int)z.Type)
                .ThenBy(z => (z.GetPosition() - new Vector3(-100f, 0f, -100f)).sqrMagnitude).Take(created.Count).ToList();
            Assert.NotEmpty(created);
            // Both sides are sorted by ID, so the test checks which objects came first but not
            // their order inside the batch.
            Assert.Equal(expected.Select(z => z.m_uid).OrderBy(id => id.ID), created.Select(z => z.m_uid).OrderBy(id => id.ID));
            Assert.Contains("Large client spawn queues: verified Valheim ordering available", w.Log);
            Assert.NotEqual(before, NativeSpawnOrdering.Stats);
        }

        // The remote player's login roster: its request (LoginPopulation → PortalNetwork.RequestLogin) reaches the server,
        // the server replies with the poultry, tamed livestock and stands near it, and the joining client creates them first.
        [Fact]
        public void LoginRoster_ServerListsNearbyLifeAndStands_JoiningClientCreatesThemFirst()
        {
            // The prefabs for indices 30 to 35; indices 0 to 29 are trees.
            var kinds = new[] { "Hen", "Hen", "Hen", "ArmorStand", "Boar", "Boar" };
            var listed = new List<ZDOID>();
            var ids = new List<ZDOID>();
            // Lays out a 6 by 5 grid of trees 2 units apart at Spot, and a column of the six kinds
            // 45 units out on x and 3 apart on z. Index 34, the first boar, is tamed. The make
            // delegate lets the server phase create new ids and the client phase reuse them.
            ZDO Place(int i, Func<string, Vector3, ZDO> make)
            {
                string name = i < 30 ? "Beech1" : kinds[i - 30];
                Vector3 at = Spot + (i < 30 ? new Vector3(i % 6 * 2f, 0f, i / 6 * 2f) : new Vector3(45f, 0f, (i - 30) * 3f));
                ZDO z = make(name, at);
                z.Persistent = true;
                if (i == 34) z.Set(ZDOVars.s_tamed, true);
                return z;
            }
            // Registers persistent prefabs for the listed kinds so that their objects can be
            // instantiated in either world.
            void Setup(Program.World world)
            {
                foreach (string name in new[] { "Hen", "ArmorStand", "Boar" })
                {
                    var go = new GameObject(name);
                    go.transform.SetParent(world.Prefabs.transform, false);
                    go.AddComponent<ZNetView>().m_persistent = true;
                    ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
                }
            }
            // The request the joining client will send (its next token, its zone); the client phase checks it sends exactly this.
            int token = (int)AccessTools.Field(typeof(LoginPopulation), "nextToken").GetValue(null);
            Vector2s zone = ZoneSystem.GetZone(Spot);
            var request = new ZPackage();
            // Fields are written in the client's exact order; the client phase compares whole byte
            // arrays, so this must change together with the client's request.
            request.Write(8); request.Write(token); request.Write(ZDOID.None); request.Write(-34);
            request.Write(false); request.Write(false); request.Write(false);
            request.Write(0x4A503334); request.Write((int)zone.x); request.Write((int)zone.y); request.Write(Spot);
            ZPackage reply;
            using (var w = new PluginWorld(world =>
            {
                Setup(world);
                AddPeer(4242, false, Spot);
                for (int i = 0; i < 36; i++) ids.Add(Place(i, (n, at) => Make(n, at)).m_uid);
            }))
            {
                ZNetPeer peer = ZNet.instance.GetPeer(4242);
                w.Frames(5);
                // The request is wrapped in an outer package, as a routed call's package argument
                // is.
                var wire = new ZPackage(); wire.Write(request);
                Deliver(4242, "EasyInstaPort_v8_Subscribe", wire);
                for (int i = 0; i < 120 && Sent(peer, "EasyInstaPort_LoginPopulation_1") == null; i++) w.Frames(1);
                reply = Sent(peer, "EasyInstaPort_LoginPopulation_1");
                Assert.NotNull(reply);
                ZPackage rows = reply.ReadPackage();
                // The reply echoes the request's leading marker and the token, which lets the
                // client match it to its request.
                Assert.Equal(0x4A503334, rows.ReadInt());
                Assert.Equal(token, rows.ReadInt());
                // Skips the zone coordinates and the flag that come before the row count.
                rows.ReadInt(); rows.ReadInt(); rows.ReadBool();
                // Each row holds an id, an int and a uint; only the ids are kept.
                for (int n = rows.ReadInt(); n > 0; n--) { listed.Add(rows.ReadZDOID()); rows.ReadInt(); rows.ReadUInt(); }
                // The listed ids are 30 to 34: three hens, the stand and the tamed boar. The
                // untamed boar and all the trees stay out.
                Assert.Equal(ids.Skip(30).Take(5).OrderBy(id => id.ID), listed.OrderBy(id => id.ID));
            }
            SetServer(false);
            try
            {
                using var w = new PluginWorld(world =>
                {
                    Setup(world);
                    Game.instance.m_playerPrefab = null;
                    ZNet.instance.SetReferencePosition(Spot);
                    // Peer 999 is marked as the server for this client world.
                    AddPeer(999, true, Vector3.zero);
                });
                ZNetPeer server = ZNet.instance.GetPeer(999);
                for (int i = 0; i < 120 && Sent(server, "EasyInstaPort_v8_Subscribe") == null; i++) w.Frames(1);
                ZPackage asked = Sent(server, "EasyInstaPort_v8_Subscribe");
                Assert.NotNull(asked);
                // The client's request must equal the one built above byte for byte, which keeps
                // the recorded reply valid for it.
                Assert.Equal(request.GetArray(), asked.ReadPackage().GetArray());
                Deliver(999, "EasyInstaPort_LoginPopulation_1", reply);
                // Recreates the same 36 objects with the server's ids, as if they had arrived from
                // the server.
                var made = Enumerable.Range(0, 36).Select(i => Place(i, (n, at) => ZDOMan.instance.CreateNewZDO(ids[i], at, n.GetStableHashCode()))).ToList();
                for (int i = 0; i < 120 && !made.Any(z => ZNetScene.instance.FindInstance(z)); i++) w.Frames(1);
                // When the first instances appear, some listed object is among them while some
                // tree is still missing, so the roster came first.
                Assert.Contains(made.Skip(30), z => listed.Contains(z.m_uid) && ZNetScene.instance.FindInstance(z));
                Assert.Contains(made.Take(30), z => !ZNetScene.instance.FindInstance(z));
            }
            finally { SetServer(true); }
        }

        // The game spawns the joining player once its area is ready; the roster holds that answer while a listed stand has not arrived.
        [Fact]
        public void LoginRoster_HoldsTheFirstSpawnWhileAListedStandIsMissing()
        {
            SetServer(false);
            try
            {
                var trees = new List<ZDO>();
                using var w = new PluginWorld(world =>
                {
                    var stand = new GameObject("ArmorStand");
                    stand.transform.SetParent(world.Prefabs.transform, false);
                    stand.AddComponent<ZNetView>().m_persistent = true;
                    ZNetScene.instance.m_namedPrefabs["ArmorStand".GetStableHashCode()] = stand;
                    Game.instance.m_spawnPoint = Spot;
                    AddPeer(999, true, Vector3.zero);
                    // What the server has sent so far: a wood around the spawn point.
                    for (int i = 0; i < 300; i++) trees.Add(Make("Beech1", Spot + new Vector3(i % 20 * 2f - 20f, 0f, i / 20 * 2f - 20f)));
                }, false);
                ZNetPeer server = ZNet.instance.GetPeer(999);
                for (int i = 0; i < 120 && Sent(server, "EasyInstaPort_v8_Subscribe") == null; i++) w.Frames(1);
                ZPackage asked = Sent(server, "EasyInstaPort_v8_Subscribe").ReadPackage();
                // Skips the leading int to reach the token the client actually used.
                asked.ReadInt();
                int token = asked.ReadInt();
                Vector2s zone = ZoneSystem.GetZone(Spot);
                // The stand's id does not exist locally yet, so the listed stand counts as
                // missing.
                var standId = new ZDOID(999, 77);
                var rows = new ZPackage();
                // Hand-built rows in the same layout the first roster test reads: marker, token,
                // zone, flag, then one row of id, prefab hash and revision 0.
                rows.Write(0x4A503334); rows.Write(token); rows.Write((int)zone.x); rows.Write((int)zone.y); rows.Write(false);
                rows.Write(1); rows.Write(standId); rows.Write("ArmorStand".GetStableHashCode()); rows.Write(0u);
                var reply = new ZPackage(); reply.Write(rows);
                Deliver(999, "EasyInstaPort_LoginPopulation_1", reply);
                for (int i = 0; i < 300 && !trees.All(z => ZNetScene.instance.FindInstance(z)); i++) w.Frames(1);
                // Thirty more frames with every tree in place and still no local player show that
                // the spawn is held by the stand, not by the area.
                w.Frames(30);
                Assert.True(trees.All(z => ZNetScene.instance.FindInstance(z)));
                Assert.Null(Player.m_localPlayer);
                // The stand arrives, which should release the held spawn.
                ZDOMan.instance.CreateNewZDO(standId, Spot + new Vector3(30f, 0f, 0f), "ArmorStand".GetStableHashCode()).Persistent = true;
                for (int i = 0; i < 120 && Player.m_localPlayer == null; i++) w.Frames(1);
                Assert.NotNull(Player.m_localPlayer);
                w.Frames(30);
                // The log must report at least one held check.
                Assert.Matches("phase=join_population_client .*? held_checks=[1-9]", w.Log);
            }
            finally { SetServer(true); }
        }

        // A remote player near a portal subscribes to its destination; the server sends the manifest within the negotiated
        // cap, then a delta when an object is added; the client builds held, observed copies it neither owns nor writes.
        [Fact]
        public void DestinationStreams_RemotePlayerGetsManifestAndBuildsHeldReadOnlyCopies()
        {
            // The same object cap is used in the client worlds, so both sides negotiate 300.
            var cap = ("2. Performance", "MaximumRemoteObjects", "300");
            ZPackage subscribe, manifest, delta;
            ZDOID added;
            SetServer(false);
            try
            {
                using var w = new PluginWorld(world => AddPeer(999, true, Vector3.zero), cap);
                // Walking toward the entry portal makes the client send its subscription.
                w.Walk(new Vector3(0f, 0f, 8f), 200);
                subscribe = Sent(ZNet.instance.GetPeer(999), "EasyInstaPort_v8_Subscribe");
                Assert.NotNull(subscribe);
            }
            finally { SetServer(true); }
            // A server world with the remote player near the entry portal; the character id gives
            // it a player object.
            using (var w = new PluginWorld(world => AddPeer(4243, false, Program.Ground(0f, -20f)).m_characterID = new ZDOID(4243, 1)))
            {
                w.Frames(5);
                Deliver(4243, "EasyInstaPort_v8_Subscribe", subscribe);
                w.Frames(5);
                manifest = Sent(ZNet.instance.GetPeer(4243), "EasyInstaPort_v8_Manifest");
                Assert.NotNull(manifest);
                // The destination area holds 16 objects, all sent, so the area is reported
                // complete under the cap.
                Assert.Contains("peer=4243 epoch=1 area_objects=16", w.Log);
                Assert.Contains("manifest_objects=16 complete_area=True negotiated_cap=300", w.Log);
                // A long session: the host walks about for 10 s, its moves going out to the peer, before the destination changes.
                for (int i = 0; i < 600; i++) { Deliver(4243, "EasyInstaPort_v8_Subscribe", subscribe); w.Walk(new Vector3(4f, 0f, 0f), 1); }
                // A new wall near the exit after the long session should reach the peer as a delta
                // plus the object's data.
                added = Make("wood_wall", Program.Exit + new Vector3(4f, 0f, 6f)).m_uid;
                ZNetPeer peer = ZNet.instance.GetPeer(4243);
                // The loop waits until both the delta and a ZDOData package carrying the new wall
                // have gone out, resending the subscription each frame.
                for (int i = 0; i < 240 && (Sent(peer, "EasyInstaPort_v8_Delta") == null || !peer.m_rpc.m_outbox.Any(m => m.Key == "ZDOData" && Carries(m.Value, added))); i++)
                { Deliver(4243, "EasyInstaPort_v8_Subscribe", subscribe); w.Frames(1); }
                delta = Sent(peer, "EasyInstaPort_v8_Delta");
                Assert.NotNull(delta);
                Assert.Contains(peer.m_rpc.m_outbox, m => m.Key == "ZDOData" && Carries(m.Value, added));
            }
            SetServer(false);
            try
            {
                using var w = new PluginWorld(world =>
                {
                    AddPeer(999, true, Vector3.zero);
                    var all = (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
                    // Every object is owned by the server peer, as objects received from it would
                    // be.
                    foreach (ZDO z in all.Values) z.SetOwnerInternal(999);
                }, cap);
                ZNetPeer server = ZNet.instance.GetPeer(999);
                w.Walk(new Vector3(0f, 0f, 8f), 200);
                // The client sends exactly the first run's subscription, so the recorded manifest
                // answers it.
                Assert.Equal(subscribe.GetArray(), Sent(server, "EasyInstaPort_v8_Subscribe").GetArray());
                Deliver(999, "EasyInstaPort_v8_Manifest", manifest);
                var all = (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
                // Objects beyond x = 1000 are the destination area's copies.
                var far = all.Values.Where(z => z.GetPosition().x > 1000f).ToList();
                for (int i = 0; i < 300 && !far.All(z => ZNetScene.instance.FindInstance(z)); i++) w.Frames(1);
                Assert.Equal(16, far.Count);
                // All 16 are instantiated, marked as observed, and still owned by the server.
                Assert.All(far, z => Assert.True(ZNetScene.instance.FindInstance(z) && Plugin.Instance.Client.IsObserver(z) && z.GetOwner() == 999));
                ZDO wall = far.First(z => z.GetPrefab() == "wood_wall".GetStableHashCode());
                uint revision = wall.DataRevision;
                // Claiming and writing must change neither the owner nor the data revision of an
                // observed copy.
                ZNetScene.instance.FindInstance(wall).ClaimOwnership();
                wall.Set("health".GetStableHashCode(), 1f);
                Assert.Equal(999, wall.GetOwner());
                Assert.Equal(revision, wall.DataRevision);
                // The added object arrives as plain object data under the id the server used; the
                // delta then gets it built as an observed copy.
                ZDO late = ZDOMan.instance.CreateNewZDO(added, Program.Exit + new Vector3(4f, 0f, 6f), wall.GetPrefab());
                late.Persistent = true; late.Type = wall.Type; late.SetOwnerInternal(999);
                Deliver(999, "EasyInstaPort_v8_Delta", delta);
                for (int i = 0; i < 300 && !ZNetScene.instance.FindInstance(late); i++) w.Frames(1);
                Assert.True(ZNetScene.instance.FindInstance(late) && Plugin.Instance.Client.IsObserver(late));
            }
            finally { SetServer(true); }
        }

        // With MaximumServerPreviews=1 a second remote player is not admitted; the admitted one's owner query is answered
        // with the current owner, and its repair naming a deleted member makes the server refresh and send a delta.
        [Fact]
        public void ServerPreviews_CapAdmissions_AnswerOwnerQueryAndRepair()
        {
            ZNetPeer a = null, b = null;
            using var w = new PluginWorld(world =>
            {
                a = AddPeer(4243, false, Program.Ground(0f, -20f)); a.m_characterID = new ZDOID(4243, 1);
                b = AddPeer(4244, false, Program.Ground(0f, -20f)); b.m_characterID = new ZDOID(4244, 1);
                Game.instance.m_spawnPoint = Program.Ground(0f, -200f);
            }, ("2. Performance", "MaximumServerPreviews", "1"));
            ZDOID source = w.World.EntryPortal.m_uid, target = w.World.ExitPortal.m_uid;
            // A subscription naming the entry portal with a cap of 300, wrapped as a routed
            // argument.
            ZPackage Subscribe() => Wire(p => { p.Write(8); p.Write(1); p.Write(source); p.Write(300); p.Write(false); p.Write(false); p.Write(true); });
            w.Frames(5);
            Deliver(4243, "EasyInstaPort_v8_Subscribe", Subscribe());
            Deliver(4244, "EasyInstaPort_v8_Subscribe", Subscribe());
            w.Frames(5);
            Assert.NotNull(Sent(a, "EasyInstaPort_v8_Manifest"));
            Assert.Null(Sent(b, "EasyInstaPort_v8_Manifest"));
            var all = (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
            var walls = all.Values.Where(z => z.GetPosition().x > 1000f && z.GetPrefab() == "wood_wall".GetStableHashCode()).ToList();
            ZDO moved = walls[0], gone = walls[1];
            // The revisions are recorded before the owner changes, so the query carries the old
            // owner revision.
            uint data = moved.DataRevision; ushort was = moved.OwnerRevision;
            moved.SetOwner(7777);
            Deliver(4243, "EasyInstaPort_v8_OwnerQuery1", Wire(p =>
            { p.Write(0x49504F31); p.Write(5L); p.Write(1); p.Write(1); p.Write(source); p.Write(target); p.Write(1); p.Write(moved.m_uid); p.Write(data); p.Write(was); }));
            ZPackage reply = Sent(a, "EasyInstaPort_v8_OwnerReply1");
            Assert.NotNull(reply);
            ZPackage r = reply.ReadPackage();
            // The reply echoes the marker and request id 5; the ints and the two portal ids are
            // skipped.
            Assert.Equal(0x49504F31, r.ReadInt()); Assert.Equal(5L, r.ReadLong()); r.ReadInt(); r.ReadInt(); r.ReadZDOID(); r.ReadZDOID();
            Assert.Equal(1, r.ReadInt());
            // The data revision is unchanged, while the owner revision and the owner 7777 are the
            // current ones.
            Assert.Equal(moved.m_uid, r.ReadZDOID()); Assert.Equal(data, r.ReadUInt()); Assert.Equal(moved.OwnerRevision, r.ReadUShort()); Assert.Equal(7777L, r.ReadLong());
            ZDOID goneId = gone.m_uid;
            // This machine takes ownership of the wall before destroying it.
            gone.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(gone);
            Assert.Null(ZDOMan.instance.GetZDO(goneId));
            // Deleting a member alone sends no delta before the repair arrives.
            Assert.Null(Sent(a, "EasyInstaPort_v8_Delta"));
            // The repair names the deleted member's id for this source and target pair.
            Deliver(4243, "EasyInstaPort_v8_Repair", Wire(p => { p.Write(8); p.Write(1); p.Write(source); p.Write(target); p.Write(1); p.Write(goneId); }));
            Assert.NotNull(Sent(a, "EasyInstaPort_v8_Delta"));
            // The repair does not admit the second player.
            Assert.Null(Sent(b, "EasyInstaPort_v8_Manifest"));
        }

        // The server answers asset plan requests from players near a portal; after 64 players have asked, a player who asks later is answered too.
        [Fact]
        public void WarmNearbyPortalAssets_ServerAnswersAPlayerWhoAsksAfter64Others()
        {
            var peers = new List<ZNetPeer>();
            using var w = new PluginWorld(world =>
            {
                // Adds 65 peers with uids 5000 to 5064, all near the entry portal and each with a
                // player object.
                for (int i = 0; i <= 64; i++) { ZNetPeer peer = AddPeer(5000 + i, false, Program.Ground(0f, -20f)); peer.m_characterID = new ZDOID(5000 + i, 1); peers.Add(peer); }
                Game.instance.m_spawnPoint = Program.Ground(0f, -200f);
            });
            ZDOID source = w.World.EntryPortal.m_uid;
            ZPackage Request() => Wire(p => { p.Write(1); p.Write(1); p.Write(source); });
            w.Frames(5);
            // The first 64 ask one per frame.
            foreach (ZNetPeer peer in peers.Take(64)) { Deliver(peer.m_uid, "EasyInstaPort_Assets_v1_Request", Request()); w.Frames(1); }
            Assert.All(peers.Take(64), peer => Assert.NotNull(Sent(peer, "EasyInstaPort_Assets_v1_Reply")));
            // Seventy frames pass before the 65th player asks.
            w.Frames(70);
            Deliver(peers[64].m_uid, "EasyInstaPort_Assets_v1_Request", Request());
            Assert.NotNull(Sent(peers[64], "EasyInstaPort_Assets_v1_Reply"));
        }
    }
}
