/*
 * Exercises the portal-travel features end to end: each test builds a PluginWorld, optionally with
 * a setup callback and setting overrides, moves or idles the player for a number of frames, then
 * checks scene state and the phase lines in the plug-in's log. Private game fields are reached by
 * reflection through the Field helpers, and items are put straight into the player's inventory
 * list. Portals, walls and locations are created as persistent ZDOs through ZDOMan, so their
 * GameObjects exist only once the scene builds them. The static onward, besideLeft and besideRight
 * fields are filled by the Neighbours setup and read afterwards by the tests that use it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace InstaPort.Tests
{
    // The jobs around portal travel (issue 7), each through the plug-in's own joins on a world set up by PluginWorld.
    public class TravelJobsTests
    {
        /// <summary>
        /// Reaches both public and private instance fields; shared by the Field helpers.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly Vector3 North = new Vector3(0f, 0f, 4f);

        /// <summary>
        /// Looks the field up on the object's runtime type. A missing name gives a null FieldInfo,
        /// so the GetValue call throws and a renamed field fails the test at once.
        /// </summary>
        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;
        /// <summary>
        /// Takes the declaring type explicitly, because a lookup on the runtime type does not
        /// return private fields declared on a base class, such as Humanoid's m_inventory on a
        /// Player.
        /// </summary>
        static T Field<T>(System.Type t, object o, string name) => (T)t.GetField(name, Any)!.GetValue(o)!;

        /// <summary>
        /// Appends a copper item straight to the inventory's private list, bypassing the game's add
        /// logic. A false teleportable flag is what the barrier and access tests use to make travel
        /// refused.
        /// </summary>
        static ItemDrop.ItemData Carry(Player player, bool teleportable)
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = "$item_copper", m_teleportable = teleportable } };
            Field<List<ItemDrop.ItemData>>(Field<Inventory>(typeof(Humanoid), player, "m_inventory"), "m_inventory").Add(item);
            return item;
        }

        /// <summary>
        /// Sets the game's spawn point to ground height at x 0 and the given z, so the player
        /// starts that far along the axis the tests walk; -6 starts 6 m south of the origin.
        /// </summary>
        static void Near(Program.World w, float z) => Game.instance.m_spawnPoint = Program.Ground(0f, z);

        /// <summary>
        /// Null when the scene has not built an object for the ZDO yet.
        /// </summary>
        static GameObject Instance(ZDO zdo) => ZNetScene.instance.FindInstance(zdo)?.gameObject;

        static PortalBarrier Barrier(ZDO portal) => Instance(portal).GetComponentInChildren<PortalBarrier>();
        /// <summary>
        /// Reads the barrier's private wall collider, which every barrier test measures or tests
        /// for collision.
        /// </summary>
        static BoxCollider Wall(ZDO portal) => Field<BoxCollider>(Barrier(portal), "wall");

        /// <summary>
        /// Builds a bare physics body with a capsule collider. A non-null kind adds Character or
        /// ItemDrop, giving the body the role under test.
        /// </summary>
        static GameObject Body(string name, Vector3 at, System.Type kind)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<CapsuleCollider>();
            if (kind != null) go.AddComponent(kind);
            return go;
        }

        [Fact]
        public void PortalBarrier_BlocksCreaturesAndItemsAndOnlyLetsAnAllowedLocalPlayerThrough()
        {
            // Filled in the setup callback, which runs while the world is being built, before the
            // frames run.
            GameObject boar = null, stone = null;
            using var w = new PluginWorld(world =>
            {
                Near(world, -6f);
                boar = Body("Boar", new Vector3(0.5f, 0f, -2f), typeof(Character));
                stone = Body("Stone", new Vector3(-0.5f, 0.5f, -1f), typeof(ItemDrop));
            });
            // Thirty frames let the barrier attach before its wall is read.
            w.Frames(30);
            BoxCollider wall = Wall(w.World.EntryPortal);
            Collider player = w.World.Player.GetComponent<Collider>();
            // Requires an opening of at least 1.5 m wide by 2 m high on an enabled wall.
            Assert.True(wall.enabled && wall.size.x >= 1.5f && wall.size.y >= 2f);
            Assert.Contains("phase=portal_barrier_attached", w.Log);
            // The boar and the stone must still collide with the wall; only the player's collider
            // is ignored.
            Assert.False(Physics.GetIgnoreCollision(wall, boar.GetComponent<Collider>()));
            Assert.False(Physics.GetIgnoreCollision(wall, stone.GetComponent<Collider>()));
            Assert.True(Physics.GetIgnoreCollision(wall, player));
            // Once the player carries a non-teleportable item, the wall must collide with the
            // player again after the next frames.
            Carry(w.World.Player, false);
            w.Frames(30);
            Assert.False(Physics.GetIgnoreCollision(wall, player));
        }

        [Fact]
        public void PortalDropGuard_ClampsAnItemDroppedAcrossTheOpeningBackToTheNearSide()
        {
            GameObject coin = null;
            using var w = new PluginWorld(world =>
            {
                // Starts the player 0.5 m short of the opening, so the drop must end clamped to z
                // below -0.1.
                Near(world, -0.5f);
                coin = new GameObject("Coins");
                // Parented under the world's prefab holder as the drop prefab; Rigidbody and
                // ItemDrop let the dropped copy move and be found as an item.
                coin.transform.SetParent(world.Prefabs.transform, false);
                coin.AddComponent<Rigidbody>();
                coin.AddComponent<ItemDrop>();
            });
            w.Frames(30);
            ItemDrop.ItemData item = Carry(w.World.Player, true);
            item.m_dropPrefab = coin;
            // Uses the base-class inventory read through the Humanoid overload of Field.
            Assert.True(w.World.Player.DropItem(Field<Inventory>(typeof(Humanoid), w.World.Player, "m_inventory"), item, 1));
            ItemDrop dropped = Lifecycle.Live<ItemDrop>(false)[0];
            Assert.True(dropped.transform.position.z < -0.1f);
            // ContinuousDynamic collision stops a fast item from passing through the thin wall
            // between physics steps.
            Assert.Equal(CollisionDetectionMode.ContinuousDynamic, dropped.GetComponent<Rigidbody>().collisionDetectionMode);
            Assert.NotNull(dropped.GetComponent<PortalDropGuard>());
            // Ten more frames let the guard write its blocked line and reason.
            w.Frames(10);
            Assert.Contains("phase=item_blocked t=", w.Log);
            Assert.Contains("reason=drop_spawn_crossed_portal", w.Log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FitNativePortalFrame_MeasuresTheOpeningFromTheFrameOrUsesTheWoodSettings(bool fit)
        {
            // Half extents of 0.8 and 1.2 m give the 1.6 by 2.4 m wall expected when fitting is
            // off, with a depth of 0.12 m.
            using var w = new PluginWorld(("3. Aperture fit", "FitNativePortalFrame", fit ? "true" : "false"),
                ("3. Aperture fit", "WoodHalfWidth", "0.8"), ("3. Aperture fit", "WoodHalfHeight", "1.2"));
            w.Walk(North, 60);
            w.Frames(240);
            BoxCollider wall = Wall(w.World.EntryPortal);
            if (fit)
            {
                // Exactly one aperture_fit line shows the opening is measured once, not on every
                // frame.
                Assert.Equal(1, Regex.Matches(w.Log, "phase=aperture_fit").Count);
                Assert.Contains("method=frame_colliders", w.Log);
                // The fitted opening is about 2 m wide and 3.3 m high, with its centre about 1.95
                // m above the barrier's origin.
                Assert.InRange(wall.size.x, 1.9f, 2.1f);
                Assert.InRange(wall.size.y, 3.2f, 3.4f);
                Assert.InRange(wall.transform.localPosition.y, 1.85f, 2.05f);
            }
            else
            {
                Assert.DoesNotContain("phase=aperture_fit", w.Log);
                Assert.Equal(new Vector3(1.6f, 2.4f, 0.12f), wall.size);
            }
        }

        /// <summary>
        /// Creates a persistent ZDO keyed by the prefab's stable hash. Only the ZDO exists; the
        /// scene builds the object later.
        /// </summary>
        static ZDO Place(string prefab, Vector3 at, Quaternion rotation)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            zdo.Persistent = true;
            zdo.Type = ZDO.ObjectType.Default;
            zdo.SetRotation(rotation);
            return zdo;
        }

        /// <summary>
        /// Links two wood portals to each other, the far one turned 180 degrees, and returns the
        /// near end.
        /// </summary>
        static ZDO Pair(Vector3 a, Vector3 b)
        {
            ZDO from = Place("portal_wood", a, Quaternion.identity), to = Place("portal_wood", b, Quaternion.Euler(0f, 180f, 0f));
            from.SetConnection(ZDOExtraData.ConnectionType.Portal, to.m_uid);
            to.SetConnection(ZDOExtraData.ConnectionType.Portal, from.m_uid);
            return from;
        }

        // Two more pairs beside the entry, one portal next to the exit leading on, and a location at the exit.
        static ZDO onward, besideLeft, besideRight;
        /// <summary>
        /// Spawns the player 10 m south. It places a right pair leading to x -2000, a left pair
        /// leading to z -2000, and a pair 10 m east of the exit leading on. It then registers a
        /// LocationProxy prefab and a StoneRuin location by hash and places a proxy ZDO 6 m
        /// north-east of the exit carrying that hash.
        /// </summary>
        static void Neighbours(Program.World world)
        {
            Near(world, -10f);
            besideRight = Pair(new Vector3(8f, 0f, 0f), new Vector3(-2000f, 0f, 0f));
            besideLeft = Pair(new Vector3(-8f, 0f, 0f), new Vector3(0f, 0f, -2000f));
            onward = Pair(Program.Exit + new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 2000f));
            var proxy = new GameObject("LocationProxy");
            proxy.transform.SetParent(world.Prefabs.transform, false);
            proxy.AddComponent<ZNetView>().m_persistent = true;
            proxy.AddComponent<LocationProxy>();
            // Registering by hash lets ZNetScene build objects for ZDOs with this prefab hash.
            ZNetScene.instance.m_namedPrefabs["LocationProxy".GetStableHashCode()] = proxy;
            var ruin = new GameObject("StoneRuin");
            ruin.transform.SetParent(world.Prefabs.transform, false);
            var location = new ZoneSystem.ZoneLocation { m_prefabName = "StoneRuin", m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(ruin) };
            // Writes into the game's private location table so the proxy's hash resolves to the
            // ruin.
            Field<Dictionary<int, ZoneSystem.ZoneLocation>>(ZoneSystem.instance, "m_locationsByHash")["StoneRuin".GetStableHashCode()] = location;
            Place("LocationProxy", Program.Exit + new Vector3(6f, 0f, 6f), Quaternion.identity).Set(ZDOVars.s_location, "StoneRuin".GetStableHashCode());
        }

        [Fact]
        public void DestinationStreams_FetchNearbyRoutesAndFindThePortalOneHopBeyondTheExit()
        {
            using var w = new PluginWorld(Neighbours);
            w.Walk(North, 60);
            w.Frames(340);
            // Expects three sources with complete manifests and exactly one onward source.
            Assert.Matches("phase=destination_streams .* sources=3 complete_manifests=3 .* onward_sources=1", w.Log);
            // A beside pair's subscription must be logged as not onward; either side may be the
            // one matched.
            Assert.Matches("phase=server_subscription .* source=(" + besideLeft.m_uid + "|" + besideRight.m_uid + ") .* onward=False", w.Log);
            Assert.Contains("phase=onward_discovered", w.Log);
            // The onward source must be the pair placed beside the exit.
            Assert.Contains("source=" + onward.m_uid, w.Log);
        }

        [Fact]
        public void WarmNearbyPortalAssets_AsksForTheLocationPlansAndWarmsTheirAssets()
        {
            using var w = new PluginWorld(Neighbours, ("2. Performance", "NearbyPortalAssetCount", "2"));
            w.Frames(240);
            // Two routes are logged, matching the NearbyPortalAssetCount of 2.
            Assert.Contains("routes=2", w.Log);
            // The asset was still loading when first asked for, and became ready later.
            Match ready = Regex.Match(w.Log, "phase=nearby_asset_ready t=\\S+ hash=" + "StoneRuin".GetStableHashCode() + " load_ms=(\\S+)");
            Assert.True(ready.Success);
            // A positive load time shows the asset was waited on.
            Assert.True(float.Parse(ready.Groups[1].Value, CultureInfo.InvariantCulture) > 0f);
        }

        // Walks from 10 m before the entry through it; returns the frames after arrival were run.
        static void Travel(PluginWorld w, int after)
        {
            // A result equal to the 1500-frame limit is taken as no travel.
            int frame = w.Walk(North, 1500);
            Assert.True(frame < 1500, "no travel");
            w.Frames(after);
        }

        /// <summary>
        /// A component type the game has no knowledge of. The lamp prefab carrying it is expected
        /// to be counted among the native-only prefabs.
        /// </summary>
        sealed class OtherModPart : MonoBehaviour { }

        [Fact]
        public void AsynchronousSceneryPreparation_StagesEligibleSceneryAndLeavesOtherObjectsToTheGame()
        {
            ZDO lamp = null;
            using var w = new PluginWorld(world =>
            {
                Near(world, -8f);
                var prefab = new GameObject("modded_lamp");
                prefab.transform.SetParent(world.Prefabs.transform, false);
                prefab.AddComponent<ZNetView>().m_persistent = true;
                prefab.AddComponent<OtherModPart>();
                ZNetScene.instance.m_namedPrefabs["modded_lamp".GetStableHashCode()] = prefab;
                // Placed 4 m east and 4 m south of the exit so it lies in the prepared area.
                lamp = Place("modded_lamp", Program.Exit + new Vector3(4f, 0f, -4f), Quaternion.identity);
            });
            w.Walk(North, 60);
            w.Frames(180);
            Assert.Contains("phase=async_stage_ready", w.Log);
            // At least one object was staged, and staging used an inactive parent.
            Assert.Matches("phase=async_stage_work .* staged=[1-9][0-9]* activated=[0-9]+ .* inactive_parent=true", w.Log);
            Assert.Matches("phase=async_stage_work .* activated=[1-9]", w.Log);
            // The lamp's prefab must be counted as native-only, yet the lamp is still built and
            // active.
            Assert.Matches("phase=async_stage_work .* native_only_prefabs=[1-9]", w.Log);
            Assert.NotNull(Instance(lamp));
            Assert.True(Instance(lamp).activeInHierarchy);
            // Afterwards no network view may remain under the staging parent.
            Assert.Empty(PortalAsync.StagingParent.GetComponentsInChildren<ZNetView>(true));
        }

        // World pacing off, so only the arrival pacing can measure the game's creation batches.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SmoothPortalArrival_PacesTheGamesObjectCreationAfterArrival(bool smooth)
        {
            // Spawns 10 m south with approach preparation off.
            using var w = new PluginWorld(world => Near(world, -10f), ("2. Performance", "PrepareWorldOnApproach", "false"),
                ("2. Performance", "SmoothPortalArrival", smooth ? "true" : "false"));
            Travel(w, 90);
            Assert.Contains("phase=arrival_budget", w.Log);
            // With smoothing off the trailing space makes the match require a batch count of
            // exactly 0.
            Assert.Matches("phase=arrival_scene_work t=[0-9.]+ created=[0-9]+ batches=" + (smooth ? "[1-9]" : "0 "), w.Log);
            // No arrival line at all may report a non-zero batch count when smoothing is off.
            if (!smooth) Assert.DoesNotMatch("phase=arrival_scene_work t=[0-9.]+ created=[0-9]+ batches=[1-9]", w.Log);
        }

        [Fact]
        public void ArrivalSafety_HoldsSupportChecksOfPiecesNearTheExitWhileTheAreaLoads()
        {
            using var w = new PluginWorld(world =>
            {
                Near(world, -10f);
                // Enables the game's no-support wear on the wall prefab, so walls near the exit
                // would be checked for support.
                world.Prefabs.transform.Find("wood_wall").GetComponent<WearNTear>().m_noSupportWear = true;
            });
            Travel(w, 240);
            var walls = new HashSet<ZDO>();
            // Counts distinct ZDOs, so two live objects for one wall count once.
            foreach (WearNTear piece in WearNTear.GetAllInstances())
                if (piece.gameObject.activeInHierarchy && piece.name.StartsWith("wood_wall") && (piece.transform.position - Program.Exit).magnitude < 20f) walls.Add(piece.GetComponent<ZNetView>().GetZDO());
            Assert.Equal(6, walls.Count);
            // At least one check was deferred, none was allowed, and the reason was the activation
            // grace.
            Assert.Matches("phase=structural_guard .* deferred=[1-9][0-9]* allowed=0 .* reasons=activation_grace", w.Log);
            Assert.DoesNotContain("destruction_request prefab=wood_wall", w.Log);
        }

        [Fact]
        public void ArrivalSafety_ReleasesSupportChecksAfterLoadingAndFloorsAndStackedWallsStand()
        {
            using var w = new PluginWorld(world =>
            {
                Near(world, -10f);
                world.Prefabs.transform.Find("wood_floor").GetComponent<WearNTear>().m_noSupportWear = true;
                world.Prefabs.transform.Find("wood_wall").GetComponent<WearNTear>().m_noSupportWear = true;
                // A stack of four walls on the ground, top first.
                for (int i = 3; i >= 0; i--) Place("wood_wall", Program.Ground(Program.Exit.x - 4f, Program.Exit.z + 4f) + new Vector3(0f, 2f * i, 0f), Quaternion.identity);
            });
            // 2300 frames after arrival give the guard time to release its held checks.
            Travel(w, 2300);
            int floors = 0;
            foreach (WearNTear piece in WearNTear.GetAllInstances())
                if (piece.gameObject.activeInHierarchy && piece.name.StartsWith("wood_floor") && (piece.transform.position - Program.Exit).magnitude < 5f) floors++;
            // Three floors within 5 m of the exit must still be standing.
            Assert.Equal(3, floors);
            int stack = 0;
            foreach (WearNTear piece in WearNTear.GetAllInstances())
                if (piece.gameObject.activeInHierarchy && piece.name.StartsWith("wood_wall") && (piece.transform.position - (Program.Ground(Program.Exit.x - 4f, Program.Exit.z + 4f) + new Vector3(0f, 3f, 0f))).magnitude < 4f) stack++;
            Assert.Equal(4, stack);
            Assert.Matches("phase=structural_guard .* allowed=[1-9][0-9]* .*cache_releases=[1-9]", w.Log);
            // No wood floor may have been reported as unsupported.
            Assert.DoesNotContain("native_unsupported prefab=wood_floor", w.Log);
        }

        [Theory]
        [InlineData("item", "items_not_teleportable")]
        [InlineData("key", "world_portals_disabled")]
        public void PortalAccess_RefusesWithTheCentreMessageAndDoesNotTravel(string gate, string reason)
        {
            using var w = new PluginWorld(world =>
            {
                Near(world, -4f);
                // Adding the NoWorldPortals global key is the key gate.
                if (gate == "key") Field<Dictionary<GlobalKeys, float>>(ZoneSystem.instance, "m_globalKeys")[GlobalKeys.NoWorldPortals] = 0f;
            });
            if (gate == "item") Carry(w.World.Player, false);
            w.Walk(North, 150, 30);
            w.Frames(30);
            Assert.Contains("phase=portal_denied", w.Log);
            Assert.Contains("reason=" + reason + " origin=portal_attempt", w.Log);
            Assert.False(w.World.Player.IsTeleporting());
            // The position check confirms the player was not moved.
            Assert.True(w.World.Player.transform.position.x < 100f);
        }
    
        /// <summary>
        /// Counts live wood-wall instances within 20 m, without de-duplicating by ZDO.
        /// </summary>
        static int LiveNear(Vector3 at)
        {
            int n = 0;
            foreach (WearNTear piece in WearNTear.GetAllInstances())
                if (piece.gameObject.activeInHierarchy && piece.name.StartsWith("wood_wall") && (piece.transform.position - at).magnitude < 20f) n++;
            return n;
        }

        // Approach the entry until its exit is prepared, then stand still beside it (no approach, no facing).
        static void PrepareThenIdle(PluginWorld w)
        {
            // Approach for 60 frames and wait 150 more, so all six exit walls are live. Then 360
            // frames with zero movement leave the destination idle.
            w.Walk(North, 60);
            w.Frames(150);
            Assert.Equal(6, LiveNear(Program.Exit));
            w.Walk(Vector3.zero, 360);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void CachedDestinationCount_KeepsAtMostThatManyIdleDestinationsLive(int count)
        {
            using var w = new PluginWorld(world => Near(world, -10f), ("2. Performance", "CachedDestinationCount", count.ToString()),
                ("2. Performance", "PerformanceGuardFps", "50"));
            PrepareThenIdle(w);
            Assert.Contains("phase=selection_end", w.Log);
            // Capacity 0 must refuse to keep it; capacity 1 stores it as the one dormant entry.
            Assert.Matches(count == 0 ? "phase=cache_not_retained .* capacity=0" : "phase=cache_stored .* dormant=1 capacity=1", w.Log);
            // With no cache the exit walls are gone; with one slot all six remain.
            Assert.Equal(count == 0 ? 0 : 6, LiveNear(Program.Exit));
        }

        [Fact]
        public void BuildIdleDestinations_BuildsANeighbouringRouteWithoutAnApproach()
        {
            // The destination of the right-hand pair.
            Vector3 far = new Vector3(-2000f, 0f, 0f);
            using var w = new PluginWorld(world =>
            {
                Near(world, -10f);
                besideRight = Pair(new Vector3(8f, 0f, 0f), far);
                // Three walls 2 m apart, 5 m north of the far portal.
                for (int i = 0; i < 3; i++) Place("wood_wall", far + new Vector3(i * 2f, 0f, 5f), Quaternion.identity);
                var generated = Field<HashSet<Vector2s>>(ZoneSystem.instance, "m_generatedZones");
                // Adds the nine zones around the far point to the game's generated-zone set.
                for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) generated.Add(new Vector2s(ZoneSystem.GetZone(far).x + x, ZoneSystem.GetZone(far).y + z));
            }, ("2. Performance", "BuildIdleDestinations", "true"), ("2. Performance", "PerformanceGuardFps", "50"));
            PrepareThenIdle(w);
            Assert.Contains("phase=nearby_preparation_begin", w.Log);
            // The preparation targets the right pair's far portal and holds it as the one dormant
            // entry.
            Assert.Contains("target=" + besideRight.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) + " dormant=1", w.Log);
            Assert.Contains("phase=cache_stored t=", w.Log);
            // Both the idle-built neighbour and the approached exit stay live.
            Assert.Equal(3, LiveNear(far));
            Assert.Equal(6, LiveNear(Program.Exit));
        }
    }
}
