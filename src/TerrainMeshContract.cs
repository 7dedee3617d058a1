using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort
{
    // The native ground-mesh implementation TerrainMeshReuse may skip: the nine Heightmap methods whose
    // bodies decide a mesh pair, the fields the reuse reads, and the patches other mods hold on them.
    // Reuse is allowed only for method bodies whose MethodBodyContract digests are listed as verified.
    internal static class TerrainMeshContract
    {
        // Name and, where the game may overload it, the parameter list the reuse relies on.
        private static readonly KeyValuePair<string, Type[]>[] names = {
            new KeyValuePair<string, Type[]>("Regenerate", null), new KeyValuePair<string, Type[]>("Generate", null),
            new KeyValuePair<string, Type[]>("ApplyModifiers", null), new KeyValuePair<string, Type[]>("RebuildCollisionMesh", null),
            new KeyValuePair<string, Type[]>("RebuildRenderMesh", null), new KeyValuePair<string, Type[]>("GetBiomeColor", new[] { typeof(BiomeSector) }),
            new KeyValuePair<string, Type[]>("Poke", null), new KeyValuePair<string, Type[]>("CustomLateUpdate", null),
            new KeyValuePair<string, Type[]>("OnDestroy", null) };
        private static readonly KeyValuePair<string, Type>[] fields = {
            new KeyValuePair<string, Type>("m_heights", typeof(List<float>)),
            new KeyValuePair<string, Type>("m_cornerBiomes", typeof(BiomeSector[])),
            new KeyValuePair<string, Type>("m_isDistantLod", typeof(bool)),
            new KeyValuePair<string, Type>("m_collisionMesh", typeof(Mesh)),
            new KeyValuePair<string, Type>("m_renderMesh", typeof(Mesh)),
            new KeyValuePair<string, Type>("m_collider", typeof(MeshCollider)),
            new KeyValuePair<string, Type>("m_meshFilter", typeof(MeshFilter)),
            new KeyValuePair<string, Type>("m_width", typeof(int)),
            new KeyValuePair<string, Type>("m_scale", typeof(float)) };
        // Verified method digests ("Type.Method" -> digest) of released game builds. No build has been
        // verified for this version, so the list is empty and Known refuses every implementation.
        private static readonly Dictionary<string, string> verified = new Dictionary<string, string>();
        private static readonly string[] trusted = {
            "com.lorvofen.instaport", "com.lorvofen.instaport.detail", "com.lorvofen.instaport.timings",
            "com.lorvofen.instaport.activation_diagnostics", "com.lorvofen.instaport.scripts" };

        // The nine guarded methods in the order of `names`; fewer when one is missing or ambiguous.
        internal static MethodInfo[] Methods(Type type)
        {
            var found = new List<MethodInfo>(names.Length);
            foreach (KeyValuePair<string, Type[]> name in names)
            {
                MethodInfo method = Find(type, name);
                if (method != null) found.Add(method);
            }
            return found.ToArray();
        }

        private static MethodInfo Find(Type type, KeyValuePair<string, Type[]> name)
        {
            MethodInfo only = null; int count = 0;
            if (type != null)
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name.Key && !m.IsAbstract && !m.ContainsGenericParameters
                        && (name.Value == null || m.GetParameters().Select(p => p.ParameterType).SequenceEqual(name.Value)))
                    { only = m; count++; }
            return count == 1 ? only : null;
        }

        internal static bool Known(Type type, out string why)
        {
            foreach (KeyValuePair<string, Type[]> name in names)
                if (Find(type, name) == null) { why = "missing_method_" + name.Key; return false; }
            MethodInfo[] methods = Methods(type);
            foreach (KeyValuePair<string, Type> field in fields)
            {
                FieldInfo f = AccessTools.Field(type, field.Key);
                if (f == null || f.IsStatic || f.FieldType != field.Value) { why = "field_" + field.Key; return false; }
            }
            foreach (MethodInfo m in methods)
            {
                Patches patches = Harmony.GetPatchInfo(m);
                if (patches != null)
                    foreach (string owner in patches.Owners)
                        if (Array.IndexOf(trusted, owner) < 0) { why = "patched_" + m.Name + "_by_" + owner; return false; }
            }
            foreach (MethodInfo m in methods)
            {
                string digest = MethodBodyContract.Digest(m);
                if (digest == null) { why = "unreadable_" + m.Name; return false; }
                if (!verified.TryGetValue(type.Name + "." + m.Name, out string expected) || expected != digest)
                { why = "unverified_" + m.Name + "_" + digest.Substring(0, 12); return false; }
            }
            why = "verified";
            return true;
        }
    }
}
