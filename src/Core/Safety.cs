/*
 * Frame-pressure safeguards plus sizing, timing and eligibility rules for portals.
 * PerformanceBudget smooths frame times, learns a baseline, and escalates through tiers and
 * cadence cuts to a measured pause; the median of that pause's quiet frames becomes the new
 * baseline. CanWork, CanRender and Interval all read that shared state. PortalCachePolicy combines
 * constant limits, stateless predicates and its own pressure detector with separate hysteresis.
 * ResidentRoster, RetirementRate and PortalNoticeGate count residents per sector for round-robin
 * visits, throttle retirements per frame, and suppress repeated notices.
 */
using System;
using System.Collections.Generic;
namespace InstaPort.Core
{
	/// <summary>
	/// The tier rises after each 1.2 s window that is mostly over the limit, and a third rise
	/// pauses work and cuts CadenceScale. Good windows restore cadence first and only then lower
	/// the tier.
	/// </summary>
	public sealed class PerformanceBudget
	{
		private double window;
		private double badTime;
		private double goodTime;
		private int recoveryWindows;
		private bool measuring;
		private double pauseStarted;
		private double observeAfter;
		private int quietCount;
		private int quietCursor;
		private int healthyFrames;
		private double healthySeconds;
		/// <summary>
		/// Ring buffer of settled frame times collected during a measured pause.
		/// </summary>
		private readonly double[] quietFrames = new double[256];

		public double PauseUntil {
			get;
			private set;
		}
		public int Tier {
			get;
			private set;
		}
		public int PauseCount {
			get;
			private set;
		}
		public int RecoveryCount {
			get;
			private set;
		}
		public double BaselineMs {
			get;
			private set;
		} = 16.67;
		public double FrameMs {
			get;
			private set;
		} = 16.67;
		public double ObservedFrameMs {
			get;
			private set;
		} = 16.67;
		public string PauseCause {
			get;
			private set;
		} = "none";
		public double CadenceScale {
			get;
			private set;
		} = 1.0;

		public double Limit(double minimumFps)
		{
			// The looser of two bounds: 12% above the baseline, or the frame time at the minimum
			// fps. Example: a 20 ms baseline at 60 fps gives max(22.4, 16.67) = 22.4 ms.
			return Math.Max(BaselineMs * 1.12, 1000.0 / Math.Max(1.0, minimumFps));
		}

		public bool Paused(double now)
		{
			return now < PauseUntil;
		}

		public void Suspend(double now)
		{
			BeginTransition(now, 0.75);
		}

		public void BeginTransition(double now, double seconds = 1.25)
		{
			// Ignore frame samples for a while, preserving the previously established baseline.
			observeAfter = now + seconds;
			// Cutting short a pause that was being measured still counts as a recovery.
			if (measuring)
				RecoveryCount++;
			measuring = false;
			// Zeroing PauseUntil ends any active pause immediately.
			PauseUntil = 0.0;
			quietCount = quietCursor = 0;
			FrameMs = BaselineMs;
			healthyFrames = 0;
			healthySeconds = 0.0;
			window = badTime = goodTime = 0.0;
			recoveryWindows = 0;
		}

		public void Arrived(double now)
		{
			// Let the destination establish its own frame cost.
			BeginTransition(now, 1.25);
			// Unlike Suspend, arrival also restores full cadence.
			CadenceScale = 1.0;
		}

