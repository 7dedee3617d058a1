/*
 * When a render group subscriber's change handler runs with its renderer destroyed or unset, the
 * prefix unregisters the subscriber and skips the original handler; otherwise the original runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace InstaPort;

/// <summary>Unregisters a render group subscriber whose renderer is gone.</summary>
[HarmonyPatch(typeof(RenderGroupSubscriber), "OnGroupChanged")]
internal static class RemoveDeadRenderSubscription
{
    static readonly Action<RenderGroupSubscriber> unregister =
        AccessTools.MethodDelegate<Action<RenderGroupSubscriber>>(
            AccessTools.Method(typeof(RenderGroupSubscriber), "Unregister"));

    static bool Prefix(RenderGroupSubscriber __instance, MeshRenderer ___m_renderer)
    {
        if (___m_renderer != null) return true;
        if (__instance is not null) unregister(__instance);
        return false;
    }
}
