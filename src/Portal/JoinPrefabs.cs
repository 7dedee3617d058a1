using System.Collections.Generic;
using InstaPort.Core;

namespace InstaPort
{
    // Which saved objects the login roster lists: poultry, tamed livestock and armor displays.
    internal static class JoinPrefabs
    {
        /// <summary>
        /// Keys are stable hashes of prefab names, compared against ZDO.GetPrefab() values; a
        /// prefab not listed here maps to None.
        /// </summary>
        private static readonly Dictionary<int, JoinKind> kinds = Build();

        private static Dictionary<int, JoinKind> Build()
        {
            var map = new Dictionary<int, JoinKind>();
            foreach (string name in new[] { "Hen", "Chicken" }) map[name.GetStableHashCode()] = JoinKind.Bird;
            // Adults and young are both listed, so either age counts as livestock.
            foreach (string name in new[] { "Boar", "Boar_piggy", "Wolf", "Wolf_cub", "Lox", "Lox_Calf", "Asksvin", "Asksvin_hatchling" })
                map[name.GetStableHashCode()] = JoinKind.Livestock;
            map["ArmorStand".GetStableHashCode()] = JoinKind.Stand;
            return map;
        }

        // By prefab alone: what a received roster row may name.
        internal static JoinKind Kind(int prefab)
        {
            return kinds.TryGetValue(prefab, out JoinKind kind) ? kind : JoinKind.None;
        }

        // By prefab and saved state: livestock counts only once tamed.
        internal static JoinKind Saved(ZDO zdo)
        {
            if (zdo == null) return JoinKind.None;
            JoinKind kind = Kind(zdo.GetPrefab());
            // An untamed livestock object yields None; birds and stands count whatever their tamed
            // flag.
            return kind == JoinKind.Livestock && !zdo.GetBool(ZDOVars.s_tamed) ? JoinKind.None : kind;
        }
    }
}