		public void Sample(double dt, bool active, double now, double minimumFps, double preparationMs = 0.0, bool loading = false)
		{
			// Missing, non-positive or over-half-second deltas are skipped as unreliable, but they
			// still break the healthy streak.
			if (double.IsNaN(dt) || double.IsInfinity(dt) || dt <= 0.0 || dt > 0.5)
			{
				healthyFrames = 0;
				healthySeconds = 0.0;
				return;
			}
			double observedMs = dt * 1000.0;
			ObservedFrameMs = observedMs;
			// During the observation blackout, only ObservedFrameMs is updated.
			if (now < observeAfter)
			{
				return;
			}
			if (active && preparationMs > 0.0 && !double.IsNaN(preparationMs) && !double.IsInfinity(preparationMs))
			{
				// Do not treat deliberate preparation work as evidence that the destination itself is slow.
				observedMs = Math.Max(0.1, observedMs - preparationMs);
			}
			if (observedMs < Limit(minimumFps) * 1.08)
			{
				// The streak count saturates at 4, while healthySeconds keeps growing until a slow
				// frame arrives.
				healthyFrames = Math.Min(healthyFrames + 1, 4);
				healthySeconds += dt;
			}
			else
			{
				healthyFrames = 0;
				healthySeconds = 0.0;
			}
			// Exponential smoothing with factor 0.08. Example: one 100 ms spike on a 16 ms average
			// moves FrameMs to about 22.7 ms.
			FrameMs += (observedMs - FrameMs) * 0.08;
			// While active, the baseline drifts down slowly, and only when smoothed frames are
			// well below it.
			if (active && !measuring && FrameMs < BaselineMs * 0.8)
			{
				BaselineMs += (FrameMs - BaselineMs) * 0.015;
			}
			if (measuring)
			{
				// While a pause is measured, collect only settled frames; their median becomes the new baseline.
				if (!loading && now >= pauseStarted + 0.12 && now < PauseUntil)
				{
					// Once 256 samples exist, the oldest are overwritten.
					quietFrames[quietCursor % quietFrames.Length] = observedMs;
					quietCursor++;
					quietCount = Math.Min(quietCount + 1, quietFrames.Length);
				}
				if (Paused(now))
				{
					return;
				}
				// At least 12 settled samples are needed, otherwise the old baseline stays. With
				// 12 samples, the value at sorted index 6 becomes the baseline.
				if (!loading && quietCount >= 12)
				{
					Array.Sort(quietFrames, 0, quietCount);
					BaselineMs = quietFrames[quietCount / 2];
					FrameMs = BaselineMs;
				}
				measuring = false;
				RecoveryCount++;
				window = badTime = goodTime = 0.0;
				return;
			}
			// When inactive, the baseline follows observed frames faster and all escalation state
			// is dropped.
			if (!active)
			{
				if (!loading)
				{
					BaselineMs += (observedMs - BaselineMs) * 0.025;
				}
				window = badTime = goodTime = 0.0;
				Tier = 0;
				recoveryWindows = 0;
				CadenceScale = 1.0;
				return;
			}
			window += dt;
			bool over = FrameMs > Limit(minimumFps);
			if (over) badTime += dt;
			else goodTime += dt;
			// Decisions are made once per 1.2 s window, and the accumulators reset after each
			// decision.
			if (window < 1.2) return;
			// A window with more than 0.65 s of bad time escalates the tier.
			if (badTime > 0.65 && FrameMs > Limit(minimumFps))
			{
				recoveryWindows = 0;
				Tier++;
				if (Tier > 2)
				{
					// Cadence has already been used. The hold length is bounded by the measured cost.
					BeginPause(now, Math.Max(0.4, Math.Min(1.2, 0.12 + FrameMs * 0.02)), "frame_pressure");
					Tier = 2;
				}
			}
			else if (goodTime > 1.1 && (Tier > 0 || CadenceScale < 1.0))
			{
				// While cadence is reduced, each step needs two good windows and restores cadence
				// by a sixth. Each tier drop needs four good windows. From 1/3, four steps return
				// cadence to 1.
				if (++recoveryWindows >= (CadenceScale < 1.0 ? 2 : 4))
				{
					if (CadenceScale < 1.0)
					{
						double next = CadenceScale + 1.0 / 6.0;
						CadenceScale = next > 0.999 ? 1.0 : next;
					}
					else
						Tier--;
					recoveryWindows = 0;
				}
			}
			else
			{
				recoveryWindows = 0;
			}
			window = badTime = goodTime = 0.0;
		}

