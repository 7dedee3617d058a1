/*
 * Hooks the game's portal trigger and teleport methods so portal trips can finish early or be
 * completed seamlessly, and keeps the state of one tracked trip for the local player. The trigger
 * patch raises SeamlessTravel.NaturalTrigger while the portal trigger handler runs. The TeleportTo
 * patches try a seamless completion for distant portal teleports, then start tracking any teleport
 * that really began. The UpdateTeleport patch swaps the game's fixed 2 and 8 second waits for
 * Travel's threshold methods. Travel.Tick then watches the trip, ends it when teleporting stops,
 * and decides whether the finish wait may be shortened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort
{
    [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
    internal static class NativePortalTrigger
    {
        /// <summary>
        /// The previous flag goes into Harmony's __state so the finalizer can put it back, which
        /// keeps nested trigger calls correct.
        /// </summary>
        private static void Prefix(ref bool __state)
        {
            __state = SeamlessTravel.NaturalTrigger;
            SeamlessTravel.NaturalTrigger = true;
        }

        /// <summary>
        /// Finalizers run even when the original method throws, so the flag is always restored; the
        /// exception is returned unchanged so Harmony rethrows it.
        /// </summary>
        private static Exception Finalizer(bool __state, Exception __exception)
        {
            SeamlessTravel.NaturalTrigger = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class CompleteRunThrough
    {
        /// <summary>
        /// Only distant teleports made during a portal call are intercepted; all others run
        /// natively. Returning false skips the native TeleportTo and reports success through
        /// __result. __state holds a cooldown to restore, or null.
        /// </summary>
        private static bool Prefix(Player __instance, Vector3 pos, Quaternion rot,
            bool distantTeleport, ref bool __result, ref float? __state)
        {
            __state = null;
            if (!distantTeleport || !Travel.InPortalCall) return true;
            try
            {
                if (!SeamlessTravel.TryComplete(__instance, pos, rot))
                {
                    if (SeamlessTravel.NativeReturnAllowed(__instance))
                    {
                        // The current cooldown is saved before it is forced to 2; the finalizer
                        // restores it only if the native call did not start a teleport.
                        __state = TravelApi.Cooldown(__instance);
                        TravelApi.Cooldown(__instance) = 2f;
                    }
                    return true;
                }
                __result = true;
                return false;
            }
            catch (Exception exception)
            {
                // The value is captured before Reset so the log and the choice below reflect the
                // state at the moment of failure.
                bool moved = SeamlessTravel.CompletedNow;
                SeamlessTravel.Reset();
                // If the seamless completion has already moved the player,
                // falling through now would perform a second native jump.
                Plugin.Log.LogError("Run-through error; already moved=" +
                    moved + ". " + exception);
                if (moved)
                {
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// When a teleport did start, the forced value of 2 is kept. When none started, the saved
        /// cooldown is written back.
        /// </summary>
        private static Exception Finalizer(Player __instance, float? __state,
            Exception __exception)
        {
            if (__state != null && !__instance.IsTeleporting())
                TravelApi.Cooldown(__instance) = (float)__state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class RememberTrip
    {
        /// <summary>
        /// Runs after the prefix, so __result covers both seamless and native outcomes. Tracking
        /// starts only for the local player and only when a teleport is actually underway.
        /// InPortalCall decides whether the trip counts as a portal trip.
        /// </summary>
        private static void Postfix(Player __instance, Vector3 pos, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer &&
                __instance.IsTeleporting())
                Travel.Start(Travel.InPortalCall, pos);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class ShortenWarmWait
    {
        /// <summary>
        /// UpdatingLocal limits the shortened thresholds to the local player's UpdateTeleport; the
        /// previous value is saved for the finalizer.
        /// </summary>
        private static void Prefix(Player __instance, ref bool __state)
        {
            __state = Travel.UpdatingLocal;
            Travel.UpdatingLocal = __instance == Player.m_localPlayer;
        }
        private static Exception Finalizer(bool __state, Exception __exception)
        {
            Travel.UpdatingLocal = __state;
            return __exception;
        }

        /// <summary>
        /// Both constants are counted before any change is made. Patching happens only when exactly
        /// one 2f load and one 8f load exist. For example, two 8f loads leave the method untouched
        /// and log a warning.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int move = 0, finish = 0;
            foreach (CodeInstruction instruction in code)
                if (instruction.opcode == OpCodes.Ldc_R4)
                {
                    if ((float)instruction.operand == 2f) move++;
                    if ((float)instruction.operand == 8f) finish++;
                }
            if (move != 1 || finish != 1)
            {
                Plugin.Log.LogWarning("Warm-travel timing patch skipped: " +
                    "unexpected teleport method. Previews and preloading remain available.");
                return code;
            }
            foreach (CodeInstruction instruction in code)
                if (instruction.opcode == OpCodes.Ldc_R4)
                {
                    if ((float)instruction.operand == 2f)
                    {
                        // A static call with no arguments pushes one float just as ldc.r4 does, so
                        // the stack shape is unchanged. Reusing the instruction object keeps any
                        // labels attached to it.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(Travel),
                            nameof(Travel.MoveThreshold));
                    }
                    else if ((float)instruction.operand == 8f)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(Travel),
                            nameof(Travel.FinishThreshold));
                    }
                }
            return code;
        }
    }

    internal static class Travel
    {
        internal static bool InPortalCall;
        internal static TeleportWorld CallingPortal;
        internal static bool UpdatingLocal;
        private static bool tracked, portalTrip, warm, fast, moved;
        internal static bool PortalInFlight { get { return tracked && portalTrip; } }
        private static float started, readySince, nextCheck;
        private static Vector3 arrival;
        internal static Vector3 ArrivalPosition { get { return arrival; } }
        /// <summary>
        /// The comparison is on squared distance, so 36 means within 6 units; a point 5 units away
        /// gives 25 and matches.
        /// </summary>
        internal static bool MatchesArrival(Vector3 point)
        {
            return (point - arrival).sqrMagnitude < 36f;
        }
        /// <summary>
        /// This is true in the window after a tracked portal teleport has ended but before Tick has
        /// reset the tracking.
        /// </summary>
        internal static bool PendingPortalCompletion
        {
            get
            {
                return tracked && portalTrip && Player.m_localPlayer != null &&
                    !Player.m_localPlayer.IsTeleporting();
            }
        }
        /// <summary>
        /// Requires a portal teleport in progress, with both the target and ZNet's reference
        /// position within 6 units of the arrival point.
        /// </summary>
        internal static bool CanRetainDeparture(Vector3 target)
        {
            if (!tracked || !portalTrip || Player.m_localPlayer == null ||
                !Player.m_localPlayer.IsTeleporting() || ZNet.instance == null)
                return false;
            if ((target - arrival).sqrMagnitude >= 36f) return false;
            Vector3 reference = ZNet.instance.GetReferencePosition();
            return (reference - arrival).sqrMagnitude < 36f;
        }

        /// <summary>
        /// Fields are overwritten rather than cleared first, so a new Start replaces any trip still
        /// tracked. A failure to notify the client is logged and does not stop native travel.
        /// </summary>
        internal static void Start(bool portal, Vector3 pos)
        {
            tracked = true; portalTrip = portal; arrival = pos;
            started = Time.unscaledTime;
            if (portal)
            {
                try
                {
                    if (Plugin.Instance?.Client != null)
                        Plugin.Instance.Client.BeginNativeTransit(CallingPortal, pos);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Native portal focus unavailable; " +
                        "native travel continues: " + exception);
                }
            }
            warm = Plugin.Instance?.Client?.ReadyFor(pos) == true;
            // Zero in readySince means the destination has not been ready yet; the later timing
            // checks rely on that.
            readySince = nextCheck = 0f; fast = moved = false;
            if (portal)
            {
                if (!SeamlessTravel.Armed)
                    PortalDiagnostics.BeforeCross("native", Plugin.Instance?.Client);
                ArrivalSafety.Track(pos);
                PortalDiagnostics.Event("native_start", "warm=" + warm);
            }
            if (portal)
                Plugin.Log.LogInfo("Portal travel started; destination " +
                    "preloaded=" + warm + ".");
        }

        /// <summary>
        /// Once teleporting stops, portal trips hand their arrival to seamless travel and the
        /// client before Reset. While underway, the first approach within 2 units (squared 4) marks
        /// the player as moved. The readiness work is throttled to once every 0.1 seconds.
        /// </summary>
        internal static void Tick()
        {
            if (!tracked) return;
            Player player = Player.m_localPlayer;
            if (player == null) { Reset(); return; }
            if (!player.IsTeleporting())
            {
                if (portalTrip)
                    Plugin.Log.LogInfo("Portal travel completed in " +
                        (Time.unscaledTime - started).ToString("F2") +
                        "s; accelerated=" + fast + ".");
                if (portalTrip)
                {
                    PortalDiagnostics.Event("native_complete",
                        "elapsed_s=" + (Time.unscaledTime - started).ToString("F3") +
                        " accelerated=" + fast);
                    PortalDiagnostics.StartAfter();
                    SeamlessTravel.RememberNativeArrival(player,
                        Plugin.Instance?.Client?.Target);
                    Plugin.Instance?.Client?.CompleteSeamlessArrival();
                }
                Reset();
                return;
            }
            if (portalTrip && !moved &&
                (player.transform.position - arrival).sqrMagnitude < 4f)
            {
                moved = true;
                BuildingVisuals.BeginReturn(player.transform.position);
                PortalDiagnostics.Event("native_moved", "elapsed_s=" +
                    (Time.unscaledTime - started).ToString("F3"));
            }
            if (!portalTrip || !Plugin.Faster.Value || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .1f;
            // warm only turns on during a trip, never back off, so one earlier preload result is
            // enough.
            warm |= Plugin.Instance?.Client?.ReadyFor(arrival) == true;
            bool streaming = warm && ZNetScene.instance != null &&
                ZoneSystem.instance != null && PortalReadiness.IsAreaReady(ZNetScene.instance, arrival) &&
                StreamingController.ArrivalCommitted(arrival) &&
                ZoneSystem.instance.FindFloor(arrival, out _);
            // Any failed readiness check restarts the ready timer and cancels early finishing.
            if (!streaming) { readySince = 0f; fast = false; return; }
            if (readySince == 0f) readySince = Time.unscaledTime;
            // Elapsed time since the destination became ready and since the trip began are both
            // passed. Rules decides whether fast may be set.
            fast = Rules.CanFinishEarly(portalTrip, warm, streaming, streaming,
                Time.unscaledTime - readySince, Time.unscaledTime - started);
        }

        /// <summary>
        /// Replaces the game's 2 second constant: 0.7 for the local player's warm portal trip when
        /// Faster is on, otherwise 2.
        /// </summary>
        public static float MoveThreshold()
        {
            return UpdatingLocal && tracked && portalTrip && Plugin.Faster.Value && warm ? .7f : 2f;
        }
        /// <summary>
        /// Replaces the 8 second constant: 1.25 once Tick has set fast, otherwise 8.
        /// </summary>
        public static float FinishThreshold()
        {
            return UpdatingLocal && tracked && portalTrip && Plugin.Faster.Value && fast ? 1.25f : 8f;
        }

        /// <summary>
        /// arrival and the timers are left as they are, since Start overwrites them. InPortalCall
        /// and CallingPortal are cleared here too.
        /// </summary>
        internal static void Reset()
        {
            InPortalCall = moved = fast = warm = portalTrip = tracked = false;
            CallingPortal = null;
        }
    }
}
