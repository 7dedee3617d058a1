// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

// Heights and biomes are plain deterministic functions of the world position and seed.
public class WorldGenerator
{
    private const float c_meadowsRadius = 1500f, c_forestRadius = 3500f, c_ashlandsEdge = -6000f, c_deepnorthEdge = 6000f;
    private static WorldGenerator m_instance;
    private readonly BiomeSector[] m_sectors = new BiomeSector[5];
    private readonly BiomeSector[] m_plainSectors = new BiomeSector[5];
    private readonly float m_offsetX, m_offsetZ;

    public static WorldGenerator instance => m_instance;

    public WorldGenerator(int seed)
    {
        var random = new System.Random(seed);
        m_offsetX = (float)random.NextDouble() * 10000f;
        m_offsetZ = (float)random.NextDouble() * 10000f;
        for (int i = 0; i < m_sectors.Length; i++) { m_sectors[i] = new BiomeSector(i); m_plainSectors[i] = new BiomeSector(i); }
    }

    public static void Initialize(int seed) { m_instance = new WorldGenerator(seed); }

    /// <summary>
    /// The ashlands and deep north here are straight bands beyond z = -6000 and z = 6000. Valheim
    /// bounds them by distance from offset centres, with an angle-based wobble.
    /// </summary>
    public static bool IsAshlands(float x, float z) { return z < c_ashlandsEdge; }
    public static bool IsDeepnorth(float x, float z) { return z > c_deepnorthEdge; }

    public BiomeSector GetBiome(float wx, float wz) { return m_sectors[BiomeIndex(wx, wz)]; }

    // The alt-free sector carries no alternative biomes.
    public BiomeSector GetBiomeSector(Vector3 point, bool ignoreAltBiomes)
    {
        int index = BiomeIndex(point.x, point.z);
        return ignoreAltBiomes ? m_plainSectors[index] : m_sectors[index];
    }

    public float GetBiomeHeight(float wx, float wz)
    {
        // Height follows the same sine pattern in every biome, ranging from 26 to 34, with a phase
        // offset drawn from the seed. Valheim's generator shapes height per biome from noise.
        return 30f + 4f * Mathf.Sin((wx + m_offsetX) * 0.01f) * Mathf.Cos((wz + m_offsetZ) * 0.012f);
    }

    private static int BiomeIndex(float wx, float wz)
    {
        if (IsAshlands(wx, wz)) return 3;
        if (IsDeepnorth(wx, wz)) return 4;
        float distance = Mathf.Sqrt(wx * wx + wz * wz);
        return distance < c_meadowsRadius ? 0 : distance < c_forestRadius ? 1 : 2;
    }
}

public class BiomeSector
{
    public readonly List<AltBiome> AltBiomes = new List<AltBiome>();
    internal readonly int m_index;

    internal BiomeSector(int index) { m_index = index; }
}

public struct SimulationDistance
{
    public readonly int NearSimulationDistance;
    public readonly int TotalSimulationDistance;
    public readonly bool IsClassic;

    public SimulationDistance(int nearSimulationDistance, int distantSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        TotalSimulationDistance = nearSimulationDistance + distantSimulationDistance;
        IsClassic = isClassic;
    }
}