		public double Interval(int fps, double renderCpuMs, double averageBudgetMs)
		{
			// Tier 2 cuts the effective fps by a quarter. Example: 30 fps at tier 2 with cadence
			// 2/3 gives 1/(22.5 × 0.667) ≈ 0.067 s between updates.
			double effectiveFps = Tier >= 2 ? fps * 0.75 : fps;
			double adaptive = 1.0 / Math.Max(1.0, effectiveFps * CadenceScale);
			double render = renderCpuMs / Math.Max(0.1, averageBudgetMs) / 60.0;
			return Math.Max(adaptive, render);
		}

		public bool CanWork(double lastFrameMs, double minimumFps)
		{
			// Both the last frame and the smoothed history must be under 1.08 × Limit.
			return lastFrameMs < Limit(minimumFps) * 1.08 && FrameMs < Limit(minimumFps) * 1.08;
		}

		public bool CanRender(double lastFrameMs, double minimumFps, int previewFps)
		{
			// A healthy start is accepted only after several healthy frames. A single cool current
			// sample is too weak evidence when the smoothed history is close to the limit.
			return (FrameMs < Limit(minimumFps) * 1.08 || healthyFrames >= 3 && healthySeconds >= 0.012 && lastFrameMs < Limit(minimumFps) * 1.08) && lastFrameMs < Math.Max(Limit(minimumFps) * 1.08, 1000.0 / Math.Max(1, previewFps));
		}

		private void BeginPause(double now, double duration, string cause)
		{
			// A new pause is ignored while a measured pause is still running. Frame pressure cuts
			// cadence by a third, with a floor of 1/3: 1 → 0.667 → 0.444 → 0.333.
			if (measuring && Paused(now)) return;
			if (cause == "frame_pressure")
				CadenceScale = Math.Max(1.0 / 3.0, CadenceScale * 2.0 / 3.0);
			pauseStarted = now;
			PauseUntil = now + duration;
			PauseCause = cause;
			measuring = true;
			quietCursor = 0;
			quietCount = 0;
			PauseCount++;
			window = badTime = goodTime = 0.0;
			recoveryWindows = 0;
		}

		public void EmergencyPause(double now)
		{
			// A four-second pause that leaves cadence unchanged and pins the tier at its maximum.
			BeginPause(now, 4.0, "expensive_operation");
			Tier = 2;
		}
	}

	public static class Rules
	{
		public static bool Finite(float n)
		{
			return !(float.IsNaN(n) || float.IsInfinity(n));
		}

		public static bool ValidDistance(float distanceSquared, float maxDistance)
		{
			// Comparing against the squared limit avoids a square root.
			return Finite(distanceSquared) && distanceSquared >= 0.0f && distanceSquared <= maxDistance * maxDistance;
		}

		public static bool CanFinishEarly(bool portalTrip, bool streamComplete, bool areaReady, bool floorReady, double readySeconds, double elapsed)
		{
			// An early finish needs a portal trip, every readiness flag, at least 0.5 s of
			// readiness and at least 1.25 s elapsed.
			return portalTrip && streamComplete && areaReady && floorReady && readySeconds >= 0.5 && elapsed >= 1.25;
		}
	}

	public struct ApertureFrustum
	{
		public float Left;
		public float Right;
		public float Bottom;
		public float Top;
		public float Near;

		/// <summary>
		/// Off-axis frustum for an opening of the given half-size seen from an eye offset. The near
		/// plane sits 0.015 beyond the opening, and the extents are scaled by similar triangles.
		/// Example: distance 1, halfWidth 0.5 and eyeX 0.1 give Near 1.015, Left −0.609 and Right
		/// 0.406.
		/// </summary>
		public static bool TryCreate(float eyeX, float eyeY, float distance, float halfWidth, float halfHeight, out ApertureFrustum f)
		{
			f = new ApertureFrustum();
			if (!Rules.Finite(distance) || distance < 0.08f || halfWidth <= 0.0f || halfHeight <= 0.0f)
			{
				return false;
			}
			f.Near = distance + 0.015f;
			float scale = f.Near / distance;
			f.Left = (-halfWidth - eyeX) * scale;
			f.Right = (halfWidth - eyeX) * scale;
			f.Bottom = (-halfHeight - eyeY) * scale;
			f.Top = (halfHeight - eyeY) * scale;
			return true;
		}
	}

