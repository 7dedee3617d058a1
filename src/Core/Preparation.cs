/*
 * Throttles incremental preparation work according to how healthy recent frames have been.
 * PreloadRecovery enters a hold when frames run slow, and its Limit and CanLaunch shrink or block
 * work until enough healthy time has passed. Limit and CanLaunch read the hold state and recovery
 * time that Sample last set, so their answers reflect a frame only after Sample has run for it.
 * PreparationQueue orders pending items across four lanes, with deduplication and upward-only
 * promotion. PreparationWorkBudget tracks spending per frame, PreparationCadence postpones the
 * next step after an overrun, and PreparationScheduler turns frame headroom into a time allowance.
 */
using System;
using System.Collections.Generic;
namespace InstaPort.Core
{
	/// <summary>
	/// Bounded cache of known-good values. Once limit distinct keys are stored, new keys are
	/// dropped, but keys already present can still be overwritten.
	/// </summary>
	public sealed class PositiveWitnesses<TKey, TValue>
	{
		private readonly int limit;
		private readonly Dictionary<TKey, TValue> entries = new Dictionary<TKey, TValue>();

		public PositiveWitnesses(int limit)
		{
			// A limit of zero or less is raised to one, so the cache can always hold at least one
			// entry.
			this.limit = Math.Max(1, limit);
		}

		public int Count { get { return entries.Count; } }

		public void Remember(TKey key, TValue value)
		{
			if (entries.ContainsKey(key) || entries.Count < limit)
				entries[key] = value;
		}

		/// <summary>
		/// Looks up a cached value and rechecks it with the caller's predicate. A value that fails
		/// is evicted, so later lookups for that key miss until Remember stores it again.
		/// </summary>
		public bool TryGet(TKey key, Func<TValue, TKey, bool> valid)
		{
			TValue value;
			if (!entries.TryGetValue(key, out value))
				return false;
			if (valid(value, key))
				return true;
			entries.Remove(key);
			return false;
		}

		public void Clear()
		{
			entries.Clear();
		}
	}

	/// <summary>
	/// Hysteresis over frame times. Two consecutive bad frames, or one frame of 150 ms or more,
	/// enter a hold. Six consecutive healthy frames totalling at least 0.2 s release it.
	/// </summary>
	public sealed class PreloadRecovery
	{
		private int badFrames;
		private int healthyFrames;
		private double healthySeconds;
		private double nextProbe;
		private int sampleFrame = -1;
		private int probeFrame = -1;
		private double lastNow = double.NegativeInfinity;
		private double recoveredAt = double.NegativeInfinity;

		public bool Holding { get; private set; }
		public int Holds { get; private set; }
		public int Recoveries { get; private set; }
		public double LastFrameMs { get; private set; }
		public double EnterThresholdMs { get; private set; }
		public double ReleaseThresholdMs { get; private set; }

		public void Sample(int frame, double now, double frameMs, double baseline, double fps, bool playing)
		{
			// Invalid input, or not playing, clears all state including the hold, rather than
			// freezing it.
			if (!playing || !Finite(now) || !Finite(frameMs) || frameMs <= 0.0 || !Finite(baseline) || baseline <= 0.0 || !Finite(fps) || fps <= 0.0)
			{
				Reset();
				return;
			}
			// A repeated sample for the same frame is ignored, so each frame counts once.
			if (frame == sampleFrame)
				return;
			// A frame number or clock going backwards is treated as a restart.
			if (frame < sampleFrame || now < lastNow)
				Reset();
			sampleFrame = frame;
			lastNow = now;
			LastFrameMs = frameMs;
			// The budget is the frame time at the target fps, or 1.12 × baseline capped at 50 ms,
			// whichever is larger. Example: fps 60 and baseline 20 give max(16.67, 22.4) = 22.4
			// ms, an enter threshold of max(40, 33.6) = 40 ms and a release threshold of
			// max(33.33, 25.76) = 33.33 ms.
			double budget = Math.Max(1000.0 / fps, Math.Min(50.0, baseline * 1.12));
			EnterThresholdMs = Math.Max(40.0, budget * 1.5);
			ReleaseThresholdMs = Math.Max(1000.0 / 30.0, budget * 1.15);
			bool bad = frameMs >= EnterThresholdMs;
			// The counter saturates at 2, because only reaching 2 matters; any good frame resets
			// it.
			badFrames = bad ? Math.Min(2, badFrames + 1) : 0;
			if (!Holding && (badFrames >= 2 || frameMs >= 150.0))
			{
				Holding = true;
				Holds++;
				healthyFrames = 0;
				healthySeconds = 0.0;
				// The first probe is allowed half a second after the hold begins.
				nextProbe = now + 0.5;
				probeFrame = -1;
			}
			if (!Holding)
				return;
			if (frameMs <= ReleaseThresholdMs)
			{
				healthyFrames++;
				// Each healthy frame adds at most 0.1 s. Any frame above the release threshold
				// resets both counters, so healthy time must be consecutive.
				healthySeconds += Math.Min(0.1, frameMs / 1000.0);
			}
			else
			{
				healthyFrames = 0;
				healthySeconds = 0.0;
			}
			if (healthyFrames >= 6 && healthySeconds >= 0.2)
			{
				Holding = false;
				Recoveries++;
				badFrames = 0;
				probeFrame = -1;
				// recoveredAt starts the two-second window used by the ramp in Limit and by the
				// launch restriction in CanLaunch.
				recoveredAt = now;
			}
		}

