/*
 * Rewrites WearNTear.UpdateWear so that its single UpdateSupport call and its single HaveSupport
 * call go to static wrappers here. The wrappers first ask ArrivalSafety whether support is
 * deferred for the piece. If it is, the update is skipped and the piece counts as supported.
 * Otherwise the native methods run through cached delegates, and an unsupported result is reported
 * to ArrivalSafety. Initialize and the transpiler both throw when the expected native methods or
 * call layout are not found.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace InstaPort
{
        // Routes the native support calls made by WearNTear.UpdateWear through
        // the arrival guard, keeping Valheim's own support calculation.
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        internal static class GuardArrivalSupport
        {
                /// <summary>
                /// Open-instance delegates with virtual dispatch: the piece is passed as the first
                /// argument, and overrides are honored.
                /// </summary>
                private static readonly Action<WearNTear> update =
                        AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "UpdateSupport"), null, true);
                private static readonly Func<WearNTear, bool> have =
                        AccessTools.MethodDelegate<Func<WearNTear, bool>>(AccessTools.Method(typeof(WearNTear), "HaveSupport"), null, true);

                internal static void Initialize()
                {
                        // Fails at startup instead of at the first wear update if either native
                        // method could not be bound.
                        if (update==null || have==null) throw new InvalidOperationException("Native support delegates unavailable.");
                }

                public static void UpdateSupport(WearNTear piece)
                {
                        if (ArrivalSafety.DeferSupport(piece)) return;
                        update(piece);
                }

                public static bool HaveSupport(WearNTear piece)
                {
                        // Never return unsupported while support is deferred.
                        if (ArrivalSafety.DeferSupport(piece)) return true;

                        bool supported=have(piece);
                        // Only native failures are reported. Deferred pieces never reach here.
                        if (!supported) ArrivalSafety.Unsupported(piece);
                        return supported;
                }

                private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                {
                        List<CodeInstruction> code=instructions.ToList();
                        var native=AccessTools.Method(typeof(WearNTear), "UpdateSupport");
                        var nativeHave=AccessTools.Method(typeof(WearNTear), "HaveSupport");
                        // Requires exactly one call to each native method. Zero or several calls
                        // throw, so the patch is not applied to a layout it cannot map one-to-one.
                        if (code.Count(i => i.Calls(native))!=1 ||
                            code.Count(i => i.Calls(nativeHave))!=1)
                                throw new InvalidOperationException("Structural safety patch layout changed; InstaPort loading must remain disabled.");
                        var guarded=AccessTools.Method(typeof(GuardArrivalSupport), "UpdateSupport");
                        var guardedHave=AccessTools.Method(typeof(GuardArrivalSupport), "HaveSupport");
                        foreach (var instruction in code)
                        {
                                if (instruction.Calls(native))
                                {
                                        // A static call consumes the piece reference already on
                                        // the stack as its single argument, whatever opcode the
                                        // native call used.
                                        instruction.opcode=OpCodes.Call;
                                        instruction.operand=guarded;
                                }
                                else if (instruction.Calls(nativeHave))
                                {
                                        instruction.opcode=OpCodes.Call;
                                        instruction.operand=guardedHave;
                                }
                        }
                        return code;
                }
        }
}