// One worker thread builds queued tiles; a synchronous request builds on the caller's thread.
public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public bool m_menu;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights;
        public Color[] m_baseMask;
        public BiomeSector[] m_cornerBiomes;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }
    }

    private const int c_maxReady = 16;
    private static HeightmapBuilder m_instance;
    private readonly List<HMBuildData> m_toBuild = new List<HMBuildData>();
    private readonly List<HMBuildData> m_ready = new List<HMBuildData>();
    private readonly object m_lock = new object();
    private readonly Thread m_builder;
    private bool m_stop;

    public static HeightmapBuilder instance
    {
        get { if (m_instance == null) m_instance = new HeightmapBuilder(); return m_instance; }
    }

    private HeightmapBuilder()
    {
        m_builder = new Thread(BuildThread) { IsBackground = true, Name = "HeightmapBuilder" };
        m_builder.Start();
    }

    // Sleeps 10 ms between tiles and while idle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildThread()
    {
        while (!m_stop)
        {
            HMBuildData data = null;
            lock (m_lock)
            {
                if (m_toBuild.Count > 0) { data = m_toBuild[0]; m_toBuild.RemoveAt(0); }
            }
            if (data != null)
            {
                Build(data);
                lock (m_lock)
                {
                    m_ready.Add(data);
                    if (m_ready.Count > c_maxReady) m_ready.RemoveAt(0);
                }
            }
            Thread.Sleep(10);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            HMBuildData ready = Find(m_ready, center, width, scale, distantLod, worldGen);
            if (ready != null) { m_ready.Remove(ready); return ready; }
            HMBuildData queued = Find(m_toBuild, center, width, scale, distantLod, worldGen);
            if (queued != null) m_toBuild.Remove(queued);
        }
        var data = new HMBuildData(center, width, scale, distantLod, worldGen);
        Build(data);
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            if (Find(m_ready, center, width, scale, distantLod, worldGen) != null) return true;
        }
        RequestTerrain(center, width, scale, distantLod, worldGen);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestTerrain(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            if (Find(m_ready, center, width, scale, distantLod, worldGen) != null || Find(m_toBuild, center, width, scale, distantLod, worldGen) != null) return;
            m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
        }
    }

    // Fills (width + 1)^2 heights and biome masks and the four corner biomes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Build(HMBuildData data)
    {
        int count = data.m_width + 1;
        float half = data.m_width * data.m_scale * 0.5f;
        WorldGenerator world = data.m_worldGen;
        data.m_baseHeights = new List<float>(count * count);
        data.m_baseMask = new Color[count * count];
        for (int z = 0; z < count; z++)
            for (int x = 0; x < count; x++)
            {
                float wx = data.m_center.x - half + x * data.m_scale, wz = data.m_center.z - half + z * data.m_scale;
                data.m_baseHeights.Add(world != null ? world.GetBiomeHeight(wx, wz) : 0f);
                data.m_baseMask[z * count + x] = Heightmap.GetBiomeColor(world?.GetBiome(wx, wz));
            }
        data.m_cornerBiomes = new BiomeSector[4];
        if (world == null) return;
        data.m_cornerBiomes[0] = world.GetBiome(data.m_center.x - half, data.m_center.z - half);
        data.m_cornerBiomes[1] = world.GetBiome(data.m_center.x + half, data.m_center.z - half);
        data.m_cornerBiomes[2] = world.GetBiome(data.m_center.x - half, data.m_center.z + half);
        data.m_cornerBiomes[3] = world.GetBiome(data.m_center.x + half, data.m_center.z + half);
    }

    private static HMBuildData Find(List<HMBuildData> list, Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        foreach (HMBuildData data in list)
            if (data.m_center.Equals(center) && data.m_width == width && data.m_scale == scale && data.m_distantLod == distantLod && data.m_worldGen == worldGen) return data;
        return null;
    }
}

