using System;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InstaPort;

/// <summary>
/// Optional presentation of already-simulated native terrain and placed objects.
/// It owns only values it changed, leaves interiors and underwater views
/// untouched, and never loads, modifies, generates, saves, simulates, or
/// networks content.
/// </summary>
internal static class HorizonView
{
    static Camera camera;
    static bool clipOwned, fogOwned, fogBefore, broken;
    static float clipBefore, clipSet;
    static int fogScene;

    internal static void Tick(Player player, Camera current)
    {
        if (broken) return;
        try
        {
            var water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -1000f;
            // Interiors, views below water level and a missing zone system all hand back every
            // value we changed.
            if (!player || !current || !ZoneSystem.instance || player.InInterior() ||
                current.transform.position.y < water) { Reset(); return; }
            // A new camera first gets the old camera's values restored, so ownership never carries
            // across cameras.
            if (!ReferenceEquals(camera, current)) { Reset(); camera = current; }
            if (Plugin.FarBuildings.Value)
            {
                var actual = current.farClipPlane;
                // Preserve another camera's new limit; restore only our last
                // assigned value.
                if (clipOwned && !Mathf.Approximately(actual, clipSet)) clipOwned = false;
                // This never lowers the limit. With an original 1000 and distance 3000 the target
                // is 3048; with an original 5000 it stays 5000.
                var target = Mathf.Max(clipOwned ? clipBefore : actual,
                    Plugin.FarBuildingDistance.Value + 48f);
                if (!Mathf.Approximately(actual, target))
                {
                    // Capture only when taking ownership, so later writes never record our own
                    // value as the original.
                    if (!clipOwned) clipBefore = actual;
                    current.farClipPlane = target;
                    clipSet = target;
                    clipOwned = true;
                }
            }
            else RestoreClip();
            if (Plugin.ClearHorizon.Value)
            {
                // Ownership is taken only when fog was on, so the value to restore is always true.
                if (RenderSettings.fog)
                {
                    fogScene = SceneManager.GetActiveScene().handle;
                    fogBefore = true; fogOwned = true;
                    RenderSettings.fog = false;
                }
            }
            else RestoreFog();
        }
        catch (Exception error)
        {
            Reset();
            // Static and never cleared, so one failure disables this view for the rest of the
            // process.
            broken = true;
            Plugin.Log.LogWarning("Extended horizon unavailable: " + error.GetType().Name);
        }
    }

    static void RestoreClip()
    {
        if (clipOwned && camera && Mathf.Approximately(camera.farClipPlane, clipSet))
            camera.farClipPlane = clipBefore;
        clipOwned = false;
    }

    static void RestoreFog()
    {
        // Scene teardown replaces RenderSettings, so never write our stale value
        // over another scene. Only restore within the same scene.
        if (fogOwned && SceneManager.GetActiveScene().handle == fogScene && !RenderSettings.fog)
            RenderSettings.fog = fogBefore;
        fogOwned = false;
    }

    internal static void Reset() { RestoreClip(); RestoreFog(); camera = null; }
}
