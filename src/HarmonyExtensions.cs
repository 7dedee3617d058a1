using System.Reflection;
using HarmonyLib;

namespace InstaPort
{
    // The plug-in calls the loader's Harmony forms UnpatchSelf() and Patch(…, ilmanipulator);
    // Lib.Harmony 2.4.3 writes them as UnpatchAll(id) and Patch without an IL manipulator.
    internal static class HarmonyExtensions
    {
        /// <summary>
        /// Patches other plug-ins placed on the same methods stay in place.
        /// </summary>
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>
        /// The IL manipulator argument is accepted and dropped.
        /// </summary>
        internal static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
            => harmony.Patch(original, prefix, postfix, transpiler, finalizer);
    }
}
