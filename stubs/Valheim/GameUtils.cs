// Stand-in for Valheim's utilities, keys and world events (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Stub of the game's hash, camera, version, event and updater helpers.
/// </summary>
public enum GlobalKeys { NoWorldPortals, PortalNoBossRestriction, BossPortalTimer }

public static class StringExtensionMethods
{
    /// <summary>
    /// This is FNV-1a, unlike the game's own string hash, so the values it gives differ from the
    /// game's.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    private static readonly Plane[] s_frustumPlanes = new Plane[6];

    public static Camera GetMainCamera() { return Camera.main; }

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) { return camera.WorldToScreenPoint(point); }

    public static bool InsideMainCamera(BoundingSphere sphere)
    {
        Camera camera = GetMainCamera();
        if (camera == null) return false;
        GeometryUtility.CalculateFrustumPlanes(camera, s_frustumPlanes);
        foreach (Plane plane in s_frustumPlanes)
            if (plane.GetDistanceToPoint(sphere.position) < -sphere.radius) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CompareFloats(float a, float b) { return a > b ? 1 : (a < b ? -1 : 0); }
}

public static class Version
{
    private const string Current = "1.0.16";

    public static string GetVersionString(bool includeBuild = false) { return Current; }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private object m_bossEvent;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This always returns null here, because nothing sets the field; the game returns the running
    /// boss event.
    /// </summary>
    public object GetBossEvent() { return m_bossEvent; }
}

public class ZSFX : MonoBehaviour { }

public interface IMonoUpdater
{
    void CustomUpdate(float deltaTime, float time);
}

public static class MonoUpdatersExtra
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomUpdate(List<IMonoUpdater> source, List<IMonoUpdater> container, string profileScope, float deltaTime, float time)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater updater in container) updater.CustomUpdate(deltaTime, time);
    }
}

public class MonoUpdaters : MonoBehaviour
{
    private readonly List<IMonoUpdater> m_update = new List<IMonoUpdater>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        MonoUpdatersExtra.CustomUpdate(InstanceRenderer.Instances, m_update, "MonoUpdaters.Update.InstanceRenderer", Time.deltaTime, Time.time);
    }
}

[Serializable]
public class AltBiome
{
    public string m_forceEnvironment = "";
}
