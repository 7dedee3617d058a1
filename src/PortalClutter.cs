/*
 * Loads, warms and draws the game's grass clutter around a destination point and renders it into a
 * given camera. KeepWarm periodically touches patches in a grid around the destination and,
 * optionally, a return point. Prepare runs the game's patch generation with a reduced distance and
 * times it against a budget. Draw issues instanced draws for nearby renderers and skips any the
 * game already submitted this frame, which the Harmony postfix on InstanceRenderer.CustomUpdate
 * records through NativeSubmitted. Any exception in these paths calls Disable, and nothing here
 * clears the disabled flag afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using Debug = UnityEngine.Debug;

namespace InstaPort {
  internal sealed class PortalClutter {
    /// <summary>
    /// Delegates and field references to non-public members of ClutterSystem and InstanceRenderer,
    /// resolved once when this nested class is first used.
    /// </summary>
    static class Native {
      internal delegate void TouchPatch(ClutterSystem self, Vector3 center, Vector2Int patch, ref bool generated, bool rebuildAll);
      internal static readonly TouchPatch Touch = AccessTools.MethodDelegate<TouchPatch>(AccessTools.Method(typeof(ClutterSystem), "GeneratePatch"));
      internal static readonly Action<ClutterSystem, bool, Vector3> Generate = AccessTools.MethodDelegate<Action<ClutterSystem, bool, Vector3>>(AccessTools.Method(typeof(ClutterSystem), "GeneratePatches"));
      internal static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> Quality = AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
      internal static readonly AccessTools.FieldRef<InstanceRenderer, int> Count = AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
      internal static readonly AccessTools.FieldRef<InstanceRenderer, float> LodCount = AccessTools.FieldRefAccess<InstanceRenderer, float>("m_lodCount");
      internal static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> Matrices = AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
      internal static readonly AccessTools.FieldRef<InstanceRenderer, BoundingSphere> Bounds = AccessTools.FieldRefAccess<InstanceRenderer, BoundingSphere>("m_bounds");
      internal static readonly AccessTools.FieldRef<InstanceRenderer, bool> Dirty = AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_dirtyBounds");
      internal static readonly Action<InstanceRenderer> UpdateBounds = AccessTools.MethodDelegate<Action<InstanceRenderer>>(AccessTools.Method(typeof(InstanceRenderer), "UpdateBounds"));
    }
    readonly Plane[] planes = new Plane[6];
    readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// Unscaled-time deadlines that rate-limit Prepare and KeepWarm independently.
    /// </summary>
    float nextBuild, nextTouch;
    bool disabled;
    internal string Status { get; private set; } = "idle";
    internal double CpuMs { get; private set; }
    internal int Draws { get; private set; }
    internal bool DrawLimitHit { get; private set; }

    /// <summary>
    /// Smallest of the draw distance, 40 units and five patch widths; for example, distance 80 and
    /// patch size 10 gives min(80, 40, 50) = 40.
    /// </summary>
    static float Radius(ClutterSystem clutter) => Mathf.Min(clutter.m_distance, 40f, clutter.m_grassPatchSize * 5f);
    internal void KeepWarm(Vector3 center, Vector3? returnCenter = null) {
      // Runs at most once every half second of unscaled time.
      if (disabled || !Plugin.Grass.Value || Time.unscaledTime < nextTouch) return;
      var clutter = ClutterSystem.instance; if (!clutter || clutter.m_menuHack || clutter.m_grassPatchSize < 1f) return;
      nextTouch = Time.unscaledTime + .5f;
      try {
        if (Native.Quality(clutter) == ClutterSystem.Quality.Off) return;
        TouchExisting(clutter, center);
        // The return point is touched only when it lies more than one unit from center, because
        // sqrMagnitude is compared with 1.
        if (returnCenter.HasValue && (center - returnCenter.Value).sqrMagnitude > 1f) TouchExisting(clutter, returnCenter.Value);
      } catch (Exception error) { Disable(error); }
    }

    static void TouchExisting(ClutterSystem clutter, Vector3 center) {
      var middle = clutter.GetVegPatch(center);
      // Grid half-width in patches, capped at 5. A radius of 40 with patch size 10 gives 4, so a 9
      // by 9 grid of 81 patches; the cap limits it to 11 by 11.
      var steps = Mathf.Min(5, Mathf.CeilToInt(Radius(clutter) / clutter.m_grassPatchSize));
      // One flag is shared by reference across every call in the grid and is not read afterwards.
      var generated = true;
      for (var z = -steps; z <= steps; z++) for (var x = -steps; x <= steps; x++)
          Native.Touch(clutter, center, new Vector2Int(middle.x + x, middle.y + z), ref generated, false);
    }

    internal void Prepare(Vector3 center, PerformanceBudget budget, double remainingMs) {
      CpuMs = 0;
      // CpuMs was already zeroed, so a skipped call reports no cost. Work also needs at least 0.25
      // ms of remaining budget.
      if (disabled || !Plugin.Grass.Value || remainingMs < .25 || Time.unscaledTime < nextBuild) return;
      var clutter = ClutterSystem.instance;
      if (!clutter || clutter.m_menuHack || clutter.m_grassPatchSize < 1f) return;
      try {
        if (Native.Quality(clutter) == ClutterSystem.Quality.Off) { Status = "disabled_in_game"; return; }
        var radius = Radius(clutter); if (Heightmap.HaveQueuedRebuild(center, radius)) { Status = "waiting_for_terrain"; return; }
        // The gate is rearmed before the work, so an exception still delays the next attempt by 25
        // ms.
        nextBuild = Time.unscaledTime + .025f;
        // Generation temporarily uses the shrunk radius and may consume Unity's global random
        // sequence. Both are restored in finally so the game's own clutter settings and random
        // state are unchanged, even on failure.
        var originalDistance = clutter.m_distance; var original = UnityEngine.Random.state;
        clock.Restart();
        try { clutter.m_distance = radius; Native.Generate(clutter, false, center); Status = "native_patches"; }
        finally { clutter.m_distance = originalDistance; UnityEngine.Random.state = original; clock.Stop(); CpuMs = clock.Elapsed.TotalMilliseconds; }
        // A slow build over 8 ms backs off to one attempt per half second. Past 35 ms it also
        // triggers the budget's emergency pause.
        if (CpuMs > 8) { nextBuild = Time.unscaledTime + .5f; PortalDiagnostics.Event("grass_work", "cpu_ms=" + CpuMs.ToString("F2")); }
        if (CpuMs > 35) budget.EmergencyPause(Time.unscaledTime);
      } catch (Exception error) { Disable(error); }
    }
    /// <summary>
    /// Static per-frame record of renderers the game drew itself; it is shared by all PortalClutter
    /// instances.
    /// </summary>
    static readonly HashSet<InstanceRenderer> submitted = new HashSet<InstanceRenderer>();
    static int submittedFrame = -1;

    internal static void NativeSubmitted(InstanceRenderer instance) {
      var client = Plugin.Instance?.Client;
      if (client == null || !client.Selected || !Plugin.Preview.Value || !Plugin.Grass.Value || client.Clutter.disabled) return;
      try {
        // The first call in a new frame discards the previous frame's entries.
        if (submittedFrame != Time.frameCount) { submittedFrame = Time.frameCount; submitted.Clear(); }
        if (Native.Count(instance) == 0 || !Utils.GetMainCamera()) return;
        if (instance.m_frustumCull && !Utils.InsideMainCamera(Native.Bounds(instance))) return;
        // Records a renderer only when the game would actually draw it. The float LOD count is
        // truncated, so a value of 0.7 counts as zero and is not recorded.
        if (!instance.m_useLod || (int)Native.LodCount(instance) > 0) submitted.Add(instance);
      } catch (Exception error) { client.Clutter.Disable(error); }
    }

    internal void Draw(Camera camera, Vector3 center) {
      Draws = 0; DrawLimitHit = false;
      var clutter = ClutterSystem.instance; if (disabled || !Plugin.Grass.Value || !clutter || !SystemInfo.supportsInstancing) return;
      try {
        if (Native.Quality(clutter) == ClutterSystem.Quality.Off) return;
        // Renderers are accepted up to one patch beyond the radius, measured horizontally and
        // compared squared.
        GeometryUtility.CalculateFrustumPlanes(camera, planes); var maximum = Radius(clutter) + clutter.m_grassPatchSize;
        // Nothing is drawn unless the camera renders the InstanceRenderer layer, since the draws
        // are issued on that layer.
        var layer = LayerMask.NameToLayer("InstanceRenderer"); if (layer < 0 || (camera.cullingMask & (1 << layer)) == 0) return;
        foreach (IMonoUpdater updater in InstanceRenderer.Instances) {
          var instance = updater as InstanceRenderer; if (!instance || !instance.isActiveAndEnabled || !instance.m_mesh || !instance.m_material || !instance.m_material.enableInstancing) continue;
          var sample = instance.transform.position - center; sample.y = 0; if (sample.sqrMagnitude > maximum * maximum) continue;
          var count = Native.Count(instance); if (count == 0) continue;
          // Skips renderers the game already submitted this frame, which avoids drawing the same
          // grass twice.
          if (submittedFrame == Time.frameCount && submitted.Contains(instance)) continue;
          if (Native.Dirty(instance)) Native.UpdateBounds(instance);
          var bounds = Native.Bounds(instance); var visible = true;
          // The bounding sphere is culled only when it lies entirely behind one of the six frustum
          // planes.
          for (var plane = 0; plane < planes.Length; plane++) if (planes[plane].GetDistanceToPoint(bounds.position) < -bounds.radius) { visible = false; break; }
          if (!visible) continue;
          // LOD distance is measured from the camera, horizontally when the renderer uses XZ
          // distance.
          var view = instance.transform.position - camera.transform.position; if (instance.m_useXZLodDistance) view.y = 0;
          var visibleCount = PreviewDetail.InstanceCount(count, instance.m_useLod, view.magnitude, instance.m_lodMinDistance, instance.m_lodMaxDistance);
          if (visibleCount == 0) continue;
          // The limit is checked after culling, so DrawLimitHit is set only when a 257th draw was
          // actually pending.
          if (Draws >= 256) { DrawLimitHit = true; break; }
          Graphics.DrawMeshInstanced(instance.m_mesh, 0, instance.m_material, Native.Matrices(instance), visibleCount, null, instance.m_shadowCasting, true, layer, camera, LightProbeUsage.BlendProbes, null);
          Draws++;
        }
      } catch (Exception error) { Disable(error); }
    }

    void Disable(Exception e) {
      // Repeat failures are ignored, so the warning is logged once.
      if (disabled) return;
      disabled = true; Status = "unavailable"; Plugin.Log.LogWarning("Destination grass unavailable; travel and the scene preview remain active. " + e);
    }

    internal void Clear() {
      submitted.Clear(); submittedFrame = -1; Draws = 0; CpuMs = 0; nextBuild = nextTouch = 0;
      // A disabled instance keeps its "unavailable" status across Clear.
      if (!disabled) Status = "idle";
    }
  }

  [HarmonyPatch(typeof(InstanceRenderer), nameof(InstanceRenderer.CustomUpdate))]
  internal static class TrackNativeInstancing {
    static void Postfix(InstanceRenderer __instance) => PortalClutter.NativeSubmitted(__instance);
  }
}