// A square terrain tile of (m_width + 1)^2 world heights, centred on its transform.
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private static readonly List<TerrainModifier> s_tempModifiers = new List<TerrainModifier>();
    public int m_width = 32;
    public float m_scale = 1f;
    private bool m_isDistantLod;
    private List<float> m_heights = new List<float>();
    private BiomeSector[] m_cornerBiomes = new BiomeSector[4];
    private Color[] m_paintMask;
    private HeightmapBuilder.HMBuildData m_buildData;
    private Mesh m_collisionMesh;
    private Mesh m_renderMesh;
    private MeshCollider m_collider;
    private MeshFilter m_meshFilter;
    private bool m_dirty;
    private int m_dirtyDelay;

    public bool IsDistantLod { get { return m_isDistantLod; } set { m_isDistantLod = value; } }

    private void Awake()
    {
        m_collider = GetComponent<MeshCollider>();
        m_meshFilter = GetComponent<MeshFilter>();
    }

    private void OnEnable()
    {
        s_heightmaps.Add(this);
        if (m_buildData != null) return;
        if (m_isDistantLod) Poke(1); else Regenerate();
    }

    private void OnDisable() { s_heightmaps.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
        if (m_collisionMesh != null) Destroy(m_collisionMesh);
        if (m_renderMesh != null) Destroy(m_renderMesh);
    }

    private void LateUpdate() { CustomLateUpdate(Time.deltaTime); }

    // A queued rebuild waits its delay in frames, then regenerates.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomLateUpdate(float deltaTime)
    {
        if (!m_dirty) return;
        if (m_dirtyDelay > 0) { m_dirtyDelay--; return; }
        Regenerate();
    }

    // delayed 0 rebuilds now; otherwise the rebuild waits that many frames (paint-only requests rebuild the same way).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poke(int delayed, bool paintOnly = false)
    {
        if (delayed <= 0) { Regenerate(); return; }
        m_dirtyDelay = m_dirty ? Math.Max(m_dirtyDelay, delayed) : delayed;
        m_dirty = true;
    }

    public bool HaveQueuedRebuild() { return m_dirty; }

    public static bool HaveQueuedRebuild(Vector3 point, float radius)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map.m_dirty && map.IsPointInside(point, radius)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_dirty = false;
        m_dirtyDelay = 0;
        Generate();
        RebuildCollisionMesh();
        RebuildRenderMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Generate()
    {
        m_buildData = HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
        m_cornerBiomes = (BiomeSector[])m_buildData.m_cornerBiomes.Clone();
        m_heights.Clear();
        m_heights.AddRange(m_buildData.m_baseHeights);
        m_paintMask = (Color[])m_buildData.m_baseMask.Clone();
        ApplyModifiers();
    }

    // Level modifiers flatten their radius to their own height; then the tile's terrain edits apply.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyModifiers()
    {
        int count = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        Vector3 origin = transform.position;
        s_tempModifiers.Clear();
        TerrainModifier.GetModifiers(origin, half * 1.5f, s_tempModifiers);
        foreach (TerrainModifier modifier in s_tempModifiers)
        {
            Vector3 center = modifier.transform.position;
            for (int z = 0; z < count; z++)
                for (int x = 0; x < count; x++)
                {
                    float dx = origin.x - half + x * m_scale - center.x, dz = origin.z - half + z * m_scale - center.z;
                    // Every active modifier flattens here, with no level flag, smoothing, falloff
                    // or paint. Valheim's TerrainModifier only levels when its level option is
                    // set, and it can also smooth and paint.
                    if (dx * dx + dz * dz <= modifier.m_levelRadius * modifier.m_levelRadius) m_heights[z * count + x] = center.y;
                }
        }
        s_tempModifiers.Clear();
        TerrainComp comp = TerrainComp.FindTerrainCompiler(this);
        if (comp != null) comp.ApplyToHeightmap(m_heights, m_paintMask);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildCollisionMesh()
    {
        if (m_collisionMesh == null) m_collisionMesh = new Mesh();
        m_collisionMesh.vertices = Vertices();
        m_collisionMesh.triangles = Triangles();
        if (m_collider != null) m_collider.sharedMesh = m_collisionMesh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildRenderMesh()
    {
        if (m_renderMesh == null) m_renderMesh = new Mesh();
        int count = m_width + 1;
        var uv = new Vector2[count * count];
        for (int z = 0; z < count; z++)
            for (int x = 0; x < count; x++) uv[z * count + x] = new Vector2((float)x / m_width, (float)z / m_width);
        m_renderMesh.vertices = Vertices();
        m_renderMesh.uv = uv;
        m_renderMesh.colors = m_paintMask;
        m_renderMesh.triangles = Triangles();
        m_renderMesh.RecalculateNormals();
        if (m_meshFilter != null) m_meshFilter.sharedMesh = m_renderMesh;
    }

    private Vector3[] Vertices()
    {
        int count = m_width + 1;
        float half = m_width * m_scale * 0.5f, baseY = transform.position.y;
        var vertices = new Vector3[count * count];
        for (int z = 0; z < count; z++)
            for (int x = 0; x < count; x++)
                vertices[z * count + x] = new Vector3(x * m_scale - half, m_heights[z * count + x] - baseY, z * m_scale - half);
        return vertices;
    }

    private int[] Triangles()
    {
        int count = m_width + 1;
        var triangles = new int[m_width * m_width * 6];
        for (int z = 0, i = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++, i += 6)
            {
                int a = z * count + x;
                triangles[i] = a; triangles[i + 1] = a + count; triangles[i + 2] = a + 1;
                triangles[i + 3] = a + 1; triangles[i + 4] = a + count; triangles[i + 5] = a + count + 1;
            }
        return triangles;
    }

    internal bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 origin = transform.position;
        return Math.Abs(point.x - origin.x) <= half && Math.Abs(point.z - origin.z) <= half;
    }

    // Bilinear height of the tile at a world point.
    internal bool GetWorldHeight(Vector3 point, out float height)
    {
        height = 0f;
        int count = m_width + 1;
        if (m_heights.Count != count * count || !IsPointInside(point, 0f)) return false;
        float half = m_width * m_scale * 0.5f;
        Vector3 origin = transform.position;
        float fx = (point.x - origin.x + half) / m_scale, fz = (point.z - origin.z + half) / m_scale;
        int x = Math.Min((int)fx, m_width - 1), z = Math.Min((int)fz, m_width - 1);
        float tx = fx - x, tz = fz - z;
        float near = Mathf.Lerp(m_heights[z * count + x], m_heights[z * count + x + 1], tx);
        float far = Mathf.Lerp(m_heights[(z + 1) * count + x], m_heights[(z + 1) * count + x + 1], tx);
        height = Mathf.Lerp(near, far, tz);
        return true;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (!map.m_isDistantLod && map.IsPointInside(point, 0f)) return map;
        return null;
    }

    public static List<Heightmap> GetAllHeightmaps() { return s_heightmaps; }

    // One mask channel per biome; the first biome is all zero.
    public static Color32 GetBiomeColor(BiomeSector biome)
    {
        int index = biome == null ? 0 : biome.m_index;
        return new Color32(index == 1 ? (byte)255 : (byte)0, index == 2 ? (byte)255 : (byte)0, index == 3 ? (byte)255 : (byte)0, index == 4 ? (byte)255 : (byte)0);
    }
}

