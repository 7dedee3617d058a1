// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

// Grass patches of m_grassPatchSize around the camera; no clutter types are configured, so a patch is an empty root.
public class ClutterSystem : MonoBehaviour
{
    public enum Quality { Off, Low, Med, High }

    private sealed class PatchData
    {
        public GameObject m_root;
        public float m_timestamp;
    }

    private static ClutterSystem m_instance;
    public float m_distance = 40f;
    public float m_grassPatchSize = 10f;
    public bool m_menuHack;
    private Quality m_quality = Quality.High;
    private readonly Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();
    private readonly List<Vector2Int> m_expired = new List<Vector2Int>();

    public static ClutterSystem instance => m_instance;

    private void Awake() { m_instance = this; }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
        foreach (PatchData patch in m_patches.Values) if (patch.m_root != null) Destroy(patch.m_root);
        m_patches.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        Vector3 center = camera.transform.position;
        if (m_quality != Quality.Off) GeneratePatches(false, center);
        m_expired.Clear();
        foreach (KeyValuePair<Vector2Int, PatchData> patch in m_patches)
            if (m_quality == Quality.Off || Time.time - patch.Value.m_timestamp > 1f) m_expired.Add(patch.Key);
        foreach (Vector2Int key in m_expired)
        {
            if (m_patches[key].m_root != null) Destroy(m_patches[key].m_root);
            m_patches.Remove(key);
        }
    }

    public Vector2Int GetVegPatch(Vector3 point)
    {
        return new Vector2Int(Mathf.FloorToInt((point.x + m_grassPatchSize * 0.5f) / m_grassPatchSize), Mathf.FloorToInt((point.z + m_grassPatchSize * 0.5f) / m_grassPatchSize));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        Vector2Int middle = GetVegPatch(center);
        int steps = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        bool generated = false;
        for (int z = -steps; z <= steps; z++)
            for (int x = -steps; x <= steps; x++)
                GeneratePatch(center, new Vector2Int(middle.x + x, middle.y + z), ref generated, rebuildAll);
    }

    // Keeps an existing patch in range alive; builds at most one missing patch per pass unless rebuilding all.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GeneratePatch(Vector3 center, Vector2Int patch, ref bool generated, bool rebuildAll)
    {
        var position = new Vector3(patch.x * m_grassPatchSize, 0f, patch.y * m_grassPatchSize);
        float dx = position.x - center.x, dz = position.z - center.z;
        if (dx * dx + dz * dz > m_distance * m_distance) return;
        if (m_patches.TryGetValue(patch, out PatchData data))
        {
            data.m_timestamp = Time.time;
            if (!rebuildAll) return;
            if (data.m_root != null) Destroy(data.m_root);
        }
        else if (generated && !rebuildAll) return;
        Heightmap map = Heightmap.FindHeightmap(position);
        if (map != null && map.GetWorldHeight(position, out float height)) position.y = height;
        var root = new GameObject("grass patch");
        root.transform.position = position;
        m_patches[patch] = new PatchData { m_root = root, m_timestamp = Time.time };
        generated = true;
    }
}

