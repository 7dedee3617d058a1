/*
 * Tick drives a per-session state machine: it clears every field when Game.instance changes, waits
 * until the reference position has stayed within 8 m for half a second, then sends a tokened
 * roster request, resending every 3 s, six times at most. Receive fills the roster and the missing
 * set, which SawCreated and the quarter-second Check shrink as matching objects appear. While rows
 * are missing, Sorted reorders the native spawn list and the AreaReady postfix lets the gate
 * replace the native readiness answer. After the player exists, Tick logs one summary once nothing
 * is missing, MaxGate has passed or the window has closed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort
{
    // The joining side of the login roster (PrepareNearbyLifeAndDisplaysOnLogin). During the first spawn of a
    // game session it asks the server (PortalNetwork.RequestLogin) for the poultry, tamed livestock and armor
    // displays near the spawn point, moves those records forward in the native spawn queue, and holds the native
    // spawn-area check at most JoinPolicy.MaxGate seconds for listed objects not yet created. Death respawns and
    // portals are not affected: only the first spawn of a session is.
    internal static class LoginPopulation
    {
        /// <summary>
        /// Requests per session; only sends that RequestLogin reports as made count, and only Clear
        /// resets the count.
        /// </summary>
        internal const int MaximumRequests = 6;
        private static readonly Dictionary<ZDOID, JoinRecord> roster = new Dictionary<ZDOID, JoinRecord>();
        /// <summary>
        /// Roster ids whose object is not yet seen with the listed prefab and a covered revision.
        /// </summary>
        private static readonly HashSet<ZDOID> missing = new HashSet<ZDOID>();
        private static readonly List<ZDOID> done = new List<ZDOID>();
        private static readonly JoinListOrder<ZDO> order = new JoinListOrder<ZDO>();
        private static readonly JoinStartGate gate = new JoinStartGate();
        /// <summary>
        /// Cached so every Sorted call passes the same delegate instead of converting the method
        /// group again.
        /// </summary>
        private static readonly Func<ZDO, bool> want = Wanted;
        private static Game session;
        private static bool spawned, received, limited, reported, installed;
        private static float loadingSince, spawnedAt, lastRequest = -10f, stableSince = -1f, nextCheck, heldFrom = -1f;
        /// <summary>
        /// Token 0 means no request was made; nextToken starts at 1 and skips 0 when it wraps.
        /// </summary>
        private static int token, nextToken = 1, requests, promoted, listed, gated;
        private static Vector2s sector;
        private static Vector3 center, candidate;

        private static bool Headless => Application.isBatchMode || ZNet.instance == null || ZNet.instance.IsDedicated();
        internal static bool Enabled => Plugin.LoginPopulationPriority?.Value == true && Plugin.Instance?.Running == true;
        // The first spawn of the current game session: no local player has existed in it yet.
        internal static bool InitialLoading => !Headless && Game.instance != null && Player.m_localPlayer == null
            && (!ReferenceEquals(Game.instance, session) || !spawned);
        // From the start of the first spawn (PreSeconds) until PostSeconds after the player appeared.
        internal static bool Active
        {
            get
            {
                // A Game.instance that Tick has not yet taken as the session reads as inactive.
                if (!Enabled || Headless || Game.instance == null || !ReferenceEquals(Game.instance, session)) return false;
                float now = Time.unscaledTime;
                return spawned ? now - spawnedAt < JoinPolicy.PostSeconds
                    : Player.m_localPlayer == null && now - loadingSince < JoinPolicy.PreSeconds;
            }
        }

        internal static void Install(Harmony harmony)
        {
            try
            {
                // Only IsAreaReady(Vector3) returning bool is patched; otherwise installed stays
                // false and AreaReady does nothing.
                var area = AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady), new[] { typeof(Vector3) });
                if (area == null || area.ReturnType != typeof(bool))
                { Plugin.Log.LogWarning("Login roster start check unavailable; native spawn check retained."); return; }
                harmony.Patch(area, postfix: new HarmonyMethod(typeof(LoginPopulation), nameof(AreaReady)));
                installed = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Login roster start check unavailable; native spawn check retained: " + e.Message); }
        }

        internal static void Tick()
        {
            Game game = Game.instance; float now = Time.unscaledTime;
            // A new or vanished Game.instance starts a new session with every field cleared and
            // the loading clock restarted.
            if (!ReferenceEquals(game, session)) { Clear(); session = game; loadingSince = now; }
            if (game == null || Headless) return;
            if (!spawned && Player.m_localPlayer != null) { spawned = true; spawnedAt = now; }
            // Outside the window, the summary is still written once after the spawn.
            if (!Active) { if (spawned && !reported) Report(); return; }
            if (received && now >= nextCheck) { nextCheck = now + 0.25f; Check(); }
            if (spawned) { if (!reported && (missing.Count == 0 || now - spawnedAt >= JoinPolicy.MaxGate)) Report(); return; }
            Request(now);
        }

        private static void Request(float now)
        {
            if (ZNet.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null) return;
            Vector3 p = ZNet.instance.GetReferencePosition();
            // Moving more than 8 m (64 is 8 squared) restarts the half-second stability wait from
            // the new point.
            if (stableSince < 0f || (p - candidate).sqrMagnitude > 64f) { candidate = p; stableSince = now; }
            if (now - stableSince < 0.5f) return;
            Vector2s zone = ZoneSystem.GetZone(candidate);
            // A new zone or a centre shift over 8 m discards the old roster and token, so a late
            // reply for the old centre fails Accepts.
            if (token == 0 || zone != sector || (candidate - center).sqrMagnitude > 64f)
            {
                token = nextToken; nextToken = nextToken == int.MaxValue ? 1 : nextToken + 1;
                // A lastRequest of -10 lets the first request for the new token go out at once.
                sector = zone; center = candidate; lastRequest = -10f;
                received = limited = false; roster.Clear(); missing.Clear(); gate.Reset(); order.Reset(); heldFrom = -1f;
            }
            else if (received || now < lastRequest + 3f) return;
            if (requests >= MaximumRequests) return;
            if (Plugin.Instance?.Network?.RequestLogin(token, sector, center) == true) { lastRequest = now; requests++; }
        }

        internal static bool Accepts(int replyToken, Vector2s replySector)
        {
            // Replies to an older token or another sector are ignored, as are replies after the
            // window closes.
            return Active && token != 0 && replyToken == token && replySector == sector;
        }

        // Copies the roster; rows already created natively are done at once.
        internal static void Receive(List<JoinRecord> rows, bool wasLimited)
        {
            roster.Clear(); missing.Clear(); order.Reset();
            // Rows past MaxRecords, rows with no id or no kind, and repeated ids are dropped.
            int count = Math.Min(rows.Count, JoinPolicy.MaxRecords);
            for (int i = 0; i < count; i++)
            {
                JoinRecord row = rows[i];
                if (row.Id == ZDOID.None || row.Kind == JoinKind.None || roster.ContainsKey(row.Id)) continue;
                roster.Add(row.Id, row);
                if (!Created(row)) missing.Add(row.Id);
            }
            // listed counts accepted rows, not rows sent; the first Check follows a quarter second
            // later.
            received = true; limited = wasLimited; listed = roster.Count; nextCheck = Time.unscaledTime + 0.25f;
        }

        internal static void SawCreated(ZDO zdo)
        {
            // The id leaves missing only when the created object has the listed prefab and a
            // revision JoinPolicy.Covers accepts.
            if (zdo != null && missing.Contains(zdo.m_uid) && roster.TryGetValue(zdo.m_uid, out JoinRecord row)
                && zdo.GetPrefab() == row.Prefab && JoinPolicy.Covers(zdo.DataRevision, row.Revision)) missing.Remove(zdo.m_uid);
        }

        // After the native spawn-queue sort: listed records not yet created move forward.
        internal static void Sorted(List<ZDO> list)
        {
            if (missing.Count == 0 || list == null || list.Count < 2 || !Active) return;
            // promoted sums across calls the counts Apply returns, with JoinPolicy.ClientSlice
            // passed as its limit.
            promoted += order.Apply(list, want, JoinPolicy.ClientSlice);
        }

        private static bool Wanted(ZDO zdo)
        {
            return zdo != null && missing.Contains(zdo.m_uid) && roster.TryGetValue(zdo.m_uid, out JoinRecord row) && zdo.GetPrefab() == row.Prefab;
        }

        private static bool Created(JoinRecord row)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(row.Id);
            // Unlike Wanted, this also requires a covered revision and a live scene instance for
            // the object.
            return zdo != null && zdo.GetPrefab() == row.Prefab && JoinPolicy.Covers(zdo.DataRevision, row.Revision)
                && ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null;
        }

        private static void Check()
        {
            done.Clear();
            // Ids are gathered first and removed afterwards because a HashSet cannot be changed
            // while it is enumerated.
            foreach (ZDOID id in missing) if (Created(roster[id])) done.Add(id);
            foreach (ZDOID id in done) missing.Remove(id);
        }

        // Native readiness of the spawn area, held while listed objects near the roster's centre are missing.
        private static void AreaReady(Vector3 __0, ref bool __result)
        {
            // Any exception disables this postfix for the rest of the run, leaving the native
            // answer in place.
            try
            {
                // Before a roster arrives, or outside the first spawn and its window, the native
                // result passes through unchanged.
                if (!installed || !received || !InitialLoading || !Active) return;
                bool native = __result;
                __result = gate.Decide(native, JoinPolicy.Inside((__0 - center).sqrMagnitude), missing.Count > 0, Time.unscaledTime);
                // gated counts checks where a native true was overridden; heldFrom keeps the time
                // of the first one.
                if (native && !__result) { gated++; if (heldFrom < 0f) heldFrom = Time.unscaledTime; }
            }
            catch (Exception e) { installed = false; Plugin.Log.LogWarning("Login roster start check stopped; native spawn check retained: " + e.GetType().Name); }
        }

        private static void Report()
        {
            // Set before the token test, so the summary is attempted once per session even when no
            // request was made.
            reported = true;
            if (token == 0) return;
            // held_s is the time since the first hold, capped at MaxGate, and 0 when nothing was
            // held.
            PortalDiagnostics.Event("join_population_client", "requests=" + requests + " roster=" + received + " listed=" + listed
                + " missing=" + missing.Count + " limited=" + limited + " promoted=" + promoted + " held_checks=" + gated
                + " held_s=" + (heldFrom < 0f ? 0f : Math.Min(JoinPolicy.MaxGate, Time.unscaledTime - heldFrom)).ToString("F2")
                + " max_hold_s=" + JoinPolicy.MaxGate);
        }

        private static void Clear()
        {
            roster.Clear(); missing.Clear(); done.Clear(); order.Reset(); gate.Reset();
            session = null; spawned = received = limited = reported = false;
            token = requests = promoted = listed = gated = 0;
            loadingSince = spawnedAt = nextCheck = 0f; lastRequest = -10f; stableSince = heldFrom = -1f;
            sector = default; center = candidate = Vector3.zero;
        }

        internal static void Reset() { Clear(); }
    }
}
