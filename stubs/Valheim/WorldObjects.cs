// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { s_allLocations.Add(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { s_allLocations.Remove(this); }

    // The location standing in the same zone as the point, if any.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Location GetZoneLocation(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (Location location in s_allLocations)
            if (location != null && ZoneSystem.GetZone(location.transform.position) == zone) return location;
        return null;
    }
}

// Stands for a location: spawns its prefab under itself when the asset is ready, else retries from Update.
public class LocationProxy : MonoBehaviour
{
    private ZNetView m_nview;
    private GameObject m_instance;
    private bool m_locationNeedsSpawn;
    private ZDO m_zdoSetToBeLoadingInZone;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SpawnLocation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_locationNeedsSpawn) SpawnLocation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return false;
        int hash = zdo.GetInt(ZDOVars.s_location, 0);
        int seed = zdo.GetInt(ZDOVars.s_seed, 0);
        ZoneSystem zones = ZoneSystem.instance;
        if (hash == 0 || zones == null) return false;
        if (zones.ShouldDelayProxyLocationSpawning(hash))
        {
            m_locationNeedsSpawn = true;
            if (m_zdoSetToBeLoadingInZone == null) { m_zdoSetToBeLoadingInZone = zdo; zones.SetLoadingInZone(zdo); }
            return false;
        }
        ZoneSystem.ZoneLocation location = zones.GetLocation(hash);
        if (location == null) { m_locationNeedsSpawn = false; return false; }
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);
        try
        {
            m_instance = SoftReferenceableAssets.Utils.Instantiate(location.m_prefab, transform.position, transform.rotation);
            if (m_instance == null) return false;
            m_instance.transform.SetParent(transform, true);
            m_nview.LoadFields();
            SnapToGround.SnappAll();
        }
        finally { UnityEngine.Random.state = state; }
        m_locationNeedsSpawn = false;
        if (m_zdoSetToBeLoadingInZone != null) { zones.UnsetLoadingInZone(m_zdoSetToBeLoadingInZone); m_zdoSetToBeLoadingInZone = null; }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdoSetToBeLoadingInZone == null) return;
        if (ZoneSystem.instance != null) ZoneSystem.instance.UnsetLoadingInZone(m_zdoSetToBeLoadingInZone);
        m_zdoSetToBeLoadingInZone = null;
    }
}

// A dungeon with no room set spawns nothing.
public class DungeonGenerator : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() { }
}

// Hits carry no damage in this stand-in: a hit on the owner fells the tree. Growth is only an animation.
public class TreeBase : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Grow(long uid) { }
}

public class Destructible : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>
    /// Only removes the object through ZNetScene, and only when this peer owns it. Valheim's
    /// Destructible also plays its destroyed effects and spawns its drops and debris here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class SimpleMeshCombine : MonoBehaviour { }

// Snappers wait until SnappAll puts them on the terrain under them.
public class SnapToGround : MonoBehaviour
{
    private static readonly List<SnapToGround> s_allSnappers = new List<SnapToGround>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { s_allSnappers.Add(this); }

    private void OnDestroy() { s_allSnappers.Remove(this); }

    public static void SnappAll()
    {
        for (int i = s_allSnappers.Count - 1; i >= 0; i--)
        {
            SnapToGround snapper = s_allSnappers[i];
            Vector3 position = snapper.transform.position;
            Heightmap map = Heightmap.FindHeightmap(position);
            if (map == null || !map.GetWorldHeight(position, out float height)) continue;
            position.y = height;
            snapper.transform.position = position;
            s_allSnappers.RemoveAt(i);
        }
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    private ZNetView m_nview;
    private float m_remaining = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) m_remaining = m_timeout;
    }

    private void Update()
    {
        if (m_remaining < 0f) return;
        m_remaining -= Time.deltaTime;
        if (m_remaining > 0f) return;
        m_remaining = -1f;
        if (m_nview == null) Destroy(gameObject);
        else if (m_nview.IsValid() && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

namespace SoftReferenceableAssets
{
    // A reference to an asset with a shared load count: the first Load() starts a load that completes some frames later; at count 0 it is released.
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;

        public SoftReference(T asset) { m_asset = asset; }

        public T Asset => m_asset;

        public void Load() { Utils.AddLoad(m_asset, 1); }
        public void Release() { Utils.AddLoad(m_asset, -1); }
    }

    public static class Utils
    {
        private const int LoadFrames = 30;
        private static readonly Dictionary<UnityEngine.Object, int> s_loads = new Dictionary<UnityEngine.Object, int>();
        private static readonly Dictionary<UnityEngine.Object, int> s_loadedAtFrame = new Dictionary<UnityEngine.Object, int>();

        internal static void AddLoad(UnityEngine.Object asset, int change)
        {
            if ((object)asset == null) return;
            s_loads.TryGetValue(asset, out int count);
            if (count == 0 && change > 0) s_loadedAtFrame[asset] = Time.frameCount + LoadFrames;
            count += change;
            if (count > 0) s_loads[asset] = count;
            else { s_loads.Remove(asset); s_loadedAtFrame.Remove(asset); }
        }

        internal static bool IsLoaded(UnityEngine.Object asset)
        {
            return (object)asset != null && s_loadedAtFrame.TryGetValue(asset, out int frame) && Time.frameCount >= frame;
        }

        // The clone holds one load of the asset until it is destroyed.
        public static GameObject Instantiate(SoftReference<GameObject> asset, Vector3 position, Quaternion rotation)
        {
            if (asset.Asset == null) return null;
            asset.Load();
            GameObject instance = UnityEngine.Object.Instantiate(asset.Asset, position, rotation);
            instance.TransferReference(asset);
            return instance;
        }

        public static void TransferReference(this GameObject gameObject, SoftReference<GameObject> asset)
        {
            gameObject.AddComponent<ReferenceHolder>().m_reference = asset;
        }
    }

    internal sealed class ReferenceHolder : MonoBehaviour
    {
        internal SoftReference<GameObject> m_reference;

        private void OnDestroy() { m_reference.Release(); }
    }
}
