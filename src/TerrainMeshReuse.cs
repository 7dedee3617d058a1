/*
 * Caches, per Heightmap, the inputs that produced its collision and render meshes. When Regenerate
 * runs again on the main thread with identical heights, corner biome colors and transform, and the
 * same meshes are still bound, it skips RebuildCollisionMesh and RebuildRenderMesh. The Begin
 * prefix and End finalizer on Regenerate bracket a Work record held in current. The rebuild
 * prefixes decide whether to skip, and their postfixes record whether the native method ran as
 * decided. End either stores fresh inputs and meshes after a native rebuild, or refreshes the
 * stamp after a full skip, evicting the lowest stamps to stay within both caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort
{
    internal static class TerrainMeshReuse
    {
        /// <summary>
        /// Tile cap, although the sample cap can bind first: at width 128 each tile holds 129*129 =
        /// 16641 heights, so only 18 tiles fit under 300000 (18*16641 = 299538).
        /// </summary>
        internal const int MaximumTiles = 64;
        internal const int MaximumSamples = 300000;
        /// <summary>
        /// Snapshot of the inputs that fed one tile's last native rebuild, plus the mesh, collider
        /// and filter objects it left bound; A to D hold the four corner biome colors, and the
        /// lowest Stamp is evicted first.
        /// </summary>
        internal sealed class Entry
        {
            internal int Width;
            internal float Scale;
            internal float[] Heights;
            internal Vector3 Position;
            internal Vector3 LossyScale;
            internal Quaternion Rotation;
            internal Color32 A;
            internal Color32 B;
            internal Color32 C;
            internal Color32 D;
            internal Mesh Collision;
            internal Mesh Render;
            internal MeshCollider Collider;
            internal MeshFilter Filter;
            internal long Stamp;
        }

        /// <summary>
        /// Per-Regenerate state, passed from Begin to End through Harmony's __state and to the
        /// rebuild prefixes through current; Previous is the enclosing Work, which End restores.
        /// </summary>
        internal sealed class Work
        {
            internal Heightmap Map;
            internal Work Previous;
            internal Entry Inputs;
            internal WorldGenerator World;
            internal ZNetScene Scene;
            /// <summary>
            /// Cleared by any failed check or by a nested Regenerate; once false, Context fails, so
            /// nothing is skipped or stored.
            /// </summary>
            internal bool Valid;
            internal bool CollisionSeen;
            internal bool RenderSeen;
            /// <summary>
            /// True when the native rebuild ran exactly as the prefix decided, and false if another
            /// prefix cancelled a rebuild this code let run.
            /// </summary>
            internal bool CollisionDone;
            internal bool RenderDone;
            internal bool SkipCollision;
            internal bool SkipRender;
        }

        /// <summary>
        /// samples always equals the sum of Heights.Length over these entries; Forget, Clear and
        /// End keep that in step.
        /// </summary>
        private static readonly Dictionary<Heightmap, Entry> entries =
            new Dictionary<Heightmap, Entry>(ReferenceIdentity<Heightmap>.Instance);
        /// <summary>
        /// Bound by InstallKnownLayout; until then installed stays false, so Ready never lets the
        /// hooks read them.
        /// </summary>
        private static AccessTools.FieldRef<Heightmap, List<float>> heights;
        private static AccessTools.FieldRef<Heightmap, BiomeSector[]> biomes;
        private static AccessTools.FieldRef<Heightmap, bool> distant;
        private static AccessTools.FieldRef<Heightmap, Mesh> collision;
        private static AccessTools.FieldRef<Heightmap, Mesh> render;
        private static AccessTools.FieldRef<Heightmap, MeshCollider> collider;
        private static AccessTools.FieldRef<Heightmap, MeshFilter> filter;
        /// <summary>
        /// Methods whose Harmony patch owners Ready checks once per frame.
        /// </summary>
        private static MethodInfo[] guarded;
        private static Work current;
        private static WorldGenerator world;
        private static ZNetScene scene;
        private static bool installed;
        private static bool failed;
        private static bool compatible;
        /// <summary>
        /// Managed id of the installing thread; hooks on any other thread let the native code run.
        /// </summary>
        private static int main;
        private static int guardFrame = -1;
        private static int samples;
        private static int nativePairs;
        private static int reusedPairs;
        private static int rejected;
        /// <summary>
        /// Each store or full reuse takes the next value, so the lowest stamp marks the least
        /// recently used tile.
        /// </summary>
        private static long stamp;
        private static float nextReport;

        internal static int Count { get { return entries.Count; } }
        internal static int Samples { get { return samples; } }

        /// <summary>
        /// Skips batch mode and layouts TerrainMeshContract does not know, logging the reason; the
        /// available event is logged only when InstallKnownLayout got through to installed.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                if (Application.isBatchMode) return;
                string why;
                if (!TerrainMeshContract.Known(typeof(Heightmap), out why))
                {
                    PortalDiagnostics.Event("terrain_mesh_reuse_unavailable", "reason=" + why + " native_meshes=true");
                    return;
                }
                InstallKnownLayout(h);
                if (installed)
                    PortalDiagnostics.Event("terrain_mesh_reuse_available",
                        "validation=verified_methods count=9 compatibility=checked_per_frame");
            }
            catch (Exception e)
            {
                Disable(e);
            }
        }

        /// <summary>
        /// Binds the private-field accessors and patches only if exactly nine guarded methods come
        /// back. Regenerate gets Begin as prefix and End as finalizer, each rebuild method gets a
        /// prefix and a postfix, and OnDestroy drops the tile's entry. This must run on the main
        /// thread, whose id becomes main.
        /// </summary>
        internal static void InstallKnownLayout(Harmony h)
        {
            try
            {
                heights = AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
                biomes = AccessTools.FieldRefAccess<Heightmap, BiomeSector[]>("m_cornerBiomes");
                distant = AccessTools.FieldRefAccess<Heightmap, bool>("m_isDistantLod");
                collision = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
                render = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
                collider = AccessTools.FieldRefAccess<Heightmap, MeshCollider>("m_collider");
                filter = AccessTools.FieldRefAccess<Heightmap, MeshFilter>("m_meshFilter");
                guarded = TerrainMeshContract.Methods(typeof(Heightmap));
                // Returning here leaves installed false, so every later Ready call fails.
                if (guarded.Length != 9) return;
                h.Patch(AccessTools.Method(typeof(Heightmap), "Regenerate"), Hook("Begin"), null, null, Hook("End"), null);
                h.Patch(AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh"), Hook("Collision"), Hook("CollisionDone"), null, null, null);
                h.Patch(AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh"), Hook("Render"), Hook("RenderDone"), null, null, null);
                h.Patch(AccessTools.Method(typeof(Heightmap), "OnDestroy"), Hook("Forget"));
                main = Thread.CurrentThread.ManagedThreadId;
                installed = true;
            }
            catch (Exception e)
            {
                Disable(e);
            }
        }

        private static HarmonyMethod Hook(string method)
        {
            return new HarmonyMethod(typeof(TerrainMeshReuse), method);
        }

        /// <summary>
        /// Gate for starting a cacheable Regenerate. A new world or scene instance clears all
        /// entries, because the cached meshes belong to the old one. Once per frame it requires
        /// each guarded method to be unpatched or patched only by ids accepted by TrustedOwner; any
        /// other owner clears the cache and keeps compatible false until a later frame passes.
        /// </summary>
        private static bool Ready()
        {
            if (!installed || failed || Thread.CurrentThread.ManagedThreadId != main ||
                Plugin.Instance?.Running != true || Plugin.ReuseGroundMeshes?.Value != true ||
                Application.isBatchMode || ZNetScene.instance == null ||
                WorldGenerator.instance == null) return false;
            if (world != WorldGenerator.instance || scene != ZNetScene.instance)
            {
                Clear();
                world = WorldGenerator.instance;
                scene = ZNetScene.instance;
                guardFrame = -1;
            }
            if (guardFrame != Time.frameCount)
            {
                guardFrame = Time.frameCount;
                compatible = guarded.All(m =>
                {
                    var p = Harmony.GetPatchInfo(m);
                    return p == null || p.Owners.All(TrustedOwner);
                });
                if (!compatible) Clear();
            }
            return compatible;
        }

        /// <summary>
        /// Exact match against a fixed list of Harmony ids; any other id makes Ready report
        /// incompatibility.
        /// </summary>
        private static bool TrustedOwner(string id)
        {
            return id == "com.lorvofen.instaport" || id == "com.lorvofen.instaport.detail" ||
                   id == "com.lorvofen.instaport.timings" ||
                   id == "com.lorvofen.instaport.activation_diagnostics" ||
                   id == "com.lorvofen.instaport.scripts";
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// Repeats the checks Ready made at Begin, and also requires world and scene to be the same
        /// instances captured then.
        /// </summary>
        private static bool Context(Work w)
        {
            return w.Valid && !failed && Plugin.Instance?.Running == true &&
                   Plugin.ReuseGroundMeshes?.Value == true && !Application.isBatchMode &&
                   Thread.CurrentThread.ManagedThreadId == main && w.World == WorldGenerator.instance &&
                   w.Scene == ZNetScene.instance;
        }

        /// <summary>
        /// Accepts only a non-LOD tile with width 1 to 128, a positive finite scale, exactly
        /// (width+1)^2 heights (1089 for width 32), four corner biomes and a finite transform.
        /// </summary>
        private static bool Shape(Heightmap map)
        {
            if (map == null || distant(map) || map.m_width < 1 || map.m_width > 128 ||
                !(map.m_scale > 0) || !Finite(map.m_scale) || heights(map) == null ||
                heights(map).Count != (map.m_width + 1) * (map.m_width + 1) ||
                biomes(map) == null || biomes(map).Length != 4) return false;
            var p = map.transform.position;
            var s = map.transform.lossyScale;
            var q = map.transform.rotation;
            return Finite(p.x) && Finite(p.y) && Finite(p.z) && Finite(s.x) && Finite(s.y) && Finite(s.z)
                && Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w);
        }

        private static bool Same(Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        /// <summary>
        /// Uses exact equality with no tolerance: any changed height, scale, transform component or
        /// corner color fails, and so does a non-finite current height. Biomes are compared through
        /// their colors.
        /// </summary>
        private static bool Matches(Entry e, Heightmap map)
        {
            if (!Shape(map) || e.Width != map.m_width || e.Scale != map.m_scale ||
                !e.Position.Equals(map.transform.position) || !e.Rotation.Equals(map.transform.rotation) ||
                !e.LossyScale.Equals(map.transform.lossyScale) || e.Heights.Length != heights(map).Count) return false;
            var h = heights(map);
            for (int i = 0; i < e.Heights.Length; i++)
                if (!Finite(h[i]) || e.Heights[i] != h[i]) return false;
            var b = biomes(map);
            return Same(e.A, Heightmap.GetBiomeColor(b[0])) && Same(e.B, Heightmap.GetBiomeColor(b[1])) &&
                   Same(e.C, Heightmap.GetBiomeColor(b[2])) && Same(e.D, Heightmap.GetBiomeColor(b[3]));
        }

        /// <summary>
        /// Copies the heights into a new array, so later edits to the tile's list leave the
        /// snapshot unchanged; any NaN or infinite height returns null, and the Work is then
        /// rejected.
        /// </summary>
        private static Entry Capture(Heightmap map)
        {
            var b = biomes(map); var h = heights(map);
            for (int i = 0; i < h.Count; i++) if (!Finite(h[i])) return null;
            return new Entry
            {
                Width = map.m_width, Scale = map.m_scale, Heights = h.ToArray(),
                Position = map.transform.position, Rotation = map.transform.rotation,
                LossyScale = map.transform.lossyScale,
                A = Heightmap.GetBiomeColor(b[0]), B = Heightmap.GetBiomeColor(b[1]),
                C = Heightmap.GetBiomeColor(b[2]), D = Heightmap.GetBiomeColor(b[3])
            };
        }

        /// <summary>
        /// A width-w tile mesh has one triangle submesh with (w+1)^2 vertices and w*w*6 indices,
        /// e.g. 4225 and 24576 for width 64.
        /// </summary>
        private static bool MeshShape(Mesh m, int width)
        {
            return m != null && m.vertexCount == (width + 1) * (width + 1) &&
                   m.subMeshCount == 1 && m.GetIndexCount(0) == width * width * 6 &&
                   m.GetTopology(0) == MeshTopology.Triangles;
        }

        /// <summary>
        /// Requires the tile to still hold the same mesh, collider and filter objects recorded in
        /// the entry, with the collider and filter showing those meshes, and both meshes keeping
        /// the expected size.
        /// </summary>
        private static bool Bindings(Entry e, Heightmap map)
        {
            return e.Collision != null && e.Render != null && e.Collider != null && e.Filter != null &&
                   e.Collision == collision(map) && e.Render == render(map) &&
                   e.Collider == collider(map) && e.Filter == filter(map) &&
                   e.Collider.sharedMesh == e.Collision && e.Filter.sharedMesh == e.Render &&
                   MeshShape(e.Collision, e.Width) && MeshShape(e.Render, e.Width);
        }

        /// <summary>
        /// A nested Regenerate invalidates the outer Work and is never valid itself, because
        /// Previous is set. World and scene are captured even when the Work is invalid, so Context
        /// can compare against them.
        /// </summary>
        internal static void Begin(Heightmap __instance, out Work __state)
        {
            __state = new Work { Map = __instance, Previous = current };
            if (current != null) current.Valid = false;
            current = __state;
            try
            {
                __state.Valid = __state.Previous == null && Ready();
                __state.World = world;
                __state.Scene = scene;
            }
            catch (Exception e) { Disable(e); }
        }

        /// <summary>
        /// Returning false skips the native rebuild. A foreign Work, a second call within one
        /// Regenerate, or a bad shape drops the entry and runs the native code. A matching entry
        /// with intact bindings is reused; otherwise the inputs are captured now, before the
        /// rebuild, so End can pair them with the meshes it builds.
        /// </summary>
        internal static bool Collision(Heightmap __instance, out bool __state)
        {
            __state = false;
            try
            {
                var w = current;
                if (w == null || w.Map != __instance || !Context(w) || w.CollisionSeen || !Shape(__instance))
                {
                    if (w != null) w.Valid = false;
                    Forget(__instance); return true;
                }
                w.CollisionSeen = true;
                Entry e;
                if (entries.TryGetValue(__instance, out e) && Matches(e, __instance) && Bindings(e, __instance))
                {
                    w.Inputs = e; w.SkipCollision = __state = true; return false;
                }
                w.Inputs = Capture(__instance);
                if (w.Inputs == null) w.Valid = false;
                return true;
            }
            catch (Exception e) { Disable(e); return true; }
        }

        /// <summary>
        /// __state is whether the prefix asked to skip; __runOriginal is whether the native method
        /// actually ran.
        /// </summary>
        internal static void CollisionDone(Heightmap __instance, bool __state, bool __runOriginal)
        {
            var w = current; if (w != null && w.Map == __instance) w.CollisionDone = __state ? !__runOriginal : __runOriginal;
        }

        /// <summary>
        /// Render may be skipped only when collision was skipped in this same call and the inputs
        /// and bindings still match. Reaching here without a confirmed collision step invalidates
        /// the Work.
        /// </summary>
        internal static bool Render(Heightmap __instance, out bool __state)
        {
            __state = false;
            try
            {
                var w = current;
                if (w == null || w.Map != __instance || !Context(w) || w.RenderSeen || !w.CollisionDone)
                {
                    if (w != null) w.Valid = false;
                    Forget(__instance); return true;
                }
                w.RenderSeen = true;
                if (w.SkipCollision && Matches(w.Inputs, __instance) && Bindings(w.Inputs, __instance))
                {
                    w.SkipRender = __state = true; return false;
                }
                return true;
            }
            catch (Exception e) { Disable(e); return true; }
        }

        internal static void RenderDone(Heightmap __instance, bool __state, bool __runOriginal)
        {
            var w = current; if (w != null && w.Map == __instance) w.RenderDone = __state ? !__runOriginal : __runOriginal;
        }

        /// <summary>
        /// Returns the incoming exception unchanged, so Harmony rethrows it. An exception, a broken
        /// context, an unconfirmed rebuild step, a nested Work or inputs changed since capture each
        /// drop the entry and count a rejection.
        /// </summary>
        internal static Exception End(Heightmap __instance, Work __state, Exception __exception)
        {
            if (__state == null) return __exception;
            try
            {
                var w = __state;
                if (__exception != null || !Context(w) || !w.CollisionDone || !w.RenderDone ||
                    w.Inputs == null || !Ready() || w != current || !Matches(w.Inputs, __instance))
                {
                    Forget(__instance); rejected++; return __exception;
                }
                var e = w.Inputs;
                // After two native rebuilds the entry is a fresh capture, so it takes the objects
                // just built.
                if (!w.SkipCollision && !w.SkipRender)
                {
                    e.Collision = collision(__instance); e.Render = render(__instance);
                    e.Collider = collider(__instance); e.Filter = filter(__instance);
                }
                if (!Bindings(e, __instance)) { Forget(__instance); rejected++; return __exception; }
                // Full reuse: the stored entry stays, and a new stamp marks it recently used.
                if (w.SkipCollision && w.SkipRender)
                {
                    e.Stamp = ++stamp; reusedPairs++; return __exception;
                }
                // For a native or mixed rebuild, removing the old entry first takes its samples
                // out of the total before the capacity loop.
                Forget(__instance);
                // Evicts the lowest stamp until both caps hold; with 18 width-128 tiles stored
                // (299538 samples), one more would exceed 300000, so the oldest goes first.
                while (entries.Count >= MaximumTiles || samples + e.Heights.Length > MaximumSamples)
                {
                    Heightmap oldest = null; long score = long.MaxValue;
                    foreach (var v in entries) if (v.Value.Stamp < score) { oldest = v.Key; score = v.Value.Stamp; }
                    // If nothing is left to evict, the entry is not stored.
                    if (oldest == null) return __exception;
                    Forget(oldest);
                }
                e.Stamp = ++stamp;
                entries[__instance] = e;
                samples += e.Heights.Length;
                nativePairs++;
            }
            catch (Exception e) { Disable(e); }
            finally { current = __state.Previous; }
            return __exception;
        }

        /// <summary>
        /// Also runs as the OnDestroy prefix; a null or unknown map changes nothing.
        /// </summary>
        internal static void Forget(Heightmap __instance)
        {
            Entry e;
            if (__instance != null && entries.TryGetValue(__instance, out e))
            {
                entries.Remove(__instance);
                samples -= e.Heights.Length;
            }
        }

        private static void Clear()
        {
            entries.Clear(); samples = 0;
        }

        /// <summary>
        /// Sets failed, which nothing here clears, so every later hook lets the native code run;
        /// errors from the diagnostics call are swallowed.
        /// </summary>
        private static void Disable(Exception e)
        {
            failed = true; Clear();
            if (current != null) current.Valid = false;
            try { PortalDiagnostics.Event("terrain_mesh_reuse_unavailable", "reason=" + e.GetType().Name + " native_meshes=true"); }
            catch (Exception) { }
        }

        /// <summary>
        /// Leaves failed and installed as they are; compatible false with guardFrame -1 makes the
        /// next Ready call redo the owner check.
        /// </summary>
        internal static void Reset()
        {
            Clear(); world = null; scene = null; guardFrame = -1; compatible = false;
            stamp = 0; rejected = reusedPairs = nativePairs = 0; nextReport = 0;
            if (current != null) current.Valid = false;
        }

        /// <summary>
        /// Resets everything when the scene, the world or either setting is gone. Otherwise, with
        /// timings on, it logs at most once every 5 seconds of unscaled time and then zeroes only
        /// the per-interval counters.
        /// </summary>
        internal static void Report()
        {
            if (ZNetScene.instance == null || WorldGenerator.instance == null ||
                Plugin.ReuseGroundMeshes?.Value != true || Plugin.Instance?.Running != true) { Reset(); return; }
            if (Plugin.Timings?.Value != true || Time.unscaledTime < nextReport) return;
            nextReport = Time.unscaledTime + 5f;
            PortalDiagnostics.Event("terrain_mesh_reuse",
                "tracked_tiles=" + entries.Count + " samples=" + samples +
                " native_pairs=" + nativePairs + " reused_pairs=" + reusedPairs +
                " rejected=" + rejected + " installed=" + installed + " compatible=" + compatible +
                " failed=" + failed + " native_paint_and_support=true");
            rejected = reusedPairs = nativePairs = 0;
        }
    }
}
