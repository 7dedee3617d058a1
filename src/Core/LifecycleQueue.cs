/*
 * Keeps a bounded queue of distinct items in first-in order, pairing a linked list that holds the
 * order with a dictionary from item to node, so lookup and removal by item need no scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace InstaPort.Core
{
    /// <summary>
    /// Deterministic FIFO backlog for bounded lifecycle work.
    ///
    /// O(1) duplicate suppression, enqueue and removal.
    /// </summary>
    public sealed class LifecycleQueue<T> where T : class
    {
        private readonly int capacity;
        private readonly LinkedList<T> order = new LinkedList<T>();
        private readonly Dictionary<T, LinkedListNode<T>> nodes;

        public LifecycleQueue(int capacity, IEqualityComparer<T> comparer = null)
        {
            this.capacity = Math.Max(0, capacity);
            nodes = new Dictionary<T, LinkedListNode<T>>(comparer ?? EqualityComparer<T>.Default);
        }
        public int Count { get { return nodes.Count; } }
        public IEnumerable<T> Items { get { return order; } }

        public bool Enqueue(T item)
        {
            if (item == null) return false;
            // Enqueueing an item that is already present reports success but keeps its original
            // place.
            if (nodes.ContainsKey(item)) return true;
            // When full, new items are refused rather than evicting older ones; a capacity of 0
            // refuses every item.
            if (nodes.Count >= capacity) return false;
            nodes.Add(item, order.AddLast(item));
            return true;
        }

        public bool Remove(T item)
        {
            if (item == null || !nodes.TryGetValue(item, out var node)) return false;
            nodes.Remove(item);
            order.Remove(node);
            return true;
        }

        public bool TryTake(out T item)
        {
            if (order.First == null) { item = null; return false; }
            item = order.First.Value;
            // Taking goes through Remove so the dictionary and the list stay in step.
            Remove(item);
            return true;
        }

        public void Clear()
        {
            order.Clear();
            nodes.Clear();
        }
    }
}
