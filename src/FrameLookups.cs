/*
 * Installs, once per session and only after the scene and the local player exist, up to three
 * optional Harmony patch groups that let repeated lookups inside one frame reuse a value. The
 * terrain group hands two HeightmapBuilder methods to TerrainTileMemo. The grass group rewrites
 * InstanceRenderer.CustomUpdate so its camera and camera position come through MainCamera and Eye,
 * which cache while the batch prefix holds grassScope open. The mist group sends transform reads
 * in the mister and demister checks to MistPosition, which caches per component for the span of
 * ParticleMist.Update. A group is skipped when a target is missing or carries foreign patches, a
 * failing group unpatches only itself, and Stop undoes everything.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace InstaPort {
    internal static class FrameLookups {
        /// <summary>
        /// One Harmony instance per group, so each group can be removed on its own without touching
        /// the others.
        /// </summary>
        private static Harmony terrain, grass, mist;
        /// <summary>
        /// installed makes Tick run its body only once until Stop; the two scope flags are true
        /// only between the matching Enter prefix and Exit finalizer.
        /// </summary>
        private static bool installed, grassScope, mistScope;
        /// <summary>
        /// cam and eye are valid only while gotCam and gotEye are set; both flags are cleared on
        /// every batch entry and exit.
        /// </summary>
        private static Camera cam;
        private static Vector3 eye;
        private static bool gotCam, gotEye;
        /// <summary>
        /// Per-component positions for one mist update; MistPosition stops adding after 128
        /// entries.
        /// </summary>
        private static readonly Dictionary<Component, Vector3> positions = new Dictionary<Component, Vector3>(Core.ReferenceIdentity<Component>.Instance);
        /// <summary>
        /// Every group id is this prefix plus a suffix, and all of them start with the dotted base
        /// id, so Contested counts the module's own patches as not foreign.
        /// </summary>
        private static readonly string own = "com.lorvofen.instaport.localframe.";
        private static HarmonyMethod Hook(string n) { return new HarmonyMethod(typeof(FrameLookups), n); }
        private static HarmonyMethod Tile(string n) { return new HarmonyMethod(typeof(TerrainTileMemo), n); }

        /// <summary>
        /// Returns true when any target failed to resolve (null) or has a prefix, transpiler or
        /// postfix whose owner is neither the base id nor starts with it plus a dot; finalizers are
        /// not examined. For example, a method patched only by the terrain group gives false.
        /// </summary>
        private static bool Contested(params MethodInfo[] methods) {
            foreach (MethodInfo m in methods) {
                if (m == null) return true;
                var patches = Harmony.GetPatchInfo(m);
                if (patches != null && patches.Prefixes.Concat(patches.Transpilers).Concat(patches.Postfixes).Any(x => x.owner != "com.lorvofen.instaport" && !(x.owner ?? "").StartsWith("com.lorvofen.instaport.", StringComparison.Ordinal))) return true;
            }
            return false;
        }

        /// <summary>
        /// Called repeatedly; installed is set before any check, so an early return or a failure
        /// further down is not retried until Stop.
        /// </summary>
        internal static void Tick() {
            if (installed) return;
            if (!ZNetScene.instance || !Player.m_localPlayer) return;
            installed = true;
            // With that plugin id loaded, none of the three groups is installed, grass and mist
            // included, and installed stays true.
            if (Chainloader.PluginInfos.ContainsKey("ru.ivest.steadyframe")) {
                Plugin.Log.LogInfo("SteadyFrame detected; it owns terrain memo and vegetation lookups.");
                return;
            }
            try {
                var request = AccessTools.Method(typeof(HeightmapBuilder), "RequestTerrainSync");
                var ready = AccessTools.Method(typeof(HeightmapBuilder), "IsTerrainReady");
                var ensure = AccessTools.Method(typeof(HeightmapBuilder), "RequestTerrain");
                var build = AccessTools.Method(typeof(HeightmapBuilder), "Build");
                // Every overload with one of the three names counts toward the three-method
                // minimum checked below.
                var biome = typeof(WorldGenerator).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)
                    .Where(m => m.Name == "GetBiomeHeight" || m.Name == "GetBiome" || m.Name == "GetBiomeSector").ToArray();
                // ensure, build and the biome methods are only checked for foreign patches; just
                // request and ready get patched.
                if (Plugin.TerrainMemo.Value && TerrainTileMemo.LayoutKnown() && !Contested(request, ready, ensure, build) && biome.Length >= 3 && !Contested(biome)) {
                    terrain = new Harmony(own + "terrain");
                    terrain.Patch(request, prefix: Tile("ReadSync"), postfix: Tile("Stored"));
                    terrain.Patch(ready, prefix: Tile("Ready"));
                    TerrainTileMemo.Enable();
                }
            } catch (Exception ex) { terrain?.UnpatchSelf(); terrain = null; TerrainTileMemo.Stop(); Plugin.Log.LogWarning("Terrain reuse unavailable: " + ex.Message); }
            try {
                var cameraOwner = AccessTools.Method(typeof(InstanceRenderer), "CustomUpdate");
                // The overload is chosen by exact parameter list; its third parameter, the string,
                // is what EnterBatch reads as __2 to recognise the renderer batch.
                var batch = AccessTools.Method(typeof(MonoUpdatersExtra), "CustomUpdate", new Type[] { typeof(List<IMonoUpdater>), typeof(List<IMonoUpdater>), typeof(string), typeof(float), typeof(float) });
                if (Plugin.GrassLookups.Value && !Contested(cameraOwner, batch)) {
                    grass = new Harmony(own + "grass");
                    grass.Patch(cameraOwner, transpiler: Hook("GrassIL"));
                    // Arguments are prefix, postfix, transpiler, finalizer; ExitBatch runs as a
                    // finalizer, so the saved scope is restored even when the batch throws.
                    grass.Patch(batch, Hook("EnterBatch"), null, null, Hook("ExitBatch"), null);
                }
            } catch (Exception ex) { grass?.UnpatchSelf(); grass = null; Plugin.Log.LogWarning("Grass lookup reuse unavailable: " + ex.Message); }
            try {
                var owner = AccessTools.Method(typeof(ParticleMist), "Update");
                var mister = AccessTools.Method(typeof(Mister), "IsInsideOtherMister");
                var demister = AccessTools.Method(typeof(ParticleMist), "IsInsideOtherDemister");
                // Emit and MisterEmit are only checked for foreign patches, never patched.
                var targets = new MethodInfo[] { owner, mister, demister, AccessTools.Method(typeof(ParticleMist), "Emit"), AccessTools.Method(typeof(ParticleMist), "MisterEmit") };
                if (Plugin.MistLookups.Value && !Contested(targets)) {
                    mist = new Harmony(own + "mist");
                    mist.Patch(mister, transpiler: Hook("MistIL"));
                    mist.Patch(demister, transpiler: Hook("MistIL"));
                    // EnterMist and ExitMist bracket each Update, so cached positions never
                    // outlive one call.
                    mist.Patch(owner, Hook("EnterMist"), null, null, Hook("ExitMist"), null);
                }
            } catch (Exception ex) { mist?.UnpatchSelf(); mist = null; Plugin.Log.LogWarning("Mist lookup reuse unavailable: " + ex.Message); }
            Plugin.Log.LogInfo("Optional performance modules: generated terrain=" + (terrain != null) + " grass lookups=" + (grass != null) + " mist lookups=" + (mist != null) + ".");
        }

        internal static void Stop() {
            TerrainTileMemo.Stop(); terrain?.UnpatchSelf(); grass?.UnpatchSelf(); mist?.UnpatchSelf();
            // Clearing installed lets the next Tick install again from scratch.
            mist = grass = terrain = null; cam = null; gotEye = gotCam = installed = mistScope = grassScope = false; positions.Clear();
        }

        /// <summary>
        /// __state saves the previous scope so nested batches restore it on exit; only the batch
        /// named for InstanceRenderer turns caching on, and the caches are dropped so each batch
        /// reads the camera afresh.
        /// </summary>
        private static void EnterBatch(string __2, out bool __state) { __state = grassScope; grassScope = Plugin.GrassLookups.Value && __2 == "MonoUpdaters.Update.InstanceRenderer"; gotCam = gotEye = false; }
        private static void ExitBatch(bool __state) { grassScope = __state; gotCam = gotEye = false; cam = null; }
        /// <summary>
        /// Inside the scope the first result is cached, including a null, and returned for the rest
        /// of the batch.
        /// </summary>
        private static Camera MainCamera() { if (!grassScope) return Utils.GetMainCamera(); if (!gotCam) { cam = Utils.GetMainCamera(); gotCam = true; } return cam; }
        /// <summary>
        /// The object casts compare references, skipping UnityEngine.Object's overloaded equality;
        /// only the camera MainCamera cached gets its position cached, and any other camera is read
        /// directly.
        /// </summary>
        private static Vector3 Eye(Camera c) { if (!grassScope || (object)c != (object)cam) return c.transform.position; if (!gotEye) { eye = c.transform.position; gotEye = true; } return eye; }
        private static void EnterMist(out bool __state) { __state = mistScope; mistScope = Plugin.MistLookups.Value; positions.Clear(); }
        private static void ExitMist(bool __state) { positions.Clear(); mistScope = __state; }
        /// <summary>
        /// The first read of each component is stored; once 128 are stored, further components are
        /// read fresh on every call.
        /// </summary>
        private static Vector3 MistPosition(Component c) { if (!mistScope) return c.transform.position; Vector3 v; if (positions.TryGetValue(c, out v)) return v; v = c.transform.position; if (positions.Count < 128) positions.Add(c, v); return v; }

        /// <summary>
        /// Matches by the exact declaring type and name, so a call bound to a method declared on
        /// another type does not match.
        /// </summary>
        private static bool IsCall(CodeInstruction c, Type t, string name) { return (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && c.operand is MethodInfo m && m.DeclaringType == t && m.Name == name; }
        /// <summary>
        /// The position call must carry no label or exception block, because Replace and Nop erase
        /// it and a branch or handler pointing at it would break.
        /// </summary>
        private static bool Pose(List<CodeInstruction> list, int i) { return IsCall(list[i], typeof(Component), "get_transform") && IsCall(list[i + 1], typeof(Transform), "get_position") && list[i + 1].labels.Count == 0 && list[i + 1].blocks.Count == 0; }
        private static void Replace(CodeInstruction c, MethodInfo m) { c.opcode = OpCodes.Call; c.operand = m; }
        private static void Nop(CodeInstruction c) { c.opcode = OpCodes.Nop; c.operand = null; }

        private static IEnumerable<CodeInstruction> GrassIL(IEnumerable<CodeInstruction> src) {
            List<CodeInstruction> il = src.ToList();
            // InstanceRenderer captures a frame-constant camera once, then re-reads its transform for each batch.
            CodeInstruction[] cameras = il.Where(i => IsCall(i, typeof(Utils), "GetMainCamera")).ToArray();
            List<int> poses = new List<int>();
            // Starting at 1 keeps j - 1 valid, and j + 1 < Count keeps Pose's second index in
            // range; only reads off local 0, the cached camera, are collected.
            for (int j = 1; j + 1 < il.Count; j++) if (il[j - 1].opcode == OpCodes.Ldloc_0 && Pose(il, j)) poses.Add(j);
            // The body must open with GetMainCamera stored straight into local 0 and read its
            // position exactly twice; anything else throws, which fails the Patch call so Tick's
            // catch removes the grass group.
            if (cameras.Length != 1 || poses.Count != 2 || il.Count < 2 || cameras[0] != il[0] || il[1].opcode != OpCodes.Stloc_0) throw new InvalidOperationException("Native grass camera signature changed");
            Replace(cameras[0], AccessTools.Method(typeof(FrameLookups), "MainCamera"));
            MethodInfo eye = AccessTools.Method(typeof(FrameLookups), "Eye");
            // Eye takes the camera already on the stack and pushes a Vector3, so ldloc.0; call
            // Eye; nop leaves the stack exactly as the two original calls did.
            foreach (int p in poses) { Replace(il[p], eye); Nop(il[p + 1]); }
            return il;
        }

        /// <summary>
        /// __originalMethod tells the two patched checks apart: the Mister one must show two
        /// position reads, the other one.
        /// </summary>
        private static IEnumerable<CodeInstruction> MistIL(IEnumerable<CodeInstruction> src, MethodBase __originalMethod) {
            List<CodeInstruction> il = src.ToList();
            // The mister check reads two transform positions; the demister check reads one.
            List<int> poses = new List<int>();
            for (int i = 0; i + 1 < il.Count; i++) if (Pose(il, i)) poses.Add(i);
            if (poses.Count != (__originalMethod.DeclaringType == typeof(Mister) ? 2 : 1)) throw new InvalidOperationException("Native mist lookup signature changed");
            MethodInfo position = AccessTools.Method(typeof(FrameLookups), "MistPosition");
            // MistPosition consumes the component and pushes its position, so the following
            // get_position becomes a nop.
            foreach (int p in poses) { Replace(il[p], position); Nop(il[p + 1]); }
            return il;
        }
    }
}
