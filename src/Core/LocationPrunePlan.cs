/*
 * Marks which nodes of a parent-indexed tree are pruned. Each node inherits the topmost candidate
 * at or above it as its group owner, and nodes without an owner are kept. References from kept
 * nodes, followed transitively, restore whole groups.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    /// <summary>
    /// Decides which subtrees of a location hierarchy can be pruned.
    ///
    /// A candidate node prunes itself and its descendants; a whole pruned group is restored as soon as
    /// any kept node references one of its members.
    /// </summary>
    internal static class LocationPrunePlan
    {
        internal static bool[] Create(int[] parents, bool[] candidates, Func<int, IEnumerable<int>> references)
        {
            if (parents == null || candidates == null || parents.Length != candidates.Length ||
                parents.Length == 0 || parents[0] != -1 || candidates[0])
                throw new ArgumentException("invalid_root");

            var count = parents.Length;
            var owner = new int[count];
            var groups = new Dictionary<int, List<int>>();
            var kept = new Queue<int>();
            var pruned = new bool[count];
            for (var i = 0; i < count; i++)
            {
                // Parents must come before their children, which lets a single forward pass
                // inherit owners.
                if (i > 0 && (parents[i] < 0 || parents[i] >= i))
                    throw new ArgumentException("invalid_parent_order");
                var inherited = i == 0 ? -1 : owner[parents[i]];
                // Taking the parent's owner first means a candidate inside a pruned subtree joins
                // the outer group instead of forming its own.
                owner[i] = inherited >= 0 ? inherited : candidates[i] ? i : -1;
                if (owner[i] < 0)
                {
                    kept.Enqueue(i);
                    continue;
                }
                pruned[i] = true;
                if (!groups.TryGetValue(owner[i], out var group))
                    groups[owner[i]] = group = new List<int>();
                group.Add(i);
            }

            // Example: parents [-1,0,1,0] with a candidate only at 1 make nodes 1 and 2 one group;
            // if node 3 references 2, both are restored and their references are followed next.
            while (kept.Count > 0)
            {
                foreach (var target in references(kept.Dequeue()))
                {
                    if (target == -1) continue;
                    if (target < 0 || target >= count)
                        throw new ArgumentException("invalid_reference");
                    // Restored members are no longer pruned, so each group is restored at most
                    // once.
                    if (!pruned[target]) continue;
                    foreach (var member in groups[owner[target]])
                    {
                        pruned[member] = false;
                        kept.Enqueue(member);
                    }
                }
            }
            return pruned;
        }
    }
}
