/*
 * A capacity-bounded set of items held back from preparation. Wake returns them to a
 * PreparationQueue once the stillWaiting callback says they are no longer waiting, or returns all
 * of them when urgent is true.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    public sealed class DeferredPreparation<T>
    {
        private readonly HashSet<T> waiting;
        private readonly int capacity;
        private readonly List<T> scan = new List<T>();

        public DeferredPreparation(int capacity, IEqualityComparer<T> comparer = null)
        {
            this.capacity = Math.Max(0, capacity);
            waiting = new HashSet<T>(comparer);
        }

        public int Count { get { return waiting.Count; } }
        public bool Contains(T item) { return waiting.Contains(item); }

        public bool Defer(T item)
        {
            // This reports true for an item that is already waiting even when the set is full. A
            // new item is refused once the set has reached capacity.
            return waiting.Contains(item) || waiting.Count < capacity && waiting.Add(item);
        }

        public void Remove(T item) { waiting.Remove(item); }

        public int Wake(PreparationQueue<T> queue, Func<T, bool> stillWaiting, bool urgent = false)
        {
            scan.Clear();
            // Iterating over a snapshot lets items be removed from waiting inside the loop.
            scan.AddRange(waiting);
            int awoken = 0;
            foreach (T item in scan)
            {
                if (urgent || !stillWaiting(item))
                {
                    waiting.Remove(item);
                    queue.Enqueue(item, true);
                    awoken++;
                }
            }
            scan.Clear();
            return awoken;
        }

        public void Clear()
        {
            waiting.Clear();
            scan.Clear();
        }
    }
}
