/*
 * Keeps a capped cache of captured mesh draws for building pieces and trees, keyed by ZDOID, so
 * that an object whose scene instance has gone can still be drawn for a short window around a
 * landing point. ObserveCore captures up to six triangle submesh sections per object, evicts the
 * oldest entries when caps are reached, and files each stamp into a 96-unit XZ tile. Removed marks
 * a stamp missing while its ZDO is unchanged; Appeared and Forget drop stamps. Begin opens a
 * 25-second window and swaps in a tile map that Prime may have built earlier. Render walks those
 * tiles nearest first, culls them, rechecks each missing stamp and queues its sections on
 * ReturnDrawQueue under a limit set by frame time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace InstaPort
{
    internal static class BuildingReturnShell
    {
        /// <summary>
        /// One submesh draw: the shared mesh, the submesh index, the world matrix at capture time
        /// and the prepared render parameters.
        /// </summary>
        private sealed class Section
        {
            internal Mesh mesh;
            internal int sub;
            internal Matrix4x4 matrix;
            internal RenderParams draw;
        }
        /// <summary>
        /// The prefab, revision, position and rotation are compared with the ZDO to detect change;
        /// order links every stamp into the oldest-first list, and treeOrder is set only for trees.
        /// </summary>
        private sealed class Stamp
        {
            internal ZDOID id;
            internal int prefab;
            internal uint revision;
            internal Vector3 position;
            internal Quaternion rotation;
            internal Section[] slices;
            internal LinkedListNode<Stamp> order;
            internal LinkedListNode<Stamp> treeOrder;
            internal bool missing;
            internal Tile tile;
            internal Bounds bounds;
        }
        /// <summary>
        /// Bounds only grow as stamps are added and are not shrunk when stamps leave.
        /// </summary>
        private sealed class Tile
        {
            internal long key;
            internal Bounds bounds;
            internal readonly List<Stamp> items = new List<Stamp>();
        }
        /// <summary>
        /// Caches the tiles within reach of a point, nearest first, and rebuilds only when needed.
        /// </summary>
        private sealed class Map
        {
            internal int version = -1;
            internal Vector3 point;
            internal float reach;
            internal readonly List<Tile> tiles = new List<Tile>();
            internal void Index(Vector3 p)
            {
                float r = Plugin.FarBuildingDistance.Value;
                // Rebuild only if tiles were added or dropped, the reach setting changed, or the
                // point moved 6 units or more (36 is 6 squared).
                if (version == tileVersion && reach == r && (p - point).sqrMagnitude < 36f) return;
                point = p; reach = r; version = tileVersion;
                tiles.Clear();
                // SqrDistance is zero when p lies inside a tile's bounds, so a tile containing the
                // point always qualifies.
                foreach (Tile t in tilesByKey.Values) if (t.bounds.SqrDistance(p) <= r * r) tiles.Add(t);
                tiles.Sort(Compare);
            }
            private int Compare(Tile a, Tile b) { return a.bounds.SqrDistance(point).CompareTo(b.bounds.SqrDistance(point)); }
            internal void Clear() { tiles.Clear(); version = -1; }
        }
        /// <summary>
        /// Caps: 2048 pieces plus 384 trees, 4864 sections in total, six sections per object and
        /// 256 draws per frame at most.
        /// </summary>
        private const int Pieces = 2048, Trees = 384, Sections = 4864, PerPiece = 6, MaxDraws = 256;
        private const float Seconds = 25f, TileSide = 96f;
        private static readonly Dictionary<ZDOID, Stamp> stamps = new Dictionary<ZDOID, Stamp>();
        private static readonly LinkedList<Stamp> order = new LinkedList<Stamp>();
        private static readonly List<Section> scratch = new List<Section>(PerPiece);
        private static readonly List<Material> mats = new List<Material>(4);
        private static readonly LinkedList<Stamp> trees = new LinkedList<Stamp>();
        private static readonly Dictionary<long, Tile> tilesByKey = new Dictionary<long, Tile>();
        private static int tileVersion;
        /// <summary>
        /// Prime fills next ahead of time so Begin only swaps it in; both maps compare against
        /// tileVersion to notice tile changes.
        /// </summary>
        private static Map visible = new Map(), next = new Map();
        private static readonly Plane[] planes = new Plane[6];
        /// <summary>
        /// capturedFrame and captures together limit captures to six per frame.
        /// </summary>
        private static int capturedFrame = -1, peakCopies;
        private static Vector3 landing;
        private static float deadline;
        private static bool active;
        private static int missing, sections, captures, submitted, peak, windows;
        /// <summary>
        /// Smoothed frame time in milliseconds, used to pick the draw limit.
        /// </summary>
        private static float frameMs = 16f;
        private static long TileKey(Vector3 p)
        {
            // Floor keeps negative coordinates in their own tile: x = -10 gives tile -1 and x =
            // 100 gives tile 1.
            long tx = (int)Math.Floor(p.x / TileSide), tz = (int)Math.Floor(p.z / TileSide);
            // Casting tz to uint stops a negative z from sign-extending over tx; tx = 1, tz = -1
            // gives 0x00000001FFFFFFFF.
            return (tx << 32) | (uint)(int)tz;
        }
        internal static void Prime(Vector3 point) { if (tilesByKey.Count != 0) next.Index(point); }
        internal static bool Knows(ZDO z) { return z != null && stamps.ContainsKey(z.m_uid); }
        internal static bool HasRecords { get { return stamps.Count != 0; } }
        internal static bool WindowActive { get { return active; } }
        internal static int LastDraws { get { return submitted; } }
        /// <summary>
        /// For example, a smoothed 20 ms frame allows 96 draws, and 30 ms allows 48.
        /// </summary>
        internal static int DrawLimit(float ms) { return ms >= 28f ? 48 : (ms >= 19f ? 96 : MaxDraws); }
        internal static string Stats { get { return " return_stamps=" + stamps.Count + " tree_stamps=" + trees.Count + " max_shell_copies=" + peakCopies + " shell_sections=" + sections + " shell_windows=" + windows + " peak_shell_draws=" + peak; } }
        internal static void Forget(ZDOID id)
        {
            Stamp old; if (!stamps.TryGetValue(id, out old)) return;
            stamps.Remove(id); order.Remove(old.order); if (old.treeOrder != null) trees.Remove(old.treeOrder);
            // Dropping an emptied tile bumps tileVersion so both maps rebuild their tile lists.
            if (old.tile != null) { Tile t = old.tile; t.items.Remove(old); if (t.items.Count == 0) { tilesByKey.Remove(t.key); tileVersion++; } }
            sections -= old.slices.Length; if (old.missing) missing--; old.missing = false;
        }
        internal static void Observe(WearNTear w, ZDO z, List<MeshRenderer> renderers) { ObserveCore(w, w, w.transform, z, renderers); }
        /// <summary>
        /// Trees pass a null WearNTear, which is how ObserveCore tells them from pieces.
        /// </summary>
        internal static void ObserveTree(TreeBase tree, ZDO z, List<MeshRenderer> renderers) { if (!tree) { return; } ObserveCore(tree, null, tree.transform, z, renderers); }
        private static void ObserveCore(Component root, WearNTear w, Transform rootTransform, ZDO z, List<MeshRenderer> renderers)
        {
            bool isTree = w == null;
            if (!Plugin.FarBuildings.Value || !(root) || z == null || renderers.Count == 0 || renderers.Count > 24) return;
            Stamp old;
            if (stamps.TryGetValue(z.m_uid, out old))
            {
                // An unchanged, still-present stamp is kept; any change or a missing flag leads to
                // a fresh capture.
                if (!old.missing && old.prefab == z.GetPrefab() && old.revision == z.DataRevision && old.position == z.GetPosition() && old.rotation == z.GetRotation()) return;
                Forget(z.m_uid);
            }
            if (capturedFrame != Time.frameCount) { capturedFrame = Time.frameCount; captures = 0; }
            // Objects past the per-frame budget are skipped now and captured on a later observe.
            if (captures >= 6) return;
            captures++;
            scratch.Clear();
            foreach (MeshRenderer mr in renderers)
            {
                if (!mr || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                // Snow overlay renderers are left out of the shell.
                if (w != null && (mr == w.m_snow || mr == w.m_snowWorn || mr == w.m_snowBroken)) continue;
                // Renderers that are hidden, statically batched, use extra vertex streams, probe
                // overrides, or a lightmap index from 0 to 65533 are skipped.
                if (mr.forceRenderingOff || mr.isPartOfStaticBatch || mr.additionalVertexStreams || mr.probeAnchor || mr.lightProbeProxyVolumeOverride || mr.lightmapIndex >= 0 && mr.lightmapIndex < 65534 || mr.realtimeLightmapIndex >= 0 && mr.realtimeLightmapIndex < 65534) continue;
                LODGroup lg = mr.GetComponentInParent<LODGroup>();
                if (lg && lg.enabled)
                {
                    if (!lg.transform.IsChildOf(rootTransform)) continue;
                    LOD[] ls = lg.GetLODs(); if (ls.Length == 0) continue;
                    int best = 0;
                    // Pieces keep only renderers in LOD 0; trees take the last LOD that holds any
                    // MeshRenderer, and a group with none rejects the renderer.
                    if (isTree) { best = ls.Length - 1; while (best >= 0 && !Array.Exists(ls[best].renderers, x => x is MeshRenderer)) best--; }
                    if (best < 0 || Array.IndexOf(ls[best].renderers, mr) < 0) continue;
                }
                Mesh mesh = mr.GetComponent<MeshFilter>() ? mr.GetComponent<MeshFilter>().sharedMesh : null;
                // Trees allow up to 6500 vertices and other objects up to 24000.
                if (!mesh || mesh.subMeshCount < 1 || mesh.subMeshCount > 6 || mesh.vertexCount > (isTree ? 6500 : 24000)) continue;
                // Materials must match submeshes one to one so that index sub addresses both.
                mr.GetSharedMaterials(mats); if (mats.Count != mesh.subMeshCount) continue;
                // A non-positive determinant rejects mirrored or collapsed transforms.
                Matrix4x4 m = mr.localToWorldMatrix; if (m.determinant <= 0f) continue;
                bool hasRendererBlock = mr.HasPropertyBlock(); MaterialPropertyBlock rendererBlock = null;
                // The renderer-wide block is read once and dropped when empty.
                if (hasRendererBlock) { rendererBlock = new MaterialPropertyBlock(); mr.GetPropertyBlock(rendererBlock); if (rendererBlock.isEmpty) rendererBlock = null; }
                for (int sub = 0; sub < mats.Count; sub++)
                {
                    Material material = mats[sub];
                    // Only triangle submeshes with a render queue of 2500 or lower are kept.
                    if (!material || !material.shader || material.renderQueue > 2500 || mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                    // A seventh section abandons the whole object; the capture still counts
                    // against this frame's budget.
                    if (scratch.Count >= PerPiece) { scratch.Clear(); return; }
                    MaterialPropertyBlock p = rendererBlock;
                    // A non-empty per-submesh block replaces the renderer-wide one for this
                    // section.
                    if (hasRendererBlock) { MaterialPropertyBlock local = new MaterialPropertyBlock(); mr.GetPropertyBlock(local, sub); if (!local.isEmpty) p = local; }
                    RenderParams draw = new RenderParams(material)
                    {
                        matProps = p, layer = mr.gameObject.layer, renderingLayerMask = mr.renderingLayerMask,
                        worldBounds = mr.bounds, receiveShadows = mr.receiveShadows,
                        shadowCastingMode = ShadowCastingMode.Off,
                        rendererPriority = mr.rendererPriority, lightProbeUsage = mr.lightProbeUsage, reflectionProbeUsage = mr.reflectionProbeUsage
                    };
                    scratch.Add(new Section { mesh = mesh, sub = sub, matrix = m, draw = draw });
                }
            }
            if (scratch.Count == 0) return;
            // At the tree cap, the oldest tree makes room for this one.
            if (isTree && trees.Count >= Trees) Forget(trees.First.Value.id);
            // Evict until the total cap, the piece cap for pieces and the section cap all hold;
            // with 4860 sections and 6 new ones, old stamps go until the sum is at most 4864.
            while (order.Count > 0 && (stamps.Count >= Pieces + Trees || (!isTree && stamps.Count - trees.Count >= Pieces) || sections + scratch.Count > Sections))
            {
                Stamp oldest = order.First.Value;
                // When only pieces are over their cap, the oldest non-tree stamp is evicted so
                // trees are not lost for a piece.
                if (!isTree && stamps.Count - trees.Count >= Pieces) { for (LinkedListNode<Stamp> n = order.First; n != null; n = n.Next) if (n.Value.treeOrder == null) { oldest = n.Value; break; } }
                Forget(oldest.id);
            }
            Stamp s = new Stamp { id = z.m_uid, prefab = z.GetPrefab(), revision = z.DataRevision, position = z.GetPosition(), rotation = z.GetRotation(), slices = scratch.ToArray() };
            s.order = order.AddLast(s);
            if (isTree) s.treeOrder = trees.AddLast(s);
            // Stamp bounds are the union of all section bounds and drive the per-stamp cull in
            // Render.
            s.bounds = s.slices[0].draw.worldBounds;
            for (int i = 1; i < s.slices.Length; i++) s.bounds.Encapsulate(s.slices[i].draw.worldBounds);
            long key = TileKey(s.position); Tile tile;
            // A new tile bumps tileVersion; an existing tile widens its bounds to hold the stamp.
            if (!tilesByKey.TryGetValue(key, out tile)) { tile = new Tile { key = key, bounds = s.bounds }; tilesByKey[key] = tile; tileVersion++; }
            else tile.bounds.Encapsulate(s.bounds);
            s.tile = tile; tile.items.Add(s);
            stamps.Add(s.id, s); sections += s.slices.Length; scratch.Clear();
        }
        internal static void Removed(ZDO z)
        {
            Stamp s; if (z == null || !stamps.TryGetValue(z.m_uid, out s)) return;
            // A changed ZDO means the capture is stale, so it is dropped rather than marked.
            if (z.GetPrefab() != s.prefab || z.GetPosition() != s.position || z.GetRotation() != s.rotation || z.DataRevision != s.revision) { Forget(s.id); return; }
            if (!s.missing) { s.missing = true; missing++; }
        }
        /// <summary>
        /// A missing stamp whose object shows up again is discarded.
        /// </summary>
        internal static void Appeared(ZDO z) { Stamp s; if (z != null && stamps.TryGetValue(z.m_uid, out s) && s.missing) Forget(z.m_uid); }
        internal static void Begin(Vector3 point)
        {
            // Repeated calls within 6 units of the landing while the window runs do not restart
            // it.
            if (active && Time.unscaledTime < deadline && (point - landing).sqrMagnitude < 36f) return;
            landing = point; deadline = Time.unscaledTime + Seconds; active = true; windows++;
            // frameMs restarts from the current frame time, clamped to 1 to 100 ms.
            next.Index(point); Map old = visible; visible = next; next = old; frameMs = Math.Max(1f, Math.Min(100f, Time.unscaledDeltaTime * 1000f));
        }
        internal static void Render(Camera cam, Player player, ZNetScene scene)
        {
            submitted = 0;
            if (!active) return;
            // The window ends on timeout, lost references, entering an interior, or moving beyond
            // 96 units (9216 is 96 squared) from the landing.
            if (Time.unscaledTime >= deadline || !player || !scene || !cam || player.InInterior() || (player.transform.position - landing).sqrMagnitude > 9216f)
            { active = false; visible.Clear(); return; }
            if (missing == 0) return;
            visible.Index(landing);
            float sample = Math.Max(1f, Math.Min(100f, Time.unscaledDeltaTime * 1000f));
            // Rises fast and falls slowly: from 16 ms, a 30 ms sample gives 16 + 14 * 0.35 = 20.9.
            frameMs += (sample - frameMs) * (sample > frameMs ? 0.35f : 0.06f);
            // count bounds in-reach missing stamps visited; cursor bounds those inside the frustum
            // to twelve times the draw limit.
            int frameLimit = DrawLimit(frameMs), cursor = 0, count = 0;
            GeometryUtility.CalculateFrustumPlanes(cam, planes); ReturnDrawQueue.Begin(frameLimit);
            foreach (Tile tile in visible.tiles)
            {
                if (!GeometryUtility.TestPlanesAABB(planes, tile.bounds)) continue;
                foreach (Stamp s in tile.items)
                {
                    if (!s.missing || (s.position - landing).sqrMagnitude > visible.reach * visible.reach) continue;
                    if (++count > Pieces + Trees) break;
                    if (!GeometryUtility.TestPlanesAABB(planes, s.bounds)) continue;
                    if (++cursor > frameLimit * 12) break;
                    if (ReturnDrawQueue.Full) break;
                    ZDO z = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(s.id);
                    if (z != null)
                    {
                        // A changed ZDO or a live scene instance clears the missing flag, so this
                        // stamp is no longer drawn though it stays cached.
                        if (z.GetPrefab() != s.prefab || z.GetPosition() != s.position || z.GetRotation() != s.rotation || z.DataRevision != s.revision || scene.FindInstance(z))
                        { s.missing = false; missing--; continue; }
                    }
                    foreach (Section slice in s.slices)
                    {
                        RenderParams draw = slice.draw;
                        // Each section is culled again against its own bounds before it is queued.
                        if (slice.mesh && draw.material && GeometryUtility.TestPlanesAABB(planes, draw.worldBounds)) { draw.camera = cam; ReturnDrawQueue.Add(draw, slice.mesh, slice.sub, slice.matrix); }
                    }
                }
                if (cursor > frameLimit * 12 || ReturnDrawQueue.Full) break;
                if (count > Pieces + Trees) break;
            }
            ReturnDrawQueue.Flush();
            // Peaks are only raised here and are cleared by Reset.
            submitted = ReturnDrawQueue.Draws; peak = Math.Max(peak, submitted); peakCopies = Math.Max(peakCopies, ReturnDrawQueue.Copies);
        }
        internal static void Reset()
        {
            stamps.Clear(); order.Clear(); trees.Clear(); tilesByKey.Clear(); visible.Clear(); next.Clear(); ReturnDrawQueue.Reset(); mats.Clear(); scratch.Clear();
            active = false; capturedFrame = -1; missing = sections = captures = submitted = peak = windows = peakCopies = 0; tileVersion = 0;
        }
    }
}
