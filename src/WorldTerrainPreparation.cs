/*
 * While the local player travels on the ground, picks one zone ahead in the direction of travel
 * and asks the heightmap builder whether its terrain is ready. Tick runs TickCore against a
 * millisecond allowance and records its CPU time in LastCpuMs. TickCore polls every 0.25 seconds
 * and first resolves a pending sector. It then issues at most one new request per second, and only
 * once the native active area is loaded. Sectors remembered in the last 20 seconds (eight at most)
 * are skipped, and requests pause while two remembered sectors still lack a zone root. An
 * exception sets Disabled, which lasts until Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace InstaPort;

// Adds bounded ahead-of-travel heightmap work to native scene processing.
internal static class WorldTerrainPreparation
{
    /// <summary>
    /// Sector and unscaled time at which a request was resolved.
    /// </summary>
    private struct Recent { internal Vector2s Sector; internal float At; }
    private static readonly List<Recent> recent = new(MaximumRecent);
    private const int MaximumRecent = 8, MaximumUnconsumed = 2;
    private const float RecentSeconds = 20;
    private static ZNetScene scene;
    private static WorldGenerator world;
    private static HeightmapBuilder builder;
    /// <summary>
    /// pendingSector is meaningful only while pending is true.
    /// </summary>
    private static Vector2s pendingSector;
    private static bool pending;
    private static float nextPoll, nextRequest;
    internal static int Requests { get; private set; }
    internal static int Ready { get; private set; }
    internal static bool Pending => pending;
    internal static bool Disabled { get; private set; }
    internal static double LastCpuMs { get; private set; }

    internal static double Tick(double allowance)
    {
        LastCpuMs = 0;
        // A NaN, infinite or under-0.05 ms allowance returns without doing any work.
        if (double.IsNaN(allowance) || double.IsInfinity(allowance) || allowance < .05) return 0;
        long start = Stopwatch.GetTimestamp();
        try { TickCore(allowance, start); }
        catch (Exception ex) { Disabled = true; PortalDiagnostics.Event("world_terrain_disabled", "reason=" + ex.GetType().Name + " native_terrain_retained=true"); }
        LastCpuMs = Elapsed(start);
        return LastCpuMs;
    }

    private static void TickCore(double allowance, long started)
    {
        // A change of scene, world generator or builder instance resets all state, including
        // Disabled.
        if (scene != ZNetScene.instance || !ReferenceEquals(world, WorldGenerator.instance) || !ReferenceEquals(builder, HeightmapBuilder.instance))
        {
            Reset();
            scene = ZNetScene.instance; world = WorldGenerator.instance; builder = HeightmapBuilder.instance;
        }
        Player player = Player.m_localPlayer;
        ZoneSystem zones = ZoneSystem.instance;
        ZNet net = ZNet.instance;
        // Gives up unless the game is focused and running, and the player is alive, on the ground,
        // outdoors, not swimming, flying, attached or teleporting, with no portal completion
        // pending.
        if (Disabled || Plugin.Instance?.Running != true || scene == null || world == null || builder == null || player == null || zones == null || net == null
            || !Application.isFocused || Time.timeScale <= 0 || player.IsDead() || player.IsTeleporting()
            || Travel.PendingPortalCompletion
            || player.InInterior() || !player.IsOnGround() || player.IsSwimming() || player.IsFlying() || player.IsAttached()) return;
        Vector3 velocity = player.GetVelocity(); velocity.y = 0;
        // Horizontal speed below 1 unit per second, or a non-finite velocity, issues nothing.
        if (!Finite(velocity.x) || !Finite(velocity.z) || velocity.sqrMagnitude < 1) return;
        float now = Time.unscaledTime;
        if (now < nextPoll) return;
        // The throttle is set before the checks below, so a failed check also waits for the next
        // poll.
        nextPoll = now + .25f;
        var heightmap = zones.m_zonePrefab.GetComponentInChildren<Heightmap>();
        if (heightmap == null) return;
        if (pending)
        {
            // A zone root resolves the pending sector without counting Ready. Otherwise a ready
            // heightmap within the allowance counts it. If neither applies, the sector is retried
            // on a later poll.
            if (Api.HasZoneRoot(zones, pendingSector)) { Remember(pendingSector, now); pending = false; }
            else if (Elapsed(started) < allowance && IsReady(pendingSector, heightmap)) { Ready++; Remember(pendingSector, now); pending = false; }
            if (pending || Elapsed(started) >= allowance) return;
        }
        // Look a zone ahead only once the native active area is loaded and
        // earlier requests have been consumed.
        if (now < nextRequest || !zones.IsActiveAreaLoaded()) return;
        int unconsumed = 0;
        // Drops entries 20 seconds old or newer than now, then counts remembered sectors that
        // still lack a zone root.
        for (int i = recent.Count - 1; i >= 0; i--)
            if (now < recent[i].At || now - recent[i].At >= RecentSeconds) recent.RemoveAt(i);
            else if (!Api.HasZoneRoot(zones, recent[i].Sector)) unconsumed++;
        if (unconsumed >= MaximumUnconsumed || Elapsed(started) >= allowance) return;
        SimulationDistance schedule = net.GetSyncedSimulationDistance();
        int radius = schedule.NearSimulationDistance;
        // Only near simulation radii from 1 to 3 are handled.
        if (radius < 1 || radius > 3) return;
        Vector2s current = ZoneSystem.GetZone(net.GetReferencePosition());
        Vector3 unit = velocity.normalized;
        // Looks three seconds of travel ahead, clamped to 16–32 units: speed 4 gives 16, speed 8
        // gives 24, and speed 15 gives 32.
        Vector2s along = ZoneSystem.GetZone(player.transform.position + unit * Mathf.Clamp(velocity.magnitude * 3f, 16f, 32f));
        // Steps at most one zone per axis toward that point: current (5,5) with along (7,4) gives
        // travel (6,4).
        Vector2s travel = new(current.x + Math.Sign(along.x - current.x), current.y + Math.Sign(along.y - current.y));
        if (travel == current) return;
        // Edge point lies radius + 1 zone sizes from the current zone's position along the
        // direction of travel.
        Vector3 edge = ZoneSystem.GetZonePos(current) + unit * ((radius + 1) * zones.m_zoneSize);
        Vector2s best = default;
        float bestDistance = float.PositiveInfinity;
        // Scans the (2r+1)² square around travel for the sector nearest the edge point that is
        // ahead of the player, has no zone root and was not recently remembered.
        for (int x = -radius; x <= radius; x++)
            for (int y = -radius; y <= radius; y++)
            {
                if (Elapsed(started) >= allowance) return;
                Vector2s sector = new(travel.x + x, travel.y + y);
                // Non-classic schedules keep only sectors that ZonesWithinRadius accepts.
                if (!schedule.IsClassic && !zones.ZonesWithinRadius(travel, sector, radius, false)) continue;
                if (Api.HasZoneRoot(zones, sector) || RecentlyRequested(sector)) continue;
                Vector3 position = ZoneSystem.GetZonePos(sector);
                Vector3 forward = position - player.transform.position; forward.y = 0;
                if (Vector3.Dot(forward, unit) <= 0) continue;
                Vector3 offset = position - edge; offset.y = 0;
                float distance = offset.sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = sector;
                }
            }
        if (float.IsPositiveInfinity(bestDistance) || Elapsed(started) >= allowance) return;
        // At most one request per second.
        nextRequest = now + 1f;
        Requests++;
        // A sector that is already ready counts immediately. Otherwise it waits as the pending
        // sector.
        if (IsReady(best, heightmap)) { Ready++; Remember(best, now); }
        else { pendingSector = best; pending = true; }
    }

    private static bool IsReady(Vector2s sector, Heightmap heightmap)
        => builder.IsTerrainReady(ZoneSystem.GetZonePos(sector), heightmap.m_width,
            heightmap.m_scale, heightmap.IsDistantLod, world);

    private static bool RecentlyRequested(Vector2s sector)
    {
        foreach (Recent entry in recent) if (entry.Sector == sector) return true;
        return false;
    }

    private static void Remember(Vector2s sector, float now)
    {
        // Removes any duplicate, then evicts the oldest entry once eight are held.
        for (int i = recent.Count - 1; i >= 0; i--) if (recent[i].Sector == sector) recent.RemoveAt(i);
        if (recent.Count >= MaximumRecent) recent.RemoveAt(0);
        recent.Add(new() { Sector = sector, At = now });
    }

    internal static void Reset()
    {
        recent.Clear(); scene = null; world = null; builder = null;
        Disabled = pending = false; nextPoll = nextRequest = 0; Ready = Requests = 0; LastCpuMs = 0;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static double Elapsed(long started) => (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
}