		/// <summary>
		/// Returns how much of the allowance may be spent this frame. Before any recovery,
		/// recoveredAt is negative infinity, so the ramp is 1. Example: one second after a
		/// recovery, an allowance of 4 gives min(4, 0.25 + 2) = 2.25.
		/// </summary>
		public double Limit(int frame, double now, double allowance, bool required, bool transit)
		{
			if (!Finite(allowance) || allowance <= 0.0 || !Finite(now))
				return 0.0;
			if (transit)
				return allowance;
			if (!Holding)
			{
				// Ramp back to the full allowance over two seconds after a recovery.
				double ramp = Math.Max(0.0, Math.Min(1.0, (now - recoveredAt) / 2.0));
				return ramp >= 1.0 ? allowance : Math.Min(allowance, 0.25 + allowance * ramp);
			}
			// During a hold only required work runs, as a probe capped at 0.25, granted at most
			// once per second.
			if (!required)
				return 0.0;
			// Further calls in the frame that already holds the probe get the probe budget again
			// without consuming another probe.
			if (frame != probeFrame)
			{
				if (now < nextProbe)
					return 0.0;
				probeFrame = frame;
				nextProbe = now + 1.0;
			}
			return Math.Min(0.25, allowance);
		}

		/// <summary>
		/// During a hold, a launch is allowed only when nothing is pending or started. Within two
		/// seconds of a recovery, at most one item may be pending and none started.
		/// </summary>
		public bool CanLaunch(int pending, int started, bool transit)
		{
			if (transit)
				return true;
			if (Holding)
				return pending == 0 && started == 0;
			if (lastNow - recoveredAt < 2.0)
				return pending < 2 && started == 0;
			return true;
		}

		public void Reset()
		{
			// Clears the hold and every counter, but keeps the Holds and Recoveries totals.
			sampleFrame = probeFrame = -1;
			badFrames = healthyFrames = 0;
			healthySeconds = nextProbe = 0.0;
			lastNow = recoveredAt = double.NegativeInfinity;
			Holding = false;
			LastFrameMs = EnterThresholdMs = ReleaseThresholdMs = 0.0;
		}

		private static bool Finite(double v)
		{
			return !double.IsNaN(v) && !double.IsInfinity(v);
		}
	}

	/// <summary>
	/// Deduplicating FIFO split into four lanes. The dictionary maps each pending item to its node
	/// and lane, so enqueueing an item that is already pending promotes it instead of adding a
	/// duplicate.
	/// </summary>
	public sealed class PreparationQueue<T>
	{
		/// <summary>
		/// Numeric order is the importance used by Promote, and TryTake drains lanes from the
		/// highest value to the lowest.
		/// </summary>
		private enum Lane { Normal = 0, Urgent = 1, Completed = 2, Prerequisite = 3 }
		private struct Entry { internal LinkedListNode<T> Node; internal Lane Lane; }

		/// <summary>
		/// Removed nodes are recycled through the spare stack, up to this many, so enqueueing
		/// reuses nodes instead of allocating new ones.
		/// </summary>
		private const int MaximumSpare = 128;
		private readonly Dictionary<T, Entry> pending;
		private readonly LinkedList<T> normal = new LinkedList<T>();
		private readonly LinkedList<T> urgent = new LinkedList<T>();
		private readonly LinkedList<T> completed = new LinkedList<T>();
		private readonly LinkedList<T> prerequisites = new LinkedList<T>();
		private readonly Stack<LinkedListNode<T>> spare = new Stack<LinkedListNode<T>>();

