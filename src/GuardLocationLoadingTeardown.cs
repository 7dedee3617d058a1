/*
 * Before a location proxy is destroyed, clears its loading marker if the zone system no longer
 * lists that ZDO as loading in its sector, so the original OnDestroy then sees a null marker.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace InstaPort;

/// <summary>
/// Clears a location's loading marker on teardown when the zone system no
/// longer lists it as loading.
/// </summary>
[HarmonyPatch(typeof(LocationProxy), "OnDestroy")]
internal static class GuardLocationLoadingTeardown
{
    static readonly AccessTools.FieldRef<LocationProxy, ZDO> marker =
        AccessTools.FieldRefAccess<LocationProxy, ZDO>("m_zdoSetToBeLoadingInZone");
    static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, List<ZDO>>> loading =
        AccessTools.FieldRefAccess<ZoneSystem, Dictionary<Vector2s, List<ZDO>>>("m_loadingObjectsInZones");

    static void Prefix(LocationProxy __instance)
    {
        var zdo = marker(__instance);
        if (zdo == null) return;
        var zones = ZoneSystem.instance;
        var loadingZones = zones == null ? null : loading(zones);
        // A missing zone system, missing table, absent sector key, null list or unlisted ZDO all
        // count as not loading, and each clears the marker.
        if (loadingZones == null || !loadingZones.TryGetValue(zdo.GetSector(), out var list) ||
            list == null || !list.Contains(zdo))
            marker(__instance) = null;
    }
}
