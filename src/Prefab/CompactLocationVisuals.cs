/*
 * Turns a location prefab into a smaller reusable copy and hands out copies of it. BeginCold runs
 * Plan on the source prefab, starts an asynchronous full clone under the staging parent and marks
 * the source as building. CompleteCold cuts the planned subtrees out of the finished clone by
 * index, keeps the result as the template and returns a copy placed for the current spawn. Later
 * spawns call TryClone, which copies the stored template. The recipes, building and unknown
 * collections are static state shared by all of these, and Reset clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using InstaPort.Core;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace InstaPort
{
    // Compact client visual templates of location prefabs (CompactLocationVisuals setting): the prefab's graph
    // without its disabled network subtrees that nothing else in the graph references. A template is built once
    // from an asynchronous full clone, kept inactive under the staging parent and copied for later spawns.
    // Layouts that cannot be analysed get no recipe and keep full cloning.
    internal static class CompactLocationVisuals
    {
        /// <summary>
        /// State handed from BeginCold to CompleteCold. Nodes is the transform count Plan saw, Omit
        /// holds the indexes to cut and Removed is the total number of transforms under them. Open
        /// turns false once Discard has cleared the building mark, so a second Discard does
        /// nothing.
        /// </summary>
        internal sealed class PendingBuild
        {
            internal GameObject Source;
            internal SoftReference<GameObject> Asset;
            internal int Nodes, Removed;
            internal int[] Omit;
            internal bool Open = true;
        }
        /// <summary>
        /// Nodes is the count left after the cut, which TryClone passes to
        /// LocationFrameBatch.Small. The Asset is loaded when the recipe is stored and released
        /// when the recipe is dropped.
        /// </summary>
        private sealed class Recipe
        {
            internal GameObject Template;
            internal SoftReference<GameObject> Asset;
            internal int Nodes, Removed;
        }
        /// <summary>
        /// BeginCold declines once 64 recipes exist. Value fails the whole plan when it reaches
        /// depth 4 on a value it has not seen and that is neither Unity nor primitive.
        /// </summary>
        private const int MaximumRecipes = 64, MaximumDepth = 4;
        private static readonly Dictionary<GameObject, Recipe> recipes = new Dictionary<GameObject, Recipe>(ReferenceIdentity<GameObject>.Instance);
        /// <summary>
        /// Sources whose asynchronous clone is still running, so a second BeginCold for the same
        /// prefab returns false.
        /// </summary>
        private static readonly HashSet<GameObject> building = new HashSet<GameObject>(ReferenceIdentity<GameObject>.Instance);
        /// <summary>
        /// Sources that Plan rejected or whose cut threw. They are not tried again until Reset.
        /// </summary>
        private static readonly HashSet<GameObject> unknown = new HashSet<GameObject>(ReferenceIdentity<GameObject>.Instance);
        /// <summary>
        /// The instance fields of each behaviour type, from the type itself up to MonoBehaviour or
        /// object, collected once per type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// If either setting is missing, the code treats CompactLocations as off and
        /// AsyncLocationVisuals as not on, so compaction runs.
        /// </summary>
        private static bool Enabled => Plugin.CompactLocations?.Value == true && Plugin.AsyncLocationVisuals?.Value != true;
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, 5,000 ticks at 10,000,000 ticks
        /// per second gives 0.5 ms.
        /// </summary>
        private static double Elapsed(long start) { return (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency; }

        internal static bool HasRecipe(GameObject asset)
        {
            if (!Enabled || asset == null || !recipes.TryGetValue(asset, out Recipe recipe)) return false;
            // A template that has been destroyed compares as null. Its recipe is then dropped and
            // its asset released, so a later BeginCold can build it again.
            if (recipe.Template != null) return true;
            recipes.Remove(asset); recipe.Asset.Release();
            return false;
        }

        // Starts the asynchronous full clone a first template is cut from; false keeps the caller's other paths.
        internal static bool BeginCold(SoftReference<GameObject> asset, out PendingBuild build, out AsyncInstantiateOperation<GameObject> operation)
        {
            build = null; operation = null;
            GameObject source = asset.Asset;
            // Returns false when compaction is off, when the asset is not loaded, when the plan
            // failed before, while a build is in flight, or when the recipe cap is reached.
            if (!Enabled || source == null || unknown.Contains(source) || building.Contains(source) || recipes.Count >= MaximumRecipes) return false;
            if (!Plan(source, out int nodes, out int[] omit, out int removed)) { unknown.Add(source); return false; }
            // The full clone is made at the origin. The spawn's own position and rotation apply
            // only to the copy that CompleteCold returns.
            operation = Object.InstantiateAsync(source, PortalAsync.StagingParent, Vector3.zero, Quaternion.identity);
            build = new PendingBuild { Source = source, Asset = asset, Nodes = nodes, Omit = omit, Removed = removed };
            building.Add(source);
            return true;
        }

        // Copies the template for one spawn: inactive, under the staging parent. Null without a recipe.
        internal static GameObject TryClone(SoftReference<GameObject> asset, Vector3 position, Quaternion rotation, LocationCloneDiagnostics.Entry timing, out bool small)
        {
            small = false;
            GameObject source = asset.Asset;
            if (!HasRecipe(source)) return null;
            Recipe recipe = recipes[source];
            long began = Stopwatch.GetTimestamp();
            GameObject clone = Object.Instantiate(recipe.Template, position, rotation, PortalAsync.StagingParent);
            // Uses the remaining node count, not the source's count.
            small = LocationFrameBatch.Small(true, recipe.Nodes);
            LocationCloneDiagnostics.Compact(timing, false, recipe.Removed, Elapsed(began));
            return clone;
        }

        // Cuts the finished full clone into the template and returns this spawn's copy of it.
        internal static GameObject CompleteCold(PendingBuild build, GameObject partial, Vector3 position, Quaternion rotation, LocationCloneDiagnostics.Entry timing)
        {
            if (build == null || partial == null) throw new InvalidOperationException("compact_build_missing");
            long began = Stopwatch.GetTimestamp();
            // Discard runs first, so the building mark is cleared whether the cut succeeds or
            // throws.
            Discard(build);
            try
            {
                if (build.Source == null || partial.activeInHierarchy || partial.transform.parent != PortalAsync.StagingParent)
                    throw new InvalidOperationException("compact_template_invalid");
                Transform[] all = partial.GetComponentsInChildren<Transform>(true);
                // Omit holds indexes into the source's transform order. They only fit a clone with
                // the same transform count.
                if (all.Length != build.Nodes) throw new InvalidOperationException("compact_layout_changed");
                foreach (int index in build.Omit)
                {
                    GameObject omitted = all[index].gameObject;
                    // Object.Destroy takes effect after the current frame. Detaching first keeps
                    // the subtree out of the Instantiate below. Because all was read once before
                    // this loop, the later indexes do not shift.
                    all[index].SetParent(null, true); Object.Destroy(omitted);
                }
            }
            catch (Exception) { unknown.Add(build.Source); Object.Destroy(partial); throw; }
            // Instantiate appends "(Clone)" to names. Giving the template the source's name stops
            // that suffix from piling up on later copies.
            partial.name = build.Source.name;
            // This Load is matched by the Release in HasRecipe or Reset.
            build.Asset.Load();
            // For example, a source with 120 transforms and 30 cut gives a template with 90 nodes.
            recipes[build.Source] = new Recipe { Template = partial, Asset = build.Asset, Nodes = build.Nodes - build.Removed, Removed = build.Removed };
            GameObject clone = Object.Instantiate(partial, position, rotation, PortalAsync.StagingParent);
            LocationCloneDiagnostics.Compact(timing, true, build.Removed, Elapsed(began));
            return clone;
        }

        internal static void Discard(PendingBuild build)
        {
            if (build == null || !build.Open) return;
            build.Open = false;
            if (build.Source != null) building.Remove(build.Source);
        }

        /// <summary>
        /// Destroys every template and releases each asset. Builds that are still open stay valid;
        /// their later Discard finds nothing in building to remove.
        /// </summary>
        internal static void Reset()
        {
            foreach (Recipe recipe in recipes.Values)
            {
                if (recipe.Template != null) Object.Destroy(recipe.Template);
                recipe.Asset.Release();
            }
            recipes.Clear(); building.Clear(); unknown.Clear();
        }

        // Topmost inactive subtrees holding a ZNetView that no component outside them references, as indexes
        // into GetComponentsInChildren<Transform>(true) (the clone has the same order).
        private static bool Plan(GameObject source, out int nodes, out int[] omit, out int removed)
        {
            omit = null; removed = 0;
            // Transforms come in depth-first order with the root at index 0. A subtree's
            // descendants therefore directly follow it, and open skips them.
            Transform[] all = source.GetComponentsInChildren<Transform>(true);
            nodes = all.Length;
            var candidates = new List<int>();
            Transform open = null;
            for (int i = 1; i < all.Length; i++)
            {
                Transform t = all[i];
                if (open != null && t.IsChildOf(open)) continue;
                open = null;
                // A candidate is inactive itself and has a ZNetView somewhere in its subtree.
                // Example: for root, A, B (inactive), C (a ZNetView child of B) and D, only B at
                // index 2 is a candidate.
                if (t.gameObject.activeSelf || t.GetComponentsInChildren<ZNetView>(true).Length == 0) continue;
                candidates.Add(i); open = t;
            }
            var referenced = new bool[candidates.Count];
            var seen = new HashSet<object>(ReferenceIdentity<object>.Instance);
            try
            {
                // Only components outside every candidate are scanned. A missing script shows up
                // as a null behaviour and rejects the plan.
                foreach (MonoBehaviour behaviour in source.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null) return false;
                    if (Inside(behaviour.transform, all, candidates) >= 0) continue;
                    if (!Fields(behaviour, behaviour.GetType(), 0, all, candidates, referenced, seen)) return false;
                }
                // Renderers listed in an LOD group outside the candidates count as references too.
                foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
                {
                    if (Inside(group.transform, all, candidates) >= 0) continue;
                    foreach (LOD lod in group.GetLODs())
                        if (lod.renderers != null)
                            foreach (Renderer renderer in lod.renderers) Mark(renderer, all, candidates, referenced);
                }
            }
            catch (Exception) { return false; }
            var kept = new List<int>();
            for (int c = 0; c < candidates.Count; c++)
            {
                if (referenced[c]) continue;
                kept.Add(candidates[c]);
                // Counts the candidate itself plus all of its descendants. In the example above,
                // cutting B removes 2 transforms.
                removed += all[candidates[c]].GetComponentsInChildren<Transform>(true).Length;
            }
            omit = kept.ToArray();
            return true;
        }

        private static int Inside(Transform t, Transform[] all, List<int> candidates)
        {
            // IsChildOf is also true for the transform itself. Returns the first candidate that
            // contains t.
            for (int c = 0; c < candidates.Count; c++) if (t.IsChildOf(all[candidates[c]])) return c;
            return -1;
        }

        private static void Mark(Object value, Transform[] all, List<int> candidates, bool[] referenced)
        {
            // Only GameObjects and Components map to a transform. Other Unity objects, such as
            // meshes and materials, and destroyed objects mark nothing.
            Transform t = value is GameObject g ? (g != null ? g.transform : null) : value is Component c && c != null ? c.transform : null;
            if (t == null) return;
            int inside = Inside(t, all, candidates);
            if (inside >= 0) referenced[inside] = true;
        }

        // Every instance field, into arrays, lists and serializable plain types; deeper graphs are not analysed.
        private static bool Fields(object owner, Type type, int depth, Transform[] all, List<int> candidates, bool[] referenced, HashSet<object> seen)
        {
            if (!fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.ToArray();
            }
            // Any field that fails analysis fails the whole behaviour.
            foreach (FieldInfo field in fields)
                if (!Value(field.GetValue(owner), depth, all, candidates, referenced, seen)) return false;
            return true;
        }

        private static bool Value(object value, int depth, Transform[] all, List<int> candidates, bool[] referenced, HashSet<object> seen)
        {
            if (value == null || value is string || value is Type || value is Delegate || value is Pointer) return true;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return true;
            // Unity objects are marked, and the code does not look inside them.
            if (value is Object unity) { Mark(unity, all, candidates, referenced); return true; }
            // Each reference object is visited only once, which stops cycles. Value types are not
            // tracked.
            if (!type.IsValueType && !seen.Add(value)) return true;
            if (depth >= MaximumDepth) return false;
            if (value is IList list)
            {
                foreach (object item in list) if (!Value(item, depth + 1, all, candidates, referenced, seen)) return false;
                return true;
            }
            // Non-serializable types and enumerables that are not lists, such as dictionaries, are
            // accepted without looking inside.
            if ((type.Attributes & TypeAttributes.Serializable) == 0 || value is IEnumerable) return true;
            // Serializable plain types have their own fields scanned one level deeper.
            return Fields(value, type, depth + 1, all, candidates, referenced, seen);
        }
    }
}