// Draws its instances with one instanced call; MonoUpdaters drives CustomUpdate.
public class InstanceRenderer : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public Mesh m_mesh;
    public Material m_material;
    public ShadowCastingMode m_shadowCasting = ShadowCastingMode.On;
    public bool m_frustumCull = true;
    public bool m_useLod;
    public bool m_useXZLodDistance = true;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 20f;
    private Matrix4x4[] m_instances = new Matrix4x4[1023];
    /// <summary>
    /// Nothing in this stub ever sets this count, so it stays zero and CustomUpdate returns before
    /// drawing anything. Valheim's InstanceRenderer gets its instances added through its own
    /// methods and then draws them.
    /// </summary>
    private int m_instanceCount;
    private float m_lodCount;
    private BoundingSphere m_bounds;
    private bool m_dirtyBounds = true;

    private void OnEnable() { Instances.Add(this); }
    private void OnDisable() { Instances.Remove(this); }

    // Reads the main camera once, then its position for the LOD distance and for the shadow distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || m_instanceCount == 0 || m_mesh == null || m_material == null) return;
        if (m_dirtyBounds) UpdateBounds();
        if (m_frustumCull && !Utils.InsideMainCamera(m_bounds)) return;
        int count = Math.Min(m_instanceCount, 1023);
        if (m_useLod)
        {
            Vector3 delta = m_bounds.position - camera.transform.position;
            if (m_useXZLodDistance) delta.y = 0f;
            float distance = delta.magnitude;
            m_lodCount = m_lodMaxDistance <= m_lodMinDistance ? (distance <= m_lodMinDistance ? count : 0f)
                : count * Mathf.Clamp01((m_lodMaxDistance - distance) / (m_lodMaxDistance - m_lodMinDistance));
            count = (int)m_lodCount;
            if (count == 0) return;
        }
        ShadowCastingMode shadows = m_shadowCasting;
        Vector3 far = m_bounds.position - camera.transform.position;
        if (far.magnitude - m_bounds.radius > QualitySettings.shadowDistance) shadows = ShadowCastingMode.Off;
        Graphics.DrawMeshInstanced(m_mesh, 0, m_material, m_instances, count, null, shadows, true, gameObject.layer, null, LightProbeUsage.BlendProbes, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBounds()
    {
        m_dirtyBounds = false;
        if (m_instanceCount == 0) { m_bounds = new BoundingSphere(transform.position, 0f); return; }
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        for (int i = 0; i < m_instanceCount; i++)
        {
            var p = new Vector3(m_instances[i].m03, m_instances[i].m13, m_instances[i].m23);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        float meshRadius = 0f;
        if (m_mesh != null) foreach (Vector3 v in m_mesh.vertices) meshRadius = Math.Max(meshRadius, v.magnitude);
        m_bounds = new BoundingSphere((min + max) * 0.5f, (max - min).magnitude * 0.5f + meshRadius);
    }
}

// Tracks which location, if any, stands in this object's zone (its material variation follows it).
public class MaterialVariationWorld : MonoBehaviour
{
    private Location m_location;

    // One-shot: picks the variation for its place once, then stops updating.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_location = Location.GetZoneLocation(transform.position);
        enabled = false;
    }
}

// Renderers subscribe to a group; a group renders while the local player is in it (overworld or interior).
public class RenderGroupSystem : MonoBehaviour
{
    public enum RenderGroup { Always, Overworld, Interior }

    private static readonly List<RenderGroupSubscriber> s_subscribers = new List<RenderGroupSubscriber>();
    private static RenderGroup s_active = RenderGroup.Overworld;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        RenderGroup active = player != null && player.InInterior() ? RenderGroup.Interior : RenderGroup.Overworld;
        if (active == s_active) return;
        s_active = active;
        foreach (RenderGroupSubscriber subscriber in s_subscribers.ToArray()) subscriber.GroupChanged();
    }

    internal static bool IsActive(RenderGroup group) { return group == RenderGroup.Always || group == s_active; }
    internal static void Register(RenderGroupSubscriber subscriber) { if (!s_subscribers.Contains(subscriber)) s_subscribers.Add(subscriber); }
    internal static void Unregister(RenderGroupSubscriber subscriber) { s_subscribers.Remove(subscriber); }
}

public class RenderGroupSubscriber : MonoBehaviour
{
    public RenderGroupSystem.RenderGroup m_group = RenderGroupSystem.RenderGroup.Overworld;
    private MeshRenderer m_renderer;

    private void Awake() { m_renderer = GetComponent<MeshRenderer>(); }

    private void OnEnable()
    {
        RenderGroupSystem.Register(this);
        GroupChanged();
    }

    private void OnDisable() { Unregister(); }

