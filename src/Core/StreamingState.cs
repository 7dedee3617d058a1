/*
 * Small policies and trackers that pace region streaming: request probing, readiness timing,
 * preview sizing and fading, repair and creation limits, sector retention and removal, and
 * snapshot start admission. Many are static predicates that take a time in seconds or a frame
 * number and return false, zero or a fallback when given NaN or infinite inputs. The stateful
 * classes keep their own last time or frame and expect to be fed increasing values; some of them
 * clear themselves when time or frames run backwards. StreamingFrameBudget lets preparation and
 * native creation draw from one per-frame allowance, and ReturnRetirement.Choose reads sector
 * counts keyed the way SectorKey.Pack builds them.
 */
using System;

namespace InstaPort.Core {
    /// <summary>
    /// Paces probes for one stream: Due says when to try, Attempt records the try and schedules the
    /// next one, and Started and startedAt mark the first dispatched probe.
    /// </summary>
    public sealed class StreamRequests {
        int probes;
        double startedAt, next;
        public bool Started { get; private set; }

        /// <summary>
        /// Before the first dispatch only a real need triggers a probe; after that an answer alone
        /// also does. Since next starts at 0, the first probe can go out at any now of 0 or more.
        /// For example, with next 3.2 and now 3.0 the result is false whatever the flags say.
        /// </summary>
        public bool Due(double now, bool needed, bool answered)
            => now >= next && (!Started ? needed : answered || needed);

        public void Attempt(double now, bool dispatched, bool answered = false) {
            // Capped at 6 because higher counts would not change the back-off tier; only Clear
            // sets it back to zero.
            if (dispatched) probes = Math.Min(6, probes + 1);
            // An answered probe retries after one second; dispatched probes
            // back off with the number of probes sent.
            next = now + (answered ? 1 : !dispatched ? .5 : probes < 3 ? .2 : probes < 6 ? .5 : 2);
            // startedAt is set only on the first dispatch, so WaitingSeconds measures from the
            // first probe, not from the latest one.
            if (dispatched && !Started) { Started = true; startedAt = now; }
        }
        public double WaitingSeconds(double now) => Started ? Math.Max(0, now - startedAt) : 0;
        /// <summary>
        /// Negative infinity passes Due's time test at any now, so the next Due depends only on the
        /// needed and answered flags.
        /// </summary>
        public void Wake() => next = double.NegativeInfinity;
        public void Clear() {
            Started = false;
            probes = 0;
            // next goes back to 0, so after Clear the stream behaves like a new one again.
            startedAt = next = 0;
        }
    }

    /// <summary>
    /// Tracks one preparation run from Reset: the time to first readiness, how often readiness was
    /// lost, and the total time spent not ready. Call Reset before Observe, because started and
    /// changed otherwise stay at 0.
    /// </summary>
    public sealed class PreparationTimeline {
        double started, changed, blocked;
        bool ready;

        public double FirstReadySeconds { get; private set; } = -1;
        public int Losses { get; private set; }

        public void Reset(double now) {
            started = changed = now;
            blocked = 0;
            ready = false;
            Losses = 0;
            FirstReadySeconds = -1;
        }

        public void Observe(double now, bool value) {
            // Never age a state backwards or with non-finite time, and ignore
            // redundant same-state observations.
            if (now < changed || double.IsNaN(now) || double.IsInfinity(now) || ready == value) return;
            // Leaving the not-ready state adds its length to blocked, and leaving the ready state
            // counts a loss. Traced: Reset(10), Observe(13, true) gives blocked 3 and
            // FirstReadySeconds 3; Observe(15, false) makes Losses 1; BlockedSeconds(16) is then 3
            // + 1 = 4.
            if (!ready) blocked += now - changed; else Losses++;
            // -1 means never ready. The value is set once and is not overwritten by later
            // recoveries.
            if (value && FirstReadySeconds < 0) FirstReadySeconds = now - started;
            ready = value;
            changed = now;
        }

        /// <summary>
        /// Includes the open not-ready interval up to now; Math.Max keeps a now earlier than the
        /// last change from subtracting.
        /// </summary>
        public double BlockedSeconds(double now) => blocked + (ready ? 0 : Math.Max(0, now - changed));
    }

    // Reserve one pending slot and one start per frame from generic
    // prerequisites for location and zone probes.
    public static class PrerequisiteCapacity {
        /// <summary>
        /// Generic work keeps one pending slot and one start below the shared 32-slot queue and the
        /// per-frame start count. With the default of 8 starts, generic work may hold 31 pending
        /// and start 7 per frame, while location work may use 32 and 8.
        /// </summary>
        public const int PendingReserve = 1;
        public const int StartReserve = 1;
        public const int GenericPendingLimit = 32 - PendingReserve;
        public const int GenericStartsPerFrame = 8 - StartReserve;

        /// <summary>
        /// maximumStarts is clamped to 32 before the reserve is taken, and a negative result allows
        /// nothing; negative counts are rejected.
        /// </summary>
        public static bool CanStartGeneric(int pending, int started, int maximumStarts = 8)
            => pending >= 0 && pending < GenericPendingLimit
                && started >= 0 && started < Math.Max(0, Math.Min(32, maximumStarts) - StartReserve);

