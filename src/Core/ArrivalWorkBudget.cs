/*
 * Accumulates milliseconds spent and objects created within one frame, and remembers the totals of
 * the frame before it. Begin must be called at the start of each frame before Spend. Calling it
 * again in the same frame is a no-op, so several callers can share one budget.
 */
using System;

namespace InstaPort.Core
{
    public sealed class ArrivalWorkBudget
    {
        private int frame = -1;
        private int previousFrame = -1;
        private double previousMs;
        public int Created { get; private set; }
        public double SpentMs { get; private set; }

        public void Begin(int currentFrame)
        {
            if (frame == currentFrame) return;
            // The outgoing frame's totals are saved so that PreviousMs can still report them after
            // the rollover.
            previousFrame = frame;
            previousMs = SpentMs;
            frame = currentFrame;
            Created = 0;
            SpentMs = 0;
        }

        public double PreviousMs(int currentFrame)
        {
            // If Begin has not run yet for currentFrame, the live totals still belong to the
            // previous frame.
            if (frame == currentFrame - 1) return SpentMs;
            return previousFrame == currentFrame - 1 ? previousMs : 0d;
        }

        public void Spend(double ms, bool created)
        {
            SpentMs += Math.Max(0d, ms);
            if (created) Created++;
        }

        public bool Exhausted(double limitMs, int limitCount)
        {
            return SpentMs >= limitMs || Created >= limitCount;
        }

        public bool SharedExhausted(double limitMs, int limitCount, double preparationMs)
        {
            // Once at least one object has been created this frame, the budget also stops when the
            // expected preparation cost would reach the limit. The first creation is always
            // allowed through.
            return Exhausted(limitMs, limitCount) ||
                (Created > 0 && SpentMs + Math.Max(0d, preparationMs) >= limitMs);
        }
    }
}
