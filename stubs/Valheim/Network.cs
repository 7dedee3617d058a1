// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Stub of the game's networked scene. ZNetView binds a GameObject to a ZDO and registers it with
/// ZNetScene. The ZDO comes from ZNetView.m_initZDO when ZNetScene.CreateObject instantiates a
/// prefab, and is made new otherwise. About 30 times a second, ZNetScene creates objects for ZDOs
/// near the reference position, nearest first, and destroys views whose ZDOs have left range.
/// ZoneSystem keeps the zones around that position alive by time-to-live and reports whether an
/// area is loaded.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null) return;
            string prefab = gameObject.name;
            int clone = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) prefab = prefab.Substring(0, clone);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClaimOwnership()
    {
        if (IsOwner()) return;
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO()
    {
        if (m_zdo != null) m_zdo.Created = false;
        m_zdo = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFields() { }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender); }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage parameters)
    {
        if (m_functions.TryGetValue(methodHash, out Action<long, ZPackage> f)) f(sender, parameters);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    // The owner writes its pose into the ZDO every frame, so the scene keeps the object where it is.
    private void LateUpdate() { SyncNow(); }

    /// <summary>
    /// Only the owner's write is done here. The game's sync also moves non-owners toward the ZDO's
    /// pose and syncs velocity and scale, which this stub does not do.
    /// </summary>
    public void SyncNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        view.GetZDO().SetPosition(transform.position);
        view.GetZDO().SetRotation(transform.rotation);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempCurrentSet = new HashSet<ZDO>();
    private readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();
    private float m_createDestroyTimer;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer < 1f / 30f) return;
        m_createDestroyTimer = 0f;
        if (ZNet.instance != null && ZDOMan.instance != null && ZoneSystem.instance != null) CreateDestroyObjects();
    }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public bool HasPrefab(int hash) { return m_namedPrefabs.ContainsKey(hash); }

    public ZNetView FindInstance(ZDO zdo) { return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        zdo.Created = true;
        m_instances[zdo] = nview;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view) && view == nview) m_instances.Remove(zdo);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsPrefabZDOValid(ZDO zdo)
    {
        return HasPrefab(zdo.GetPrefab());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        m_tempCurrentObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, true), m_tempCurrentObjects);
        foreach (ZDO zdo in m_tempCurrentObjects)
            if (IsPrefabZDOValid(zdo) && FindInstance(zdo) == null) return false;
        return true;
    }

    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 1;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return InActiveArea(point, ZoneSystem.GetZone(refPoint));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int maxCreatedPerFrame = 10;
        int created = 0;
        CreateObjectsSorted(currentNearObjects, maxCreatedPerFrame, ref created);
        CreateDistantObjects(currentDistantObjects, maxCreatedPerFrame, ref created);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        if (!ZoneSystem.instance.IsActiveAreaLoaded()) return;
        m_tempCurrentObjects2.Clear();
        Vector3 referencePosition = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in currentNearObjects)
        {
            if (zdo.Created || !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            zdo.m_tempSortValue = (zdo.GetPosition() - referencePosition).sqrMagnitude;
            m_tempCurrentObjects2.Add(zdo);
        }
        int limit = Math.Max(m_tempCurrentObjects2.Count / 100, maxCreatedPerFrame);
        m_tempCurrentObjects2.Sort(new Comparison<ZDO>(ZDOCompare));
        foreach (ZDO zdo in m_tempCurrentObjects2)
        {
            if (CreateObject(zdo) == null) continue;
            created++;
            if (created >= limit) break;
        }
    }

    private static int ZDOCompare(ZDO x, ZDO y)
    {
        if (x.Type == y.Type) return Utils.CompareFloats(x.m_tempSortValue, y.m_tempSortValue);
        return ((int)y.Type).CompareTo((int)x.Type);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        if (created > maxCreatedPerFrame) return;
        foreach (ZDO zdo in objects)
        {
            if (zdo.Created) continue;
            if (CreateObject(zdo) == null) continue;
            created++;
            if (created > maxCreatedPerFrame) break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        Vector3 position = zdo.GetPosition();
        Quaternion rotation = zdo.GetRotation();
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, position, rotation);
        ZNetView.m_initZDO = null;
        ZNetView.m_useInitZDO = false;
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempCurrentSet.Clear();
        m_tempCurrentSet.UnionWith(currentNearObjects);
        m_tempCurrentSet.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (ZNetView view in m_instances.Values)
            if (!m_tempCurrentSet.Contains(view.GetZDO())) m_tempRemoved.Add(view);
        foreach (ZNetView view in m_tempRemoved)
        {
            ZDO zdo = view.GetZDO();
            if (zdo == null) continue;
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
            m_instances.Remove(zdo);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        m_tempCurrentSet.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (pair.Value != null && !pair.Value.m_distant && ZoneSystem.GetZone(pair.Value.transform.position) == sector) return true;
        return false;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }

    private class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public static ZoneSystem instance { get; private set; }

    public GameObject m_zonePrefab;
    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private float m_zoneTTL = 4f;
    private readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    private readonly HashSet<ZoneLocation> m_loadedLocations = new HashSet<ZoneLocation>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_loadingObjectsInZones = new Dictionary<Vector2s, List<ZDO>>();
    private readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();
    private readonly List<Vector2s> m_tempToRemove = new List<Vector2s>();
    private static readonly int m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    private float m_updateTimer;

    private void Awake() { instance = this; }

    private void Start()
    {
        foreach (ZoneLocation location in m_locations) m_locationsByHash[location.m_prefabName.GetStableHashCode()] = location;
    }
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (ZoneLocation location in m_loadedLocations) location.m_prefab.Release();
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
    }

    public static Vector3 GetZonePos(Vector2s id) { return new Vector3(id.x * 64f, 0f, id.y * 64f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.1f) return;
        m_updateTimer = 0f;
        if (ZNet.instance == null) return;
        CreateLocalZones(ZNet.instance.GetReferencePosition());
        UpdateTTL(0.1f);
    }

    private int ActiveArea() { return ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 1; }

    private void CreateLocalZones(Vector3 refPoint)
    {
        Vector2s center = GetZone(refPoint);
        int area = ActiveArea();
        for (int y = -area; y <= area; y++)
            for (int x = -area; x <= area; x++) PokeLocalZone(new Vector2s(center.x + x, center.y + y));
    }

    private bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out ZoneData data))
        {
            data.m_ttl = 0f;
            return false;
        }
        // Only a bare root object is made here, from m_zonePrefab or as an empty object. The game
        // also generates terrain, vegetation and locations for a new zone.
        GameObject root = m_zonePrefab != null ? UnityEngine.Object.Instantiate<GameObject>(m_zonePrefab, GetZonePos(zoneID), Quaternion.identity) : new GameObject("Zone " + zoneID);
        m_zones[zoneID] = new ZoneData { m_root = root };
        m_generatedZones.Add(zoneID);
        return true;
    }

    private bool IsZoneGenerated(Vector2s zoneID) { return m_generatedZones.Contains(zoneID); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTTL(float dt)
    {
        m_tempToRemove.Clear();
        foreach (KeyValuePair<Vector2s, ZoneData> pair in m_zones)
        {
            pair.Value.m_ttl += dt;
            if (pair.Value.m_ttl > m_zoneTTL && (ZNetScene.instance == null || !ZNetScene.instance.HaveInstanceInSector(pair.Key))) m_tempToRemove.Add(pair.Key);
        }
        foreach (Vector2s zone in m_tempToRemove)
        {
            UnityEngine.Object.Destroy(m_zones[zone].m_root);
            m_zones.Remove(zone);
        }
        m_tempToRemove.Clear();
    }

    public bool IsZoneLoaded(Vector3 point) { return IsZoneLoaded(GetZone(point)); }
    public bool IsZoneLoaded(Vector2s zoneID) { return m_zones.ContainsKey(zoneID); }

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int area = ActiveArea();
        for (int y = -area; y <= area; y++)
            for (int x = -area; x <= area; x++)
                if (!IsZoneLoaded(new Vector2s(center.x + x, center.y + y))) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type)
    {
        if (!IsZoneLoaded(zoneID)) return false;
        if (m_loadingObjectsInZones.TryGetValue(zoneID, out List<ZDO> loading))
            foreach (ZDO zdo in loading) if (zdo.Type > type) return false;
        return true;
    }

    public void SetLoadingInZone(ZDO zdo)
    {
        if (!m_loadingObjectsInZones.TryGetValue(zdo.GetSector(), out List<ZDO> loading)) m_loadingObjectsInZones[zdo.GetSector()] = loading = new List<ZDO>();
        if (!loading.Contains(zdo)) loading.Add(zdo);
    }

    public void UnsetLoadingInZone(ZDO zdo)
    {
        foreach (KeyValuePair<Vector2s, List<ZDO>> pair in m_loadingObjectsInZones)
            if (pair.Value.Remove(zdo))
            {
                if (pair.Value.Count == 0) m_loadingObjectsInZones.Remove(pair.Key);
                return;
            }
    }

    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool distant)
    {
        int dx = a.x - b.x, dy = a.y - b.y;
        return dx * dx + dy * dy <= radius * radius + radius;
    }

    public ZoneLocation GetLocation(int hash) { return m_locationsByHash.TryGetValue(hash, out ZoneLocation location) ? location : null; }

    // The first question about a location starts its asset's load, held by the zone system; spawning waits until it has loaded.
    public bool ShouldDelayProxyLocationSpawning(int hash)
    {
        ZoneLocation location = GetLocation(hash);
        if (location == null) return false;
        if (m_loadedLocations.Add(location)) location.m_prefab.Load();
        return !SoftReferenceableAssets.Utils.IsLoaded(location.m_prefab.Asset);
    }

    /// <summary>
    /// Nothing fills m_globalKeys in this stub, so both overloads always report the key as unset,
    /// while the game reads the world's global keys.
    /// </summary>
    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.ContainsKey(key); }
    public bool GetGlobalKey(GlobalKeys key, out float value) { return m_globalKeys.TryGetValue(key, out value); }

    public bool FindFloor(Vector3 p, out float height)
    {
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f, m_solidRayMask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }
}

namespace Splatform
{
    public class PlatformUserID { }
}