        // Location and zone probes may also use the reserved last queue slot.
        public static bool CanStartLocation(int pending, int started, int maximumStarts = 8)
            => pending >= 0 && pending < 32 && started >= 0 && started < Math.Min(32, maximumStarts);
    }

    public static class PreviewDetail {
        /// <summary>
        /// Traced: 300 visible pixels, cap 512, tier 1 gives 300 × 0.75 = 225, rounded up to a
        /// multiple of 64 → 256. Invalid or negative pixel counts are treated as 128, and the
        /// result is never below 128, even when cap is smaller.
        /// </summary>
        public static int TextureSize(float visiblePixels, int cap, int tier) {
            if (!Rules.Finite(visiblePixels) || visiblePixels < 0) visiblePixels = 128;
            var scale = tier >= 2 ? .5 : tier == 1 ? .75 : 1;
            var raw = (int)Math.Ceiling(Math.Min(visiblePixels, cap) * scale / 64) * 64;
            return Math.Max(128, Math.Min(cap, raw));
        }

        /// <summary>
        /// Traced: total 100, near 10, far 30 and distance 20 give t = (30 − 20) / 20 = 0.5 → 50
        /// instances. Distances closer than near clamp to the full count, and distances past far
        /// give 0. The product is truncated, and total is capped at 1023 before any scaling.
        /// </summary>
        public static int InstanceCount(int total, bool lod, float distance, float near, float far) {
            if (total <= 0 || !Rules.Finite(distance)) return 0;
            total = Math.Min(total, 1023);
            if (!lod) return total;
            // When the range is empty or inverted there is no fade band, so the count is
            // all-or-nothing at near.
            if (far <= near) return distance <= near ? total : 0;
            var t = Math.Max(0f, Math.Min(1f, (far - distance) / (far - near)));
            return (int)(total * t);
        }
    }
    public static class PreviewDisplay {
        /// <summary>
        /// A cached image is reused only when it is at most 0.35 s old and the drift ratio is
        /// between 0 and 0.3, both limits inclusive; NaN in either input rejects it.
        /// </summary>
        public static bool Reusable(double ageSeconds, double eyeDriftRatio)
            => !double.IsNaN(ageSeconds) && !double.IsNaN(eyeDriftRatio)
                && ageSeconds >= 0 && ageSeconds <= .35 && eyeDriftRatio >= 0 && eyeDriftRatio <= .3;

        // Render only while updates run and the budget has headroom; otherwise
        // keep a valid image or hide.
        public static PreviewAction Decide(bool validImage, bool updatesPaused, bool headroom)
            => !updatesPaused && headroom ? PreviewAction.Render : validImage ? PreviewAction.Hold : PreviewAction.Hide;

        /// <summary>
        /// A preview already visible keeps qualifying up to 1.5 beyond startRange, while a hidden
        /// one needs startRange itself. A non-finite or non-positive range is never in range.
        /// </summary>
        public static bool InRange(float distanceSquared, float startRange, bool visible)
            => Rules.Finite(startRange) && startRange > 0 && Rules.ValidDistance(distanceSquared, visible ? startRange + 1.5f : startRange);
    }
    /// <summary>
    /// amount moves linearly between 0 and 1 over Duration seconds as Step is called, and Opacity
    /// eases it with smoothstep 3a² − 2a³. For example, amount 0.25 gives 0.0625 × 2.5 ≈ 0.156.
    /// Target only sets the goal; nothing moves until Step runs.
    /// </summary>
    public sealed class PreviewFade {
        public const double Duration = .15;
        double amount, previous = double.NaN;
        public bool Wanted { get; private set; }
        public float Opacity => (float)(amount * amount * (3 - 2 * amount));
        public void Target(bool visible) => Wanted = visible;

        public void Step(double now) {
            if (double.IsNaN(now) || double.IsInfinity(now)) return;
            // The first Step after construction or Reset uses dt 0, so a long gap is not applied
            // at once, and backwards time also gives 0. Traced: with Wanted true, steps at 0 and
            // 0.075 raise amount from 0 to 0.5.
            var dt = double.IsNaN(previous) ? 0 : Math.Max(0, now - previous);
            previous = now;
            amount = Wanted ? Math.Min(1, amount + dt / Duration) : Math.Max(0, amount - dt / Duration);
        }

        public void Reset() { Wanted = false; amount = 0; previous = double.NaN; }
    }

    public static class ReadinessRepairPolicy {
        /// <summary>
        /// CanAttempt also refuses zero missing objects and needs a finite remaining budget above
        /// 0.1 ms.
        /// </summary>
        public const int MaximumMissing = 3;

        // Only a previously ready group with a fresh complete snapshot may
        // repair up to three missing objects, at most once per frame.
        public static bool CanAttempt(bool previouslyReady, bool freshCompleteSnapshot,
            bool prerequisitesReady, bool active, bool cadenceDue, bool attemptedThisFrame,
            int missing, double remainingMs) => previouslyReady && freshCompleteSnapshot
                && prerequisitesReady && active && cadenceDue && !attemptedThisFrame
                && missing > 0 && missing <= MaximumMissing && Finite(remainingMs) && remainingMs > .1;