	internal sealed class PortalCachePolicy
	{
		/// <summary>
		/// bad and good accumulate seconds over and under the limit, smoothed is the filtered frame
		/// time, and severe tracks time spent above 38 ms.
		/// </summary>
		private double bad, good, smoothed, severe;
		private double last = -1.0;
		internal const int Slots = 2;
		internal const int PlanSlots = 3;
		internal const int NormalObjects = 2048;
		internal const int ReturnUnderPressure = 512;
		internal const float LeaseSeconds = 45f;
		internal const float IntentGrace = 3f;
		internal const float SmallStandbySeconds = 18f;
		internal const float NearReturnSeconds = 16f;
		internal static bool KeepDuringChallenge(bool valid, bool urgent,
			bool foregroundFromBackground, bool hover, double dwell)
		{
			// Allows only a short dwell: under 0.35 s when hovering and under 1 s otherwise.
			// Urgent work and background-to-foreground cases are never kept.
			return valid && !urgent && !foregroundFromBackground && Finite(dwell)
				&& dwell >= 0.0 && dwell < (hover ? 0.35 : 1.0);
		}

		internal static bool KeepApproachedWork(float distanceSq, double invisible,
			double age, double idle, int pending, bool background, bool stalled)
		{
			// Every condition must hold: within 16 units, unseen for under 12 s, aged between 1.25
			// and 45 s, idle for under 2 s, and with pending work.
			return !background && !stalled && pending > 0
				&& Finite(distanceSq) && distanceSq >= 0f && distanceSq <= 16f * 16f
				&& Finite(invisible) && invisible >= 0.0 && invisible < 12.0
				&& Finite(age) && age >= 1.25 && age < 45.0
				&& Finite(idle) && idle >= 0.0 && idle < 2.0;
		}
		internal bool Pressured { get; private set; }
		/// <summary>
		/// severe reaches 0.8 after about 0.8 s of smoothed frames above 38 ms.
		/// </summary>
		internal bool SustainedStall { get { return severe >= 0.8; } }
		internal static bool HoldReciprocal(float age, float distanceSq, bool verified,
			bool pressure, bool stalled)
		{
			// Under pressure the radius shrinks from 22 to 16 and verification is required. During
			// a stall, only holds younger than 4 s qualify.
			return age >= 0f && age < NearReturnSeconds && distanceSq >= 0f &&
				distanceSq <= (pressure ? 16f * 16f : 22f * 22f) &&
				(!pressure || verified) && (!stalled || age < 4f);
		}

		internal static bool RoomForHandoff(int resident, int cap, int price)
		{
			// Requires headroom of 128 or an eighth of cap, whichever is larger. Example: with cap
			// 4096, resident must be at most 3584.
			return price > 0 && resident >= price && cap > 0 && resident <= cap - Math.Max(128, cap / 8);
		}

		internal static bool SmallStandby(bool verified, double age, int cost, int limit)
		{
			return verified && age >= 0.0 && age < SmallStandbySeconds && cost > 0 && cost <= LiveBudget(limit, true, true);
		}

		internal static double HiddenBudget(double normal, double frameMs, double fps)
		{
			// Preserve a faster construction budget on a capable device, but never give a stalled
			// frame four times as much background work. Unknown frame cost stays normal.
			if (!Finite(normal) || normal <= 0.0 || !Finite(frameMs) || frameMs <= 0.0 || !Finite(fps) || fps <= 0.0 || frameMs > 50.0)
			{
				return normal;
			}
			// Example: normal 1.5 gives max(1.5, min(8, 6)) = 6, normal 3 gives 8, and normal 10
			// stays 10.
			return Math.Max(normal, Math.Min(8.0, normal * 4.0));
		}

