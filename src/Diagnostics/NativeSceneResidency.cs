#nullable enable
using System;

namespace InstaPort;

/// <summary>Read-only classification of Valheim's own local-client shared residency rings.</summary>
internal static class NativeSceneResidency
{
    /// <summary>Whether the current local reference sector directly serves this world object.</summary>
    internal static bool Keeps(ZDO? z)
    {
        ZNet net = ZNet.instance; ZoneSystem zones = ZoneSystem.instance;
        // Returns false when the object has no id or any required singleton is missing.
        if (z == null || z.m_uid == ZDOID.None || net == null || zones == null || ZNetScene.instance == null || ZDOMan.instance == null) return false;
        Vector2s origin = ZoneSystem.GetZone(net.GetReferencePosition());
        SimulationDistance distance = net.GetSyncedSimulationDistance();
        return KeepsAt(z, origin, distance);
    }

    /// <summary>
    /// Whether an immutable ZDOMan quadrant scan is still wanted after those zones and distances are
    /// captured with it.
    /// </summary>
    internal static bool WantedInScan(ZDO? z, Vector2s at, Vector2s target, bool local, Vector2s origin, SimulationDistance distance, bool linked) =>
        linked && z != null && z.m_uid != ZDOID.None && Math.Abs(at.x - target.x) <= 1 && Math.Abs(at.y - target.y) <= 1 && (!local || KeepsAt(z, origin, distance));

    internal static bool KeepsAt(ZDO? z, Vector2s origin, SimulationDistance distance)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (z == null || z.m_uid == ZDOID.None || zones == null) return false;
        // Distance counts whole zones on the larger axis. For example, zone (3,-2) against origin
        // (0,0) gives 3.
        Vector2s zone = z.GetSector(); int rawDistance = Math.Max(Math.Abs(zone.x - origin.x), Math.Abs(zone.y - origin.y));
        // The reference zone itself is always kept.
        if (rawDistance == 0) return true;
        // Classic mode keeps the full square. Other modes also require the radius test.
        if (rawDistance <= distance.NearSimulationDistance && (distance.IsClassic || zones.ZonesWithinRadius(origin, zone, distance.NearSimulationDistance, false))) return true;
        // Beyond the near ring, only objects marked Distant are kept, up to the total distance.
        return z.Distant && rawDistance <= distance.TotalSimulationDistance && (distance.IsClassic || zones.ZonesWithinRadius(origin, zone, distance.TotalSimulationDistance, true));
    }
}