        // Without a positive configured cap or allowance nothing more is
        // created; otherwise the repair allowance is bounded by the cap.
        public static int CreationCeiling(int configured, int alreadyCreated, int maximumAdditional)
            => configured <= 0 || alreadyCreated < 0 || maximumAdditional <= 0 ? Math.Max(0, alreadyCreated)
                : (int)Math.Min(configured, Math.Min(int.MaxValue, (long)alreadyCreated + maximumAdditional));

        /// <summary>
        /// Epochs and generations are compared only for equality. Any change in either pair, a
        /// different object set, or pending work means the snapshot is not the same.
        /// </summary>
        public static bool SameSnapshot(int beforeEpoch, int afterEpoch,
            int beforeGeneration, int afterGeneration, bool sameObjects, bool pending)
            => sameObjects && !pending && beforeEpoch == afterEpoch && beforeGeneration == afterGeneration;

        // Elapsed time not already charged to the budget during the call;
        // never negative.
        public static double Uncharged(double elapsedMs, double budgetBefore, double budgetAfter) {
            // Traced: 2 ms elapsed while the budget grew by 0.5 ms leaves 1.5 ms uncharged. A
            // budget that shrank subtracts nothing, and zero or negative elapsed time gives 0.
            if (!Finite(elapsedMs) || elapsedMs <= 0) return 0;
            // If either budget reading is unusable, the whole elapsed time counts as uncharged.
            if (!Finite(budgetBefore) || !Finite(budgetAfter)) return elapsedMs;
            return Math.Max(0, elapsedMs - Math.Max(0, budgetAfter - budgetBefore));
        }

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Small recently-sent set that suppresses resending the same data from
    // the same owner within the retry interval.
    public sealed class RecentDelivery<TKey> {
        /// <summary>
        /// The data value, owner and time of the latest send recorded for a key.
        /// </summary>
        readonly struct Stamp {
            internal readonly uint Data;
            internal readonly ushort Owner;
            internal readonly double Time;
            internal Stamp(uint data, ushort owner, double time) { Data = data; Owner = owner; Time = time; }
        }

        public const double RetrySeconds = 1.0;
        public const int MaximumEntries = 2048;
        /// <summary>
        /// Holds the latest stamp for each key. Each key in it occupies exactly one slot of order,
        /// because keys leave only through the eviction in Sent or through Clear.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<TKey, Stamp> entries
            = new System.Collections.Generic.Dictionary<TKey, Stamp>();
        /// <summary>
        /// A ring of keys in first-insertion order. Once the ring is full, cursor points at the
        /// oldest inserted key.
        /// </summary>
        readonly TKey[] order = new TKey[MaximumEntries];
        int cursor;
        double last = double.NegativeInfinity;
        public int Count => entries.Count;

        /// <summary>
        /// A non-finite or negative time empties the set and refuses the call. Time running
        /// backwards also empties it, so stamps from a reset clock never suppress sends.
        /// </summary>
        bool Clock(double now) {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0) { Clear(); return false; }
            if (now < last) Clear();
            last = now;
            return true;
        }

        public bool InFlight(TKey id, uint data, ushort owner, double now) {
            if (!Clock(now)) return false;
            Stamp stamp;
            // Traced: Sent(k, 5, 2, 10.0) makes InFlight(k, 5, 2, 10.9) true, but the same call at
            // 11.0 is false, and a different data value or owner is false at any time.
            return entries.TryGetValue(id, out stamp) && stamp.Data == data && stamp.Owner == owner && now - stamp.Time < RetrySeconds;
        }

        // Bounded insertion-order retirement avoids a per-frame full expiry
        // scan while keeping the same key updated.
        public void Sent(TKey id, uint data, ushort owner, double now) {
            if (!Clock(now)) return;
            if (!entries.ContainsKey(id)) {
                // Evicts by first insertion, not by last send, because resending an existing key
                // updates its stamp but does not move its ring slot.
                if (entries.Count == MaximumEntries) entries.Remove(order[cursor]);
                order[cursor] = id;
                cursor = (cursor + 1) % MaximumEntries;
            }
            entries[id] = new Stamp(data, owner, now);
        }