		internal static int SlotLimit(int n)
		{
			return Math.Max(0, Math.Min(Slots, n));
		}

		internal static int LiveBudget(int global, bool pressure, bool returning)
		{
			// A quarter of the global budget, capped at 2048 normally. Under pressure only
			// returning work gets up to 512, and other work gets 0.
			return Math.Min(Math.Max(0, global) / 4, pressure ? (returning ? PortalCachePolicy.ReturnUnderPressure : 0) : PortalCachePolicy.NormalObjects);
		}

		internal void Reset()
		{
			last = -1.0;
			bad = good = severe = smoothed = 0.0;
			Pressured = false;
		}

		internal void Sample(double now, double frameMs, double baseline, double minFps)
		{
			// Invalid input resets timing and the accumulators but keeps smoothed, severe and
			// Pressured.
			if (!Finite(now) || now < 0.0 || !Finite(frameMs) || frameMs <= 0.0 || !Finite(baseline) || baseline <= 0.0 || !Finite(minFps) || minFps <= 0.0)
			{
				last = -1.0;
				bad = good = 0.0;
				return;
			}
			double dt = now - last;
			// A gap over 0.35 s, a first sample or a clock going backwards restarts accumulation
			// without changing Pressured.
			if (last < 0.0 || dt < 0.0 || dt > 0.35)
			{
				bad = good = 0.0;
				last = now;
				return;
			}
			last = now;
			// The limit is the largest of baseline + 2, 1.4 × baseline and 8.33, capped at the
			// minimum-fps frame time. Example: baseline 12 at 30 fps gives min(33.33, 16.8) = 16.8
			// ms.
			double limit = Math.Min(1000.0 / minFps, Math.Max(8.33, Math.Max(baseline + 2.0, baseline * 1.4)));
			dt = Math.Min(dt, 0.06);
			double raw = Math.Min(frameMs, 75.0);
			// Filter with a 0.3 s time constant over frames capped at 75 ms; the first sample
			// seeds it directly.
			smoothed = smoothed <= 0.0 ? raw : smoothed + (raw - smoothed) * (1.0 - Math.Exp(-dt / 0.30));
			// Clamped to 0..2, and it decays twice as fast as it grows.
			severe = Math.Max(0.0, Math.Min(2.0, severe + (smoothed > 38.0 ? dt : -2.0 * dt)));
			if (smoothed > limit)
			{
				bad = Math.Min(3.0, bad + dt);
				// Recover only when the whole smoothed frame is below the hysteresis.
				good = Math.Max(0.0, good - 2.0 * dt);
			}
			else
			{
				bad = Math.Max(0.0, bad - 2.0 * dt);
				// Below the limit, good grows only under 96% of it; between 96% and 100% it decays
				// slowly.
				good = smoothed <= limit * 0.96 ? good + dt : Math.Max(0.0, good - dt * 0.25);
			}
			// Pressure starts after 1.5 s of net bad time and ends after 5 s of net good time,
			// when both accumulators are cleared.
			if (!Pressured && bad >= 1.5)
			{
				Pressured = true;
				good = 0.0;
			}
			else if (Pressured && good >= 5.0)
			{
				Pressured = false;
				bad = good = 0.0;
			}
		}

		internal static bool CoarseApproach(float x, float z, float vx, float vz, float halfWidth)
		{
			float d = x * x + z * z;
			float s = vx * vx + vz * vz;
			float closing = -(x * vx + z * vz);
			// Works in the opening's local x/z plane: within 24 units, speed of at least 1,
			// heading toward z = 0 with |vz| ≥ 0.75, and inside a band that widens with |z|.
			// closing² ≥ 0.94·d·s keeps the heading within about 14 degrees of straight at the
			// origin.
			return d > 0f && d <= 24f * 24f && s >= 1f && z * vz < 0f && Math.Abs(vz) >= 0.75f && Math.Abs(x) <= Math.Abs(z) + halfWidth && closing > 0f && closing * closing >= 0.94f * d * s;
		}

