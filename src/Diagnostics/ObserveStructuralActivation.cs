/*
 * Harmony hooks that tell ArrivalSafety about structural pieces and about anything that may change
 * their support. The Awake and OnPlaced postfixes report new pieces and terrain components. The
 * other prefixes mark the affected ZDO, heightmap or network view dirty, each with a reason
 * string. Deserialize is bracketed so that ArrivalSafety can compare a record's state before and
 * after received data. Two destroy paths are only traced, and any tracing exception is discarded.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InstaPort
{
        [HarmonyPatch(typeof(WearNTear),"Awake")]
        internal static class ObserveStructuralActivation
        {
                /// <summary>
                /// Harmony injects the piece's private m_nview field so ArrivalSafety gets its
                /// network view.
                /// </summary>
                private static void Postfix(WearNTear __instance, ZNetView ___m_nview)
                {
                        ArrivalSafety.SawPiece(__instance,___m_nview);
                }
        }

        [HarmonyPatch(typeof(TerrainComp),"Awake")]
        internal static class ObserveStructuralTerrainComponent
        {
                private static void Postfix(TerrainComp __instance)
                {
                        ArrivalSafety.TerrainAwake(__instance);
                }
        }
        [HarmonyPatch(typeof(WearNTear),"OnPlaced")]
        internal static class ObserveStructuralPlacement
        {
                private static void Postfix(WearNTear __instance) { ArrivalSafety.Placed(__instance); }
        }

        [HarmonyPatch(typeof(ZNetScene),"CreateObject")]
        internal static class InvalidateStructuralCreation
        {
                /// <summary>
                /// Runs before the scene instantiates an object for the ZDO.
                /// </summary>
                private static void Prefix(ZDO zdo) { ArrivalSafety.Dirty(zdo,"create"); }
        }

        [HarmonyPatch]
        internal static class InvalidateStructuralRecords
        {
                static IEnumerable<MethodBase> TargetMethods()
                {
                        yield return AccessTools.Method(typeof(ZDOMan),"AddToSector");
                        yield return AccessTools.Method(typeof(ZDOMan),"RemoveFromSector");
                }
                /// <summary>
                /// The reason is the patched method's name, either AddToSector or RemoveFromSector.
                /// </summary>
                private static void Prefix(ZDO __0, MethodBase __originalMethod) { ArrivalSafety.Dirty(__0,__originalMethod.Name); }
        }

        [HarmonyPatch(typeof(ZDO),"Deserialize")]
        internal static class InvalidateStructuralReceivedData
        {
                /// <summary>
                /// The state taken before deserializing is handed to the postfix through Harmony's
                /// __state.
                /// </summary>
                private static void Prefix(ZDO __instance, out ArrivalSafety.RecordState __state) { __state=ArrivalSafety.BeforeReceive(__instance); }
                private static void Postfix(ZDO __instance, ArrivalSafety.RecordState __state) { ArrivalSafety.Received(__instance,__state); }
        }

        // Record only a real movement.
        [HarmonyPatch(typeof(ZDO),"InternalSetPosition")]
        internal static class InvalidateStructuralMovement
        {
                private static void Prefix(ZDO __instance, Vector3 __0, out bool __state)
                {
                        // Uses Unity's approximate Vector3 inequality, so a position equal within
                        // a tiny tolerance is not treated as movement.
                        __state=__instance.GetPosition()!=__0;
                        // The ZDO is dirtied both before and after the move, so ArrivalSafety sees
                        // it at the old and the new position.
                        if (__state) ArrivalSafety.Dirty(__instance,"move_before");
                }
                private static void Postfix(ZDO __instance, bool __state)
                { if (__state) ArrivalSafety.Dirty(__instance,"move_after"); }
        }

        [HarmonyPatch]
        internal static class InvalidateStructuralTerrain
        {
                static IEnumerable<MethodBase> TargetMethods()
                {
                        yield return AccessTools.Method(typeof(Heightmap),"Poke");
                        yield return AccessTools.Method(typeof(Heightmap),"Regenerate");
                        yield return AccessTools.Method(typeof(Heightmap),"OnDestroy");
                }
                /// <summary>
                /// The reason is prefixed, for example terrain_Poke or terrain_OnDestroy.
                /// </summary>
                private static void Prefix(Heightmap __instance, MethodBase __originalMethod) { ArrivalSafety.Dirty(__instance,"terrain_"+__originalMethod.Name); }
        }

        [HarmonyPatch]
        internal static class InvalidateStructuralUnload
        {
                static IEnumerable<MethodBase> TargetMethods()
                {
                        yield return AccessTools.Method(typeof(ZNetView),"ResetZDO");
                        yield return AccessTools.Method(typeof(ZNetView),"OnDestroy");
                }
                /// <summary>
                /// Uses the view's current ZDO before ResetZDO or OnDestroy runs.
                /// </summary>
                private static void Prefix(ZNetView __instance, MethodBase __originalMethod) { ArrivalSafety.Dirty(__instance.GetZDO(),__originalMethod.Name); }
        }

        // This instrumentation only records the accepted arguments and then
        // lets the original method run.
        [HarmonyPatch(typeof(Destructible),"Destroy",typeof(HitData))]
        internal static class DiagnoseArrivalDestructible
        {
                private static void Prefix(Destructible __instance, HitData __0)
                { try { ArrivalSafety.Trace(__instance,"destructible",__0); } catch (Exception) {} }
        }

        [HarmonyPatch(typeof(ZNetScene),"Destroy",typeof(GameObject))]
        internal static class DiagnoseArrivalNetworkDestruction
        {
                /// <summary>
                /// A null object is not traced, but ZNetScene.Destroy still runs.
                /// </summary>
                private static void Prefix(GameObject go)
                { try { if (go!=null) ArrivalSafety.Trace(go.transform,"network_destroy",null); } catch (Exception) {} }
        }
}