        public void Clear() {
            entries.Clear();
            // Clearing the ring releases the key references it holds.
            Array.Clear(order, 0, order.Length);
            cursor = 0;
            last = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Compares by object identity and hashes with RuntimeHelpers.GetHashCode, so any Equals or
    /// GetHashCode override on T is ignored. Instance is a shared stateless comparer.
    /// </summary>
    public sealed class ReferenceIdentity<T> : System.Collections.Generic.IEqualityComparer<T> where T : class {
        public static readonly ReferenceIdentity<T> Instance = new ReferenceIdentity<T>();
        public bool Equals(T a, T b) => (object)a == (object)b;
        public int GetHashCode(T value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }

    public static class RegionStreamingPolicy {
        public static StreamingMode Mode(bool enabled, bool world, bool alive, bool focused,
            bool ticking, bool teleporting, bool portalTransit, bool completionPending) {
            // Any missing precondition suspends streaming.
            if (!enabled || !world || !alive || !focused || !ticking) return StreamingMode.Suspended;
            // A teleport or pending completion suspends streaming unless it is a portal transit;
            // portalTransit alone, without either, still gives Playing.
            if (teleporting || completionPending)
                return portalTransit ? StreamingMode.PortalTransit : StreamingMode.Suspended;
            return StreamingMode.Playing;
        }

        /// <summary>
        /// Chebyshev distance in sectors: (3, 5) against (1, 4) gives max(2, 1) = 2, so all eight
        /// neighbours are ring 1.
        /// </summary>
        public static int Ring(int x, int y, int cx, int cy) => Math.Max(Math.Abs(x - cx), Math.Abs(y - cy));

        /// <summary>
        /// Lower numbers go first: the player's own sector, then near targets being approached,
        /// then sectors next to the player, then other near targets, then everything else.
        /// </summary>
        public static int Priority(int playerRing, int targetRing, bool approaching)
            => playerRing == 0 ? 0 : targetRing <= 1 && approaching ? 1
                : playerRing <= 1 ? 2 : targetRing <= 1 ? 3 : 4;

        public static bool TerrainDue(double now, double first, double last, bool destination, bool dependencies) {
            // Times that are not finite, or that lie before the first or last request, are never
            // due.
            if (!Finite(now) || !Finite(first) || !Finite(last) || now < first || now < last) return false;
            if (dependencies)
                return destination ? now - first >= 2 && now - last >= .25 : now - first >= .5;
            // Without dependencies a quiet gap of 0.075 s (destination) or 0.1 s suffices, and
            // 0.25 s after the first request it is due anyway. For example, requests every 0.05 s
            // never leave a gap, but 0.25 s after the first one the terrain is due.
            return now - last >= (destination ? .075 : .1) || now - first >= .25;
        }

        // Requests waiting a second or more go first; otherwise lower
        // priority, then the earlier request.
        public static bool Before(int priority, double first, int otherPriority, double otherFirst, double now) {
            // Traced: at now 10, a request first seen at 8.5 with priority 3 goes before one first
            // seen at 9.5 with priority 0, because only the first has waited a second. When both
            // or neither have waited, priority and then age decide.
            if (now - first >= 1 && now - otherFirst < 1) return true;
            if (now - otherFirst >= 1 && now - first < 1) return false;
            return priority < otherPriority || priority == otherPriority && first < otherFirst;
        }

        /// <summary>
        /// A clone is kept only when world, identity and prefab all still match, it was not just
        /// created, and at least one of the three wants holds it.
        /// </summary>
        public static bool KeepClone(bool sameWorld, bool sameIdentity, bool samePrefab, bool created,
            bool nativeWanted, bool selectedWanted, bool retainedWanted)
            => sameWorld && sameIdentity && samePrefab && !created
                && (nativeWanted || selectedWanted || retainedWanted);

        /// <summary>
        /// Invalid or backwards times count as expired, so a parked entry never outlives a broken
        /// clock; otherwise it expires after 8 s.
        /// </summary>
        public static bool ParkExpired(double now, double parkedAt)
            => !Finite(now) || !Finite(parkedAt) || now < parkedAt || now - parkedAt >= 8;

        /// <summary>
        /// Even frames only, so preparation gets precedence on at most every other frame.
        /// </summary>
        public static bool PreparationFirst(int frame, bool required, bool cadenceReady)
            => required && cadenceReady && (frame & 1) == 0;

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Collapses repeated terrain reset requests into one commit. A request
    // made after the caller sampled Generation stays pending.
    public sealed class TerrainCommit {
        /// <summary>
        /// Bumped by every Request. Callers sample it before committing and pass it to Complete.
        /// </summary>
        public long Generation { get; private set; }
        public double First { get; private set; }
        public double Last { get; private set; }
        public bool Dirty { get; private set; }

        public void Request(double now) {
            // First marks the oldest request of the pending batch and is not moved by later ones.
            // Traced: requests at 1.0 and 1.2 give First 1.0, Last 1.2 and two bumps.
            if (!Dirty) First = now;
            Last = now;
            Dirty = true;
            Generation++;
        }

        // Completes only when no newer request arrived since the caller
        // sampled Generation.
        public bool Complete(long generation) {
            // If a Request landed after the sample, the generations differ and Dirty stays set, so
            // the batch is committed again.
            if (!Dirty || generation != Generation) return false;
            Dirty = false;
            return true;
        }
    }


    // On frames where required preparation is cheap, native batches are
    // deferred on every other such frame. One decision is made per frame and
    // nested calls share it.
    public sealed class NativeBatchAdmission {
        /// <summary>
        /// depth counts nested Begin/End pairs, decisionFrame stops a second decision within one
        /// frame, and reserveNext alternates across candidate frames.
        /// </summary>
        int decisionFrame = -1, depth;
        bool reserveNext = true;
        bool deferred;
        /// <summary>
        /// Reads false outside a Begin/End pair, even on a deferred frame.
        /// </summary>
        public bool Deferred => depth > 0 && deferred;
        public void Begin(int frame, bool required, bool cadenceReady, double preparationMs) {
            // depth rises before the early return, so every Begin must be matched by End. A later
            // Begin in the same frame reuses the earlier decision.
            if (depth++ > 0 || decisionFrame == frame) return;
            decisionFrame = frame;
            bool candidate = required && cadenceReady
                && Finite(preparationMs) && preparationMs >= 0 && preparationMs < .1;
            // Traced over candidate frames: the first is deferred, the second is not, and the
            // third is. Frames that are not candidates are never deferred and do not flip the
            // toggle.
            deferred = candidate && reserveNext;
            if (candidate) reserveNext = !reserveNext;
        }
        public void End() { if (depth > 0) depth--; }
        public void Reset() {
            decisionFrame = -1;
            depth = 0;
            reserveNext = true;
            deferred = false;
        }

        /// <summary>
        /// Traced: minimumFps 30 and baseline 20 ms give target max(33.3, min(50, 22.4)) = 33.3 ms,
        /// so a 25 ms frame allows 100 creations and a 40 ms frame 24, unless native loading is
        /// active. Fewer than 4 samples, a maximum above 0.2 ms, or any invalid input keeps the
        /// limit at 24.
        /// </summary>
        public static int CreationLimit(int samples, double maximumMs, double frameMs,
            double baselineMs, double minimumFps, bool nativeLoading) {
            if (samples < 4 || !Finite(maximumMs) || maximumMs < 0 || maximumMs > .2
                || !Finite(frameMs) || frameMs <= 0 || !Finite(baselineMs) || baselineMs <= 0
                || !Finite(minimumFps) || minimumFps <= 0) return 24;
            double target = Math.Max(1000 / minimumFps, Math.Min(50, baselineMs * 1.12));
            return nativeLoading || frameMs <= target ? 100 : 24;
        }

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Per-frame time budget shared by destination preparation and native
    // object creation.
    public sealed class StreamingFrameBudget {
        /// <summary>
        /// Forwards the frame to both budgets; call it once per frame before any spending is
        /// measured.
        /// </summary>
        public void Begin(int frame) { Preparation.Begin(frame); Native.Begin(frame); }
        public readonly PreparationWorkBudget Preparation = new PreparationWorkBudget();
        public readonly ArrivalWorkBudget Native = new ArrivalWorkBudget();
        public double Spent => Preparation.SpentMs + Native.SpentMs;

        /// <summary>
        /// A suspended mode gives no time, and portal transit is passed on as required.
        /// </summary>
        public static double Allowance(double display, double baseline, double fps,
            double maximum, bool required, StreamingMode mode)
            => mode == StreamingMode.Suspended ? 0
                : LoadingProgress.Allowance(display, baseline, fps, maximum,
                    required || mode == StreamingMode.PortalTransit, 0);
        /// <summary>
        /// The native time already spent is taken off the allowance, and the result is never
        /// negative.
        /// </summary>
        public double PreparationLimit(double allowance, bool reserveNative)
            => StreamingService.Remaining(allowance, Native.SpentMs);
        /// <summary>
        /// countLimit is clamped to 0..100, and creation also stops once the combined spending
        /// reaches the allowance.
        /// </summary>
        public bool CanCreate(double allowance, int countLimit = 24)
            => Native.Created < Math.Min(100, Math.Max(0, countLimit)) && Spent < allowance;
    }

    public static class RegionStreamPolicy {
        public const int MaximumSources = 16;
        public const double LeaseSeconds = 6, RefreshSeconds = 2, AdmissionSeconds = .15;
        public const int MaximumInspections = 1024;

        /// <summary>
        /// Traced with 1000 remaining and 4 sources: the foreground gets max(128, 500) = 500 and a
        /// background source max(32, 250) = 250. With 50 remaining, a background share is min(50,
        /// 32) = 32. A lone foreground source takes everything, and zero remaining or zero sources
        /// gives 0.
        /// </summary>
        public static int ScanShare(int remaining, int sources, bool foreground)
            => remaining > 0 && sources > 0
                ? Math.Min(remaining, foreground && sources > 1
                    ? Math.Max(128, remaining / 2) : Math.Max(32, remaining / sources))
                : 0;

        /// <summary>
        /// Only a positive ticket echoed back exactly, with identity and link confirmed, is
        /// accepted.
        /// </summary>
        public static bool Accept(int ticket, int received, bool identity, bool link)
            => ticket > 0 && ticket == received && identity && link;

        /// <summary>
        /// configured is clamped to 1..16384 and then doubled, so the capacity ranges from 2 to
        /// 32768.
        /// </summary>
        public static int ManifestCapacity(int configured) => Math.Min(16384, Math.Max(1, configured)) * 2;
    }

    public static class StreamingService {
        /// <summary>
        /// Traced: frame 12 ms, baseline 16, fps 60, maximum 4, previous 1 give target max(16.7,
        /// 17.9) = 17.9, work 11, spare (17.9 − 11) × 0.75 ≈ 5.2, capped to 4. With frame 20 ms,
        /// work is 19, spare is 0, and the result is 0.5 when required or 0 otherwise. Any invalid
        /// input gives 0, even when required.
        /// </summary>
        public static double Allowance(double frame, double baseline, double fps,
            double maximum, double previous, bool required) {
            if (!Finite(frame) || frame <= 0 || !Finite(baseline) || baseline <= 0
                || !Finite(fps) || fps <= 0 || !Finite(maximum) || maximum <= 0
                || !Finite(previous) || previous < 0) return 0;
            double target = Math.Max(1000 / fps, Math.Min(50, baseline * 1.12));
            // previous is capped at maximum before it is taken off, and the work is floored at 0.1
            // ms.
            double work = Math.Max(.1, frame - Math.Min(previous, maximum));
            double spare = Math.Max(0, (target - work) * .75);
            return Math.Min(maximum, Math.Max(spare, required ? .5 : 0));
        }

        /// <summary>
        /// Native time below zero counts as zero, and the result is never negative.
        /// </summary>
        public static double Remaining(double allowance, double native)
            => Math.Max(0, allowance - Math.Max(0, native));

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Releases another item only while the remaining time exceeds the time
    // already spent and the count is under its limit.
    public static class ReleaseAdmission {
        /// <summary>
        /// Traced: 2 elapsed with 3 remaining releases, but 2 remaining does not. A limit of zero
        /// or less never releases.
        /// </summary>
        public static bool CanRelease(double elapsed, double remaining, int released, int limit)
            => !double.IsNaN(elapsed) && !double.IsInfinity(elapsed) && elapsed >= 0
                && !double.IsNaN(remaining) && !double.IsInfinity(remaining)
                && remaining > elapsed && released >= 0 && released < limit;
    }

    // Local state covers a requirement when both its data revision and its
    // owner are at least the required ones.
    public static class RemoteRevision {
        /// <summary>
        /// The two values are compared separately: (5, 2) covers (5, 1) but not (6, 1).
        /// </summary>
        public static bool Covers(uint localData, ushort localOwner,
            uint requiredData, ushort requiredOwner)
            => localData >= requiredData && (localOwner >= requiredOwner);
    }

    // Resident and staged destinations together may fill at most twice the
    // limit, and pinned ones must stay below it.
    public static class ReturnReservation {
        /// <summary>
        /// Traced with limit 10: 12 resident plus 7 staged (19 &lt; 20) may transfer, while 10
        /// pinned refuses. The sum is taken in long to avoid overflow.
        /// </summary>
        public static bool CanTransferExisting(int resident, int staged, int pinned, int limit)
            => limit > 0 && resident >= 0 && staged >= 0 && pinned >= 0
                && pinned < limit && (long)resident + staged < 2L * limit;

        /// <summary>
        /// A negative additional count is treated as zero.
        /// </summary>
        public static bool NeedsRetirement(int resident, int staged, int additional, int limit)
            => (long)resident + staged + Math.Max(0, additional) > limit;
    }

    // Sectors within one step of the return or selected sector are never
    // released. Choose evicts the oldest retained destinations until the
    // unleased sectors cover the need.
    public static class ReturnRetirement {
        /// <summary>
        /// Traced with the return sector at (0, 0): (1, −1) is kept, while (2, 0) may be released
        /// when no selected sector is near it.
        /// </summary>
        public static bool CanReleaseSector(int x, int y, int returnX, int returnY,
            bool hasSelected, int selectedX, int selectedY) {
            // The differences are taken in long so that coordinates near the int limits cannot
            // overflow.
            bool Inside(int cx, int cy)
                => Math.Abs((long)x - cx) <= 1 && Math.Abs((long)y - cy) <= 1;
            return !Inside(returnX, returnY) && (!hasSelected || !Inside(selectedX, selectedY));
        }

        /// <summary>
        /// retired is emptied on entry, even when nothing is needed. The result is the releasable
        /// count reached, which stays below needed when the cache runs out of evictions.
        /// </summary>
        public static long Choose<T>(DestinationResidency<T> cache,
            System.Collections.Generic.IReadOnlyDictionary<int, int> sectors,
            long needed, double now, System.Collections.Generic.List<T> retired) where T : class {
            retired.Clear();
            if (needed <= 0) return 0;
            // Sums the positive counts of sectors whose zone the cache does not hold at now. Keys
            // are split as SectorKey.Pack builds them, the high 16 bits sign-extended to x and the
            // low 16 to y. The sum is recomputed after each eviction.
            long Unleased() {
                long releasable = 0;
                foreach (var pair in sectors) {
                    int x = (short)(pair.Key >> 16), y = (short)pair.Key;
                    if (pair.Value > 0 && !cache.ContainsZone(x, y, now)) releasable += pair.Value;
                }
                return releasable;
            }
            long total = Unleased();
            while (total < needed && cache.EvictOldest(out T destination)) {
                retired.Add(destination);
                total = Unleased();
            }
            return total;
        }
    }
    // Packs two sector coordinates into one key, the first in the high 16 bits.
    public static class SectorKey {
        /// <summary>
        /// Casting y to ushort stops its sign bits from overwriting x. Pack(1, −1) is 0x0001FFFF,
        /// and the inverse (short)(key &gt;&gt; 16), (short)key gives back 1 and −1.
        /// </summary>
        public static int Pack(short x, short y) => x << 16 | (ushort)y;
    }

    // Bounds and time windows for keeping sectors after the player has left.
    public static class SectorRetentionPolicy {
        public const int MaximumTracked = 8192, MaximumHistory = 4096;
        public const double MaximumLeaseSeconds = 30,
            ReloadWindowSeconds = 30, BoundaryMargin = 12;

        // A walking step moves to an adjacent sector, diagonals included.
        public static bool WalkingStep(int previousX, int previousY,
            int currentX, int currentY) {
            // Taken in long so that extreme coordinates cannot overflow; staying in the same
            // sector is not a step.
            long dx = Math.Abs((long)currentX - previousX),
                dy = Math.Abs((long)currentY - previousY);
            return (dx != 0 || dy != 0) && dx <= 1 && dy <= 1;
        }

        /// <summary>
        /// Leases are capped at 30 s and end strictly before the limit; non-positive lengths keep
        /// nothing.
        /// </summary>
        public static bool KeepReturn(double now, double leftAt, double seconds)
            => Finite(now) && Finite(leftAt) && Finite(seconds) && seconds > 0
                && now >= leftAt && now - leftAt < Math.Min(seconds, MaximumLeaseSeconds);

        // Within the grace after leaving, the old sector is kept. After that,
        // and never beyond 30 s, it is kept only while the player is within
        // 12 m of its borders. Exactly 12 m still counts as inside.
        public static bool Keep(double now, double leftAt, double graceSeconds,
            double playerX, double playerZ, int previousX, int previousY) {
            // Negative grace, bad input or backwards time keeps nothing, and grace longer than 30
            // s is capped at 30.
            if (!Finite(now) || !Finite(leftAt) || !Finite(playerX) || !Finite(playerZ)
                || !Finite(graceSeconds) || graceSeconds < 0 || now < leftAt) return false;
            double elapsed = now - leftAt;
            if (elapsed >= MaximumLeaseSeconds) return false;
            if (elapsed < Math.Min(graceSeconds, MaximumLeaseSeconds)) return true;
            // Sectors are 64 units wide and centred at index × 64, so these are the distances
            // outside the square. Traced from sector (0, 0): a player at (40, 0) is 8 out, 64 ≤
            // 144, so the sector is kept; at (45, 10) the player is 13 out, 169 > 144, so it is
            // dropped.
            double dx = Math.Max(0, Math.Abs(playerX - previousX * 64.0) - 32),
                dz = Math.Max(0, Math.Abs(playerZ - previousY * 64.0) - 32);
            return dx * dx + dz * dz <= BoundaryMargin * BoundaryMargin;
        }

        /// <summary>
        /// Traced: an object limit of 10000 with 3000 portal-held leaves 7000. Negative held counts
        /// are ignored, and the result is bounded by 0 and 8192.
        /// </summary>
        public static int Capacity(int portalHeld, int objectLimit)
            => Math.Max(0, Math.Min(MaximumTracked,
                objectLimit - Math.Max(0, portalHeld)));

        /// <summary>
        /// Inclusive of exactly 30 s; backwards or invalid time gives false.
        /// </summary>
        public static bool RecentReload(double now, double removedAt)
            => Finite(now) && Finite(removedAt) && now >= removedAt
                && now - removedAt <= ReloadWindowSeconds;

        static bool Finite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);
    }
    // Caps sector removals per frame.
    public sealed class SectorRemovalBudget {
        /// <summary>
        /// used counts the removals taken in frame, and any change of frame, including going
        /// backwards, starts the count again.
        /// </summary>
        int frame = -1, used;
        public int Used => used;

        public bool Take(int currentFrame, int maximum) {
            if (frame != currentFrame) { frame = currentFrame; used = 0; }
            // A negative maximum allows no removals.
            if (used >= Math.Max(0, maximum)) return false;
            ++used;
            return true;
        }
        public void Reset() { frame = -1; used = 0; }
    }

    // Measures snapshot start cost and allows more starts per frame once
    // enough recent successful samples exist.
    public sealed class SnapshotAdmission {
        /// <summary>
        /// Limit returns at most 31 starts, one below this value.
        /// </summary>
        public const int MaximumStarts = 32;
        /// <summary>
        /// lastSample is the frame of the latest successful sample; samples counts the successes,
        /// capped at 64.
        /// </summary>
        int frame = -1, lastSample = -1, samples;
        double spent, cost;
        public int Samples => samples;
        public double SpentMs => spent;
        /// <summary>
        /// Twice the smoothed cost, never below 0.025 ms.
        /// </summary>
        public double EstimatedMs => Math.Max(.025, cost * 2);

        void Frame(int currentFrame) {
            // Frames running backwards wipe all history, and a new frame restarts only the
            // per-frame spending.
            if (currentFrame < frame) Reset();
            if (currentFrame != frame) { frame = currentFrame; spent = 0; }
        }

        public void Record(int currentFrame, double milliseconds, bool success) {
            Frame(currentFrame);
            if (currentFrame < 0 || !Finite(milliseconds) || milliseconds < 0) { Reset(); return; }
            // More than 120 frames since the last success discards the history, as a failure does,
            // although the time is still charged to spent.
            if (lastSample >= 0 && currentFrame - lastSample > 120) { samples = 0; cost = 0; }
            spent += milliseconds;
            if (!success) { samples = 0; cost = 0; return; }
            // Holds peaks: a slower sample replaces cost at once, while faster ones pull it down
            // by a tenth of the gap. For example, cost 0.05 with a 0.03 sample becomes 0.048, and
            // a 0.08 sample becomes 0.08.
            cost = samples == 0 ? milliseconds : Math.Max(milliseconds, cost * .9 + milliseconds * .1);
            samples = Math.Min(64, samples + 1);
            lastSample = currentFrame;
        }

        /// <summary>
        /// Gives 7 starts unless scaling is enabled and required, no location probes are involved,
        /// at least 16 recent samples exist, and time remains.
        /// </summary>
        public int Limit(int currentFrame, int started, double remaining, bool enabled, bool required, bool locations) {
            Frame(currentFrame);
            const int minimum = 7;
            if (currentFrame < 0 || !enabled || !required || locations || samples < 16 || currentFrame < lastSample
                || currentFrame - lastSample > 120 || !Finite(remaining) || remaining <= 0 || started < 0) return minimum;
            // Traced: spent 0.1, remaining 2 and cost 0.04 give an estimate of 0.08, budget min(2,
            // 0.4) = 0.4, and 5 more, so 4 started allows 9, clamped to 7..31.
            int more = (int)Math.Floor(Math.Max(0, Math.Min(remaining, .5 - spent)) / EstimatedMs);
            return Math.Max(minimum, Math.Min(31, started + more));
        }

        public void Reset() {
            frame = lastSample = -1;
            samples = 0;
            spent = cost = 0;
        }

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Recognizes, byte for byte, the known IL of the spawn-queue comparer
    // (type first, then float sort value) and of Utils.CompareFloats.
    internal static class SpawnQueueContract {
        /// <summary>
        /// Walks the method's IL against a recipe. An opcode item consumes one byte, an int item
        /// one raw operand byte, and a string item a 4-byte metadata token resolved to
        /// "DeclaringType.Name". Any extra or missing byte fails.
        /// </summary>
        static bool Match(System.Reflection.MethodInfo method, params object[] recipe) {
            // A null method, or one without a body, yields no IL and does not match.
            byte[] il = method?.GetMethodBody()?.GetILAsByteArray();
            if (il == null) return false;
            int offset = 0;
            foreach (object item in recipe) {
                if (item is System.Reflection.Emit.OpCode code) {
                    // Only single-byte opcodes can match.
                    if (offset >= il.Length || code.Size != 1 || il[offset++] != (byte)code.Value) return false;
                } else if (item is int immediate) {
                    if (offset >= il.Length || il[offset++] != (byte)immediate) return false;
                } else if (item is string expected) {
                    if (offset + 4 > il.Length) return false;
                    // The token is resolved within the method's own module before its name is
                    // compared.
                    var resolved = method.Module.ResolveMember(System.BitConverter.ToInt32(il, offset));
                    offset += 4;
                    if (resolved.DeclaringType.FullName + "." + resolved.Name != expected) return false;
                } else return false;
            }
            // Leftover IL after the recipe means the method does not match.
            return offset == il.Length;
        }
        /// <summary>
        /// Both methods must match for the contract to be treated as known.
        /// </summary>
        internal static bool Known(System.Reflection.MethodInfo compare, System.Reflection.MethodInfo floats)
            => Match(compare,
                    System.Reflection.Emit.OpCodes.Ldarg_0, System.Reflection.Emit.OpCodes.Callvirt, "ZDO.get_Type",
                    System.Reflection.Emit.OpCodes.Ldarg_1, System.Reflection.Emit.OpCodes.Callvirt, "ZDO.get_Type",
                    System.Reflection.Emit.OpCodes.Bne_Un_S, 18,
                    System.Reflection.Emit.OpCodes.Ldarg_0, System.Reflection.Emit.OpCodes.Ldfld, "ZDO.m_tempSortValue",
                    System.Reflection.Emit.OpCodes.Ldarg_1, System.Reflection.Emit.OpCodes.Ldfld, "ZDO.m_tempSortValue",
                    System.Reflection.Emit.OpCodes.Call, "Utils.CompareFloats", System.Reflection.Emit.OpCodes.Ret,
                    System.Reflection.Emit.OpCodes.Ldarg_1, System.Reflection.Emit.OpCodes.Callvirt, "ZDO.get_Type",
                    System.Reflection.Emit.OpCodes.Stloc_0, System.Reflection.Emit.OpCodes.Ldloca_S, 0,
                    System.Reflection.Emit.OpCodes.Ldarg_0, System.Reflection.Emit.OpCodes.Callvirt, "ZDO.get_Type",
                    System.Reflection.Emit.OpCodes.Call, "System.Int32.CompareTo", System.Reflection.Emit.OpCodes.Ret)
                && Match(floats,
                    System.Reflection.Emit.OpCodes.Ldarg_0, System.Reflection.Emit.OpCodes.Ldarg_1, System.Reflection.Emit.OpCodes.Bgt_S, 8,
                    System.Reflection.Emit.OpCodes.Ldarg_0, System.Reflection.Emit.OpCodes.Ldarg_1, System.Reflection.Emit.OpCodes.Blt_S, 2,
                    System.Reflection.Emit.OpCodes.Ldc_I4_0, System.Reflection.Emit.OpCodes.Ret,
                    System.Reflection.Emit.OpCodes.Ldc_I4_M1, System.Reflection.Emit.OpCodes.Ret,
                    System.Reflection.Emit.OpCodes.Ldc_I4_1, System.Reflection.Emit.OpCodes.Ret);
    }
}