		internal static bool MovingIntoOpening(float x, float z, float vz, float width)
		{
			// True when within width sideways and 2 units in z, moving in z faster than 0.12, and
			// either heading toward z = 0 or already within 0.12 of it.
			return width > 0f && Math.Abs(x) < width && Math.Abs(z) < 2f && Math.Abs(vz) > 0.12f && (z * vz < 0f || Math.Abs(z) < 0.12f);
		}

		internal static bool Eligible(bool preview, bool onCourse, bool closing, bool hovered, bool opening)
		{
			return preview || onCourse || closing || hovered || opening;
		}

		internal static int LandingOrder(int nativeTier, bool prerequisite, float distanceSq)
		{
			// Prerequisites rank highest, then anything within 12 units, then within 40 units.
			// Example: tier 1 at distance 10 gives 65.
			return nativeTier + (prerequisite ? 96 : distanceSq >= 0f && distanceSq <= 144f ? 64 : distanceSq >= 0f && distanceSq <= 40f * 40f ? 32 : 0);
		}

		internal static bool Park(bool verified, bool recentReturn, bool background, double dwell, int cost, int budget)
		{
			// Needs a positive cost within budget, plus verification, a recent return, or a
			// foreground dwell of at least 1.25 s.
			return cost > 0 && cost <= budget && (verified || recentReturn || (!background && dwell >= 1.25));
		}

		private static bool Finite(double t)
		{
			return !double.IsNaN(t) && !double.IsInfinity(t);
		}
	}

	/// Mapping from stable identities to an unordered roster that a round-robin may remove from
	/// during its own pass. Removal copies the final row into the vacated slot.
	internal sealed class ResidentRoster<T, TId> where T : class
	{
		private struct Row { internal T Key; internal TId Id; internal int Sector; }
		private readonly Dictionary<T, int> slots;
		private readonly List<Row> rows = new List<Row>();
		/// <summary>
		/// Number of residents per sector. A count that reaches zero is removed, so the map holds
		/// only occupied sectors.
		/// </summary>
		private readonly Dictionary<int, int> counts = new Dictionary<int, int>();
		internal ResidentRoster(IEqualityComparer<T> comparer)
		{
			slots = new Dictionary<T, int>(comparer);
		}
		internal int Count { get { return rows.Count; } }
		private void Delta(int sector, int delta)
		{
			int n;
			counts.TryGetValue(sector, out n);
			n += delta;
			if (n == 0)
			{
				counts.Remove(sector);
				return;
			}
			counts[sector] = n;
		}
		internal bool Matches(T key, TId id)
		{
			int i;
			return key != null && slots.TryGetValue(key, out i) && EqualityComparer<TId>.Default.Equals(rows[i].Id, id);
		}
		/// <summary>
		/// Re-tracking a key updates its id in place, and moves its sector count only when the
		/// sector changes.
		/// </summary>
		internal void Track(T key, TId id, int sector)
		{
			int i;
			if (slots.TryGetValue(key, out i))
			{
				Row row = rows[i];
				if (row.Sector == sector && EqualityComparer<TId>.Default.Equals(row.Id, id))
					return;
				row.Id = id;
				if (row.Sector == sector)
				{
					rows[i] = row;
					return;
				}
				Delta(row.Sector, -1);
				row.Sector = sector;
				rows[i] = row;
			}
			else
			{
				slots.Add(key, rows.Count);
				rows.Add(new Row { Key = key, Id = id, Sector = sector });
			}
			Delta(sector, 1);
		}
		internal void Remove(T key)
		{
			int i;
			if (!slots.TryGetValue(key, out i))
				return;
			int last = rows.Count - 1;
			Delta(rows[i].Sector, -1);
			slots.Remove(key);
			if (i != last)
			{
				Row moved = rows[last];
				rows[i] = moved;
				slots[moved.Key] = i;
			}
			rows.RemoveAt(last);
		}
		internal T Next(ref int cursor)
		{
			if (rows.Count == 0)
				return null;
			// The cursor wraps to 0 once it passes the end, which also covers a roster that has
			// shrunk since the last call.
			if (cursor >= rows.Count)
				cursor = 0;
			return rows[cursor++].Key;
		}
		internal int InSector(int x, int y)
		{
			int n;
			// Coordinates outside the short range give 0.
			return x < short.MinValue || x > short.MaxValue || y < short.MinValue || y > short.MaxValue || !counts.TryGetValue(SectorKey.Pack(unchecked((short)x), unchecked((short)y)), out n) ? 0 : n;
		}
		internal void Clear()
		{
			rows.Clear();
			slots.Clear();
			counts.Clear();
		}
	}