		public PreparationQueue(IEqualityComparer<T> comparer = null)
		{
			pending = new Dictionary<T, Entry>(comparer);
		}

		public int Count { get { return pending.Count; } }
		public int StorageCount { get { return normal.Count + urgent.Count + completed.Count + prerequisites.Count; } }
		public int PrerequisiteCount { get { return prerequisites.Count; } }
		public int ReadyCount { get { return completed.Count; } }
		public int PooledCount { get { return spare.Count; } }

		private LinkedList<T> Queue(Lane lane)
		{
			switch (lane)
			{
				case Lane.Prerequisite: return prerequisites;
				case Lane.Completed: return completed;
				case Lane.Urgent: return urgent;
				default: return normal;
			}
		}

		private void Add(T item, Lane lane)
		{
			LinkedListNode<T> node = spare.Count > 0 ? spare.Pop() : new LinkedListNode<T>(default(T));
			node.Value = item;
			Queue(lane).AddLast(node);
			// Dictionary.Add throws on an item that is already pending, which is why every public
			// enqueue checks pending first.
			pending.Add(item, new Entry { Node = node, Lane = lane });
		}

		private void Promote(T item, Entry entry, Lane lane)
		{
			// Entries only ever move to a more important lane.
			if (entry.Lane >= lane)
				return;
			// The same node moves to the tail of the new lane, so a promoted item queues behind
			// items already there. Entry is a struct, so the changed copy has to be written back.
			Queue(entry.Lane).Remove(entry.Node);
			Queue(lane).AddLast(entry.Node);
			entry.Lane = lane;
			pending[item] = entry;
		}

		public void EnqueueReady(T item)
		{
			Entry entry;
			if (pending.TryGetValue(item, out entry))
			{
				Promote(item, entry, Lane.Completed);
				return;
			}
			Add(item, Lane.Completed);
		}

		public void EnqueuePrerequisite(T item)
		{
			Entry entry;
			if (pending.TryGetValue(item, out entry))
			{
				Promote(item, entry, Lane.Prerequisite);
				return;
			}
			Add(item, Lane.Prerequisite);
		}

		public void Enqueue(T item, bool priority = false)
		{
			Lane lane = priority ? Lane.Urgent : Lane.Normal;
			Entry entry;
			if (pending.TryGetValue(item, out entry))
			{
				Promote(item, entry, lane);
				return;
			}
			Add(item, lane);
		}

		/// <summary>
		/// Example: with urgent holding [a] and normal holding [b, c], calls return a, then b, then
		/// c; promoting c to urgent before the second call returns c before b.
		/// </summary>
		public bool TryTake(out T item)
		{
			LinkedList<T> queue = prerequisites.Count > 0 ? prerequisites : completed.Count > 0 ? completed : urgent.Count > 0 ? urgent : normal;
			LinkedListNode<T> node = queue.First;
			if (node == null)
			{
				item = default(T);
				return false;
			}
			item = node.Value;
			queue.RemoveFirst();
			pending.Remove(item);
			// Clearing the value drops the node's reference to the item before the node goes into
			// the pool.
			node.Value = default(T);
			if (spare.Count < MaximumSpare)
				spare.Push(node);
			return true;
		}

		/// <summary>
		/// scans is shared across lanes, so scanLimit bounds the total number of nodes visited by
		/// one copy call, not the number per lane.
		/// </summary>
		private void Copy(LinkedList<T> queue, List<T> result, int maximum, ref int scans, int scanLimit)
		{
			for (LinkedListNode<T> node = queue.First; node != null && scans < scanLimit && result.Count < maximum; node = node.Next)
			{
				scans++;
				result.Add(node.Value);
			}
		}

		public void CopyUpcoming(List<T> result, int maximum, int scanLimit = 128)
		{
			result.Clear();
			int scans = 0;
			Copy(prerequisites, result, maximum, ref scans, scanLimit);
			Copy(completed, result, maximum, ref scans, scanLimit);
			Copy(urgent, result, maximum, ref scans, scanLimit);
			Copy(normal, result, maximum, ref scans, scanLimit);
		}

