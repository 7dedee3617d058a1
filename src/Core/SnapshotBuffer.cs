/*
 * Active changes only when all parts of a generation have arrived through Put, or when Replace
 * swaps in a whole array based on the committed generation. Older generations are refused, so
 * readers never see a half-filled array.
 */
namespace InstaPort.Core
{
    /// <summary>Assembles one generation of records from indexed parts and publishes it once complete.</summary>
    public sealed class SnapshotBuffer<T>
    {
        private T[] pending;
        private bool[] written;
        public T[] Active { get; private set; }
        public int Generation { get; private set; }
        public int CommittedGeneration { get; private set; }
        public int Received { get; private set; }
        public int Total { get; private set; }
        public bool IncomingFull { get; private set; }
        public bool ActiveFull { get; private set; }
        public bool Pending { get { return pending != null; } }

        public bool Begin(int generation, int total, bool full)
        {
            if (generation < 1 || generation < Generation || total < 1 || total > 16384)
                return false;
            // Repeating Begin for the same generation succeeds only with the same total and
            // fullness, and it leaves the parts already received in place.
            if (generation == Generation)
                return total == Total && full == IncomingFull;
            Generation = generation;
            Total = total;
            IncomingFull = full;
            Received = 0;
            pending = new T[total];
            written = new bool[total];
            return true;
        }

        public bool Put(int index, T value)
        {
            if (pending == null || index < 0 || index >= Total) return false;
            pending[index] = value;
            // A part written twice overwrites the value but counts once, so Received reaches Total
            // only when every index is filled.
            if (!written[index]) { written[index] = true; Received++; }
            // Returns true only on the Put that completes the generation.
            if (Received != Total) return false;
            Active = pending;
            ActiveFull = IncomingFull;
            CommittedGeneration = Generation;
            pending = null;
            written = null;
            return true;
        }

        public bool Replace(int baseGeneration, int generation, bool full, T[] records)
        {
            // Requires no assembly in progress and a committed generation that equals
            // baseGeneration and is still current; the array is then installed by reference.
            if (Pending || Active == null || CommittedGeneration != baseGeneration ||
                Generation != baseGeneration || generation <= baseGeneration || records == null ||
                records.Length < 1 || records.Length > 16384)
                return false;
            Active = records;
            ActiveFull = IncomingFull = full;
            Generation = CommittedGeneration = generation;
            Received = Total = records.Length;
            return true;
        }

        public void Clear()
        {
            Active = pending = null;
            written = null;
            Received = Total = Generation = CommittedGeneration = 0;
            ActiveFull = IncomingFull = false;
        }
    }
}