// Terrain edits of one tile: per-vertex height deltas and paint, kept in the terrain ZDO.
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataHash = "TCData".GetStableHashCode();
    private ZNetView m_nview;
    private Heightmap m_hmap;
    private bool m_initialized;
    private uint m_lastDataRevision = uint.MaxValue;
    private int m_operations;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        int count = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
        m_modifiedHeight = new bool[count];
        m_levelDelta = new float[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        CheckLoad();
    }

    private void OnDestroy() { s_instances.Remove(this); }

    private void Update() { CheckLoad(); }

    internal static TerrainComp FindTerrainCompiler(Heightmap hmap)
    {
        foreach (TerrainComp comp in s_instances)
            if (comp.m_hmap == hmap && comp.m_initialized) return comp;
        return null;
    }

    // Reloads when the ZDO's data revision moved, then asks the heightmap for a rebuild.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckLoad()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || m_hmap == null || zdo.DataRevision == m_lastDataRevision) return;
        m_lastDataRevision = zdo.DataRevision;
        int paint = ComputePaintMaskHash();
        bool heights = Load(zdo);
        m_initialized = true;
        if (heights || ComputePaintMaskHash() != paint) m_hmap.Poke(1, !heights);
    }

    // Reads the edits; true when a height changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load(ZDO zdo)
    {
        byte[] data = zdo.GetByteArray(s_dataHash);
        int count = m_modifiedHeight.Length;
        BinaryReader reader = null;
        if (data != null)
        {
            reader = new BinaryReader(new MemoryStream(data));
            if (reader.ReadInt32() != count) reader = null;
        }
        bool changed = false;
        m_operations = reader != null ? reader.ReadInt32() : 0;
        for (int i = 0; i < count; i++)
        {
            bool modified = reader != null && reader.ReadBoolean();
            float delta = modified ? reader.ReadSingle() : 0f;
            if (modified != m_modifiedHeight[i] || delta != m_levelDelta[i]) changed = true;
            m_modifiedHeight[i] = modified;
            m_levelDelta[i] = delta;
        }
        for (int i = 0; i < count; i++)
        {
            m_modifiedPaint[i] = reader != null && reader.ReadBoolean();
            m_paintMask[i] = m_modifiedPaint[i] ? new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) : default;
        }
        return changed;
    }

    private void Save()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(m_modifiedHeight.Length);
        writer.Write(m_operations);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            writer.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) writer.Write(m_levelDelta[i]);
        }
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            writer.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { writer.Write(m_paintMask[i].r); writer.Write(m_paintMask[i].g); writer.Write(m_paintMask[i].b); writer.Write(m_paintMask[i].a); }
        }
        writer.Flush();
        ZDO zdo = m_nview.GetZDO();
        // The edits are stored uncompressed, in a layout that starts with the vertex count.
        // Valheim compresses TCData and opens it with a version and further fields, so this Load,
        // which treats a count mismatch as no edits, does not read Valheim's format.
        zdo.Set(s_dataHash, stream.ToArray());
        m_lastDataRevision = zdo.DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int ComputePaintMaskHash()
    {
        int hash = 17;
        for (int i = 0; i < m_modifiedPaint.Length; i++)
            if (m_modifiedPaint[i]) hash = hash * 31 + i * 7 + m_paintMask[i].GetHashCode();
        return hash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyToHeightmap(List<float> heights, Color[] paintMask)
    {
        if (heights.Count != m_levelDelta.Length) return;
        for (int i = 0; i < heights.Count; i++)
        {
            if (m_modifiedHeight[i]) heights[i] += m_levelDelta[i];
            if (paintMask != null && m_modifiedPaint[i]) paintMask[i] = m_paintMask[i];
        }
    }

    // Raises (or lowers) the terrain within radius of pos, fading to the edge; an edit rebuilds its tile at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, float radius, float raise)
    {
        if (m_nview == null || !m_nview.IsValid() || m_hmap == null || !m_initialized) return;
        InternalDoOperation(pos, radius, raise);
        Save();
        m_hmap.Poke(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, float radius, float raise)
    {
        int width = m_hmap.m_width, count = width + 1;
        float scale = m_hmap.m_scale, half = width * scale * 0.5f;
        Vector3 origin = m_hmap.transform.position;
        for (int z = 0; z < count; z++)
            for (int x = 0; x < count; x++)
            {
                float dx = origin.x - half + x * scale - pos.x, dz = origin.z - half + z * scale - pos.z;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                if (distance > radius) continue;
                int i = z * count + x;
                m_modifiedHeight[i] = true;
                m_levelDelta[i] += raise * (radius > 0f ? 1f - distance / radius : 1f);
            }
        m_operations++;
    }
}

// A legacy terrain modifier levels its radius to its own height.
public class TerrainModifier : MonoBehaviour
{
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_triggerOnPlaced;
    public float m_levelRadius = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instances.Add(this);
        PokeHeightmaps(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_instances.Remove(this);
        PokeHeightmaps(false);
    }

    // A forced delay batches the rebuild unless the modifier applies on placement.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PokeHeightmaps(bool forcedDelay)
    {
        foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            if (!map.IsDistantLod && map.IsPointInside(transform.position, m_levelRadius)) map.Poke(forcedDelay && !m_triggerOnPlaced ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetModifiers(Vector3 point, float range, List<TerrainModifier> modifiers)
    {
        foreach (TerrainModifier modifier in s_instances)
        {
            Vector3 delta = modifier.transform.position - point;
            if (modifier.isActiveAndEnabled && delta.x * delta.x + delta.z * delta.z <= (range + modifier.m_levelRadius) * (range + modifier.m_levelRadius)) modifiers.Add(modifier);
        }
    }
}

// Distant terrain: m_regionsPerAxis^2 low-detail heightmaps around the camera, recentred every m_updateStepDistance.
public class TerrainLod : MonoBehaviour
{
    private float m_terrainSize = 2560f;
    private float m_vertexDistance = 10f;
    private int m_regionsPerAxis = 4;
    private float m_updateStepDistance = 256f;
    private readonly List<Heightmap> m_heightmaps = new List<Heightmap>();
    private Vector3 m_center;
    private bool m_haveCenter;

    private void OnEnable() { CreateMeshes(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        foreach (Heightmap map in m_heightmaps) if (map != null) Destroy(map.gameObject);
        m_heightmaps.Clear();
        m_haveCenter = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateMeshes()
    {
        int width = Math.Max(1, Mathf.RoundToInt(m_terrainSize / m_regionsPerAxis / m_vertexDistance));
        for (int i = 0; i < m_regionsPerAxis * m_regionsPerAxis; i++)
        {
            var go = new GameObject("TerrainLod");
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            Heightmap map = go.AddComponent<Heightmap>();
            map.m_width = width;
            map.m_scale = m_vertexDistance;
            map.IsDistantLod = true;
            m_heightmaps.Add(map);
        }
        m_haveCenter = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        Vector3 point = camera.transform.position;
        float dx = point.x - m_center.x, dz = point.z - m_center.z;
        if (m_haveCenter && dx * dx + dz * dz < m_updateStepDistance * m_updateStepDistance) return;
        m_center = new Vector3(Mathf.RoundToInt(point.x / m_updateStepDistance) * m_updateStepDistance, 0f, Mathf.RoundToInt(point.z / m_updateStepDistance) * m_updateStepDistance);
        m_haveCenter = true;
        RebuildAllHeightmaps();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildAllHeightmaps()
    {
        for (int i = 0; i < m_heightmaps.Count; i++) RebuildHeightmap(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildHeightmap(int index)
    {
        Heightmap map = m_heightmaps[index];
        if (map == null) return;
        float region = m_terrainSize / m_regionsPerAxis, first = (m_regionsPerAxis - 1) * 0.5f;
        map.transform.position = m_center + new Vector3((index % m_regionsPerAxis - first) * region, 0f, (index / m_regionsPerAxis - first) * region);
        if (!map.gameObject.activeSelf) map.gameObject.SetActive(true);
        else map.Poke(1);
    }
}
