/*
 * Collects items with a priority and a distance, then Write sorts them and copies them out in one
 * pass, emptying the collection so the next batch starts fresh; Clear drops a batch unused.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    /// <summary>
    /// Stable ordering of arrival items: higher priority first, then nearer first, then insertion order.
    /// </summary>
    internal sealed class ArrivalOrder<T>
    {
        private readonly List<Row> rows = new List<Row>();

        internal void Add(T item, int priority, float distance)
        {
            // Order is the insertion index, giving ties a fixed final tiebreak because List.Sort
            // is not stable.
            rows.Add(new Row { Item = item, Priority = priority, Distance = distance, Order = rows.Count });
        }

        internal void Write(List<T> output)
        {
            rows.Sort();
            output.Clear();
            foreach (var row in rows)
                output.Add(row.Item);
            rows.Clear();
        }

        internal void Clear() { rows.Clear(); }

        private struct Row : IComparable<Row>
        {
            internal T Item;
            internal float Distance;
            internal int Priority;
            internal int Order;

            public int CompareTo(Row other)
            {
                // Operands are swapped here so higher priority sorts first, while distance then
                // sorts ascending.
                var result = other.Priority.CompareTo(Priority);
                if (result != 0) return result;
                result = Distance.CompareTo(other.Distance);
                return result != 0 ? result : Order.CompareTo(other.Order);
            }
        }
    }
}