    internal void GroupChanged() { OnGroupChanged(RenderGroupSystem.IsActive(m_group)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGroupChanged(bool shouldRender) { m_renderer.enabled = shouldRender; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Unregister() { RenderGroupSystem.Unregister(this); }
}

// Point-light admission: lights are ranked by distance to the camera; a LOD light beyond its distance or rank limit is off.
public class LightLod : MonoBehaviour
{
    // Lights beyond the limits fade out over this time rather than switching off at once.
    const float FadeSeconds = 1f;
    private static readonly HashSet<LightLod> m_lights = new HashSet<LightLod>();
    private static readonly List<LightLod> s_sorted = new List<LightLod>();
    private static int s_updatedFrame = -1;
    public static int m_lightLimit = -1;
    public static int m_shadowLimit = -1;
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;
    private Light m_light;
    private int m_lightPrio;
    private LightShadows m_shadows;
    private float m_baseIntensity, m_lightFade = 1f, m_shadowFade = 1f;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) { m_shadows = m_light.shadows; m_baseIntensity = m_light.intensity; }
    }

    private void OnEnable() { m_lights.Add(this); }
    private void OnDisable() { m_lights.Remove(this); }

    private void Update()
    {
        if (s_updatedFrame != Time.frameCount) { s_updatedFrame = Time.frameCount; UpdateLights(Time.deltaTime); }
        Camera camera = Utils.GetMainCamera();
        if (m_light == null || camera == null) return;
        float distance = Vector3.Distance(camera.transform.position, transform.position), step = Time.deltaTime / FadeSeconds;
        bool light = !m_lightLod || distance < m_lightDistance && (m_lightLimit < 0 || m_lightPrio < m_lightLimit);
        bool shadow = !m_shadowLod || distance < m_shadowDistance && (m_shadowLimit < 0 || m_lightPrio < m_shadowLimit);
        m_lightFade = Mathf.Clamp01(m_lightFade + (light ? step : -step));
        m_shadowFade = Mathf.Clamp01(m_shadowFade + (shadow ? step : -step));
        m_light.intensity = m_baseIntensity * m_lightFade;
        m_light.enabled = m_lightFade > 0f;
        m_light.shadows = m_shadowFade > 0f ? m_shadows : LightShadows.None;
    }

    // Ranks the lights by distance to the camera; each light fades toward its rank's admission in its Update.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateLights(float dt)
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        Vector3 eye = camera.transform.position;
        s_sorted.Clear();
        foreach (LightLod lod in m_lights) if (lod != null && lod.m_light != null) s_sorted.Add(lod);
        s_sorted.Sort((a, b) => (a.transform.position - eye).sqrMagnitude.CompareTo((b.transform.position - eye).sqrMagnitude));
        for (int i = 0; i < s_sorted.Count; i++) s_sorted[i].m_lightPrio = i;
    }
}

// A mist volume; ParticleMist emits inside misters that are not inside another one.
public class Mister : MonoBehaviour
{
    private static readonly List<Mister> s_instances = new List<Mister>();
    public float m_radius = 50f;

    private void OnEnable() { s_instances.Add(this); }
    private void OnDisable() { s_instances.Remove(this); }

    internal static List<Mister> GetMisters() { return s_instances; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInsideOtherMister()
    {
        foreach (Mister other in s_instances)
            if (other != this && Vector3.Distance(transform.position, other.transform.position) < other.m_radius) return true;
        return false;
    }
}

// Emits mist puffs inside misters, skipping points inside a demister (a force field acting on the particle system).
public class ParticleMist : MonoBehaviour
{
    private const int c_maxPuffs = 200;
    public float m_demistRadius = 6f;
    private ParticleSystem m_ps;
    private readonly List<Vector3> m_puffs = new List<Vector3>();

