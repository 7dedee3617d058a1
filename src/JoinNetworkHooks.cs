/*
 * Installs Harmony postfixes on ZDOMan's peer add, peer remove and server send-sorting methods, so
 * the plugin's network component hears of each joining or leaving peer and sees each sorted send
 * list. If a target or its expected signature is absent, nothing is patched, and an exception
 * while patching is only logged as a warning.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace InstaPort
{
    static class JoinNetworkHooks
    {
        internal static void Install(Harmony h)
        {
            try
            {
                var add = AccessTools.DeclaredMethod(typeof(ZDOMan), "AddPeer", new[]{typeof(ZNetPeer)});
                var remove = AccessTools.DeclaredMethod(typeof(ZDOMan), "RemovePeer", new[]{typeof(ZNetPeer)});
                var sort = AccessTools.DeclaredMethod(typeof(ZDOMan), "ServerSortSendZDOS");
                // Sorted binds the first argument and the private field by their exact types, so
                // every shape is checked first and a mismatch returns before any patch is applied.
                if (add == null || remove == null || sort == null || sort.GetParameters().Length != 3 || sort.GetParameters()[0].ParameterType != typeof(List<ZDO>) || sort.GetParameters()[2].ParameterType != Api.PeerType || AccessTools.Field(typeof(ZDOMan), "m_tempSectorObjects")?.FieldType != typeof(List<ZDO>)) return;
                h.Patch(add, postfix: new HarmonyMethod(typeof(JoinNetworkHooks), "Connected"));
                h.Patch(remove, postfix: new HarmonyMethod(typeof(JoinNetworkHooks), "Disconnected"));
                h.Patch(sort, postfix: new HarmonyMethod(typeof(JoinNetworkHooks), "Sorted"));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Login network priority unavailable; native traffic retained: " + e.Message); }
        }
        static void Connected(ZNetPeer __0) { Plugin.Instance?.Network?.LoginConnected(__0); }
        static void Disconnected(ZNetPeer __0) { Plugin.Instance?.Network?.LoginDisconnected(__0); }
        /// <summary>
        /// Argument and field names follow Harmony's injection rules, so the sort's third argument
        /// and m_tempSectorObjects arrive untyped and by field name.
        /// </summary>
        static void Sorted(List<ZDO> __0, object __2, List<ZDO> ___m_tempSectorObjects) { Plugin.Instance?.Network?.LoginSorted(__2, __0, ___m_tempSectorObjects); }
    }
}
