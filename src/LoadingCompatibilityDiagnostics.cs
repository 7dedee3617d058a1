/*
 * Once per session, after a local player exists and until Reset, logs one compatibility event. It
 * gives the version of one specific plugin when that plugin is loaded, warns when that plugin is
 * at a particular version, and lists the Harmony owners patching LocationPreparation.Enter. A
 * failure is traced and still counts as reported.
 */
using System;
using System.Collections.ObjectModel;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace InstaPort;

/// <summary>Read-only compatibility diagnostics; changes no foreign behavior.</summary>
internal static class LoadingCompatibilityDiagnostics
{
    static bool reported;

    internal static void Tick()
    {
        if (reported || !Player.m_localPlayer) return;
        // Set before the try, so a probe that fails is not repeated on every frame.
        reported = true;
        try
        {
            var hoeCam = "absent";
            if (Chainloader.PluginInfos.TryGetValue("valheim.hoecam", out var info))
                hoeCam = info.Metadata.Version.ToString();
            // info is null when the plugin is absent, so the comparison is then false and no
            // warning is logged.
            if (info?.Metadata.Version == new System.Version(0, 1, 9))
                Plugin.Log.LogWarning("Hoe Cam 0.1.9 forces saved terrain carriers " +
                    "to spawn synchronously, bypassing InstaPort staging. Update Hoe Cam " +
                    "to 0.1.10 or later to remove this measured loading stall.");
            var enter = AccessTools.Method(typeof(LocationPreparation), "Enter");
            var patch = enter == null ? null : Harmony.GetPatchInfo(enter);
            ReadOnlyCollection<string> owners = patch?.Owners;
            PortalDiagnostics.Event("loading_compatibility",
                "hoecam=" + hoeCam + " location_enter_patch_owners=" +
                (owners == null || owners.Count == 0 ? "none" : string.Join(",", owners)));
        }
        catch (Exception error)
        {
            Plugin.Trace("Loading compatibility diagnostic unavailable: " + error.GetType().Name);
        }
    }

    internal static void Reset() => reported = false;
}