    private void Awake() { m_ps = GetComponent<ParticleSystem>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_ps == null) return;
        MisterEmit();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MisterEmit()
    {
        foreach (Mister mister in Mister.GetMisters())
        {
            if (mister.IsInsideOtherMister()) continue;
            Vector3 offset = UnityEngine.Random.insideUnitSphere * mister.m_radius;
            offset.y = 0f;
            Emit(mister.transform.position + offset);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Emit(Vector3 point)
    {
        if (IsInsideOtherDemister(point)) return;
        // This stub only records the point in a list capped at c_maxPuffs and never emits a
        // particle into m_ps. Valheim's ParticleMist emits its mist particles into the particle
        // system.
        m_puffs.Add(point);
        if (m_puffs.Count > c_maxPuffs) m_puffs.RemoveAt(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsInsideOtherDemister(Vector3 point)
    {
        ParticleSystem.ExternalForcesModule forces = m_ps.externalForces;
        for (int i = 0; i < forces.influenceCount; i++)
        {
            ParticleSystemForceField field = forces.GetInfluence(i);
            if (field != null && field.isActiveAndEnabled && Vector3.Distance(field.transform.position, point) < m_demistRadius) return true;
        }
        return false;
    }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public Color m_ambColorDay, m_ambColorNight;
    public Color m_fogColorDay, m_fogColorNight, m_fogColorMorning, m_fogColorEvening;
    public Color m_fogColorSunDay, m_fogColorSunNight, m_fogColorSunMorning, m_fogColorSunEvening;
    public float m_fogDensityDay, m_fogDensityNight, m_fogDensityMorning, m_fogDensityEvening;
    public Color m_sunColorDay, m_sunColorNight, m_sunColorMorning, m_sunColorEvening;
    public float m_lightIntensityDay = 1f, m_lightIntensityNight;
    public float m_sunAngle = 60f;
}

public class EnvEntry
{
    public EnvSetup m_env;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

// Each environment period picks a biome environment with Unity random seeded by the period; the change blends over m_transitionDuration.
public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_debugEnv = "";
    public long m_environmentDuration = 20;
    public float m_transitionDuration = 2f;
    public long m_dayLengthSec = 1200;
    /// <summary>
    /// Nothing in this stub ever fills this dictionary, so GetAvailableEnvironments gives null for
    /// every biome and Choose returns only a forced alt-biome environment or null. In Valheim,
    /// EnvMan fills the per-biome environment lists from its biome setups, so a biome normally has
    /// environments to pick from.
    /// </summary>
    private readonly Dictionary<BiomeSector, List<EnvEntry>> m_biomeEnvironments = new Dictionary<BiomeSector, List<EnvEntry>>();
    private bool m_instantSwitch;

    public static EnvMan instance => s_instance;

    private void Awake() { s_instance = this; }
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        WorldGenerator world = WorldGenerator.instance;
        if (player == null || world == null || ZNet.instance == null) return;
        Vector3 point = player.transform.position;
        double seconds = ZNet.instance.GetTimeSeconds();
        long duration = Math.Max(1, m_environmentDuration);
        long period = (long)seconds / duration;
        EnvSetup env = string.IsNullOrEmpty(m_debugEnv) ? null : m_environments.Find(e => e.m_name == m_debugEnv);
        if (env == null)
        {
            BiomeSector biome = world.GetBiomeSector(point, false);
            env = Choose(biome, point, period);
            double elapsed = seconds - period * duration;
            if (env != null && !m_instantSwitch && m_transitionDuration > 0f && elapsed < m_transitionDuration)
            {
                EnvSetup previous = Choose(biome, point, period - 1);
                if (previous != null && previous != env) env = InterpolateEnvironment(previous, env, (float)(elapsed / m_transitionDuration));
            }
        }
        m_instantSwitch = false;
        if (env == null) return;
        float sun = Mathf.Sin((GetDayFraction() - 0.25f) * 2f * Mathf.PI);
        float twilight = Mathf.Clamp01(1f - Math.Abs(sun) * 3f);
        bool forenoon = GetDayFraction() < 0.5f;
        SetEnv(env, sun > 0f ? 1f - twilight : 0f, sun <= 0f ? 1f - twilight : 0f, forenoon ? twilight : 0f, forenoon ? 0f : twilight, Time.deltaTime);
    }

    private EnvSetup Choose(BiomeSector biome, Vector3 point, long period)
    {
        foreach (AltBiome alt in biome.AltBiomes)
            if (!string.IsNullOrEmpty(alt.m_forceEnvironment))
            {
                EnvSetup forced = m_environments.Find(e => e.m_name == alt.m_forceEnvironment);
                if (forced != null) return forced;
            }
        List<EnvEntry> available = GetAvailableEnvironments(biome);
        if (available == null || available.Count == 0) return null;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        EnvSetup selected = SelectWeightedEnvironment(available);
        UnityEngine.Random.state = state;
        foreach (EnvEntry entry in available)
            if (entry.m_ashlandsOverride && WorldGenerator.IsAshlands(point.x, point.z) || entry.m_deepnorthOverride && WorldGenerator.IsDeepnorth(point.x, point.z)) selected = entry.m_env;
        return selected;
    }

    public float GetDayFraction()
    {
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        long length = Math.Max(1, m_dayLengthSec);
        return (float)(seconds % length / length);
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
    {
        return biome != null && m_biomeEnvironments.TryGetValue(biome, out List<EnvEntry> list) ? list : null;
    }

    // Entries weigh equally.
    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        // Valheim's EnvEntry carries a weight, and its selection sums those weights to pick an
        // entry. This stub has no weight field, so each entry has the same chance; for example,
        // three entries give each one a one-in-three chance for a given period seed.
        return environments[UnityEngine.Random.Range(0, environments.Count)].m_env;
    }

    private EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float t)
    {
        return new EnvSetup
        {
            m_name = b.m_name, m_isWet = t < 0.5f ? a.m_isWet : b.m_isWet, m_sunAngle = Mathf.Lerp(a.m_sunAngle, b.m_sunAngle, t),
            m_ambColorDay = Color.Lerp(a.m_ambColorDay, b.m_ambColorDay, t), m_ambColorNight = Color.Lerp(a.m_ambColorNight, b.m_ambColorNight, t),
            m_fogColorDay = Color.Lerp(a.m_fogColorDay, b.m_fogColorDay, t), m_fogColorNight = Color.Lerp(a.m_fogColorNight, b.m_fogColorNight, t),
            m_fogColorMorning = Color.Lerp(a.m_fogColorMorning, b.m_fogColorMorning, t), m_fogColorEvening = Color.Lerp(a.m_fogColorEvening, b.m_fogColorEvening, t),
            m_fogColorSunDay = Color.Lerp(a.m_fogColorSunDay, b.m_fogColorSunDay, t), m_fogColorSunNight = Color.Lerp(a.m_fogColorSunNight, b.m_fogColorSunNight, t),
            m_fogColorSunMorning = Color.Lerp(a.m_fogColorSunMorning, b.m_fogColorSunMorning, t), m_fogColorSunEvening = Color.Lerp(a.m_fogColorSunEvening, b.m_fogColorSunEvening, t),
            m_fogDensityDay = Mathf.Lerp(a.m_fogDensityDay, b.m_fogDensityDay, t), m_fogDensityNight = Mathf.Lerp(a.m_fogDensityNight, b.m_fogDensityNight, t),
            m_fogDensityMorning = Mathf.Lerp(a.m_fogDensityMorning, b.m_fogDensityMorning, t), m_fogDensityEvening = Mathf.Lerp(a.m_fogDensityEvening, b.m_fogDensityEvening, t),
            m_sunColorDay = Color.Lerp(a.m_sunColorDay, b.m_sunColorDay, t), m_sunColorNight = Color.Lerp(a.m_sunColorNight, b.m_sunColorNight, t),
            m_sunColorMorning = Color.Lerp(a.m_sunColorMorning, b.m_sunColorMorning, t), m_sunColorEvening = Color.Lerp(a.m_sunColorEvening, b.m_sunColorEvening, t),
            m_lightIntensityDay = Mathf.Lerp(a.m_lightIntensityDay, b.m_lightIntensityDay, t), m_lightIntensityNight = Mathf.Lerp(a.m_lightIntensityNight, b.m_lightIntensityNight, t)
        };
    }

    // Applies fog, ambient light and the sun for the day-part weights.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        RenderSettings.fogColor = env.m_fogColorDay * dayInt + env.m_fogColorNight * nightInt + env.m_fogColorMorning * morningInt + env.m_fogColorEvening * eveningInt;
        RenderSettings.fogDensity = env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, dayInt);
        if (m_dirLight == null) return;
        m_dirLight.color = env.m_sunColorDay * dayInt + env.m_sunColorNight * nightInt + env.m_sunColorMorning * morningInt + env.m_sunColorEvening * eveningInt;
        m_dirLight.intensity = env.m_lightIntensityDay * dayInt + env.m_lightIntensityNight * nightInt;
        Quaternion sky = Quaternion.Euler(env.m_sunAngle - 90f, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(GetDayFraction() * 360f - 90f, 0f, 0f);
        m_dirLight.transform.rotation = nightInt > 0f ? sky * Quaternion.Euler(180f, 0f, 0f) : sky;
    }

    public void ForceInstantEnvironmentSwitch() { m_instantSwitch = true; }
}
