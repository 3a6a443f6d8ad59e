/*
 * Holds pending input dictionaries in arrival order, alongside a parallel list of millisecond
 * timestamps, and collapses consecutive "move" entries into the newest one. Expired reports
 * whether the oldest entry is at least a second old, which lets a caller discard the backlog with
 * Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace EllaRel.Windows
{
    internal sealed class LatestInputQueue : IEnumerable<Dictionary<string, object>>
    {
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; for example, 3,000,000 ticks at 1,000,000
        /// ticks per second gives 3000.
        /// </summary>
        public LatestInputQueue() : this(() => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency)) { }

        private readonly Func<long> now;
        private readonly LinkedList<Dictionary<string, object>> items = new LinkedList<Dictionary<string, object>>();
        /// <summary>
        /// Kept in lockstep with items, so each timestamp belongs to the item at the same position.
        /// </summary>
        private readonly LinkedList<long> queuedAt = new LinkedList<long>();

        internal LatestInputQueue(Func<long> clock)
        {
            now = clock;
        }

        public int Count { get { return items.Count; } }
        public bool Expired
        {
            get
            {
                if (queuedAt.First == null) return false;
                long age = now() - queuedAt.First.Value;
                // A negative age, from a clock running backwards, also counts as expired, as does
                // exactly 1000 ms.
                return age < 0 || age >= 1000;
            }
        }

        public void Clear()
        {
            items.Clear();
            queuedAt.Clear();
        }

        public void Enqueue(Dictionary<string, object> value)
        {
            // Overwriting a trailing move keeps only the latest position and refreshes its
            // timestamp; a move that follows a non-move entry is still appended.
            if (value["type"].ToString() == "move" && items.Last != null && items.Last.Value["type"].ToString() == "move")
            {
                items.Last.Value = value;
                queuedAt.Last.Value = now();
                return;
            }
            items.AddLast(value);
            queuedAt.AddLast(now());
        }

        public Dictionary<string, object> Dequeue()
        {
            // Throws when empty, so callers must check Count first.
            Dictionary<string, object> value = items.First.Value;
            items.RemoveFirst();
            queuedAt.RemoveFirst();
            return value;
        }

        public IEnumerator<Dictionary<string, object>> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
