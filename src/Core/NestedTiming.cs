/*
 * Times nested scopes on a fixed-depth stack and reports each scope's inclusive ticks and its
 * exclusive ticks, which leave out its children. Begin and End must pair in last-in, first-out
 * order. Reset bumps the epoch, which invalidates every outstanding sample. Begins beyond capacity
 * return an invalid sample and are counted in Omitted.
 */
using System;

namespace InstaPort.Core
{
    public sealed class NestedTiming
    {
        private readonly Frame[] frames;
        private int depth, epoch;
        private long sequence;

        public NestedTiming(int capacity)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            frames = new Frame[capacity];
        }

        public int Omitted { get; private set; }
        public int Invalid { get; private set; }
        public long OuterTicks { get; private set; }

        public Sample Begin(long now)
        {
            if (depth == frames.Length) { Omitted++; return default(Sample); }
            long stamp = ++sequence;
            // Sequence 0 marks an invalid sample, so it is skipped if the counter wraps.
            if (stamp == 0) stamp = ++sequence;
            Sample sample = new Sample { Epoch = epoch, Depth = depth, Started = now, Sequence = stamp };
            frames[depth++] = new Frame { Sequence = stamp };
            return sample;
        }

        public bool End(Sample sample, long now, out long inclusive, out long exclusive)
        {
            inclusive = exclusive = 0;
            if (!sample.Valid) return false;
            // A mismatched epoch, an End out of order, or a stale sequence is rejected and
            // counted, and the stack is left unchanged.
            if (sample.Epoch != epoch || sample.Depth != depth - 1
                || frames[sample.Depth].Sequence != sample.Sequence) { Invalid++; return false; }
            inclusive = Math.Max(0, now - sample.Started);
            long saved = frames[--depth].Children;
            exclusive = Math.Max(0, inclusive - saved);
            // Example: an outer scope from 0 to 100 with a child from 10 to 40. The child reports
            // 30/30, the outer scope reports 100/70, and OuterTicks gains 100.
            if (depth > 0) frames[depth - 1].Children += inclusive;
            else OuterTicks += inclusive;
            return true;
        }

        public void Reset()
        {
            depth = 0;
            epoch++;
            Omitted = Invalid = 0;
            OuterTicks = 0;
        }

        public struct Sample
        {
            internal int Epoch, Depth;
            internal long Started, Sequence;
            public bool Valid { get { return Sequence != 0; } }
        }

        private struct Frame
        {
            internal long Children, Sequence;
        }
    }
}
