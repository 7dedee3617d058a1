/*
 * SendBudget is a token bucket that refills at rate tokens per second up to a burst capacity. It
 * starts full, and each Take spends one token. FrameSamples keeps a ring of recent positive frame
 * times and summarises their mean, 95th percentile, maximum and count above 50 ms.
 */
using System;

namespace InstaPort.Core
{
    public sealed class SendBudget
    {
        private double rate;
        private double capacity;
        private double tokens;
        private double last;
        public SendBudget(double rate = 1000d, int burst = 128)
        {
            this.rate = rate;
            capacity = burst;
            tokens = burst;
        }

        public bool Take(double now)
        {
            // Tokens accrue for the elapsed time, so at 1000 per second an empty bucket holds 5
            // tokens 0.005 s later. A clock that runs backwards adds nothing but still resets
            // last.
            tokens = Math.Min(capacity, tokens + Math.Max(0d, now - last) * rate);
            last = now;
            if (tokens < 1d) return false;
            tokens -= 1d;
            return true;
        }

        public void SetRate(double now, double next)
        {
            SetLimits(now, next, (int)capacity);
        }

        public void SetLimits(double now, double next, int burst)
        {
            // Invalid arguments leave the limits unchanged.
            if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(next) ||
                double.IsInfinity(next) || next <= 0d || burst <= 0) return;
            // Tokens earned so far are settled at the old rate before the new rate applies, and
            // then clamped to the new burst.
            tokens = Math.Min(capacity, tokens + Math.Max(0d, now - last) * rate);
            last = now;
            rate = next;
            capacity = burst;
            tokens = Math.Min(tokens, capacity);
        }

        public void Refund(int count)
        {
            // Returned tokens never exceed the capacity, and a negative count adds nothing.
            tokens = Math.Min(capacity, tokens + Math.Max(0, count));
        }
    }

    public sealed class FrameSamples
    {
        private readonly float[] samples;
        private readonly float[] scratch;
        private int count;
        private int cursor;

        public FrameSamples(int capacity = 600)
        {
            samples = new float[capacity];
            scratch = new float[capacity];
        }
        public void Add(float ms)
        {
            if (!Rules.Finite(ms) || ms <= 0f) return;
            samples[cursor] = ms;
            // Once full, the oldest sample is overwritten. Summarize sorts a copy, so the order of
            // the ring does not matter.
            cursor = (cursor + 1) % samples.Length;
            count = Math.Min(count + 1, samples.Length);
        }

        public void Clear() { count = cursor = 0; }

        public int Summarize(out float mean, out float p95, out float maximum, out int over50)
        {
            mean = p95 = maximum = 0f;
            over50 = 0;
            for (int i = 0; i < count; i++)
            {
                float value = samples[i];
                mean += value;
                maximum = Math.Max(maximum, value);
                if (value > 50f) over50++;
                scratch[i] = value;
            }
            if (count > 0)
            {
                mean /= count;
                Array.Sort(scratch, 0, count);
                // This is a nearest-rank percentile. For example, 600 samples read sorted index
                // 569, while 10 samples read index 9, which is the maximum.
                p95 = scratch[Math.Max(0, (int)Math.Ceiling(count * 0.95d) - 1)];
            }
            return count;
        }
    }
}
