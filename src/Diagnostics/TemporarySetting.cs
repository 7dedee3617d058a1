using System.Collections.Generic;

namespace InstaPort
{
    // Lowers a global setting while work is active and hands back the previous value when idle,
    // unless something else changed the setting meanwhile (that change is then kept).
    internal sealed class TemporarySetting<T>
    {
        private bool owned, external;
        private T previous, applied;

        // allowed: the caller may replace `current` with `desired` (a known value that is lowered).
        internal T Adjust(bool active, T current, T desired, bool allowed)
        {
            var same = EqualityComparer<T>.Default;
            if (owned && !same.Equals(current, applied)) { owned = false; external = true; }
            if (!active)
            {
                T restored = owned ? previous : current;
                owned = external = false;
                return restored;
            }
            if (owned)
            {
                // Never hand out more than the value that will be restored.
                applied = allowed || Comparer<T>.Default.Compare(desired, previous) < 0 ? desired : previous;
                return applied;
            }
            if (external || !allowed) return current;
            previous = current; applied = desired; owned = true;
            return applied;
        }
    }
}