		/// <summary>
		/// Same order as CopyUpcoming, but skips the completed lane.
		/// </summary>
		public void CopyUnstarted(List<T> result, int maximum, int scanLimit = 128)
		{
			result.Clear();
			int scans = 0;
			Copy(prerequisites, result, maximum, ref scans, scanLimit);
			Copy(urgent, result, maximum, ref scans, scanLimit);
			Copy(normal, result, maximum, ref scans, scanLimit);
		}

		public void Clear()
		{
			normal.Clear();
			urgent.Clear();
			completed.Clear();
			prerequisites.Clear();
			pending.Clear();
			// The node pool is emptied as well.
			spare.Clear();
		}
	}

	/// <summary>
	/// Accumulates work time and the created count for the current frame, and keeps the previous
	/// frame's total after Begin moves on.
	/// </summary>
	public sealed class PreparationWorkBudget
	{
		private int frame = -1;
		private int previousFrame = -1;
		private double previousMs;

		public int Created { get; private set; }
		public double SpentMs { get; private set; }

		/// <summary>
		/// Repeated calls within a frame do nothing. The first call for a new frame rolls the
		/// totals into the previous slot.
		/// </summary>
		public void Begin(int currentFrame)
		{
			if (frame == currentFrame)
				return;
			previousFrame = frame;
			previousMs = SpentMs;
			frame = currentFrame;
			Created = 0;
			SpentMs = 0.0;
		}

		public double PreviousMs(int currentFrame)
		{
			// If Begin has not yet run for currentFrame, the stored frame may itself be the
			// preceding one, so its live total is returned. A gap of more than one frame gives 0.
			if (frame == currentFrame - 1)
				return SpentMs;
			return previousFrame == currentFrame - 1 ? previousMs : 0.0;
		}

		public void Spend(double ms, int created = 0)
		{
			SpentMs += ms;
			Created += created;
		}

		public double Remaining(double limitMs)
		{
			return Math.Max(0.0, limitMs - SpentMs);
		}
	}

	public sealed class PreparationCadence
	{
		public double NextAt { get; private set; }

		public bool Due(double now)
		{
			return now >= NextAt;
		}

		public void Reset()
		{
			NextAt = 0.0;
		}

		public void Record(double now, double spentMs, double allowanceMs, double baselineMs)
		{
			// Overspending the allowance postpones the next preparation step proportionally.
			double overrun = Math.Max(0.0, spentMs / Math.Max(0.1, allowanceMs) - 1.0);
			// The delay unit is the baseline frame time clamped to between 1/240 and 1/30 s, and
			// allowances below 0.1 ms count as 0.1. Example: 6 ms spent of a 4 ms allowance at a
			// 16 ms baseline gives an overrun of 0.5 and a delay of 0.008 s.
			double frame = Math.Max(1.0 / 240.0, Math.Min(1.0 / 30.0, baselineMs / 1000.0));
			// Max keeps an earlier, longer postponement from being shortened.
			NextAt = Math.Max(NextAt, now + overrun * frame);
		}
	}

	public static class PreparationScheduler
	{
		/// <summary>
		/// Gives 35% of the headroom below the limit, capped at maximumMs, and 0 when the frame is
		/// at or over the limit. Example: minimum 60 fps, baseline 14 ms and frame 10 ms give limit
		/// max(16.67, 15.68) = 16.67 and an allowance of about 2.33 ms.
		/// </summary>
		public static double Allowance(double frameMs, double baselineMs, double minimumFps, double maximumMs)
		{
			if (double.IsNaN(frameMs) || double.IsInfinity(frameMs) || frameMs <= 0.0 || maximumMs <= 0.0)
				return 0.0;
			double limit = Math.Max(1000.0 / Math.Max(1.0, minimumFps), Math.Min(50.0, baselineMs * 1.12));
			return Math.Min(maximumMs, Math.Max(0.0, (limit - frameMs) * 0.35));
		}

		public static bool QueueMissing(bool valid, bool wanted, bool enabled, int pending, int cap)
		{
			return valid && wanted && enabled && pending < cap;
		}
	}

	/// <summary>
	/// The first call is always due. After that, a check is due every 0.25 s, and moving to another
	/// sector or passing force makes it due at once and restarts the interval.
	/// </summary>
	public sealed class ResidencySchedule
	{
		private double next;
		private int sectorX;
		private int sectorY;
		private bool initialized;

		public bool Due(double now, int x, int y, bool force = false)
		{
			if (!force && initialized && x == sectorX && y == sectorY && now < next)
				return false;
			initialized = true;
			sectorX = x;
			sectorY = y;
			next = now + 0.25;
			return true;
		}
	}
}
