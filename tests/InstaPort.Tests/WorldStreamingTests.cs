/*
 * Tests the world-streaming features. Each test puts persistent ZDOs for walls, floors, locations
 * and trees straight into the world, moves the player through PluginWorld, and then checks that
 * each object was built and that the plug-in's log lines report the expected work. Sum totals one
 * numeric key over all lines of a phase, so most checks require only that a counter rose above
 * zero. Test prefabs are empty GameObjects under the world's prefab holder, registered with
 * ZNetScene by name hash. OnGround registers the terrain-levelling stone floor before any per-test
 * setup runs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace InstaPort.Tests
{
    public class WorldStreamingTests
    {
        /// <summary>
        /// The prefab must already be registered, since its ZNetView supplies the ZDO's object
        /// type.
        /// </summary>
        static ZDO Place(string prefab, Vector3 position)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            zdo.Persistent = true;
            zdo.Type = source.GetComponent<ZNetView>().m_type;
            return zdo;
        }

        // A row-by-row block of pieces west of `from`.
        static ZDO[] Pieces(string prefab, Vector3 from, int count)
            => Enumerable.Range(0, count).Select(i => Place(prefab, from + new Vector3(-(i % 10) * 3f, 0f, (i / 10) * 3f))).ToArray();

        /// <summary>
        /// Parented without keeping world position, so the prefab sits at the holder's origin.
        /// </summary>
        static GameObject Prefab(Program.World world, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(world.Prefabs.transform, false);
            return go;
        }

        // A location shell (the game's LocationProxy object) whose ZoneSystem location is 20 plain parts (and an active network child when unsafe).
        static ZDO Location(Program.World world, string name, Vector3 position, bool unsafeVisual = false)
        {
            // Twenty stone children with box colliders; the unsafe variant adds a chest child with
            // a ZNetView.
            GameObject ruin = Prefab(world, name);
            for (int i = 0; i < 20; i++) Prefab(world, "stone").AddComponent<BoxCollider>().transform.SetParent(ruin.transform, false);
            if (unsafeVisual) Prefab(world, "chest").AddComponent<ZNetView>().transform.SetParent(ruin.transform, false);
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(ruin) });
            // The shell prefab is registered only once per world, however many locations are
            // added.
            if (ZNetScene.instance.GetPrefab("LocationProxy") == null)
            {
                GameObject shell = Prefab(world, "LocationProxy");
                shell.AddComponent<ZNetView>().m_persistent = true;
                shell.AddComponent<LocationProxy>();
                ZNetScene.instance.m_namedPrefabs["LocationProxy".GetStableHashCode()] = shell;
            }
            ZDO zdo = Place("LocationProxy", position);
            zdo.Set(ZDOVars.s_location, name.GetStableHashCode());
            // Gives the proxy a fixed seed along with the location hash.
            zdo.Set(ZDOVars.s_seed, 7);
            return zdo;
        }

        // A stone floor piece that levels the ground under it.
        static void StoneFloor(Program.World world)
        {
            GameObject floor = Prefab(world, "stone_floor");
            var view = floor.AddComponent<ZNetView>();
            view.m_persistent = true;
            floor.AddComponent<Piece>();
            // Levels the ground within 4 m of each floor.
            floor.AddComponent<TerrainModifier>().m_levelRadius = 4f;
            ZNetScene.instance.m_namedPrefabs["stone_floor".GetStableHashCode()] = floor;
        }

        /// <summary>
        /// True only when every ZDO has a built instance.
        /// </summary>
        static bool AllCreated(ZDO[] zdos) => zdos.All(z => ZNetScene.instance.FindInstance(z) != null);

        static int Sum(string log, string phase, string key)
            => Regex.Matches(log, "phase=" + phase + " .*? " + key + "=(\\d+)").Sum(m => int.Parse(m.Groups[1].Value));

        [Fact]
        public void PrepareWorldOnApproach_StagesUpcomingBuildingsAndCreatesBonusAheadOfNativeBatch()
        {
            ZDO[] walls = null;
            // 150 walls in 15 rows starting at x -170, z -60, with cheap-construction measuring
            // off.
            using var w = new PluginWorld(world => walls = Pieces("wood_wall", new Vector3(-170f, 0f, -60f), 150),
                ("2. Performance", "MeasuredCheapConstruction", "false"));
            // Walks west at 8 per step for 500 frames toward the block.
            w.Walk(new Vector3(-8f, 0f, 0f), 500);
            Assert.True(AllCreated(walls));
            Assert.True(Sum(w.Log, "world_scene_work", "staged_candidates_created") > 0);
            Assert.True(Sum(w.Log, "world_scene_work", "bonus_created") > 0);
        }

        [Fact]
        public void MeasuredCheapConstruction_CheapPiecesSwitchToDirectConstructionAfterFourSamples()
        {
            ZDO[] walls = null;
            using var w = new PluginWorld(world => walls = Pieces("wood_wall", new Vector3(-170f, 0f, -60f), 150));
            w.Walk(new Vector3(-8f, 0f, 0f), 700);
            w.Frames(300); // native_fast_path is written every 5 s, its phase carried over from earlier tests: close the window over the walk
            Assert.True(AllCreated(walls));
            Assert.True(Sum(w.Log, "native_fast_path", "eligible_decisions") > 0);
            // At least four full native samples must be logged alongside fast-path decisions.
            Assert.True(Sum(w.Log, "native_fast_path", "full_native_samples") >= 4);
        }
    
        [Fact]
        public void LocationVisuals_SafeVisualIsBuiltCompactAndActivatedUnsafeOneSpawnsNatively()
        {
            ZDO ruin = null, camp = null;
            // Ruin is a plain location; Camp, 60 m further south, has the network child.
            using var w = new PluginWorld(world => { ruin = Location(world, "Ruin", new Vector3(-180f, 0f, -40f)); camp = Location(world, "Camp", new Vector3(-180f, 0f, -100f), true); });
            w.Walk(new Vector3(-8f, 0f, 0f), 500);
            foreach (ZDO location in new[] { ruin, camp })
            {
                ZNetView shell = ZNetScene.instance.FindInstance(location);
                // Reads the proxy's private spawned visual.
                var visual = (GameObject)typeof(LocationProxy).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(shell.GetComponent<LocationProxy>());
                Assert.True(visual.activeInHierarchy && visual.transform.parent == shell.transform);
                // Both keep 20 box colliders, since the chest child adds none.
                Assert.Equal(20, visual.GetComponentsInChildren<BoxCollider>().Length);
            }
            Assert.True(Sum(w.Log, "location_stage_work", "activated") > 0);
            // The game's SpawnLocation, when the plug-in dispatched it, is timed and charged.
            Assert.Matches(@"phase=location_stage_work .*? dispatch_cpu_ms=(?!0\.00 )[\d.]+ max_dispatch_ms=(?!0\.00 )", w.Log);
            // Camp is expected to spawn natively because of its active network child.
            Assert.Matches("location_native_prefab .*?prefab=Camp reason=active_network_child", w.Log);
        }
    
        [Fact]
        public void LocationSpawn_WaitsUntilItsAssetHasLoaded()
        {
            ZDO ruin = null;
            // Placed close enough to the spawn that no walking is needed.
            using var w = new PluginWorld(world => ruin = Location(world, "Ruin", new Vector3(-20f, 0f, -40f)));
            FieldInfo instance = typeof(LocationProxy).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Instance);
            LocationProxy shell = null;
            // Polls for up to 300 frames until the proxy's object exists.
            for (int i = 0; i < 300 && shell == null; i++) { w.Frames(1); shell = ZNetScene.instance.FindInstance(ruin)?.GetComponent<LocationProxy>(); }
            w.Frames(20); // the game would spawn it within a frame or two, were its asset loaded
            // The visual is still unset 20 frames after the shell appears.
            Assert.Null(instance.GetValue(shell));
            w.Frames(60);
            var visual = (GameObject)instance.GetValue(shell);
            // After 60 more frames the visual exists, is active and is parented to the shell.
            Assert.True(visual.activeInHierarchy && visual.transform.parent == shell.transform);
        }
    
        [Fact]
        public void ReuseBoundarySectors_QuickReturnReusesLeftPiecesAndLaterRemovalIsPaced()
        {
            ZDO[] walls = null;
            // A 2 s boundary grace and at most 8 static removals per frame.
            using var w = new PluginWorld(world => walls = Pieces("wood_wall", new Vector3(-110f, 0f, -60f), 150),
                ("2. Performance", "BoundaryGraceSeconds", "2"), ("2. Performance", "StaticRemovalsPerFrame", "8"),
                ("2. Performance", "PerformanceGuardFps", "50"));
            w.Frames(60);
            // Remembers each wall's instance to compare after the round trip.
            ZNetView[] before = walls.Select(z => ZNetScene.instance.FindInstance(z)).ToArray();
            w.Walk(new Vector3(8f, 0f, 0f), 300);
            w.Walk(new Vector3(-8f, 0f, 0f), 120);
            // A quick east-then-west trip must leave the very same instances, showing reuse rather
            // than recreation.
            Assert.Equal(before, walls.Select(z => ZNetScene.instance.FindInstance(z)).ToArray());
            // A longer walk east must remove every wall.
            w.Walk(new Vector3(8f, 0f, 0f), 500);
            Assert.True(walls.All(z => ZNetScene.instance.FindInstance(z) == null));
            Assert.True(Sum(w.Log, "sector_residency", "reused_without_creation") > 0);
            Assert.True(Sum(w.Log, "sector_residency", "paced_deferrals") > 0);
        }
    
        static void OnGround(Action<Program.World> setup, Action<PluginWorld> run, params (string, string, string)[] settings)
        {
            // The floor is registered before setup, so setup may already place stone floors.
            using var w = new PluginWorld(world => { StoneFloor(world); setup?.Invoke(world); }, settings);
            run(w);
        }

        [Fact]
        public void ReuseGeneratedGround_RebuildNearThePlayerReusesStoredTerrainSamples()
            => OnGround(null, w =>
            {
                // Floors that level the ground, placed once the player is in the world, then more on the same tile.
                Pieces("stone_floor", Program.Ground(-60f, -60f), 5);
                w.Frames(120);
                // 9 m north of the first five floors.
                Pieces("stone_floor", Program.Ground(-60f, -51f), 5);
                w.Frames(520);
                // Tiles were both stored and later reused.
                Assert.True(Sum(w.Log, "terrain_tile_memo", "stored") > 0);
                Assert.True(Sum(w.Log, "terrain_tile_memo", "reuse") > 0);
            });

        [Fact]
        public void ReuseUnchangedGroundMeshes_ContractRefusesTheStandInAndMeshesStayNative()
            => OnGround(null, w =>
            {
                w.Frames(30);
                // The reason carries a 12-hex-digit suffix and reports that meshes stay native.
                Assert.Matches("phase=terrain_mesh_reuse_unavailable .*?reason=unverified_Regenerate_[0-9a-f]{12} native_meshes=true", w.Log);
                Assert.NotEmpty(Heightmap.GetAllHeightmaps());
                // Every heightmap still holds a mesh.
                Assert.All(Heightmap.GetAllHeightmaps(), map => Assert.NotNull(map.GetComponent<MeshFilter>().sharedMesh));
                Assert.Equal(0, Sum(w.Log, "terrain_mesh_reuse", "reused_pairs"));
            });

        [Fact]
        public void BatchLoadingTerrain_LoadingTerrainRequestsAwayFromThePlayerAreMerged()
            => OnGround(world => Pieces("stone_floor", new Vector3(-170f, 0f, -60f), 20), w =>
            {
                w.Walk(new Vector3(-8f, 0f, 0f), 500);
                Assert.True(Sum(w.Log, "terrain_coalescing", "merged") > 0);
                Assert.True(Sum(w.Log, "terrain_coalescing", "loading_rebuilds") > 0);
                // After the walk no heightmap may still have a rebuild queued.
                Assert.DoesNotContain(Heightmap.GetAllHeightmaps(), map => map.HaveQueuedRebuild());
            });

        [Fact]
        public void ParallelTerrainOccupancy_LeftZonesUnloadOnJobEvidence()
            => OnGround(null, w =>
            {
                // After 700 frames walking east, zone (-2,-1) must be unloaded and zone (1,-1)
                // still loaded.
                w.Walk(new Vector3(8f, 0f, 0f), 700);
                Assert.False(ZoneSystem.instance.IsZoneLoaded(new Vector2s(-2, -1)));
                Assert.True(ZoneSystem.instance.IsZoneLoaded(new Vector2s(1, -1)));
                Assert.True(Sum(w.Log, "terrain_occupancy_jobs", "prepared") > 0);
                Assert.True(Sum(w.Log, "terrain_residency_work", "queries") > 0);
            });
    
        [Fact]
        public void HiddenHeadroomAndAssetPacing_AllowanceGrowsOnlyUnderTheLoadingScreenAndPriorityIsRestored()
        {
            // Run-through and destination preload are off for this trip.
            using var w = new PluginWorld(("1. Features", "SeamlessRunThrough", "false"), ("1. Features", "DestinationPreload", "false"));
            w.Walk(new Vector3(0f, 0f, 4f), Program.MaxFrames, 180);
            w.Frames(300);
            // Pairs each logged mode with its shared limit, parsed in the invariant culture.
            var limits = Regex.Matches(w.Log, "mode=(\\w+) shared_limit_ms=([\\d.]+)")
                .Select(m => (mode: m.Groups[1].Value, ms: double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToArray();
            // At least one PortalTransit limit exceeds 2 ms, while every Playing limit stays at or
            // below 2 ms.
            Assert.Contains(limits, l => l.mode == "PortalTransit" && l.ms > 2);
            Assert.All(limits.Where(l => l.mode == "Playing"), l => Assert.True(l.ms <= 2));
            // Loading priority was lowered from Normal to Low and is back at Normal by the end.
            Assert.Matches("asset_integration_priority .*? previous=Normal current=Low", w.Log);
            Assert.Equal(ThreadPriority.Normal, Application.backgroundLoadingPriority);
        }
    
        [Fact]
        public void BaseJoinPacing_OptionalWorkYieldsWhileALargeBaseGrowsThenReleases()
        {
            ZDO[] walls = null;
            // The player spawns in an empty area; the base stands beyond it, within the loaded area.
            using var w = new PluginWorld(world =>
            {
                // The walls span x 100 to 157 and z -260 to -98: 1100 walls, 20 per row over 55
                // rows.
                Game.instance.m_spawnPoint = Program.Ground(0f, -200f);
                walls = Enumerable.Range(0, 1100).Select(i => Place("wood_wall", new Vector3(100f + (i % 20) * 3f, 0f, -260f + (i / 20) * 3f))).ToArray();
            }, ("2. Performance", "PerformanceGuardFps", "50"));
            w.Frames(600);
            Assert.True(AllCreated(walls));
            // building_pieces=1 followed by three digits requires a count from 1000 to 1999.
            Assert.Matches("phase=base_join .*?phase=busy objects=\\d+ building_pieces=1\\d{3}", w.Log);
            // The release must report at least one yielded frame.
            Assert.Matches("phase=base_join .*?phase=released .*?yielded_frames=[1-9]", w.Log);
        }

        [Fact]
        public void PrepareWorldOnApproach_WalkingOverGroundRequestsTerrainOneZoneAhead()
            => OnGround(null, w =>
            {
                // Walks west 300 frames; the player must stay on the ground while terrain is
                // readied.
                w.Walk(new Vector3(-8f, 0f, 0f), 300);
                Assert.True(w.World.Player.IsOnGround());
                Assert.True(Sum(w.Log, "world_scene_work", "terrain_ready") > 0);
            }, ("2. Performance", "PerformanceGuardFps", "50"));

        [Fact]
        public void DistantTreePacing_ExpensiveDistantTreesAheadAreCreatedOnePerFrame()
        {
            ZDO[] trees = null;
            using var w = new PluginWorld(world =>
            {
                GameObject oak = Prefab(world, "Oak1");
                var view = oak.AddComponent<ZNetView>();
                view.m_persistent = view.m_distant = true;
                oak.AddComponent<TreeBase>();
                // Four thousand child objects make each tree costly to build.
                for (int i = 0; i < 4000; i++) Prefab(world, "branch").transform.SetParent(oak.transform, false);
                ZNetScene.instance.m_namedPrefabs["Oak1".GetStableHashCode()] = oak;
                // Eight trees 6 m apart going west from x -295, flagged distant on the ZDO too.
                trees = Enumerable.Range(0, 8).Select(i => Place("Oak1", Program.Ground(-295f - i * 6f, -60f))).ToArray();
                foreach (ZDO z in trees) z.Distant = true;
            }, ("2. Performance", "PerformanceGuardFps", "50"));
            w.Walk(new Vector3(-8f, 0f, 0f), 400);
            w.Frames(300);
            Assert.True(AllCreated(trees));
            Assert.True(Sum(w.Log, "distant_tree_priority", "deferred_candidate_checks") > 0);
            // Admitted checks must exceed one, not just occur.
            Assert.True(Sum(w.Log, "distant_tree_priority", "admitted_candidate_checks") > 1);
        }

        [Fact]
        public void AcceleratePortalTerrain_WorkerSkipsItsSleepWhileDestinationTilesAreQueued()
            => OnGround(null, w =>
            {
                // Frames at the game's pace: the worker's waits and the pacing report run on real time.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Runs up to 600 frames and stops as soon as a skipped sleep is logged.
                for (int frame = 1; frame <= 600 && !Regex.IsMatch(w.Log, "phase=terrain_worker_pacing .*skipped_sleeps=[1-9]"); frame++)
                {
                    // Moves north for the first 300 frames, then stands still; the wait below
                    // keeps real time at or past frame times Program.Step.
                    w.Walk(new Vector3(0f, 0f, frame <= 300 ? 4f : 0f), 1);
                    while (clock.Elapsed.TotalSeconds < frame * Program.Step) System.Threading.Thread.Sleep(1);
                }
                Assert.Matches("phase=terrain_worker_pacing .*skipped_sleeps=[1-9]", w.Log);
            }, ("2. Performance", "PerformanceGuardFps", "50"));
    }
}
