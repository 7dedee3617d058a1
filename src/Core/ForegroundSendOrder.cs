using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    /// <summary>
    /// Moves a bounded number of eligible records from behind the native send range into it.
    ///
    /// Given: the ordered records, the size of the native range and the end of its protected head.
    /// Return: how many eligible records were moved to directly behind a 32-record runway that follows
    /// the protected head.
    /// </summary>
    public static class ForegroundSendOrder
    {
        public const int MaximumPromoted = 16;
        public const int NativeRunway = 32;

        public static int Promote<T>(List<T> records, int nativeCount, int protectedEnd,
            ISet<T> eligible, List<T> scratch, int limit = MaximumPromoted)
        {
            scratch.Clear();
            // Native ranges under 64 records, a protected end outside the range, or an empty
            // eligible set leave the records untouched.
            if (nativeCount < 64 || nativeCount > records.Count || protectedEnd < 0 || protectedEnd > nativeCount ||
                eligible.Count == 0)
                return 0;

            var runwayEnd = Math.Min(nativeCount, protectedEnd + NativeRunway);
            // If the runway reaches the end of the native range, there is no slot to promote into.
            if (runwayEnd >= nativeCount)
                return 0;

            // limit can only lower the cap of 16. A negative limit promotes nothing.
            var maximum = Math.Max(0, Math.Min(MaximumPromoted, limit));
            for (var i = nativeCount; i < records.Count && scratch.Count < maximum; i++)
            {
                if (!eligible.Contains(records[i]))
                    continue;
                scratch.Add(records[i]);
                // RemoveAt shifts the next record into slot i, so i is stepped back to test that
                // record.
                records.RemoveAt(i--);
            }

            if (scratch.Count > 0)
                records.InsertRange(runwayEnd, scratch);
            var promoted = scratch.Count;
            scratch.Clear();
            return promoted;
        }
    }
}
