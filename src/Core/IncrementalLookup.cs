/*
 * Answers key membership over a sequence lazily: Begin takes an enumerator, and each Contains call
 * pulls items only until the key appears. Every projected key is cached, so later queries reuse
 * the cache and the firstFound callback never sees the same key twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace InstaPort.Core
{
    /// <summary>
    /// Pulls items of an enumerator only until a requested projected key is found.
    /// No enumeration is started, ordered or completed merely by constructing this object.
    /// </summary>
    public sealed class IncrementalLookup<TItem, TKey> : IDisposable
    {
        public delegate bool Project(TItem item, out TKey key);

        public int Visited { get; private set; }
        private readonly Project project;
        private readonly System.Action<TKey, TItem> firstFound;
        private readonly HashSet<TKey> keys = new HashSet<TKey>();
        private IEnumerator<TItem> source;
        /// <summary>
        /// Starts true so that Contains returns false for uncached keys until Begin supplies a
        /// source.
        /// </summary>
        private bool complete = true;

        public IncrementalLookup(Project project, System.Action<TKey, TItem> firstFound = null)
        {
            this.project = project ?? throw new ArgumentNullException("project");
            this.firstFound = firstFound;
        }

        public void Begin(IEnumerator<TItem> items)
        {
            Dispose();
            this.source = items ?? throw new ArgumentNullException("items");
            complete = false;
        }

        public bool Contains(TKey key)
        {
            if (keys.Contains(key)) return true;
            if (complete || source == null) return false;
            // Visited counts every pulled item, including ones the projection rejects.
            while (source.MoveNext())
            {
                Visited++;
                if (!project(source.Current, out var itemKey)) continue;
                // A repeated key fires no callback, but it still ends the search when it equals
                // the requested key.
                if (keys.Add(itemKey))
                    firstFound?.Invoke(itemKey, source.Current);
                if (EqualityComparer<TKey>.Default.Equals(itemKey, key)) return true;
            }
            // Once the source is exhausted, later misses return at once without touching the
            // enumerator.
            complete = true;
            return false;
        }

        public void Dispose()
        {
            source?.Dispose();
            source = null;
            keys.Clear();
            complete = true;
            Visited = 0;
        }
    }
}
