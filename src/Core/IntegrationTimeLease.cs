/*
 * Caps a value while work is active and returns the stored original when work ends, giving up its
 * claim if the caller's value stops matching what it last returned.
 */
using System;

namespace InstaPort.Core
{
    /// <summary>
    /// Temporarily caps a scale value and hands back the original one, unless it was changed externally meanwhile.
    /// </summary>
    public sealed class IntegrationTimeLease
    {
        private bool owned;
        private bool externalChange;
        private float previous;
        private float applied;

        public float Adjust(bool work, float current, float ceiling = 1)
        {
            // A mismatch means the value was changed elsewhere; values then pass through untouched
            // until a non-work call clears the flag.
            if (owned && current != applied)
            {
                owned = false;
                externalChange = true;
            }
            if (!work)
            {
                var restored = owned ? previous : current;
                owned = externalChange = false;
                return restored;
            }

            ceiling = ceiling == 2 ? 2 : 1;
            if (owned)
            {
                applied = Math.Min(previous, ceiling);
                return applied;
            }
            if (externalChange || float.IsNaN(current) || float.IsInfinity(current) ||
                current <= ceiling)
                return current;

            // Example: current 4 with ceiling 1 stores 4 and returns 1; a later non-work call
            // given 1 returns 4.
            previous = current;
            owned = true;
            applied = ceiling;
            return applied;
        }
    }
}