	/// <summary>
	/// A per-frame cap plus a token bucket refilled by elapsed time; both the rate and the cap drop
	/// as frame time rises.
	/// </summary>
	internal sealed class RetirementRate
	{
		private int frame = -1;
		private int used, limit;
		private double tokens, last = -1.0;
		private bool have;

		internal void Reset()
		{
			frame = -1;
			used = 0;
			tokens = 0.0;
			last = -1.0;
			have = false;
		}

		internal bool Take(int current, double now, double ms, int configured, bool pressure)
		{
			if (configured <= 0)
				return false;
			if (frame != current || !have || now < last)
			{
				// First use, or a clock going backwards, starts the bucket with at most 4 tokens.
				bool reset = !have || now < last;
				have = true;
				frame = current;
				used = 0;
				// 40 ms or more gives 160 tokens/s and a cap of 4, pressure or 22 ms gives 420/s
				// and 10, otherwise 900/s and 20. At most 0.05 s of elapsed time is counted.
				// Example: with configured 20 or more, 5 tokens plus 0.016 s at 900/s gives 19.4.
				double rate = ms >= 40.0 ? 160.0 : pressure || ms >= 22.0 ? 420.0 : 900.0;
				limit = Math.Min(configured, ms >= 40.0 ? 4 : pressure || ms >= 22.0 ? 10 : 20);
				tokens = reset ? Math.Min(limit, 4) : Math.Min(limit, tokens + Math.Max(0.0, Math.Min(0.05, now - last)) * rate);
				last = now;
			}
			if (used >= Math.Min(limit, configured) || tokens < 1.0)
				return false;
			used++;
			tokens--;
			return true;
		}
	}

	/// Small bound for repeated notices about the same portal and reason; another portal or
	/// reason still produces immediate feedback.
	internal sealed class PortalNoticeGate
	{
		private double next;
		private int portal;
		private string reason;

		internal bool Take(double now, int currentPortal, string currentReason)
		{
			if (double.IsNaN(now) || double.IsInfinity(now))
				return false;
			// The same portal and reason within 2 s are suppressed, and a NaN or infinite time is
			// always suppressed.
			if (currentPortal == portal && currentReason == reason && now < next)
				return false;
			portal = currentPortal;
			reason = currentReason;
			next = now + 2.0;
			return true;
		}

		internal void Reset()
		{
			next = 0.0;
			portal = 0;
			reason = null;
		}

		/// <summary>
		/// Maps three known reasons to message tokens; any other reason yields null.
		/// </summary>
		internal static string Token(string reason)
		{
			if (reason == "items_not_teleportable") return "$msg_noteleport";
			if (reason == "world_portals_disabled") return "$msg_blocked";
			return reason == "world_boss_restriction" ? "$msg_blockedbyboss" : null;
		}
	}
}
