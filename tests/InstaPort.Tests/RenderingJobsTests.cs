/*
 * Tests that drive a PluginWorld through frames and check the plugin's rendering work from the
 * outside. The checks cover grouped wall meshes, fog and far clip, terrain LOD, Harmony patch
 * ownership, paced and shared material lookups, light budgets, the paint bridge, drawing after a
 * return trip, and instanced draw batching. The three stub plugin classes stand in for other
 * installed mods; Mod<T> registers one in Chainloader.PluginInfos from inside a world setup
 * callback. Tests that depend on one-time static decisions call FreshProcess before each world and
 * again in finally, so no flag carries over into the next test.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace InstaPort.Tests
{
    [BepInPlugin("com.modder.valheimenhancededition", "Valheim Enhanced Edition", "1.1.0")]
    public class EnhancedEditionMod : BaseUnityPlugin
    {
        /// <summary>
        /// Bound in Awake with default false; the companion test expects it false right after the
        /// world is built and true two frames later.
        /// </summary>
        internal ConfigEntry<bool> Far;
        void Awake() { Far = Config.Bind("Far builds", "Enabled", false, "far view"); }
    }

    [BepInPlugin("test.buildopt", "Build Optimization", "2.0.0")]
    public class BuildOptimizationMod : BaseUnityPlugin { }

    /// <summary>
    /// The version 1.6.10 here reappears in the expected "unverified_build version=1.6.10" log
    /// line, so the two must change together.
    /// </summary>
    [BepInPlugin("valheim.paintyourbuild", "Paint Your Build", "1.6.10")]
    public class PaintYourBuildMod : BaseUnityPlugin { }

    public class RenderingJobsTests
    {
        // BepInEx loads each plug-in once per game process; these statics decide once per process, so each test starts as a fresh process.
        static void FreshProcess()
        {
            // Fields are found by name through reflection; if one is renamed, AccessTools.Field
            // yields null and this line throws rather than silently skipping the reset.
            foreach (var f in new[] { "checkedMods", "conflict", "companion", "disabled" }) AccessTools.Field(typeof(BuildingVisuals), f).SetValue(null, false);
            foreach (var f in new[] { "attempted", "stopping", "errorReported" }) AccessTools.Field(typeof(PaintLoadingBridge), f).SetValue(null, false);
        }

        static T Mod<T>(Program.World world) where T : BaseUnityPlugin
        {
            // Builds BepInEx/config/<GUID>.cfg from the class's single BepInPlugin attribute
            // (Single throws if there is none or more than one). The file is deleted so
            // Config.Bind starts from its default instead of a value saved by an earlier run, such
            // as Far already set to true.
            string config = System.IO.Path.Combine("BepInEx", "config", typeof(T).GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Single().GUID + ".cfg");
            if (System.IO.File.Exists(config)) System.IO.File.Delete(config);
            T mod = new GameObject(typeof(T).Name).AddComponent<T>();
            // Assigning through the indexer replaces any entry with the same GUID, and it makes
            // the stub visible to code that inspects the installed plugins.
            Chainloader.PluginInfos[mod.Info.Metadata.GUID] = mod.Info;
            return mod;
        }

        // A base of six placed wood walls, 10 m in front of the player.
        static void Base(Program.World world)
        {
            for (int i = 0; i < 6; i++)
            {
                // Walls land at x = 2, 4, … 12 on the ground line z = -30, each keyed by the
                // stable hash of "wood_wall".
                ZDO zdo = ZDOMan.instance.CreateNewZDO(Program.Ground(2f + i * 2f, -30f), "wood_wall".GetStableHashCode());
                zdo.Persistent = true;
                zdo.Type = ZDO.ObjectType.Solid;
                // The creator key is set to Program.ProfileId, marking each wall as a piece the
                // local profile placed.
                zdo.Set("creator".GetStableHashCode(), Program.ProfileId);
            }
        }

        /// <summary>
        /// The `g &amp;&amp;` test uses Unity's overloaded bool, so destroyed objects still listed
        /// in Lifecycle.gameObjects are skipped.
        /// </summary>
        static GameObject[] Cells() => Lifecycle.gameObjects.Where(g => g && g.name == "InstaPort building cell").ToArray();

        [Fact]
        public void GroupBuildingMeshes_GroupsPlacedWallsIntoACellAndStandsDownForAnotherRenderer()
        {
            FreshProcess();
            using (var w = new PluginWorld(Base))
            {
                // Ninety frames gives grouping time to run before the cell is inspected.
                w.Frames(90);
                GameObject cell = Assert.Single(Cells());
                // All six walls end up in one combined mesh of 48 vertices.
                Assert.Equal(48, cell.GetComponent<MeshFilter>().sharedMesh.vertexCount);
                Assert.True(cell.GetComponent<MeshRenderer>().enabled);
                var walls = Lifecycle.gameObjects.Where(g => g && g.activeInHierarchy).Select(g => g.GetComponent<WearNTear>()).Where(x => x && x.name == "wood_wall(Clone)").ToArray();
                Assert.Equal(6, walls.Length);
                // The original walls stay active and keep their renderers, but forceRenderingOff
                // stops them drawing alongside the cell.
                Assert.All(walls, x => Assert.True(x.GetComponent<MeshRenderer>().forceRenderingOff));
            }
            // Reset again so the one-time mod check runs anew and sees BuildOptimizationMod, which
            // makes grouping stand down with no cell built.
            FreshProcess();
            try
            {
                using var w = new PluginWorld(world => { Base(world); Mod<BuildOptimizationMod>(world); });
                w.Frames(90);
                Assert.Contains("other building renderer detected; InstaPort mesh grouping stands down", w.Log);
                Assert.Empty(Cells());
            }
            finally { FreshProcess(); }
        }

        [Fact]
        public void EnableCompanionFarView_TurnsOnEnhancedEditionFarBuilds()
        {
            FreshProcess();
            try
            {
                EnhancedEditionMod mod = null;
                using var w = new PluginWorld(world => mod = Mod<EnhancedEditionMod>(world));
                // Before any frame the companion setting still holds its default.
                Assert.False(mod.Far.Value);
                w.Frames(2);
                Assert.True(mod.Far.Value);
                Assert.Contains("Enhanced Edition owns building meshes and its far catalogue", w.Log);
            }
            finally { FreshProcess(); }
        }

        [Fact]
        public void RemoveDistanceFog_ClearsOutdoorFogAndSetsFarClip_RestoredWhenDisabled()
        {
            FreshProcess();
            try
            {
                // Fog is switched on first so the test can see the plugin clear it and then bring
                // it back.
                RenderSettings.fog = true;
                // Outdoors on land above the sea.
                using var w = new PluginWorld(world => Game.instance.m_spawnPoint += Vector3.up * 40f);
                var camera = w.World.Camera.GetComponent<Camera>();
                w.Frames(2);
                Assert.False(RenderSettings.fog);
                // With the plugin active, the far clip is 2048.
                Assert.Equal(2048f, camera.farClipPlane);
                // No frames pass after disabling, so fog and the 1000 far clip must be restored as
                // soon as enabled is set to false.
                w.Plugin.enabled = false;
                Assert.True(RenderSettings.fog);
                Assert.Equal(1000f, camera.farClipPlane);
            }
            finally { RenderSettings.fog = false; }
        }

        [Fact]
        public void BuildingViewDistance_WidensTheDistantTerrainLod()
        {
            using var w = new PluginWorld();
            var lod = new GameObject("_TerrainLod").AddComponent<TerrainLod>();
            w.Frames(2);
            // m_terrainSize is private and read through reflection; after two frames it is widened
            // to 4608 and every Heightmap child uses scale 18.
            Assert.Equal(4608f, (float)AccessTools.Field(typeof(TerrainLod), "m_terrainSize").GetValue(lod));
            Assert.All(lod.GetComponentsInChildren<Heightmap>(true), h => Assert.Equal(18f, h.m_scale));
            Assert.Contains("phase=distant_landscape", w.Log);
        }

        [Fact]
        public void FrameLookups_InstallWithThePlayer_AContestedModuleStaysNative()
        {
            var other = new Harmony("test.other.mist");
            try
            {
                // Another Harmony id patches IsInsideOtherMister first, so that method is already
                // owned when the plugin looks; the prefix does nothing.
                other.Patch(AccessTools.Method(typeof(Mister), "IsInsideOtherMister"), prefix: new HarmonyMethod(typeof(RenderingJobsTests), nameof(Nothing)));
                using var w = new PluginWorld();
                // Until a frame has run (and the player exists), no optional-module summary has
                // been logged.
                Assert.DoesNotContain("Optional performance modules", w.Log);
                w.Frames(1);
                Assert.Contains("grass lookups=True mist lookups=False.", w.Log);
                Assert.Contains("com.lorvofen.instaport.localframe.grass", Harmony.GetPatchInfo(AccessTools.Method(typeof(InstanceRenderer), "CustomUpdate")).Owners);
                // The contested mist lookup is never patched by the plugin, while the uncontested
                // grass lookup on CustomUpdate is.
                Assert.DoesNotContain("com.lorvofen.instaport.localframe.mist", Harmony.GetPatchInfo(AccessTools.Method(typeof(Mister), "IsInsideOtherMister")).Owners);
            }
            finally { other.UnpatchSelf(); }
        }
        /// <summary>
        /// A void prefix lets the original method run, so this patch changes ownership only, not
        /// behaviour.
        /// </summary>
        static void Nothing() { }

        [Fact]
        public void PaceMaterialInitialization_SpreadsOneShotMaterialUpdatesOverFrames()
        {
            MaterialVariationWorld[] items = null;
            using var w = new PluginWorld(world =>
            {
                // Locations are placed 64 m apart along x from 5000, giving material updates many
                // far locations to search.
                for (int i = 0; i < 1500; i++) new GameObject("loc").AddComponent<Location>().transform.position = new Vector3(5000f + i * 64f, 0f, 5000f);
                items = Enumerable.Range(0, 600).Select(i => new GameObject("mvw").AddComponent<MaterialVariationWorld>()).ToArray();
            }, ("2. Performance", "ShareMissingMaterialLocationLookups", "false"));
            w.Frames(1);
            // A disabled MaterialVariationWorld has finished its one-shot update; after one frame
            // some must be done and some must still wait.
            int done = items.Count(x => !x.enabled);
            Assert.InRange(done, 1, items.Length - 1);
            w.Frames(300);
            Assert.All(items, x => Assert.False(x.enabled));
        }

        [Fact]
        public void ShareMissingMaterialLocationLookups_OneNativeSearchPerZoneAndFrame()
        {
            using var w = new PluginWorld(world =>
            {
                // Fifty items 0.5 m apart span 24.5 m, so they fall in one zone, as the expected
                // single native search shows.
                for (int i = 0; i < 50; i++) new GameObject("mvw").AddComponent<MaterialVariationWorld>().transform.position = new Vector3(i * 0.5f, 0f, 10f);
            }, ("2. Performance", "PaceMaterialInitialization", "false"));
            w.Frames(310);
            Assert.Contains("phase=material_location_lookup", w.Log);
            // Fifty calls give 1 native search and 49 avoided full scans.
            Assert.Contains("calls=50 avoided_full_scans=49 native_searches=1 native_matches=0", w.Log);
        }

        [Fact]
        public void EnforceNativeLightBudgets_HidesLightsBeyondTheLimitDuringTheMainCameraDraw()
        {
            // The limit is a static field, saved here and restored in finally.
            int limit = LightLod.m_lightLimit;
            bool? duringDraw = null;
            // Runs on each camera's pre-cull, but records only for the main camera, capturing
            // whether the farther torch (lights[1]) is enabled at that moment.
            Camera.CameraCallback probe = c => { if (c == Camera.main) duringDraw = (bool?)lights[1].enabled; };
            try
            {
                // With a limit of 1, the torches at 4 m and 8 m from spawn exceed the budget by
                // one.
                LightLod.m_lightLimit = 1;
                using var w = new PluginWorld(world =>
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var go = new GameObject("torch");
                        go.transform.position = Game.instance.m_spawnPoint + new Vector3(4f + i * 4f, 1f, 0f);
                        lights[i] = go.AddComponent<Light>();
                        go.AddComponent<LightLod>();
                    }
                });
                w.Frames(2);
                // The probe is added after two warm-up frames, so it observes a settled frame.
                Camera.onPreCull += probe;
                w.Frames(1);
                Assert.False(duringDraw);
                // After the frame both lights are enabled again; the farther one is hidden only
                // during the main camera draw.
                Assert.True(lights[1].enabled);
                Assert.True(lights[0].enabled);
                Assert.Contains("phase=native_light_budget_available", w.Log);
            }
            finally { Camera.onPreCull -= probe; LightLod.m_lightLimit = limit; }
        }
        /// <summary>
        /// Static so both the probe and the setup callback can reach the torches without capturing
        /// locals.
        /// </summary>
        static readonly Light[] lights = new Light[2];

        [Fact]
        public void OptimizePaintLifecycle_NothingWithoutPaintYourBuild_UnverifiedBuildStaysNative()
        {
            FreshProcess();
            using (var w = new PluginWorld())
            {
                w.Frames(2);
                // With no PaintYourBuild plugin registered, the bridge is never even logged.
                Assert.DoesNotContain("paint_lifecycle_bridge", w.Log);
            }
            FreshProcess();
            try
            {
                using var w = new PluginWorld(world => Mod<PaintYourBuildMod>(world));
                w.Frames(2);
                Assert.Contains("phase=paint_lifecycle_bridge", w.Log);
                Assert.Contains("enabled=false reason=unverified_build version=1.6.10", w.Log);
                // Across every patched method, no Harmony owner carries the paint lifecycle id, so
                // the unverified version leaves paint entirely native.
                Assert.DoesNotContain("com.lorvofen.instaport.paint_lifecycle", Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
            }
            finally { FreshProcess(); }
        }

        [Fact]
        public void ExtendedBuildingView_OpensReturnWindowAndKeepsGroupedWallsAfterAReturnTrip()
        {
            FreshProcess();
            try
            {
                using var w = new PluginWorld(Base);
                w.Frames(90);
                GameObject cell = Assert.Single(Cells());
                // After this first walk, the player must be past x = 1900.
                w.Walk(new Vector3(0f, 0f, 4f), 1400, 30);
                Assert.True(w.World.Player.transform.position.x > 1900f);
                w.Walk(new Vector3(0f, 0f, 4f), 1400, 30);
                // The 700 frames let the return settle before the last draw-cell report is read.
                w.Frames(700);
                Assert.True(w.World.Player.transform.position.x < 100f);
                // The phase is logged repeatedly, so only its last line is checked.
                string report = w.Log.Split('\n').Last(l => l.Contains("phase=building_draw_cells"));
                Assert.Contains("groups=2 grouped_pieces=12 detached_pieces=0", report);
                Assert.Matches("shell_windows=[1-9]", report);
                // The cell captured before the trip must still exist (Unity bool check) and still
                // be drawn.
                Assert.True(cell && cell.GetComponent<MeshRenderer>().enabled);
            }
            finally { FreshProcess(); }
        }

        [Fact]
        public void ExtendedBuildingView_DrawsCopiesOfAVisitedBuildingLeftUnloadedAfterAReturnTrip()
        {
            FreshProcess();
            try
            {
                ZDO[] walls = null;
                using var w = new PluginWorld(world =>
                {
                    // Three placed ashwood walls (structural, not grouped) 330 m south of the entry, where the player starts.
                    var wall = new GameObject("ashwood_wall");
                    // The prefab is parented under world.Prefabs and registered in m_namedPrefabs
                    // by its stable hash, so ZDOs of that hash can be turned into instances.
                    wall.transform.SetParent(world.Prefabs.transform, false);
                    var view = wall.AddComponent<ZNetView>();
                    view.m_persistent = true;
                    view.m_type = ZDO.ObjectType.Solid;
                    wall.AddComponent<Piece>().m_category = Piece.PieceCategory.BuildingWorkbench;
                    wall.AddComponent<WearNTear>();
                    // A single triangle serves as the wall mesh, with one material on one shader.
                    wall.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 2, 0) }, triangles = new[] { 0, 2, 1 } };
                    wall.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader());
                    ZNetScene.instance.m_namedPrefabs["ashwood_wall".GetStableHashCode()] = wall;
                    walls = Enumerable.Range(0, 3).Select(i =>
                    {
                        // Three walls are placed at x = -4, 0, 4 on z = -330; the spawn at z =
                        // -320 puts them 10 m from the start.
                        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(-4f + i * 4f, 0f, -330f), "ashwood_wall".GetStableHashCode());
                        zdo.Persistent = true;
                        zdo.Type = ZDO.ObjectType.Solid;
                        zdo.Set("creator".GetStableHashCode(), 1L);
                        return zdo;
                    }).ToArray();
                    Game.instance.m_spawnPoint = Program.Ground(0f, -320f);
                });
                w.Frames(120);
                w.Walk(new Vector3(0f, 0f, 20f), 1400);
                Assert.True(w.World.Player.transform.position.x > 1900f);
                w.Walk(new Vector3(0f, 0f, 4f), 1400, 30);
                // Back at the entry, the player turns to look south, towards the building it left.
                w.World.Player.SetLookDir(new Vector3(0f, 0f, -1f));
                w.Frames(700);
                // None of the walls has a live instance, yet the report expects three shell copies
                // drawn.
                Assert.All(walls, z => Assert.Null(ZNetScene.instance.FindInstance(z)));
                string report = w.Log.Split('\n').Last(l => l.Contains("phase=building_draw_cells"));
                Assert.Matches("max_shell_copies=3 .*peak_shell_draws=3", report);
            }
            finally { FreshProcess(); }
        }

        // Copies of one mesh and material share an instanced draw only when they are drawn alike: one that casts no shadow is drawn apart.
        [Fact]
        public void ExtendedBuildingView_GroupsCopiesDrawnAlike_NotThoseThatDifferInShadowCasting()
        {
            var mesh = new Mesh();
            var material = new Material(new Shader()) { enableInstancing = true };
            // ReturnDrawQueue holds static state, so it is reset before use and again afterwards.
            ReturnDrawQueue.Reset();
            ReturnDrawQueue.Begin(8);
            ReturnDrawQueue.Add(new RenderParams(material), mesh, 0, Matrix4x4.identity);
            ReturnDrawQueue.Add(new RenderParams(material), mesh, 0, Matrix4x4.Translate(Vector3.one));
            ReturnDrawQueue.Add(new RenderParams(material) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off }, mesh, 0, Matrix4x4.identity);
            ReturnDrawQueue.Flush();
            // The two copies with default params share one draw, and the shadowless copy takes a
            // second, giving 3 copies in 2 draws.
            Assert.Equal(2, ReturnDrawQueue.Draws);
            Assert.Equal(3, ReturnDrawQueue.Copies);
            ReturnDrawQueue.Reset();
        }
    }
}
