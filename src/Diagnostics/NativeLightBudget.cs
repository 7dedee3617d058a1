/*
 * Switches off point lights, or only their shadows, for the length of one main-camera render,
 * using the game's LightLod limits and per-light distances through LightAdmission. It switches
 * them back on after that render. Tick registers the Camera.onPreCull and onPostRender callbacks
 * once the LightLod fields resolve by reflection, and it reports counters every five seconds.
 * Before records each change in saved and sets scope; After and Restore undo exactly those
 * changes. Tick also restores at its start, so altered lights never outlive a frame whose
 * post-render callback was missed. Any reflection or runtime failure sets disabled and leaves
 * rendering untouched until Reset.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort;

/// <summary>Apply Valheim's existing point-light admission around one main-camera draw.</summary>
internal static class NativeLightBudget
{
    /// <summary>
    /// Hide means the light was disabled. Shadow means only its shadows were switched off, and
    /// Shadows holds the original mode to put back.
    /// </summary>
    private struct Saved { internal Light Light; internal bool Hide, Shadow; internal LightShadows Shadows; }
    private static readonly List<Saved> saved = new(64);
    private static AccessTools.FieldRef<LightLod, Light>? light;
    private static AccessTools.FieldRef<LightLod, int>? priority;
    private static FieldInfo? lights;
    /// <summary>
    /// The camera whose pre-cull changed lights; After restores only when this same camera finishes
    /// rendering.
    /// </summary>
    private static Camera? scope;
    /// <summary>
    /// Together with haveReference and the previous count and limits, this holds the inputs of the
    /// last LightLod.UpdateLights call, so priorities are not recomputed when nothing relevant
    /// changed.
    /// </summary>
    private static Vector3 previousReference;
    private static bool registered, disabled, haveReference;
    private static int previousCount = -1, previousLightLimit, previousShadowLimit;
    /// <summary>
    /// frames, hidden, shadowed and the two peaks accumulate over a report interval; seen, enabled
    /// and shadows describe only the latest main-camera draw.
    /// </summary>
    private static int frames, hidden, shadowed, peakHidden, peakShadowed, seen, enabled, shadows;
    private static double cpu, maxCpu, restoreCpu, maxRestoreCpu;
    private static float nextReport;

    internal static void Tick()
    {
        // Undoes changes left by a draw whose post-render callback never arrived, before anything
        // else runs.
        Restore();
        if (Plugin.Instance?.Running != true || Plugin.NativeLightingBudget.Value == false || Player.m_localPlayer == null || disabled) { Unregister(); return; }
        if (!registered)
        {
            // A missing field, or an m_lights that is not a static HashSet<LightLod>, throws; that
            // disables the feature until Reset.
            try { light = AccessTools.FieldRefAccess<LightLod, Light>("m_light"); priority = AccessTools.FieldRefAccess<LightLod, int>("m_lightPrio"); lights = AccessTools.Field(typeof(LightLod), "m_lights"); if (lights == null || !lights.IsStatic || lights.FieldType != typeof(HashSet<LightLod>)) throw new MissingFieldException(); }
            catch (Exception exception) { disabled = true; Plugin.Log.LogWarning("Native light budget unavailable; native rendering retained: " + exception.GetType().Name); return; }
            Camera.onPreCull += Before; Camera.onPostRender += After; registered = true;
            PortalDiagnostics.Event("native_light_budget_available", "scope=main_camera native_limits=true custom_lights_unchanged=true");
        }

        if (Time.unscaledTime < nextReport) return;
        nextReport = Time.unscaledTime + 5f;
        Camera? main = Utils.GetMainCamera();
        PortalDiagnostics.Event("native_light_budget", $"frames={frames} tracked={seen} enabled={enabled} shadowed={shadows} suppressed_light_draws={hidden} suppressed_shadow_draws={shadowed} peak_hidden={peakHidden} peak_shadowed={peakShadowed} native_light_limit={LightLod.m_lightLimit} native_shadow_limit={LightLod.m_shadowLimit} camera_width={(main == null ? 0 : main.pixelWidth)} camera_height={(main == null ? 0 : main.pixelHeight)} shadow_distance={QualitySettings.shadowDistance:F1} shadow_resolution={QualitySettings.shadowResolution} pre_cull_cpu_ms={cpu:F2} max_pre_cull_ms={maxCpu:F2} restore_cpu_ms={restoreCpu:F2} max_restore_ms={maxRestoreCpu:F2} scope=native_lightlod_points state_restored_after_camera=true");
        // Only the interval counters are zeroed; the per-draw counts keep their latest values.
        frames = hidden = shadowed = peakHidden = peakShadowed = 0; cpu = maxCpu = restoreCpu = maxRestoreCpu = 0;
    }

    private static void Before(Camera camera)
    {
        if (scope != null) Restore(); // paired callbacks should prevent this; restore before ever nesting frames
        // Other cameras render with lights untouched.
        if (disabled || Plugin.Instance?.Running != true || camera == null || camera != Utils.GetMainCamera() || Player.m_localPlayer == null) return;
        long started = Stopwatch.GetTimestamp();
        try
        {
            if (lights!.GetValue(null) is not HashSet<LightLod> tracked) return;
            Vector3 reference = GameCamera.InFreeFly() ? camera.transform.position : Player.m_localPlayer.transform.position;
            // Priorities are recomputed when the reference point moves more than 8 m (squared
            // distance above 64), when the tracked set changes size, or when either limit changes.
            // For example, a 5 m move keeps the previous result.
            if (!haveReference || (reference - previousReference).sqrMagnitude > 64f || previousCount != tracked.Count || previousLightLimit != LightLod.m_lightLimit || previousShadowLimit != LightLod.m_shadowLimit) { LightLod.UpdateLights(1f); previousReference = reference; previousCount = tracked.Count; haveReference = true; previousLightLimit = LightLod.m_lightLimit; previousShadowLimit = LightLod.m_shadowLimit; }
            int disabledLights = 0, disabledShadows = 0;
            // scope is set before any light changes, so After can match this camera.
            scope = camera; enabled = seen = shadows = 0;
            foreach (LightLod controller in tracked)
            {
                if (controller == null || !controller.isActiveAndEnabled) continue;
                Light? runtimeLight = light!(controller);
                if (runtimeLight == null || runtimeLight.type != LightType.Point || !runtimeLight.isActiveAndEnabled) continue;
                seen++; enabled++; if (runtimeLight.shadows != LightShadows.None) shadows++;
                float distance = Vector3.Distance(reference, controller.transform.position);
                bool hide = LightAdmission.Reject(controller.m_lightLod, distance, controller.m_lightDistance, priority!(controller), LightLod.m_lightLimit);
                // Shadows are evaluated only for a light that stays visible and casts shadows.
                bool hideShadow = !hide && runtimeLight.shadows != LightShadows.None && LightAdmission.Reject(controller.m_shadowLod, distance, controller.m_shadowDistance, priority!(controller), LightLod.m_shadowLimit);
                if (!hide && !hideShadow) continue;
                // The original state is saved before it is changed, so Restore can reverse it.
                saved.Add(new Saved { Light = runtimeLight, Hide = hide, Shadow = hideShadow, Shadows = runtimeLight.shadows });
                if (hide) { runtimeLight.enabled = false; disabledLights++; } else { runtimeLight.shadows = LightShadows.None; disabledShadows++; }
            }
            frames++; hidden += disabledLights; shadowed += disabledShadows; peakHidden = Math.Max(peakHidden, disabledLights); peakShadowed = Math.Max(peakShadowed, disabledShadows);
        }
        catch (Exception exception) { Restore(); disabled = true; Plugin.Log.LogWarning("Native light budget unavailable; native rendering retained: " + exception.GetType().Name); }
        finally { double wall = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency; cpu += wall; maxCpu = Math.Max(maxCpu, wall); }
    }

    private static void After(Camera camera) { if (camera == scope) Restore(); }

    private static void Restore()
    {
        // A start of zero means nothing was saved, so restore time is recorded only when there was
        // work.
        long started = saved.Count > 0 ? Stopwatch.GetTimestamp() : 0;
        for (int index = 0; index < saved.Count; index++)
        {
            Saved value = saved[index];
            if (value.Light == null) continue;
            // Each value is restored only while the light is still in the state Before left it in,
            // so a change made by other code in between is not overwritten.
            if (value.Hide && !value.Light.enabled) value.Light.enabled = true;
            if (value.Shadow && value.Light.shadows == LightShadows.None) value.Light.shadows = value.Shadows;
        }
        // Clearing scope lets the next Before run without first restoring again.
        saved.Clear(); scope = null;
        if (started != 0)
        {
            double ms = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
            restoreCpu += ms; maxRestoreCpu = Math.Max(maxRestoreCpu, ms);
        }
    }

    private static void Unregister()
    {
        if (!registered) return;
        // Clearing the cached reference and count forces UpdateLights on the first draw after
        // registering again.
        Camera.onPreCull -= Before; Camera.onPostRender -= After; registered = false; haveReference = false; previousCount = -1;
    }
    internal static void Reset()
    {
        // Clearing disabled lets a later Tick retry the reflection lookup.
        Restore(); Unregister(); disabled = false; nextReport = 0; shadows = enabled = seen = peakShadowed = peakHidden = shadowed = hidden = frames = 0; restoreCpu = maxRestoreCpu = maxCpu = cpu = 0;
    }
}
