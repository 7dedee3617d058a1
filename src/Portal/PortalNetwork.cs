/*
 * Streams the objects around a portal's destination to the peer that will travel through it, and
 * fills a roster of nearby saved objects for a joining player. On the server, each peer uid owns a
 * PeerStreams group of Subscription routes. Each route holds a manifest of the objects around the
 * linked destination portal, sent in 512-record chunks or as deltas, and pushes those objects into
 * the peer's native sync list within per-peer and server-wide budgets. The login roster has a
 * lifecycle of QueueLogin, then Capture, then PumpLogin/Observe, then ReplyLogin, and it replies
 * to the host directly or to a client by RPC. Clients also query the server for newer owner
 * revisions and apply the replies within a per-frame time budget. Tick must run every frame: it
 * registers the RPC handlers whenever ZRoutedRpc.instance changes, pumps owner and login work, and
 * on the server expires and refreshes routes every 0.1 s.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Linq.Expressions;
using UnityEngine;
using InstaPort.Core;

namespace InstaPort
{
  internal sealed class PortalNetwork
  {
    /// <summary>
    /// Per native peer connection: the time it was first seen (Open) and how many roster builds it
    /// has requested. It is kept in a ConditionalWeakTable, so an entry lives no longer than its
    /// ZNetPeer object.
    /// </summary>
    private sealed class Connection { internal float Open; internal int Builds; }
    /// <summary>
    /// One login roster build, either for the host itself (local true, peer null) or for a remote
    /// peer. Flags move need to scanning to ready plus replyWaiting: QueueLogin arms need, Capture
    /// copies the native near list into work, PumpLogin feeds work through Observe until cursor
    /// reaches the end, and ReplyLogin sends the rows.
    /// </summary>
    private sealed class LoginPeer
    {
      internal ZNetPeer peer;
      internal bool local;
      internal int token;
      /// <summary>
      /// Starts at -10 so the very first request passes both the 0.75 s and the 3 s throttles in
      /// QueueLogin.
      /// </summary>
      internal float lastRequest = -10f;
      internal int builds;
      internal readonly List<ZDO> work = new List<ZDO>();
      /// <summary>
      /// The chosen roster: at most JoinPolicy.Quota(kind) rows per kind, kept nearest first by
      /// replacement in Observe.
      /// </summary>
      internal readonly List<JoinRecord> rows = new List<JoinRecord>(128);
      /// <summary>
      /// Row count per kind, indexed by the JoinKind value cast to int, compared against the kind's
      /// quota.
      /// </summary>
      internal readonly int[] counts = new int[4];
      /// <summary>
      /// Once ready, holds the ids of roster rows the peer still needs. Prioritize rebuilds it at
      /// most every 0.2 s, and Want reads it.
      /// </summary>
      internal readonly HashSet<ZDOID> pending = new HashSet<ZDOID>();
      internal readonly JoinListOrder<ZDO> order = new JoinListOrder<ZDO>();
      internal int cursor;
      internal float expires, nextPending, nextReply;
      internal Vector2s sector;
      internal Vector3 center;
      internal bool need, scanning, ready, limited, replyWaiting;
      /// <summary>
      /// Bound once in the constructor, so every Prioritize call passes the same delegate to
      /// order.Apply without allocating.
      /// </summary>
      internal readonly Func<ZDO, bool> want;
      internal object nativePeer;
      internal System.Collections.IDictionary sent;
      internal int boosts;
      internal LoginPeer() { want = Want; }
      /// <summary>
      /// With the compiled sentOwner accessor, owner is the owner revision recorded in the peer's
      /// sent map, or -1 when the id was never sent. Without the accessor it falls back to the
      /// dictionary captured by Prioritize, giving 0 when present and -1 when absent. An unsent
      /// object is always needed. Stand records defer to native shouldSend. Other kinds are needed
      /// again only when the accessor exists, the object has an owner, and the recorded revision
      /// differs from the current OwnerRevision. In the fallback mode, a non-Stand record that was
      /// already sent is never needed.
      /// </summary>
      private bool Needs(ZDO z, JoinKind k)
      {
        int owner = sentOwner != null ? sentOwner(nativePeer, z.m_uid) : (sent != null && sent.Contains(z.m_uid) ? 0 : -1);
        if (owner < 0) return true;
        return k == JoinKind.Stand ? shouldSend(nativePeer, z)
          : sentOwner != null && z.HasOwner() && ((ushort)owner != z.OwnerRevision);
      }
      /// <summary>
      /// The predicate order.Apply uses to pick records to move forward. Before the roster is
      /// ready, any saved-kind object within the JoinPolicy radius that Needs approves qualifies.
      /// After ready, only ids already in pending qualify, and the radius and kind are checked
      /// again, so the per-record Needs cost is paid only during the periodic pending rebuild.
      /// </summary>
      private bool Want(ZDO z)
      {
        if (z == null) return false;
        if (ready) return pending.Contains(z.m_uid) && JoinPrefabs.Saved(z) != JoinKind.None
          && JoinPolicy.Inside((z.GetPosition() - center).sqrMagnitude);
        var k = JoinPrefabs.Saved(z);
        return k != JoinKind.None && JoinPolicy.Inside((z.GetPosition()-center).sqrMagnitude) && Needs(z, k);
      }
      /// <summary>
      /// Moves wanted records forward in the native sorted list for one send pass. Lists with fewer
      /// than two entries have nothing to reorder. nativePeer and sent are set only for this call
      /// and are cleared in finally, so no reference to the private peer object outlives it.
      /// </summary>
      internal void Prioritize(object priv, List<ZDO> sorted)
      {
        if (sorted == null || sorted.Count < 2) return;
        nativePeer = priv;
        try
        {
          // The raw sent dictionary is read only when the compiled owner-revision accessor could
          // not be built.
          if (sentOwner == null) sent = Api.Sent.GetValue(priv) as System.Collections.IDictionary;
          float now = Time.unscaledTime;
          // The pending set is rebuilt at most every 0.2 s. A row stays pending only if its object
          // still exists with the recorded prefab, is inside the radius, and Needs it.
          if (ready && now >= nextPending)
          {
            nextPending = now + 0.2f; pending.Clear();
            foreach (var row in rows)
            {
              var z = ZDOMan.instance.GetZDO(row.Id);
              if (z != null && z.GetPrefab() == row.Prefab
                && JoinPolicy.Inside((z.GetPosition()-center).sqrMagnitude) && Needs(z, row.Kind))
                pending.Add(row.Id);
            }
          }
          // Before ready, promotion always runs. After ready, it stops as soon as nothing is
          // pending. The promoted count accumulates in boosts for the diagnostics line.
          if (!ready || pending.Count > 0) boosts += order.Apply(sorted, want, 1024);
        }
        finally { sent = null; nativePeer = null; }
      }
      /// <summary>
      /// Runs only while need is set, so each accepted QueueLogin request snapshots the native list
      /// once. At most 32768 entries are copied. For example, 40000 native entries give a work list
      /// of 32768 with limited set to true. It then resets counts, rows and cursor and enters the
      /// scanning state, which PumpLogin consumes over later frames.
      /// </summary>
      internal void Capture(List<ZDO> native)
      {
        if (!need || native == null) return;
        int count = Math.Min(32768, native.Count);
        limited = count != native.Count;
        work.Clear(); if (work.Capacity < count) work.Capacity = count;
        if (count == native.Count) work.AddRange(native);
        else for (int i = 0; i < count; i++) work.Add(native[i]);
        Array.Clear(counts, 0, counts.Length); rows.Clear(); cursor = 0;
        need = false; scanning = true; ready = false;
      }
      /// <summary>
      /// Adds one scanned object to the per-kind nearest set. It skips objects that are unsaved,
      /// outside the radius, or not the instance registered for their id. One loop both detects a
      /// duplicate id and finds the farthest row of the same kind. Under quota the row is appended.
      /// Over quota, limited is set and the farthest row is replaced only if the new one is closer.
      /// For example, with quota 2 and distances 9 and 25, a new distance of 16 replaces 25.
      /// </summary>
      internal void Observe(ZDO z)
      {
        var kind = JoinPrefabs.Saved(z);
        if (kind == JoinKind.None) return;
        float d = (z.GetPosition()-center).sqrMagnitude;
        if (!JoinPolicy.Inside(d) || ZDOMan.instance.GetZDO(z.m_uid) != z) return;
        int map = (int)kind, quota = JoinPolicy.Quota(kind), found = -1;
        for (int i = 0; i < rows.Count; i++)
        {
          if (rows[i].Id == z.m_uid) return;
          if (rows[i].Kind != kind) continue;
          if (found < 0 || rows[i].Distance > rows[found].Distance) found = i;
        }
        var row = new JoinRecord(z, kind, d);
        if (counts[map] < quota) { rows.Add(row); counts[map]++; return; }
        limited = true;
        if (found >= 0 && rows[found].Distance > d) rows[found] = row;
      }
    }
    /// <summary>
    /// Written after the header fields of both login requests and login replies, and checked on
    /// receipt. A package without it is dropped.
    /// </summary>
    private const int JoinMarker = 0x4A503334;
    /// <summary>
    /// Placed in the object-limit slot of a subscribe package. ReceiveSubscription diverts any
    /// package carrying this value to ReceiveLoginRequest before its normal checks.
    /// </summary>
    private const int JoinRequest = -34;
    private readonly ConditionalWeakTable<ZNetPeer, Connection> loginTimes = new ConditionalWeakTable<ZNetPeer, Connection>();
    /// <summary>
    /// Active roster builds. QueueLogin caps the list at 16, and PumpLogin serves it round-robin
    /// through joinTurn.
    /// </summary>
    private readonly List<LoginPeer> joinPeers = new List<LoginPeer>(8);
    /// <summary>
    /// Client-side scratch lists reused for each received roster. joinIds rejects duplicate ids
    /// within one reply.
    /// </summary>
    private readonly List<JoinRecord> joinInput = new List<JoinRecord>(128);
    private readonly HashSet<ZDOID> joinIds = new HashSet<ZDOID>();
    /// <summary>
    /// Validates a roster request and arms or re-arms the peer's slot. The reference position must
    /// lie within 8 units of the claimed position, since 64 is 8 squared, and inside the requested
    /// zone. The is-not pattern also rejects NaN, because every comparison with NaN is false.
    /// </summary>
    private void QueueLogin(ZNetPeer peer, bool local, int token, Vector2s requested, Vector3 at)
    {
      if (!LoginPopulation.Enabled || joinServerFailed || ZDOMan.instance == null ||
          !ZoneSystem.instance || !ZNetScene.instance) return;
      Vector3 p = local ? ZNet.instance.GetReferencePosition() : peer.GetRefPos();
      if ((p-at).sqrMagnitude is not (>= 0f and <= 64f) || ZoneSystem.GetZone(p) != requested) return;
      float now = Time.unscaledTime; LoginPeer slot = null;
      foreach (LoginPeer current in joinPeers)
        if (current.local == local && current.peer == peer) { slot = current; break; }
      Connection last = null;
      float started = now;
      if (!local) {
        // A remote peer seen for the first time gets a Connection only while it has no character.
        // A peer already in the world without a record is refused. Each connection allows 220 s
        // from open and 3 builds.
        if (!loginTimes.TryGetValue(peer, out last)) { if (peer.m_characterID != ZDOID.None) return; loginTimes.Add(peer, last = new Connection { Open = now }); }
        started = last.Open;
        if (now-started >= 220f || last.Builds >= 3) return;
      }
      if (slot == null) {
        if (joinPeers.Count >= 16) return;
        // A new slot expires 220 s after the connection opened (180 + 40), which matches the
        // per-connection window.
        joinPeers.Add(slot = new LoginPeer { peer = peer, local = local, expires = started + 180f + 40f });
      }
      // Throttles: at least 0.75 s between accepted requests, nothing after expiry, and at most 3
      // builds per slot.
      if (now < slot.lastRequest + 0.75f || now >= slot.expires || slot.builds >= 3) return;
      // A repeat of the same token and zone is ignored while the build is still pending, scanning
      // or awaiting its reply, and within 3 s of the last request. After that, an identical
      // request starts a fresh build.
      if (slot.token == token && slot.sector == requested && (slot.need || slot.scanning || slot.replyWaiting || now < slot.lastRequest + 3f)) return;
      // Both the slot's and the connection's build counters advance, and all earlier scan and
      // promotion state is discarded.
      slot.lastRequest = now; slot.builds++; if (last != null) last.Builds++; slot.token = token;
      slot.sector = requested; slot.center = p; slot.need = true;
      slot.ready = slot.scanning = slot.replyWaiting = false; slot.work.Clear();
      slot.rows.Clear(); slot.pending.Clear(); slot.nextPending = 0f; slot.order.Reset();
    }
    /// <summary>
    /// Host path. The first current local slot receives the near list, then the loop stops. Any
    /// exception disables the roster through FailLogin.
    /// </summary>
    internal void LoginNear(List<ZDO> near)
    {
      if (joinServerFailed || !LoginPopulation.Active || ZNet.instance == null || !ZNet.instance.IsServer()) return;
      try { foreach (LoginPeer slot in joinPeers) if (slot.local && Current(slot)) { slot.Capture(near); break; } }
      catch (Exception e) { FailLogin(e); }
    }
    /// <summary>
    /// Remote path. It resolves the ZNetPeer from the private peer object through the Api.Peer
    /// field, then captures (a no-op unless the slot is armed) and prioritizes in the same call.
    /// </summary>
    internal void LoginSorted(object internalPeer, List<ZDO> sorted, List<ZDO> allNear)
    {
      if (joinPeers.Count == 0 || joinServerFailed || !LoginPopulation.Enabled) return;
      try
      {
        var peer = Api.Peer.GetValue(internalPeer) as ZNetPeer;
        if (peer == null) return;
        foreach (LoginPeer slot in joinPeers)
          if (!slot.local && peer == slot.peer && Current(slot)) { slot.Capture(allNear); slot.Prioritize(internalPeer, sorted); break; }
      }
      catch (Exception e) { FailLogin(e); }
    }
    /// <summary>
    /// A slot stays live only until it expires, while the managers exist, and while the remote peer
    /// is still the registered peer for its uid, ready and connected. The reference position must
    /// also stay within 24 units (576 = 24 squared) of the center recorded at request time.
    /// </summary>
    private static bool Current(LoginPeer p)
    {
      if (Time.unscaledTime >= p.expires || ZNet.instance == null || ZDOMan.instance == null || !ZoneSystem.instance) return false;
      if (!p.local) { if (p.peer == null || ZNet.instance.GetPeer(p.peer.m_uid) != p.peer || !p.peer.IsReady() || p.peer.m_socket == null || !p.peer.m_socket.IsConnected()) return false; }
      return ((p.local ? ZNet.instance.GetReferencePosition() : p.peer.GetRefPos()) - p.center).sqrMagnitude <= 576f;
    }
    /// <summary>
    /// Spreads roster scanning across frames. Each call visits each slot at most once, in
    /// round-robin order. Observations are limited to 1536 shared across slots and 512 per slot.
    /// Elapsed time is checked every 64 observations and the call returns once it exceeds 0.45 ms.
    /// The saved cursor and joinTurn let the next call resume.
    /// </summary>
    private void PumpLogin()
    {
      if (joinPeers.Count == 0 || joinServerFailed) return;
      try
      {
        long begin = Stopwatch.GetTimestamp(); int budget = 1536;
        int turns = joinPeers.Count; float now = Time.unscaledTime;
        while (turns-- > 0 && budget > 0 && joinPeers.Count > 0)
        {
          if (joinTurn >= joinPeers.Count) joinTurn = 0;
          LoginPeer p = joinPeers[joinTurn++];
          // Once the player has spawned (a local player exists, or the peer has a character id),
          // the slot's expiry is pulled in to at most 40 s from now.
          if (p.local ? Player.m_localPlayer != null : p.peer.m_characterID != ZDOID.None)
            p.expires = Math.Min(p.expires, now + 40f);
          // Decrementing joinTurn before RemoveAt leaves it pointing at the slot that moved into
          // the removed position.
          if (!Current(p) || !LoginPopulation.Enabled) { joinPeers.RemoveAt(--joinTurn); continue; }
          // The iteration count is fixed up front as the smallest of 512, the remaining shared
          // budget, and the unscanned work.
          for (int n = Math.Min(512, Math.Min(budget, p.work.Count-p.cursor)); n-- > 0;)
          {
            p.Observe(p.work[p.cursor++]); budget--;
            // Timestamp ticks are converted to milliseconds. The check runs only when the cursor
            // is a multiple of 64, which keeps Stopwatch calls rare.
            if ((p.cursor & 63) == 0 && (Stopwatch.GetTimestamp()-begin)*1000.0/Stopwatch.Frequency > 0.45) return;
          }
          if (p.scanning && p.cursor == p.work.Count)
          {
            // The finished scan frees the work list and switches to ready and replyWaiting.
            // Zeroing both timers makes the pending rebuild and the first reply attempt due at
            // once.
            p.work.Clear(); p.cursor = 0; p.scanning = false; p.ready = p.replyWaiting = true; p.nextPending = p.nextReply = 0f;
          }
          // ReplyLogin leaves replyWaiting set when it backs off, so the reply is retried every
          // 0.25 s until it goes out or the slot expires.
          if (p.replyWaiting && now >= p.nextReply) { p.nextReply = now + 0.25f; ReplyLogin(p); }
        }
      }
      catch (Exception e) { FailLogin(e); }
    }
    /// <summary>
    /// Sends the finished roster. A remote send waits while the socket queue holds 131072 bytes or
    /// more. Rows are checked from the end so RemoveAt never shifts an unvisited row. A row is
    /// dropped if its object vanished, changed prefab or kind, or left the radius. Surviving rows
    /// take the object's current DataRevision.
    /// </summary>
    private void ReplyLogin(LoginPeer p)
    {
      if (!Current(p) || registered == null || !p.ready || (!p.local && p.peer.m_socket.GetSendQueueSize() >= 131072)) return;
      p.replyWaiting = false;
      for (int i = p.rows.Count-1; i >= 0; i--)
      {
        JoinRecord row = p.rows[i]; ZDO z = ZDOMan.instance.GetZDO(row.Id);
        if (z == null || z.m_uid != row.Id || z.GetPrefab() != row.Prefab || JoinPrefabs.Saved(z) != row.Kind
          || !JoinPolicy.Inside((z.GetPosition()-p.center).sqrMagnitude)) { p.rows.RemoveAt(i); continue; }
        row.Revision = z.DataRevision; p.rows[i] = row;
      }
      if (p.local)
      {
        // The host skips the hand-off when LoginPopulation no longer accepts this token and zone,
        // for example after a newer request.
        if (LoginPopulation.Accepts(p.token, p.sector)) LoginPopulation.Receive(p.rows, p.limited);
      }
      else
      {
        var o = new ZPackage();
        // Wire layout: marker, token, zone x and y, limited flag, row count, then id, prefab and
        // revision for each row. The receiver rejects more than 128 rows or more than 4096 bytes.
        o.Write(JoinMarker); o.Write(p.token); o.Write((int)p.sector.x); o.Write((int)p.sector.y);
        o.Write(p.limited); o.Write(p.rows.Count);
        foreach (JoinRecord row in p.rows) { o.Write(row.Id); o.Write(row.Prefab); o.Write(row.Revision); }
        o.SetPos(0); registered.InvokeRoutedRPC(p.peer.m_uid, JoinReplyRpc, o);
      }
      // Diagnostic tallies only. Bird rows whose object has no owner are counted separately.
      int poultry=0, ownerless=0, stands=0;
      foreach (JoinRecord row in p.rows)
      {
        if (row.Kind == JoinKind.Stand) stands++;
        if (row.Kind == JoinKind.Bird) { poultry++; if (ZDOMan.instance.GetZDO(row.Id)?.HasOwner() != true) ownerless++; }
      }
      PortalDiagnostics.Event("join_population_server", "token=" + p.token + " listed=" + p.rows.Count
        + " stands=" + stands + " poultry=" + poultry + " ownerless_poultry=" + ownerless
        + " limited=" + p.limited + " promoted=" + p.boosts + " snapshot=" + p.builds);
    }
    /// <summary>
    /// Client side. The reply must come from the current server, be at most 4096 bytes and carry
    /// the marker. Zone coordinates must fit in a short for Vector2s, the count must be 0 to 128,
    /// and LoginPopulation must accept the token and zone. Each record's kind is derived locally
    /// from its prefab. A None id, an unknown kind or a duplicate id discards the whole reply, and
    /// so do trailing bytes.
    /// </summary>
    private void ReceiveLoginReply(long sender, ZPackage pkg)
    {
      try
      {
        if (stopped || !LoginPopulation.Active || ZNet.instance == null || ZNet.instance.IsServer()
            || sender == 0 || sender != ServerId() || pkg.Size() > 4096 || pkg.ReadInt() != JoinMarker) return;
        int token = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt();
        bool limited = pkg.ReadBool(); int c = pkg.ReadInt();
        if (x is < short.MinValue or > short.MaxValue || y is < short.MinValue or > short.MaxValue
            || c is < 0 or > 128
            || !LoginPopulation.Accepts(token, new Vector2s(x, y))) return;
        joinInput.Clear(); joinIds.Clear();
        for (int i = 0; i < c; i++)
        {
          ZDOID id = pkg.ReadZDOID(); int prefab = pkg.ReadInt(); uint rev = pkg.ReadUInt();
          JoinKind k = JoinPrefabs.Kind(prefab);
          if (id == ZDOID.None || k == JoinKind.None || !joinIds.Add(id)) return;
          joinInput.Add(new JoinRecord { Id = id, Prefab = prefab, Revision = rev, Kind = k });
        }
        if (pkg.GetPos() == pkg.Size()) LoginPopulation.Receive(joinInput, limited);
      }
      catch (Exception e) { Plugin.Trace("Ignored invalid login roster: " + e.GetType().Name); }
    }
    /// <summary>
    /// The first exception in the login path disables roster building on this server and drops
    /// every slot. Only ResetLogin clears the flag. The login hooks then return at once.
    /// </summary>
    private void FailLogin(Exception e)
    {
      joinServerFailed = true; joinPeers.Clear();
      Plugin.Log.LogWarning("Login roster disabled; native network traffic retained: " + e.Message);
    }
    /// <summary>
    /// Runs when handlers are re-registered and on Stop. It is the only place joinServerFailed is
    /// cleared.
    /// </summary>
    private void ResetLogin() { joinPeers.Clear(); joinInput.Clear(); joinIds.Clear(); joinTurn = 0; joinServerFailed = false; }
    /// <summary>
    /// Server maintenance in Tick runs no more often than every 0.1 s.
    /// </summary>
    private float nextMaintenance;
    private bool stopped;
    private int joinTurn;
    private bool joinServerFailed;
    /// <summary>
    /// Running totals of records promoted for foreground routes, reported and zeroed every 5 s.
    /// </summary>
    private int fairBatches;
    private int fairRecords;
    private float nextFairReport;
    /// <summary>
    /// The last foreground source and epoch for which the client pushed its position, so repeated
    /// requests for the same route do not report it again.
    /// </summary>
    private ZDOID positionSource;
    private int positionEpoch = -1;
    private const string JoinReplyRpc = "EasyInstaPort_LoginPopulation_1";
    private const string SubscribeRpc = "EasyInstaPort_v8_Subscribe";
    private const string ManifestRpc = "EasyInstaPort_v8_Manifest";
    private const string DeltaRpc = "EasyInstaPort_v8_Delta";
    private const string RepairRpc = "EasyInstaPort_v8_Repair";
    /// <summary>
    /// The first int of every subscribe, manifest, delta and repair package. A package with any
    /// other value is ignored.
    /// </summary>
    internal const int WireVersion = 8;
    private ZRoutedRpc registered;
    /// <summary>
    /// A server-wide budget shared by all peers. Offer takes one unit per record, and
    /// AfterRouteSend refunds units for records that were not serialized.
    /// </summary>
    private SendBudget serverBudget = new SendBudget(3000d, 384);
    /// <summary>
    /// Keyed by peer uid. The host's own uid appears here when it subscribes locally.
    /// </summary>
    private readonly Dictionary<long, PeerStreams> subscriptions = new Dictionary<long, PeerStreams>();
    private readonly List<ZDOID> expiredRoutes = new List<ZDOID>();
    private readonly List<Subscription> sendOrder = new List<Subscription>(16);
    private readonly List<long> expired = new List<long>();
    private readonly HashSet<ZDOID> dedup = new HashSet<ZDOID>();
    private readonly HashSet<ZDOID> syncMembers = new HashSet<ZDOID>();
    /// <summary>
    /// A reflected field on the native peer type that may be null. When it cannot be read, every
    /// native record counts toward the protected structural prefix in AppendSync.
    /// </summary>
    private static readonly FieldInfo forcedField = AccessTools.Field(Api.PeerType, "m_forceSend");
    /// <summary>
    /// Compares by reference, so distinct ZDO instances with equal ids stay separate.
    /// </summary>
    private readonly HashSet<ZDO> foregroundOffered = new HashSet<ZDO>(ReferenceIdentity<ZDO>.Instance);
    private readonly List<ZDO> promotedRecords = new List<ZDO>(16);
    private readonly ArrivalOrder<ZDO> coldOrder = new ArrivalOrder<ZDO>();
    private readonly List<ZDO> scan = new List<ZDO>();
    private readonly List<PortalRecord> previousManifest = new List<PortalRecord>();
    private readonly List<PortalRecord> changedRecords = new List<PortalRecord>();
    private readonly List<ZDOID> removedRecords = new List<ZDOID>();
    internal static bool PortalPrefab(int prefab)
    {
      return prefab == woodPortalPrefab || prefab == stonePortalPrefab;
    }
    private static readonly int woodPortalPrefab = "portal_wood".GetStableHashCode();
    private static readonly int stonePortalPrefab = "portal_stone".GetStableHashCode();
    private static readonly int locationProxyPrefab = "LocationProxy".GetStableHashCode();
    /// <summary>
    /// Compiles a delegate that casts the boxed native peer to Api.PeerType and calls its
    /// Api.ShouldSend method, avoiding a reflection invoke per record. It is built once, in the
    /// static initializer below.
    /// </summary>
    private static Func<object, ZDO, bool> BuildShouldSend()
    {
      var p = Expression.Parameter(typeof(object), "p");
      var z = Expression.Parameter(typeof(ZDO), "z");
      return Expression.Lambda<Func<object, ZDO, bool>>(
        Expression.Call(Expression.Convert(p, Api.PeerType), Api.ShouldSend, z),
        p, z).Compile();
    }
    private static readonly Func<object, ZDO, bool> shouldSend = BuildShouldSend();
    internal static bool Supported(ZDO zdo)
    {
      return zdo != null && PortalPrefab(zdo.GetPrefab());
    }
    /// <summary>
    /// Returns the linked portal only when the link is mutual: the candidate must be a supported
    /// portal whose own connection points back at source. One-way links yield null.
    /// </summary>
    internal static ZDO Destination(ZDO source)
    {
      if (!Supported(source) || ZDOMan.instance == null)
        return null;
      ZDO candidate = ZDOMan.instance.GetZDO(
        source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
      return Supported(candidate)
        && candidate.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == source.m_uid
          ? candidate
          : null;
    }
    internal void LoginConnected(ZNetPeer p)
    {
      // Each new connection on the server restarts its login window, replacing any earlier entry
      // for the same peer object.
      if (p != null && ZNet.instance != null && ZNet.instance.IsServer())
      { loginTimes.Remove(p); loginTimes.Add(p, new Connection { Open = Time.unscaledTime }); }
    }
    internal void LoginDisconnected(ZNetPeer p)
    {
      if (p == null) return;
      loginTimes.Remove(p);
      // Walks backwards so RemoveAt does not skip a following slot.
      for (int i = joinPeers.Count-1; i >= 0; i--) if (joinPeers[i].peer == p) joinPeers.RemoveAt(i);
    }
    /// <summary>
    /// The host queues its own build directly. A client sends a subscribe-shaped package: version,
    /// the token in the epoch slot, a None source, JoinRequest in the limit slot, three false
    /// flags, then marker, zone x, zone y and position. Those last four fields take 4 + 4 + 4 + 12
    /// = 24 bytes, which the server requires exactly. Returns false when no server is known.
    /// </summary>
    internal bool RequestLogin(int token, Vector2s area, Vector3 at)
    {
      if (stopped || registered == null || ZNet.instance == null) return false;
      if (ZNet.instance.IsServer()) { QueueLogin(null, true, token, area, at); return true; }
      long server = ServerId(); if (server == 0) return false;
      var o = new ZPackage(); o.Write(WireVersion); o.Write(token); o.Write(ZDOID.None);
      o.Write(JoinRequest); o.Write(false); o.Write(false); o.Write(false);
      o.Write(JoinMarker); o.Write((int)area.x); o.Write((int)area.y); o.Write(at);
      o.SetPos(0); registered.InvokeRoutedRPC(server, SubscribeRpc, o); return true;
    }
    /// <summary>
    /// A genuine login request carries a None source, a token of at least 1, all three flags false,
    /// and exactly 24 unread bytes starting with the marker. The sender must be a different, ready,
    /// connected peer.
    /// </summary>
    private void ReceiveLoginRequest(long sender, ZNetPeer peer, int token, ZDOID source,
        bool full, bool prepared, bool foreground, ZPackage pkg)
    {
      if (!LoginPopulation.Enabled || joinServerFailed || sender == ZNet.GetUID() || peer == null
          || peer.m_uid != sender || !peer.IsReady() || peer.m_socket == null || !peer.m_socket.IsConnected()
          || source != ZDOID.None || token < 1 || full || prepared || foreground || pkg.Size()-pkg.GetPos() != 24
          || pkg.ReadInt() != JoinMarker) return;
      int x = pkg.ReadInt(), y = pkg.ReadInt();
      if (x is < short.MinValue or > short.MaxValue || y is < short.MinValue or > short.MaxValue) return;
      QueueLogin(peer, false, token, new Vector2s(x, y), pkg.ReadVector3());
    }
    /// <summary>
    /// Returns 0 when there is no network or no ready server peer yet. Callers treat 0 as "cannot
    /// send".
    /// </summary>
    internal static long ServerId()
    {
      if (ZNet.instance == null)
        return 0L;
      if (ZNet.instance.IsServer())
        return ZNet.GetUID();
      foreach (ZNetPeer peer in ZNet.instance.GetPeers())
      {
        if (peer.m_server && peer.IsReady())
          return peer.m_uid;
      }
      return 0L;
    }
    /// <summary>
    /// When ZRoutedRpc.instance differs from the instance the handlers were registered on, all
    /// subscription, ownership and login state is dropped, the server budget is recreated, and
    /// every handler is registered on the new instance.
    /// </summary>
    internal void Tick()
    {
      if (stopped)
        return;
      if (registered != ZRoutedRpc.instance)
      {
        subscriptions.Clear();
        ResetOwners();
        ResetLogin();
        registered = ZRoutedRpc.instance;
        serverBudget = new SendBudget(3000d, 384);
        if (registered != null)
        {
          registered.Register<ZPackage>(SubscribeRpc, ReceiveSubscription);
          registered.Register<ZPackage>(ManifestRpc, ReceiveManifest);
          registered.Register<ZPackage>(DeltaRpc, ReceiveDelta);
          registered.Register<ZPackage>(RepairRpc, ReceiveRepair);
          registered.Register<ZPackage>(JoinReplyRpc, ReceiveLoginReply);
          registered.Register<ZPackage>(OwnerQueryRpc, ReceiveOwnerQuery);
          registered.Register<ZPackage>(OwnerReplyRpc, ReceiveOwnerReply);
          PortalAssetWarmup.Register(registered);
        }
      }
      // Both pumps run on clients and servers. Each checks its own role internally.
      PumpOwners(); PumpLogin();
      if (registered == null || ZNet.instance == null || !ZNet.instance.IsServer() || Time.unscaledTime < nextMaintenance)
        return;
      nextMaintenance = Time.unscaledTime + 0.1f;
      expired.Clear();
      foreach (var pair in subscriptions)
      {
        PeerStreams group = pair.Value;
        expiredRoutes.Clear();
        ZNetPeer peer = ZNet.instance.GetPeer(pair.Key);
        bool local = pair.Key == ZNet.GetUID();
        // A remote peer that is gone, not ready or disconnected loses its whole group at once.
        if (!local && (peer == null || !peer.IsReady() || peer.m_socket == null || !peer.m_socket.IsConnected()))
        {
          expired.Add(pair.Key);
          continue;
        }
        // The host uses its player's transform. When a peer is null, positiveInfinity makes every
        // distance test in Reachable fail.
        Vector3 position = local && Player.m_localPlayer != null
            ? Player.m_localPlayer.transform.position
            : peer == null ? Vector3.positiveInfinity : peer.GetRefPos();
        foreach (var route in group.Routes)
        {
          Subscription s = route.Value;
          ZDO source = ZDOMan.instance.GetZDO(s.Source);
          ZDO expected = Destination(source);
          // A route expires when its time runs out, when the portal no longer links mutually to
          // the recorded target, or when the source is no longer reachable from the peer.
          if (Time.unscaledTime > s.Expires || expected == null
              || expected.m_uid != s.Target
              || !Reachable(group, source, position))
            expiredRoutes.Add(route.Key);
        }
        foreach (ZDOID sourceId in expiredRoutes)
          group.Routes.Remove(sourceId);
        if (group.Routes.Count == 0)
        {
          expired.Add(pair.Key);
          continue;
        }
        Ordered(group);
        int refreshes = 0;
        bool movedArea = false;
        // Each peer gets at most one area refresh per maintenance pass, taken by the first due
        // route in send order. A foreground route is refreshed every 1 s, a background route every
        // 2 s.
        foreach (Subscription s in sendOrder)
        {
          if (!movedArea && Time.unscaledTime >= s.NextRefresh)
          {
            RefreshObjects(s, ZDOMan.instance.GetZDO(s.Target), false);
            s.NextRefresh = Time.unscaledTime + (s.Foreground ? 1f : 2f);
            movedArea = true;
          }
          // Up to 4 manifest chunks per peer per pass, shared across its routes. The loop stops
          // early when a send made no progress, which happens under socket backpressure.
          while (refreshes < 4 && s.ManifestOffset < s.Manifest.Count && Time.unscaledTime >= s.NextManifest)
          {
            int before = s.ManifestOffset;
            SendManifest(s);
            refreshes++;
            if (s.ManifestOffset == before)
              break;
          }
          // While part of a manifest is unsent, the next chunk is due again in 0.1 s.
          if (s.ManifestOffset < s.Manifest.Count) s.NextManifest = Time.unscaledTime + 0.1f;
        }
      }
      foreach (long peerId in expired)
        subscriptions.Remove(peerId);
    }
    /// <summary>
    /// The standard foreground request. It is marked prepared once the client's stream has
    /// completed.
    /// </summary>
    internal bool Request(ZDOID source, int epoch, bool fullSnapshot = false) { return RequestRoute(source, epoch, fullSnapshot, Plugin.Instance?.Client?.StreamComplete == true, true); }
    /// <summary>
    /// A source is directly reachable when the peer's distance to it passes Rules.ValidDistance
    /// with 64. Otherwise, with PrepareOnward enabled, each of the peer's other routes is offered
    /// to OnwardPreparation.Reachable. The arguments are that route's validity, whether the source
    /// differs from that route's target, the peer's distance to that route's source, and the
    /// distance from that route's destination to this source.
    /// </summary>
    private static bool Reachable(PeerStreams group, ZDO source, Vector3 position)
    {
      if (source == null)
        return false;
      if (Rules.ValidDistance((position - source.GetPosition()).sqrMagnitude, 64f))
        return true;
      if (!Plugin.PrepareOnward.Value || group == null)
        return false;
      foreach (Subscription route in group.Routes.Values)
      {
        ZDO current = ZDOMan.instance.GetZDO(route.Source),
          destination = Destination(current);
        if (OnwardPreparation.Reachable(current != null && destination != null
            && destination.m_uid == route.Target
            && Time.unscaledTime <= route.Expires, source.m_uid != route.Target,
            current == null ? float.PositiveInfinity : (position - current.GetPosition()).sqrMagnitude,
            destination == null ? float.PositiveInfinity :
              (destination.GetPosition() - source.GetPosition()).sqrMagnitude))
          return true;
      }
      return false;
    }
    /// <summary>
    /// A missing group is passed as null, which leaves only the direct-distance test.
    /// </summary>
    internal bool CanPrepareSource(long peer, ZDO source, Vector3 position)
    {
      subscriptions.TryGetValue(peer, out PeerStreams group);
      return Reachable(group, source, position);
    }
    /// <summary>
    /// Before subscribing from a client, a foreground request pushes the client's position to each
    /// ready server peer once per source and epoch. This happens only when the player is not
    /// teleporting or in free-fly and the reference position is within 0.25 units of the player
    /// (0.0625 = 0.25 squared). The server's reference position, which Reachable tests, is then
    /// current.
    /// </summary>
    internal bool RequestRoute(ZDOID source, int epoch, bool fullSnapshot, bool prepared, bool foreground)
    {
      if (stopped || registered == null || ServerId() == 0)
        return false;
      if (foreground && source != ZDOID.None && !ZNet.instance.IsServer()
          && Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting() && !GameCamera.InFreeFly()
          && (ZNet.instance.GetReferencePosition() - Player.m_localPlayer.transform.position).sqrMagnitude <= 0.0625f)
      {
        if (positionEpoch != epoch || positionSource != source)
        {
          foreach (ZNetPeer p in ZNet.instance.GetPeers()) if (p.m_server && p.IsReady()) TravelApi.ReportPosition(ZNet.instance, p);
          positionEpoch = epoch; positionSource = source;
        }
      }
      var pkg = new ZPackage();
      pkg.Write(WireVersion);
      pkg.Write(epoch);
      pkg.Write(source);
      pkg.Write(Plugin.ObjectLimit.Value);
      pkg.Write(fullSnapshot);
      pkg.Write(prepared);
      pkg.Write(foreground);
      pkg.SetPos(0);
      // The host calls the handler directly with its own uid instead of routing an RPC to itself.
      if (ZNet.instance.IsServer())
        ReceiveSubscription(ZNet.GetUID(), pkg);
      else
        registered.InvokeRoutedRPC(ServerId(), SubscribeRpc, pkg);
      return true;
    }
    /// <summary>
    /// A limit of 0 is the release signal. The server removes the route only when the epoch
    /// matches.
    /// </summary>
    internal void ReleaseRoute(ZDOID source, int epoch)
    {
      if (stopped || registered == null || ZNet.instance == null || ServerId() == 0) return;
      var pkg = new ZPackage();
      pkg.Write(WireVersion); pkg.Write(epoch); pkg.Write(source); pkg.Write(0);
      pkg.Write(false); pkg.Write(false); pkg.Write(false);
      pkg.SetPos(0);
      if (ZNet.instance.IsServer()) ReceiveSubscription(ZNet.GetUID(), pkg);
      else registered.InvokeRoutedRPC(ServerId(), SubscribeRpc, pkg);
    }
    /// <summary>
    /// Dispatch order matters. The size and version are checked first. A JoinRequest limit diverts
    /// to the login path before the character check, because joining peers have no character yet. A
    /// limit of 0 releases a route. A limit outside StreamLimits is dropped. A None source clears
    /// the peer's whole group. Only then must the epoch be positive.
    /// </summary>
    private void ReceiveSubscription(long sender, ZPackage pkg)
    {
      if (stopped || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
        return;
      try
      {
        if (pkg.Size() > 64 || pkg.ReadInt() != WireVersion) return;
        int epoch = pkg.ReadInt();
        ZDOID source = pkg.ReadZDOID();
        int limit = pkg.ReadInt();
        bool full = pkg.ReadBool();
        bool prepared = pkg.ReadBool();
        bool foreground = pkg.ReadBool();
        bool local = sender == ZNet.GetUID();
        ZNetPeer peer = local ? null : ZNet.instance.GetPeer(sender);
        if (limit == JoinRequest)
        {
          ReceiveLoginRequest(sender, peer, epoch, source, full, prepared, foreground, pkg);
          return;
        }
        // A remote subscriber must be ready and already have a character in the world.
        if (!local && (peer == null || !peer.IsReady() || peer.m_characterID == ZDOID.None))
          return;
        if (limit == 0)
        {
          PeerStreams streams;
          if (subscriptions.TryGetValue(sender, out streams)
              && streams.Routes.TryGetValue(source, out Subscription stopping)
              && stopping.Epoch == epoch)
            streams.Routes.Remove(source);
          return;
        }
        if (limit < StreamLimits.MinimumObjects || limit > StreamLimits.MaximumObjects)
          return;
        if (source == ZDOID.None)
        {
          subscriptions.Remove(sender);
          return;
        }
        if (epoch <= 0)
          return;
        ZDO target = ZDOMan.instance.GetZDO(source);
        ZDO destination = Destination(target);
        Vector3 requester = local && Player.m_localPlayer != null
            ? Player.m_localPlayer.transform.position
            : peer == null ? Vector3.positiveInfinity : peer.GetRefPos();
        subscriptions.TryGetValue(sender, out PeerStreams group);
        if (destination == null
            || !Reachable(group, target, requester))
          return;
        if (group == null)
        {
          // Plugin.ServerViews caps how many peers may hold subscription groups at once.
          if (subscriptions.Count >= Plugin.ServerViews.Value)
            return;
          subscriptions[sender] = group = new PeerStreams();
        }
        // A renewal of the same route. The scan restarts from the first object when the route
        // becomes foreground, when a foreground route was marked prepared but the client now
        // reports it is not, or when a full snapshot is asked for. A full snapshot also resends
        // the manifest from offset 0.
        if (group.Routes.TryGetValue(source, out Subscription route)
            && route.Target == destination.m_uid && route.Epoch == epoch)
        {
          if ((foreground && !route.Foreground) || (!prepared && route.Foreground && !route.Preparing) || full)
          { route.Scans.Wake(); route.Cursor = 0; }
          route.Expires = Time.unscaledTime + 7.0f;
          route.Preparing = !prepared;
          route.Foreground = foreground;
          // At most one route per peer is foreground. Promoting this one demotes all the others.
          if (foreground) foreach (var other in group.Routes.Values) if (other != route) other.Foreground = false;
          if (full) route.ManifestOffset = 0;
          if (Time.unscaledTime >= route.NextManifest) { SendManifest(route); route.NextManifest = Time.unscaledTime + 0.1f; }
          return;
        }
        // A request carrying an older epoch than the stored route is stale and ignored.
        if (route != null && epoch < route.Epoch) return;
        // New routes for one peer are admitted at least 0.15 s apart.
        if (Time.unscaledTime < group.NextAdmission) return;
        // A new route whose source is not directly reachable is refused when the peer already has
        // 2 live routes whose sources are themselves out of direct distance.
        if (!Rules.ValidDistance((requester - target.GetPosition()).sqrMagnitude, 64f) && route == null)
        {
          int active = 0;
          foreach (Subscription other in group.Routes.Values)
          {
            ZDO activeSource = ZDOMan.instance.GetZDO(other.Source);
            if (activeSource != null && Time.unscaledTime <= other.Expires && !Rules.ValidDistance((requester - activeSource.GetPosition()).sqrMagnitude, 64f)) active++;
          }
          if (active >= 2) return;
        }
        // A group is capped at 16 routes. Only a foreground request may evict one, and the victim
        // is the non-foreground route that expires soonest. If every route is foreground, the
        // request is refused.
        if (group.Routes.Count >= 16 && !group.Routes.ContainsKey(source))
        {
          if (!foreground) return;
          Subscription victim = null;
          foreach (Subscription other in group.Routes.Values) if (!other.Foreground && (victim == null || other.Expires < victim.Expires)) victim = other;
          if (victim == null) return;
          group.Routes.Remove(victim.Source);
        }
        group.NextAdmission = Time.unscaledTime + 0.15f;
        if (foreground) foreach (Subscription other in group.Routes.Values) other.Foreground = false;
        // The route shares the group's rate budget and delivery history, so all routes of one peer
        // draw on one pool.
        route = new Subscription
        {
          Peer = sender,
          Epoch = epoch,
          Source = source,
          Target = destination.m_uid,
          Preparing = !prepared,
          Foreground = foreground,
          Budget = group.Budget,
          Deliveries = group.Deliveries,
          StartedAt = Time.unscaledTime,
          Expires = Time.unscaledTime + 7.0f,
          NextRefresh = Time.unscaledTime + 1f,
          Limit = StreamLimits.Negotiate(limit, Plugin.ObjectLimit.Value),
          NextDiagnostics = Time.unscaledTime + 5.0f
        };
        group.Routes[source] = route;
        // The initial refresh always builds the complete manifest, and the first chunk is sent at
        // once instead of waiting for maintenance.
        RefreshObjects(route, destination, true);
        SendManifest(route);
        route.NextManifest = Time.unscaledTime + 0.1f;
        PortalDiagnostics.Event("server_subscription",
          "peer=" + sender + " epoch=" + epoch
          + " area_objects=" + route.AreaCount
          + " source=" + route.Source + " target=" + route.Target
          + " onward=" + (!Rules.ValidDistance((requester - target.GetPosition()).sqrMagnitude, 64f))
          + " manifest_objects=" + route.Manifest.Count
          + " complete_area=" + route.FullArea
          + " negotiated_cap=" + route.Limit);
      }
      catch (Exception e)
      {
        Plugin.Trace("Ignored invalid portal subscription: " + e.GetType().Name);
      }
    }
    /// <summary>
    /// Rebuilds a route's object set from the sectors around the target portal's zone. Entries that
    /// are null, have a None id or repeat an id are removed. The remaining objects are ordered by
    /// PortalCachePolicy.LandingOrder, using Priority and distance from the target, and then
    /// truncated to the negotiated limit. When membership changed, the generation is bumped and the
    /// manifest rebuilt, and a delta is attempted before falling back to a full chunked resend.
    /// </summary>
    private void RefreshObjects(Subscription s, ZDO target, bool initial)
    {
      // A periodic refresh is skipped while a manifest is still being sent in chunks, so the
      // manifest being sent is never replaced partway through.
      if (!initial && s.ManifestOffset < s.Manifest.Count)
        return;
      scan.Clear();
      s.Center = ZoneSystem.GetZone(target.GetPosition());
      ZDOMan.instance.FindSectorObjects(s.Center,
        new SimulationDistance(1, 0, true),
        scan, null);
      dedup.Clear();
      scan.RemoveAll(z => z == null || z.m_uid == ZDOID.None || !dedup.Add(z.m_uid));
      s.AreaCount = scan.Count;
      // Steady state avoids materializing or sorting the complete object set.
      if (!initial && scan.Count == s.Objects.Count)
      {
        // This shortcut compares only the count and identity (type, prefab, persistence). Data and
        // owner revisions are not compared, so revision changes alone do not rebuild the manifest.
        bool unchanged = true;
        foreach (ZDO z in scan)
          if (!s.Baselines.TryGetValue(z.m_uid, out PortalRecord prior) || !SameIdentity(prior, z))
          {
            unchanged = false;
            break;
          }
        if (unchanged) return;
      }
      var origin = target.GetPosition();
      coldOrder.Clear();
      foreach (ZDO z in scan)
      {
        float distance = (z.GetPosition() - origin).sqrMagnitude;
        int priority = Priority(z, target);
        // Priority 3 and above (portals, location proxies, terrain and the target itself) are
        // flagged for the landing order.
        coldOrder.Add(z, PortalCachePolicy.LandingOrder(priority,
          priority >= 3, distance), distance);
      }
      coldOrder.Write(s.Objects);
      // For example, with a limit of 2000 and 2500 ordered objects, the first 2000 are kept and
      // FullArea becomes false.
      bool complete = s.Objects.Count <= s.Limit;
      if (s.Objects.Count > s.Limit)
        s.Objects.RemoveRange(s.Limit, s.Objects.Count - s.Limit);
      // Membership is unchanged only for a periodic refresh with the same completeness, the same
      // size, and the same identity for every kept object.
      bool sameMembership = !initial && complete == s.FullArea
        && s.Members.Count == s.Objects.Count;
      if (sameMembership)
        foreach (ZDO z in s.Objects)
          if (!s.Baselines.TryGetValue(z.m_uid, out PortalRecord prior) || !SameIdentity(prior, z))
          {
            sameMembership = false;
            break;
          }
      if (!sameMembership)
      {
        s.Scans.Wake(); s.Cursor = 0;
        previousManifest.Clear();
        previousManifest.AddRange(s.Manifest);
        // The old generation becomes the basis that a delta is built against.
        int basis = s.Generation;
        s.Generation++;
        s.ManifestOffset = 0;
        s.Manifest.Clear();
        s.Members.Clear();
        s.Types.Clear();
        s.Live.Clear();
        s.FullArea = complete;
        int retained = 0;
        foreach (var z in s.Objects)
        {
          var current = new PortalRecord(z);
          // An object whose identity is unchanged keeps its prior record, including the old
          // revisions, so its manifest entry only changes across full rebuilds.
          if (!initial && s.Baselines.TryGetValue(z.m_uid, out PortalRecord prior)
              && SameIdentity(prior, z))
          {
            current = prior;
            retained++;
          }
          s.Manifest.Add(current);
          s.Members.Add(z.m_uid);
          s.Types[z.m_uid] = z.Type;
          if (z.Type == ZDO.ObjectType.Prioritized)
            s.Live.Add(z);
        }
        // Baselines always mirror the new manifest exactly, because the next comparisons read from
        // them.
        s.Baselines.Clear();
        foreach (PortalRecord current in s.Manifest) s.Baselines.Add(current.Id, current);
        if (!initial)
          PortalDiagnostics.Event("server_manifest_baseline",
              "epoch=" + s.Epoch + " generation=" + s.Generation + " retained=" + retained +
              " fresh=" + (s.Manifest.Count - retained));
        // When ManifestDelta.Build produces a delta and SendDelta sends it, the offset jumps to
        // the end so no chunked manifest follows. Otherwise the full manifest goes out in chunks
        // from offset 0.
        if (!initial && ManifestDelta.Build(previousManifest, s.Manifest, RecordId,
            SameRecord, removedRecords, changedRecords)
            && SendDelta(s, basis, removedRecords, changedRecords))
          s.ManifestOffset = s.Manifest.Count;
      }
      // Keeps the scan cursor valid after truncation shrank the object list.
      if (s.Cursor >= s.Objects.Count)
        s.Cursor = 0;
    }
    /// <summary>
    /// Ranks for landing order: 5 for the target portal, 4 for terrain, 3 for portals and location
    /// proxies, 2 for other prioritized objects, and 0 for everything else.
    /// </summary>
    private static int Priority(ZDO z, ZDO target)
    {
      if (z.m_uid == target.m_uid)
        return 5;
      if (z.Type == ZDO.ObjectType.Terrain)
        return 4;
      if (Supported(z) || z.GetPrefab() == locationProxyPrefab)
        return 3;
      return z.Type == ZDO.ObjectType.Prioritized ? 2 : 0;
    }
    internal static ZDOID RecordId(PortalRecord record) { return record.Id; }
    private static bool SameIdentity(PortalRecord prior, ZDO z)
    {
      return ManifestBaseline.Reuse(true, (int)prior.Type, (int)z.Type, prior.Prefab, z.GetPrefab(), prior.Persistent, z.Persistent);
    }
    /// <summary>
    /// Records match only when every field written to the wire matches.
    /// </summary>
    private static bool SameRecord(PortalRecord a, PortalRecord b)
    {
      return a.Id == b.Id && a.Type == b.Type && a.DataRevision == b.DataRevision
        && a.OwnerRevision == b.OwnerRevision && a.Prefab == b.Prefab
        && a.Persistent == b.Persistent;
    }
    /// <summary>
    /// Returns false for the host itself, which always takes the local manifest path, and when the
    /// peer is gone or its queue has reached StreamLimits.QueueCeiling. Layout: version, epoch,
    /// source, target, basis, generation, FullArea, manifest size, removed ids, then changed
    /// records in manifest-chunk form.
    /// </summary>
    private bool SendDelta(Subscription s, int basis, List<ZDOID> removed, List<PortalRecord> changed)
    {
      if (s.Peer == ZNet.GetUID()) return false;
      ZNetPeer peer = ZNet.instance.GetPeer(s.Peer);
      if (peer == null || peer.m_socket == null || peer.m_socket.GetSendQueueSize() >= StreamLimits.QueueCeiling) return false;
      var pkg = new ZPackage();
      pkg.Write(WireVersion); pkg.Write(s.Epoch); pkg.Write(s.Source); pkg.Write(s.Target);
      pkg.Write(basis); pkg.Write(s.Generation); pkg.Write(s.FullArea);
      pkg.Write(s.Manifest.Count);
      pkg.Write(removed.Count);
      foreach (ZDOID id in removed) pkg.Write(id);
      pkg.Write(changed.Count);
      foreach (PortalRecord row in changed)
      { pkg.Write(row.Id); pkg.Write((byte)row.Type); pkg.Write(row.DataRevision);
        pkg.Write(row.OwnerRevision); pkg.Write(row.Prefab); pkg.Write(row.Persistent); }
      pkg.SetPos(0);
      registered.InvokeRoutedRPC(s.Peer, DeltaRpc, pkg);
      PortalDiagnostics.Event("server_manifest_delta", "epoch=" + s.Epoch + " basis=" + basis +
        " generation=" + s.Generation + " removed=" + removed.Count + " changed=" + changed.Count +
        " objects=" + s.Manifest.Count + " bytes=" + pkg.Size());
      return true;
    }
    /// <summary>
    /// Rejects a delta unless it is from the server and at most 4096 bytes, the basis is at least 1
    /// and below the generation, and membership is between 1 and the local object limit. Removed
    /// plus changed entries may total at most 128. Any None id or a type byte above 3 drops the
    /// whole delta.
    /// </summary>
    private void ReceiveDelta(long sender, ZPackage pkg)
    {
      if (stopped || sender != ServerId() || pkg.Size() > 4096)
        return;
      try
      {
        if (pkg.ReadInt() != WireVersion)
          return;
        int epoch = pkg.ReadInt(); ZDOID source = pkg.ReadZDOID(), target = pkg.ReadZDOID();
        int basis = pkg.ReadInt(), generation = pkg.ReadInt();
        bool full = pkg.ReadBool(); int membership = pkg.ReadInt();
        if (basis < 1 || generation <= basis || membership < 1 || membership > Plugin.ObjectLimit.Value)
          return;
        int removeCount = pkg.ReadInt();
        if (removeCount < 0 || removeCount > 128)
          return;
        var removed = new ZDOID[removeCount];
        for (int i = 0; i < removeCount; i++) { removed[i] = pkg.ReadZDOID(); if (removed[i] == ZDOID.None) return; }
        int changeCount = pkg.ReadInt();
        if (changeCount < 0 || changeCount + removeCount > 128)
          return;
        var changed = new PortalRecord[changeCount];
        for (int i = 0; i < changeCount; i++)
        {
          ZDOID id = pkg.ReadZDOID(); byte type = pkg.ReadByte(); uint revision = pkg.ReadUInt();
          ushort owner = pkg.ReadUShort();
          int prefab = pkg.ReadInt(); bool persistent = pkg.ReadBool();
          if (id == ZDOID.None || type > 3) return;
          changed[i] = new PortalRecord(id, (ZDO.ObjectType)type, revision, owner, prefab, persistent);
        }
        Plugin.Instance?.Client?.ReceiveDelta(epoch, source, target, basis, generation,
            full, membership, removed, changed);
      }
      catch (Exception e) { Plugin.Trace("Ignored invalid portal delta: " + e.GetType().Name); }
    }
    /// <summary>
    /// Sends up to 4 chunks back to back. It stops once everything is sent or when a send made no
    /// progress because of backpressure.
    /// </summary>
    private void SendManifestBurst(Subscription s)
    {
      for (int i = 0; i < 4; i++)
      {
        int before = s.ManifestOffset;
        SendManifest(s);
        if (s.ManifestOffset >= s.Manifest.Count || s.ManifestOffset == before) break;
      }
    }
    /// <summary>
    /// The host hands its whole manifest to the local client at once. A remote peer gets the next
    /// chunk of at most 512 records, starting at ManifestOffset. The header carries the total and
    /// the offset so the client can place the chunk. Under backpressure nothing is sent and the
    /// offset does not advance, which callers detect as no progress.
    /// </summary>
    private void SendManifest(Subscription s)
    {
      if (s.Peer == ZNet.GetUID())
      {
        Plugin.Instance?.Client?.ReceiveLocalManifest(s.Epoch, s.Source, s.Target, s.Generation,
            s.FullArea, s.Manifest);
        s.ManifestOffset = s.Manifest.Count;
        return;
      }
      ZNetPeer peer = ZNet.instance.GetPeer(s.Peer);
      if (peer == null || peer.m_socket == null || peer.m_socket.GetSendQueueSize() >= StreamLimits.QueueCeiling) return;
      int count = Math.Min(512,
          s.Manifest.Count - s.ManifestOffset);
      var pkg = new ZPackage();
      pkg.Write(WireVersion);
      pkg.Write(s.Epoch);
      pkg.Write(s.Source);
      pkg.Write(s.Target);
      pkg.Write(s.Generation);
      pkg.Write(s.FullArea);
      pkg.Write(s.Manifest.Count);
      pkg.Write(s.ManifestOffset);
      pkg.Write(count);
      for (int i = 0; i < count; i++)
      {
        PortalRecord z = s.Manifest[s.ManifestOffset + i];
        pkg.Write(z.Id); pkg.Write((byte)z.Type); pkg.Write(z.DataRevision);
        pkg.Write(z.OwnerRevision);
        pkg.Write(z.Prefab); pkg.Write(z.Persistent);
      }
      // The trailing OwnerExtension value follows the records in each remote chunk.
      pkg.Write(OwnerExtension);
      s.ManifestOffset += count;
      pkg.SetPos(0);
      registered.InvokeRoutedRPC(s.Peer, ManifestRpc, pkg);
    }
    /// <summary>
    /// Accepts a chunk only from the server, at most 16384 bytes, with generation and total of at
    /// least 1 and a total within both StreamLimits and the local object limit. The chunk must fit
    /// inside the total, with at most 512 records. The package is passed on positioned at its first
    /// record.
    /// </summary>
    private void ReceiveManifest(long sender, ZPackage pkg)
    {
      if (stopped || sender != ServerId() || pkg.Size() > 16384)
        return;
      try
      {
        if (pkg.ReadInt() != WireVersion)
          return;
        int epoch = pkg.ReadInt();
        ZDOID source = pkg.ReadZDOID();
        ZDOID target = pkg.ReadZDOID();
        int generation = pkg.ReadInt();
        bool fullArea = pkg.ReadBool();
        int total = pkg.ReadInt();
        int offset = pkg.ReadInt();
        int length = pkg.ReadInt();
        if (generation < 1 || total < 1 || total > StreamLimits.MaximumObjects || total > Plugin.ObjectLimit.Value ||
            offset < 0 || length < 0 || length > 512 || offset + length > total)
          return;
        Plugin.Instance?.Client?.ReceiveManifest(epoch, source, target, generation,
            fullArea, total, offset, length, pkg);
      }
      catch (Exception e)
      {
        Plugin.Trace("Ignored invalid portal manifest: " + e.GetType().Name);
      }
    }
    /// <summary>
    /// Sends at most the first 128 ids from the list.
    /// </summary>
    internal void RequestMissing(int epoch, ZDOID source, ZDOID target, List<ZDOID> ids)
    {
      if (stopped || registered == null || ZNet.instance == null || ZNet.instance.IsServer() || ServerId() == 0 || ids.Count == 0)
        return;
      var pkg = new ZPackage();
      pkg.Write(WireVersion);
      pkg.Write(epoch);
      pkg.Write(source);
      pkg.Write(target);
      int count = Math.Min(128, ids.Count);
      pkg.Write(count);
      for (int i = 0; i < count; i++)
        pkg.Write(ids[i]);
      registered.InvokeRoutedRPC(ServerId(), RepairRpc, pkg);
    }
    /// <summary>
    /// Server side. It accepts a repair only for a live route of this sender, at most once per 0.2
    /// s, with matching epoch, source and target and a count of 1 to 128. The portal must still
    /// link mutually, and the sender must pass the distance check.
    /// </summary>
    private void ReceiveRepair(long sender, ZPackage pkg)
    {
      if (stopped || ZNet.instance == null || !ZNet.instance.IsServer() || pkg.Size() > 2048)
        return;
      try
      {
        if (pkg.ReadInt() != WireVersion)
          return;
        int epoch = pkg.ReadInt();
        ZDOID source = pkg.ReadZDOID();
        ZDOID target = pkg.ReadZDOID();
        int count = pkg.ReadInt();
        if (!subscriptions.TryGetValue(sender, out PeerStreams group) || !group.Routes.TryGetValue(source, out Subscription route) || Time.unscaledTime > route.Expires || Time.unscaledTime < route.NextRepair)
          return;
        if (epoch != route.Epoch || source != route.Source || target != route.Target
            || count < 1 || count > 128)
          return;
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        ZDO portal = ZDOMan.instance.GetZDO(source);
        if (peer == null || !peer.IsReady() || portal == null || Destination(portal) == null
            || Destination(portal).m_uid != target
            || !Rules.ValidDistance((peer.GetRefPos() - portal.GetPosition()).sqrMagnitude, 64f))
          return;
        var ids = new ZDOID[count];
        for (int i = 0; i < count; i++)
          ids[i] = pkg.ReadZDOID();
        route.NextRepair = Time.unscaledTime + 0.2f;
        // A repair puts the route back into preparing mode, which affects scan cadence and packet
        // expansion.
        route.Preparing = true;
        bool locationOutdated = false;
        // The Needed queue is capped at 128, and NeededIds keeps each id queued once. A member
        // that is gone or outside the 3x3 sector region means the manifest is out of date, so it
        // is rebuilt and resent in a burst.
        foreach (ZDOID id in ids)
        {
          if (route.Needed.Count >= 128)
            break;
          ZDO z = ZDOMan.instance.GetZDO(id);
          if (route.Members.Contains(id) && (z == null || !InRegion(z, route.Center)))
            locationOutdated = true;
          if (z != null && route.Members.Contains(id) && InRegion(z, route.Center)
              && route.NeededIds.Add(id))
          {
            route.Needed.Enqueue(id);
            route.RepairRequested++;
          }
        }
        if (locationOutdated)
        {
          RefreshObjects(route, Destination(portal), false);
          SendManifestBurst(route);
          route.DeletedRepairRefreshes++;
        }
      }
      catch (Exception e)
      {
        Plugin.Trace("Ignored invalid portal repair: " + e.GetType().Name);
      }
    }
    /// <summary>
    /// Returns the expanded packet ceiling when a live route of a ready, connected subscriber
    /// qualifies under NetworkScanCadence.Expand. The first qualifying route decides the ceiling
    /// and counts the expansion.
    /// </summary>
    internal int PreparationPacketCeiling(int native, object privatePeer)
    {
      if (stopped || ZNet.instance == null || !ZNet.instance.IsServer())
        return native;
      var peer = (ZNetPeer)Api.Peer.GetValue(privatePeer);
      if (peer == null || peer.m_socket == null || !subscriptions.TryGetValue(
            peer.m_uid, out PeerStreams group))
        return native;
      foreach (Subscription s in group.Routes.Values)
        if (Time.unscaledTime <= s.Expires && peer.IsReady() && peer.m_socket.IsConnected()
            && NetworkScanCadence.Expand(s.Foreground, s.Preparing, s.Scans.Quiet,
              s.Needed.Count > 0 || s.Retry.Count > 0))
        {
          int ceiling = StreamLimits.PacketCeiling(native,
              peer.m_socket.GetSendQueueSize(), true);
          if (ceiling > native) s.ExpandedPackets++;
          return ceiling;
        }
      return native;
    }
    /// <summary>
    /// Puts foreground routes first. Background routes are rotated by the group cursor so each
    /// background route gets to go first in turn. For example, with background routes [A, B, C] and
    /// a cursor of 4, 4 % 3 = 1 gives [B, C, A]. Masking with int.MaxValue keeps the value
    /// non-negative after the cursor overflows.
    /// </summary>
    private void Ordered(PeerStreams group)
    {
      sendOrder.Clear();
      foreach (Subscription s in group.Routes.Values)
        if (s.Foreground) sendOrder.Add(s);
      int foreground = sendOrder.Count;
      foreach (Subscription s in group.Routes.Values) if (!s.Foreground) sendOrder.Add(s);
      int background = sendOrder.Count - foreground;
      if (background > 1)
      {
        int rotate = (group.Cursor++ & int.MaxValue) % background;
        for (int i = 0; i < rotate; i++) { Subscription x = sendOrder[foreground]; sendOrder.RemoveAt(foreground); sendOrder.Add(x); }
      }
    }
    /// <summary>
    /// Adds subscribed objects to the peer's native sync list. The outcome of the previous batch is
    /// settled first through AfterSend. The method returns early on socket backpressure or when no
    /// route is due for a scan.
    /// </summary>
    internal void AppendSync(object privatePeer, List<ZDO> toSync)
    {
      if (stopped || ZNet.instance == null || !ZNet.instance.IsServer()) return;
      var peer = (ZNetPeer)Api.Peer.GetValue(privatePeer);
      if (peer == null || !subscriptions.TryGetValue(peer.m_uid, out PeerStreams group)) return;
      AfterSend(privatePeer);
      if (!peer.IsReady() || peer.m_socket == null || !peer.m_socket.IsConnected() || peer.m_socket.GetSendQueueSize() >= StreamLimits.QueueCeiling) return;
      Ordered(group);
      float now = Time.unscaledTime;
      // wide means the native list already holds 512 or more records.
      bool wide = toSync.Count >= 512;
      bool wantsScan = false;
      bool ordinaryForeground = false;
      // A large foreground route (2048 or more objects) that is still preparing raises the burst,
      // and so does a near-empty socket queue (at most 2048 bytes). The peer rate doubles from
      // 1000 to 2000 only when both hold.
      foreach (Subscription s in sendOrder)
        if (s.Foreground && s.Preparing && s.Objects.Count >= 2048 && now <= s.Expires) { ordinaryForeground = true; break; }
      bool clearForegroundBacklog = peer.m_socket.GetSendQueueSize() <= 2048;
      int burst = StreamLimits.PreparationBurst(ordinaryForeground, clearForegroundBacklog);
      group.Budget.SetLimits(now, ordinaryForeground && clearForegroundBacklog
          ? 2000
          : 1000, burst);
      foreach (Subscription s in sendOrder)
      {
        if (now > s.Expires) continue;
        if (s.Scans.Due(now, s.Foreground, wide,
            s.Needed.Count > 0 || s.Retry.Count > 0, s.Live.Count > 0))
          wantsScan = true;
        else s.Skipped++;
      }
      if (!wantsScan) return;
      syncMembers.Clear();
      foregroundOffered.Clear();
      int nativeCount = toSync.Count;
      int structuralPrefix = 0;
      var forced = forcedField?.GetValue(privatePeer) as HashSet<ZDOID>;
      // Records every native id so routes never add one twice. The structural prefix ends after
      // the last prioritized, terrain or forced record. When the forced set cannot be read, every
      // record counts.
      for (int index = 0; index < nativeCount; index++)
      {
        ZDO value = toSync[index];
        if (value == null) continue;
        syncMembers.Add(value.m_uid);
        if (value.Type == ZDO.ObjectType.Prioritized || value.Type == ZDO.ObjectType.Terrain
            || forced == null || forced.Contains(value.m_uid))
          structuralPrefix = index + 1;
      }
      int added = 0;
      int inspections = 1024;
      // Routes share 1024 inspections. Each route receives a share from
      // RegionStreamPolicy.ScanShare and is charged only for what it used.
      for (int index = 0; index < sendOrder.Count && inspections > 0; index++)
      {
        Subscription s = sendOrder[index];
        if (Time.unscaledTime > s.Expires)
          continue;
        s.NativeQueued = nativeCount;
        s.MaxNativeQueued = Math.Max(s.MaxNativeQueued, s.NativeQueued);
        if (!s.Scans.Due(now, s.Foreground, wide,
            s.Needed.Count > 0 || s.Retry.Count > 0, s.Live.Count > 0))
          continue;
        int share = RegionStreamPolicy.ScanShare(inspections,
            sendOrder.Count - index, s.Foreground);
        int before = share;
        bool reached = AppendRoute(s, privatePeer, toSync, ref added, ref share, burst);
        inspections -= before - share;
        s.Inspected += before - share;
        // Stops as soon as a route hit a rate budget or the burst filled.
        if (!reached || added >= burst) break;
      }
      // Promoted records come from foreground preparing routes. The cap is 64 with a large
      // foreground route and 16 otherwise.
      int promoted = ForegroundSendOrder.Promote(toSync, nativeCount,
          structuralPrefix, foregroundOffered, promotedRecords,
          ordinaryForeground ? 64 : 16);
      foregroundOffered.Clear();
      if (promoted > 0) { fairBatches++; fairRecords += promoted; }
      if (fairRecords > 0 && Time.unscaledTime >= nextFairReport)
      {
        nextFairReport = Time.unscaledTime + 5f;
        PortalDiagnostics.Event("server_send_fairness", "batches=" + fairBatches +
          " promoted=" + fairRecords + " maximum_per_batch=" +
          (ordinaryForeground ? 64 : 16) +
          " native_runway=32 protected_prefix=true peer_records_per_s=" +
          (ordinaryForeground && clearForegroundBacklog ? 2000 : 1000) +
          " peer_burst=" + burst + " global_rate_and_packet_limits_unchanged=true");
        fairBatches = fairRecords = 0;
      }
    }
    /// <summary>
    /// Feeds one route in a fixed order. Repairs come first, then up to 64 live prioritized objects
    /// with at most 8 added on this call, then retries, then the regular cursor walk through
    /// Objects inside the window granted by Scans. When a budget refuses, the item is put back and
    /// the method returns false.
    /// </summary>
    private bool AppendRoute(Subscription s, object privatePeer,
        List<ZDO> toSync, ref int added, ref int inspections, int burst)
    {
      int selected = s.Needed.Count;
      for (int n = 0; n < selected && added < burst && inspections > 0; n++)
      {
        inspections--;
        ZDOID id = s.Needed.Dequeue(); s.NeededIds.Remove(id);
        // A refused repair goes back onto the queue, and NeededIds keeps it from being queued
        // twice.
        if (!Offer(s, privatePeer, ZDOMan.instance.GetZDO(id), toSync, ref added, true))
        { if (s.NeededIds.Add(id)) s.Needed.Enqueue(id); return false; }
      }
      float now = Time.unscaledTime;
      bool nativeBacklog = s.NativeQueued >= 512;
      int liveGoal = Math.Min(burst, added + 8);
      int liveCount = s.Live.Count > 0 && s.Scans.PollLive(now, s.Foreground, nativeBacklog)
          ? Math.Min(64, s.Live.Count) : 0;
      for (int n = 0; n < liveCount && added < liveGoal && inspections > 0; n++)
      {
        inspections--;
        if (s.LiveCursor >= s.Live.Count) s.LiveCursor = 0;
        if (!Offer(s, privatePeer, s.Live[s.LiveCursor++], toSync, ref added, false)) return false;
      }
      selected = s.Retry.Count;
      for (int n = 0; n < selected && added < burst && inspections > 0; n++)
      {
        inspections--;
        var id = s.Retry.Dequeue();
        if (!Offer(s, privatePeer, id, toSync, ref added)) { s.Retry.Enqueue(id); return false; }
      }
      int window = s.Scans.Grant(now, s.Objects.Count, inspections,
          s.Foreground, s.Preparing, nativeBacklog);
      int walked = 0;
      int startedAdded = added;
      bool reached = true;
      while (walked < window && added < burst && inspections > 0)
      {
        inspections--;
        if (s.Cursor >= s.Objects.Count)
          s.Cursor = 0;
        ZDO z = s.Objects[s.Cursor++];
        // Stepping the cursor back means the refused object is tried first on the next pass.
        if (!Offer(s, privatePeer, z, toSync, ref added)) { s.Cursor--; reached = false; break; }
        walked++;
      }
      s.Scans.Observe(now, walked, added - startedAdded,
          s.Foreground, s.Preparing, nativeBacklog);
      return reached;
    }
    /// <summary>
    /// Returns true when the object was added or skipped for good reason, and false only when a
    /// budget refused it. Skipped objects are those that are null, outside the region, not members,
    /// not the registered instance, already listed, or, outside repair, ones native sending does
    /// not want.
    /// </summary>
    private bool Offer(Subscription s, object peer, ZDO z, List<ZDO> toSync, ref int added, bool repair = false)
    {
      if (z == null || !InRegion(z, s.Center) || !s.Members.Contains(z.m_uid) ||
          ZDOMan.instance.GetZDO(z.m_uid) != z || syncMembers.Contains(z.m_uid) || (!repair && !shouldSend(peer, z)))
        return true;
      // A repair for an object the peer already has is skipped when a delivery with the same
      // revisions is still in flight.
      if (repair && !shouldSend(peer, z) && s.Deliveries.InFlight(z.m_uid,
          z.DataRevision, z.OwnerRevision, Time.unscaledTime))
      { s.RepairInFlight++; return true; }
      if (!s.Budget.Take(Time.unscaledTime)) { s.PeerRateLimited++; return false; }
      // A server-budget refusal refunds the peer unit just taken, so the two budgets stay in step.
      if (!serverBudget.Take(Time.unscaledTime)) { s.Budget.Refund(1); s.ServerRateLimited++; return false; }
      // For a repair the peer supposedly already has, removing the id from the native sent map
      // makes native sending serialize it again.
      if (repair && !shouldSend(peer, z))
      {
        ((System.Collections.IDictionary)Api.Sent.GetValue(peer)).Remove(z.m_uid);
        s.RepairResent++;
      }
      if (s.FirstOfferedAt < 0f) s.FirstOfferedAt = Time.unscaledTime;
      toSync.Add(z); s.Offered.Add(z); syncMembers.Add(z.m_uid);
      if (s.Foreground && s.Preparing) foregroundOffered.Add(z);
      added++;
      return true;
    }
    /// <summary>
    /// AppendSync calls this at its start, so the previous batch is settled against native state
    /// before a new one is chosen.
    /// </summary>
    internal void AfterSend(object privatePeer)
    {
      if (stopped || ZNet.instance == null || !ZNet.instance.IsServer())
        return;
      var peer = (ZNetPeer)Api.Peer.GetValue(privatePeer);
      if (peer == null || !subscriptions.TryGetValue(peer.m_uid, out PeerStreams group))
        return;
      foreach (Subscription s in group.Routes.Values)
        AfterRouteSend(s, privatePeer, peer);
    }
    /// <summary>
    /// Settles the last batch for each offered object. One that vanished is refunded. One that
    /// native sending still wants was not serialized, so it is refunded and queued for retry, with
    /// the queue capped at 256. The rest count as sent and go into delivery history. Diagnostics
    /// are written every 5 s, and the counters then reset.
    /// </summary>
    private void AfterRouteSend(Subscription s, object privatePeer, ZNetPeer peer)
    {
      if (s.Offered.Count == 0 && Time.unscaledTime < s.NextDiagnostics) return;
      int refunded = 0;
      foreach (ZDO z in s.Offered)
      {
        if (z == null || ZDOMan.instance.GetZDO(z.m_uid) != z)
          refunded++;
        else if (shouldSend(privatePeer, z))
        {
          refunded++;
          if (s.Retry.Count < 256)
            s.Retry.Enqueue(z);
          s.Retried++;
        }
        else
        {
          if (s.FirstSentAt < 0f) s.FirstSentAt = Time.unscaledTime;
          s.Sent++;
          s.Deliveries.Sent(z.m_uid, z.DataRevision, z.OwnerRevision, Time.unscaledTime);
        }
      }
      s.Budget.Refund(refunded);
      serverBudget.Refund(refunded);
      s.Offered.Clear();
      if (Time.unscaledTime < s.NextDiagnostics)
        return;
      s.NextDiagnostics = Time.unscaledTime + 5f;
      PortalDiagnostics.Event("server_stream", "peer=" + peer.m_uid + " epoch=" + s.Epoch
        + " target=" + s.Target + " foreground=" + s.Foreground
        + " area_objects=" + s.AreaCount + " manifest_objects=" + s.Manifest.Count
        + " complete_area=" + s.FullArea
        + " sent_since_report=" + s.Sent + " deferred_since_report=" + s.Retried
        + " native_queued=" + s.NativeQueued + " retry_queue=" + s.Retry.Count
        + " max_native_queued=" + s.MaxNativeQueued
        + " peer_rate_limited=" + s.PeerRateLimited + " server_rate_limited=" + s.ServerRateLimited
        + " first_offered_s=" + (s.FirstOfferedAt < 0f ? -1f : s.FirstOfferedAt - s.StartedAt).ToString("F3")
        + " first_serialized_s=" + (s.FirstSentAt < 0f ? -1f : s.FirstSentAt - s.StartedAt).ToString("F3")
        + " socket_queue_bytes=" + (peer.m_socket?.GetSendQueueSize() ?? 0) + " preparing=" + s.Preparing
        + " expanded_packets=" + s.ExpandedPackets
        + " repair_requested=" + s.RepairRequested + " repair_pending=" + s.Needed.Count
        + " repair_delivery_resets=" + s.RepairResent
        + " deleted_repair_refreshes=" + s.DeletedRepairRefreshes
        + " repair_already_in_flight=" + s.RepairInFlight
        + " repair_retry_s=1 recent_delivery_entries=" + s.Deliveries.Count
        + " records_inspected=" + s.Inspected + " quiet_passes_skipped=" + s.Skipped
        + " static_sweep_quiet=" + s.Scans.Quiet + " shared_scan_cap=" + 1024);
      s.Skipped = s.Inspected = s.DeletedRepairRefreshes = s.RepairInFlight =
        s.RepairResent = s.RepairRequested = s.ExpandedPackets = s.Retried = s.Sent = s.ServerRateLimited = s.PeerRateLimited = s.MaxNativeQueued = 0;
    }
    /// <summary>
    /// A 3x3 block of sectors around the center. For example, with center (10, 5), sector (11, 4)
    /// is inside and (12, 5) is outside.
    /// </summary>
    private static bool InRegion(ZDO z, Vector2s center)
    {
      Vector2s sector = z.GetSector();
      return Math.Abs(sector.x - center.x) <= 1 && Math.Abs(sector.y - center.y) <= 1;
    }
    internal void Stop()
    {
      // Setting stopped first makes every handler and pump return at once.
      stopped = true;
      ResetLogin();
      subscriptions.Clear();
      foregroundOffered.Clear();
      promotedRecords.Clear();
      ResetOwners(); PortalAssetWarmup.Reset();
    }
    internal void EnableOwners()
    {
      if (stopped || ServerId() == 0) return;
      // Logs only when the extension first becomes available or the server changes.
      if (!ownersSupported || ownerServer != ServerId())
        PortalDiagnostics.Event("owner_delta_available", "protocol=8 optional_extension=1 exact_baseline_required=true native_fallback_retained=true");
      ownersSupported = true;
      ownerServer = ServerId();
    }
    /// <summary>
    /// Keeps the cursor for the same ticket and portal pair, so a repeated call resumes. A new
    /// route starts over. Candidates are cleared even when the call is then rejected, so a stale
    /// route is never queried. At most 16384 candidates are kept.
    /// </summary>
    internal void QueueOwnerRepair(int ticket, ZDO source, ZDO target, List<PortalRecord> candidates)
    {
      bool sameRoute = ownerTicket == ticket && ownerSource == source && ownerTarget == target;
      ownerCandidates.Clear();
      if (!sameRoute) ownerCursor = 0;
      ownerTicket = ticket; ownerSource = source; ownerTarget = target;
      if (!ownersSupported || ticket <= 0 || source == null || target == null || candidates == null) return;
      int count = Math.Min(16384, candidates.Count);
      for (int i = 0; i < count; i++) ownerCandidates.Add(candidates[i]);
      if (ownerCursor >= count) ownerCursor = 0;
    }
    /// <summary>
    /// True only on a client whose registration is current, whose server matches ownerServer, whose
    /// streaming client confirms the route, and whose source and target are still the registered
    /// instances and linked mutually.
    /// </summary>
    private bool CurrentOwnerRoute(int ticket, ZDO source, ZDO target)
    {
      var client = Plugin.Instance?.Client;
      return !stopped && ownersSupported && registered == ZRoutedRpc.instance && ZNet.instance != null
        && !ZNet.instance.IsServer() && client != null
        && client.OwnerRouteCurrent(ticket, source, target)
        && source != null && target != null && ZDOMan.instance != null
        && ZDOMan.instance.GetZDO(source.m_uid) == source && ZDOMan.instance.GetZDO(target.m_uid) == target
        && ServerId() != 0 && ServerId() == ownerServer
        && Destination(source) == target;
    }
    /// <summary>
    /// An id already in a query in flight or a queued delivery is not asked about again.
    /// </summary>
    private bool OwnerPending(ZDOID id)
    {
      foreach (OwnerFlight f in ownerFlights.Values) if (f.Witnesses.ContainsKey(id)) return true;
      foreach (OwnerDelivery d in ownerDeliveries) if (d.Flight.Witnesses.ContainsKey(id)) return true;
      return false;
    }
    /// <summary>
    /// Client side. Flights older than 2 s, or whose route is no longer current, are dropped.
    /// Queued deliveries are then applied. A new query goes out at most every 0.05 s, with fewer
    /// than 2 flights in flight and at most 256 values queued, and only while more than 0.1 ms of
    /// preparation time remains. That time is charged to the client. Both roles report totals every
    /// 5 s.
    /// </summary>
    private void PumpOwners()
    {
      if (stopped || registered == null || ZNet.instance == null) return;
      try
      {
        if (!ZNet.instance.IsServer())
        {
          if (ownerCursor < ownerCandidates.Count || ownerFlights.Count > 0 || ownerDeliveries.Count > 0)
          {
            expiredOwnerFlights.Clear();
            foreach (KeyValuePair<int, OwnerFlight> flight in ownerFlights)
              if (Time.unscaledTime - flight.Value.Started > 2f
                  || !CurrentOwnerRoute(flight.Value.Ticket, flight.Value.Source, flight.Value.Target))
                expiredOwnerFlights.Add(flight.Key);
            foreach (int expired in expiredOwnerFlights)
            {
              OwnerFlight flight = ownerFlights[expired];
              if (!CurrentOwnerRoute(flight.Ticket, flight.Source, flight.Target)) ownerRouteCancelled++; else ownerTimedOut++;
              ownerFlights.Remove(expired); ownerExpired++;
            }
            ApplyOwnerDeliveries();
            if (Time.unscaledTime >= nextOwnerQuery && ownerFlights.Count < 2
                && ownerQueued <= 256
                && ownerCursor < ownerCandidates.Count
                && ownerSequence < int.MaxValue && CurrentOwnerRoute(ownerTicket, ownerSource, ownerTarget))
            {
              var client = Plugin.Instance?.Client;
              if (client != null && StreamingController.Active && client.RemainingPreparation > 0.1)
              {
                long ownerBegin = Stopwatch.GetTimestamp();
                try { SendOwnerQuery(); } finally { client.SpendPreparation((Stopwatch.GetTimestamp()-ownerBegin)*1000.0/Stopwatch.Frequency); }
              }
            }
          }
        }
        if (Time.unscaledTime >= nextOwnerReport)
        {
          nextOwnerReport = Time.unscaledTime + 5f;
          if (ownerSent + ownerApplied + ownerRejected + ownerRequested + ownerExpired + ownerBackpressure + ownerReplies + ownerRequestLimited + ownerRecordLimited > 0)
            PortalDiagnostics.Event("owner_delta_sync", "requested=" + ownerRequested + " sent=" + ownerSent +
              " applied=" + ownerApplied + " rejected_baseline=" + ownerRejected + " queued=" + ownerQueued +
              " apply_cpu_ms=" + ownerApplyMs.ToString("F3") + " expired_or_switched=" + ownerExpired +
              " timed_out=" + ownerTimedOut + " route_cancelled=" + ownerRouteCancelled +
              " replies=" + ownerReplies + " empty_replies=" + ownerEmptyReplies +
              " mean_reply_ms=" + (ownerReplies > 0 ? ownerReplyMs/ownerReplies : 0).ToString("F2") +
              " max_reply_ms=" + ownerMaxReplyMs.ToString("F2") + " socket_backpressure=" + ownerBackpressure +
              " reply_queue_ceiling_bytes=" + 16384 + " request_rate_limited=" + ownerRequestLimited +
              " record_rate_limited=" + ownerRecordLimited +
              " request_rate_cap=25 request_burst=2 peer_rate_cap=4096 server_rate_cap=8192" +
              " native_fallback_retained=true readiness_unchanged=true");
          ownerSent = ownerApplied = ownerRejected = ownerRequested = ownerExpired = ownerBackpressure = 0;
          ownerApplyMs = 0d; ownerReplies = ownerEmptyReplies = ownerTimedOut =
            ownerRouteCancelled = ownerRequestLimited = ownerRecordLimited = 0;
          ownerReplyMs = ownerMaxReplyMs = 0d;
        }
      }
      catch (Exception e) { OwnerWarning(e); }
    }
    /// <summary>
    /// Scans up to 512 candidates and collects up to 256 witnesses. A witness must exist with the
    /// same prefab, a data revision no older than the manifest record, and an owner revision behind
    /// it. With no witnesses nothing is sent, but the cursor has still advanced and the next query
    /// is still delayed.
    /// </summary>
    private void SendOwnerQuery()
    {
      var flight = new OwnerFlight { Ticket = ownerTicket, Sequence = ++ownerSequence,
        Started = Time.unscaledTime, Source = ownerSource, Target = ownerTarget,
        SourceId = ownerSource.m_uid, TargetId = ownerTarget.m_uid };
      int scanned = 0;
      while (ownerCursor < ownerCandidates.Count && flight.Witnesses.Count < 256 && scanned++ < 512)
      {
        PortalRecord r = ownerCandidates[ownerCursor++];
        ZDO z = ZDOMan.instance.GetZDO(r.Id);
        if (z == null || z.GetPrefab() != r.Prefab || z.DataRevision < r.DataRevision ||
            z.OwnerRevision >= r.OwnerRevision || OwnerPending(z.m_uid)) continue;
        flight.Witnesses[z.m_uid] = new OwnerWitness(z);
      }
      nextOwnerQuery = Time.unscaledTime + 0.05f;
      if (flight.Witnesses.Count == 0) return;
      var pkg = new ZPackage();
      // Layout: extension marker, nonce, sequence, ticket, source, target, count, then id, data
      // revision and owner revision for each witness.
      pkg.Write(OwnerExtension); pkg.Write(ownerNonce); pkg.Write(flight.Sequence); pkg.Write(flight.Ticket);
      pkg.Write(flight.SourceId); pkg.Write(flight.TargetId); pkg.Write(flight.Witnesses.Count);
      foreach (OwnerWitness w in flight.Witnesses.Values) { pkg.Write(w.Id); pkg.Write(w.Revision); pkg.Write(w.Owner); }
      ownerFlights.Add(flight.Sequence, flight); ownerRequested += flight.Witnesses.Count;
      registered.InvokeRoutedRPC(ServerId(), OwnerQueryRpc, pkg);
    }
    /// <summary>
    /// Server side. The query must match a live route of the sender, with a mutual link and a valid
    /// distance. When OwnershipBaseline.CanQueueReply fails, an empty reply is sent. At 131072
    /// queued bytes or more, no reply is sent. Claims must be unique and fully consume the package
    /// before a request unit is charged. Each answered record takes a peer unit, then a server
    /// unit. A server refusal refunds the peer unit.
    /// </summary>
    private void ReceiveOwnerQuery(long sender, ZPackage pkg)
    {
      if (stopped || registered == null || ZNet.instance == null || !ZNet.instance.IsServer()
          || pkg.Size() > 8192) return;
      try
      {
        if (pkg.ReadInt() != OwnerExtension) return;
        long nonce = pkg.ReadLong(); int sequence = pkg.ReadInt(), ticket = pkg.ReadInt();
        ZDOID source = pkg.ReadZDOID(), target = pkg.ReadZDOID();
        int count = pkg.ReadInt();
        if (sequence <= 0 || count < 1 || count > 256 ||
            !subscriptions.TryGetValue(sender, out PeerStreams group) || !group.Routes.TryGetValue(source, out Subscription s) ||
            s.Epoch != ticket || s.Target != target || Time.unscaledTime > s.Expires) return;
        ZNetPeer peer = ZNet.instance.GetPeer(sender); ZDO portal = ZDOMan.instance.GetZDO(source);
        if (peer == null || !peer.IsReady() || peer.m_socket == null || portal == null ||
            Destination(portal) == null || Destination(portal).m_uid != target ||
            !Rules.ValidDistance((peer.GetRefPos() - portal.GetPosition()).sqrMagnitude, 64f)) return;
        int pressure = peer.m_socket.GetSendQueueSize();
        bool backpressure = !OwnershipBaseline.CanQueueReply(pressure, count);
        if (backpressure) ownerBackpressure++;
        if (pressure >= 131072) return;
        var claims = new OwnerValue[count];
        var claimed = new HashSet<ZDOID>();
        for (int i = 0; i < count; i++)
        {
          ZDOID id = pkg.ReadZDOID(); uint data = pkg.ReadUInt(); ushort owner = pkg.ReadUShort();
          if (id == ZDOID.None || !claimed.Add(id)) return;
          claims[i] = new OwnerValue(id, data, owner, 0L);
        }
        if (pkg.GetPos() != pkg.Size()) return;
        if (!group.OwnerRequests.Take(Time.unscaledTime))
        { ownerRequestLimited++; return; }
        var values = new List<OwnerValue>(count);
        foreach (OwnerValue claim in claims)
        {
          if (backpressure) break;
          ZDO z = ZDOMan.instance.GetZDO(claim.Id);
          if (z == null || !s.Members.Contains(claim.Id) || !InRegion(z, s.Center)
              || !OwnershipBaseline.CanReply(z.DataRevision, z.OwnerRevision,
                claim.Data, claim.Revision)) continue;
          if (!group.OwnerBudget.Take(Time.unscaledTime))
          { ownerRecordLimited++; break; }
          if (!ownerServerBudget.Take(Time.unscaledTime))
          { group.OwnerBudget.Refund(1); ownerRecordLimited++; break; }
          values.Add(new OwnerValue(z.m_uid, z.DataRevision, z.OwnerRevision, z.GetOwner()));
        }
        var o = new ZPackage();
        o.Write(OwnerExtension); o.Write(nonce); o.Write(sequence); o.Write(ticket);
        o.Write(source); o.Write(target); o.Write(values.Count);
        // Each reply value carries id, data revision, owner revision and the owner itself, and
        // echoes the client's nonce, sequence and ticket.
        foreach (OwnerValue value in values) { o.Write(value.Id); o.Write(value.Data); o.Write(value.Revision); o.Write(value.Owner); }
        ownerSent += values.Count; registered.InvokeRoutedRPC(sender, OwnerReplyRpc, o);
      }
      catch (Exception e) { OwnerWarning(e); }
    }
    /// <summary>
    /// Client side. The nonce must equal the current one, so replies to queries sent before a reset
    /// are dropped. Each returned id must be unique and witnessed, with the same data revision and
    /// a strictly higher owner revision. Any violation discards the reply. At most 512 values may
    /// be queued in total.
    /// </summary>
    private void ReceiveOwnerReply(long sender, ZPackage pkg)
    {
      if (stopped || ZNet.instance == null || ZNet.instance.IsServer() || sender != ServerId()
          || pkg.Size() > 8192) return;
      try
      {
        if (pkg.ReadInt() != OwnerExtension || pkg.ReadLong() != ownerNonce) return;
        int sequence = pkg.ReadInt(), ticket = pkg.ReadInt();
        ZDOID source = pkg.ReadZDOID(), target = pkg.ReadZDOID();
        int count = pkg.ReadInt();
        if (!ownerFlights.TryGetValue(sequence, out OwnerFlight flight) || flight.Ticket != ticket
            || flight.SourceId != source || flight.TargetId != target || count < 0 || count > 256
            || ownerQueued + count > 512) return;
        var values = new OwnerValue[count];
        var returned = new HashSet<ZDOID>();
        for (int i = 0; i < count; i++)
        {
          ZDOID id = pkg.ReadZDOID(); uint data = pkg.ReadUInt(); ushort owner = pkg.ReadUShort();
          long current = pkg.ReadLong();
          if (!returned.Add(id) || !flight.Witnesses.TryGetValue(id, out OwnerWitness witness)
              || witness.Revision != data || owner <= witness.Owner) return;
          values[i] = new OwnerValue(id, data, owner, current);
        }
        if (pkg.GetPos() != pkg.Size()) return;
        double latency = Math.Max(0.0, (Time.unscaledTime - flight.Started) * 1000.0);
        ownerReplies++; if (count == 0) ownerEmptyReplies++; ownerReplyMs += latency;
        ownerMaxReplyMs = Math.Max(ownerMaxReplyMs, latency);
        ownerFlights.Remove(sequence);
        // Latency is recorded and the flight removed before the route check. A reply for a route
        // that has since changed is counted but not applied.
        if (count > 0 && CurrentOwnerRoute(ticket, flight.Source, flight.Target))
        { ownerDeliveries.Enqueue(new OwnerDelivery { Flight = flight, Values = values }); ownerQueued += count; }
      }
      catch (Exception e) { OwnerWarning(e); }
    }
    /// <summary>
    /// Applies queued owner values within a time budget of 0.35 ms or the remaining preparation
    /// time, whichever is smaller, and at most 256 values per call. A delivery whose route changed,
    /// or whose flight is older than 2 s, is dropped whole, and its unconsumed values come off
    /// ownerQueued. A value is applied only to the same ZDO instance that was witnessed, with
    /// matching id and prefab, when OwnershipBaseline.CanApply approves.
    /// </summary>
    private void ApplyOwnerDeliveries()
    {
      if (ownerDeliveries.Count == 0) return;
      var client = Plugin.Instance?.Client;
      if (client == null || !StreamingController.Active) return;
      long begin = Stopwatch.GetTimestamp(); double maximum = Math.Min(0.35, client.RemainingPreparation);
      try
      {
        int count = 0;
        while (ownerDeliveries.Count > 0 && count++ < 256
            && (Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency < maximum)
        {
          OwnerDelivery d = ownerDeliveries.Peek(); OwnerFlight f = d.Flight;
          if (!CurrentOwnerRoute(f.Ticket, f.Source, f.Target)
              || Time.unscaledTime - f.Started > 2f)
          { ownerQueued -= d.Values.Length - d.Cursor; ownerDeliveries.Dequeue(); continue; }
          OwnerValue value = d.Values[d.Cursor++]; ownerQueued--;
          OwnerWitness witness = f.Witnesses[value.Id]; ZDO z = ZDOMan.instance.GetZDO(value.Id);
          if (z != null && OwnershipBaseline.CanApply(
              z == witness.Data && z.m_uid == value.Id && z.GetPrefab() == witness.Prefab,
              witness.Revision, z.DataRevision, z.OwnerRevision, value.Data, value.Revision))
          { z.SetOwnerInternal(value.Owner); z.OwnerRevision = value.Revision; ownerApplied++; }
          else ownerRejected++;
          if (d.Cursor == d.Values.Length) ownerDeliveries.Dequeue();
        }
      }
      finally
      {
        double spent = (Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency;
        ownerApplyMs += spent; client.SpendPreparation(spent);
      }
    }
    private void OwnerWarning(Exception e)
    {
      // Warnings are throttled to one every 5 s.
      if (Time.unscaledTime < nextOwnerWarning) return;
      nextOwnerWarning = Time.unscaledTime + 5f;
      Plugin.Log.LogWarning("Compact ownership sync retained native fallback: " + e.GetType().Name);
    }
    private void ResetOwners()
    { ownerCandidates.Clear(); ownerFlights.Clear(); ownerDeliveries.Clear(); expiredOwnerFlights.Clear();
      ownerSource = ownerTarget = null; ownerCursor = ownerTicket = ownerQueued = 0;
      // A fresh nonce invalidates every reply to earlier queries.
      ownersSupported = false; ownerServer = 0; ownerNonce = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
      ownerServerBudget = new SendBudget(8192d, 512);
      nextOwnerQuery = nextOwnerReport = nextOwnerWarning = 0f;
      ownerSent = ownerApplied = ownerRejected = ownerRequested = ownerExpired = ownerBackpressure = 0; ownerApplyMs = 0d;
      ownerReplies = ownerEmptyReplies = ownerTimedOut = ownerRouteCancelled = ownerRequestLimited =
        ownerRecordLimited = 0; ownerReplyMs = ownerMaxReplyMs = 0d; }
    internal const int OwnerExtension = 0x49504F31;
    private const string OwnerQueryRpc = "EasyInstaPort_v8_OwnerQuery1";
    private const string OwnerReplyRpc = "EasyInstaPort_v8_OwnerReply1";
    private long ownerServer;
    private bool ownersSupported;
    private int ownerCursor, ownerTicket, ownerSequence, ownerQueued;
    private int ownerSent, ownerApplied, ownerRejected, ownerRequested, ownerExpired, ownerBackpressure;
    private ZDO ownerSource, ownerTarget;
    private float nextOwnerQuery, nextOwnerReport, nextOwnerWarning;
    private double ownerApplyMs, ownerReplyMs, ownerMaxReplyMs;
    private int ownerReplies, ownerEmptyReplies, ownerTimedOut, ownerRouteCancelled, ownerRequestLimited, ownerRecordLimited;
    private readonly List<PortalRecord> ownerCandidates = new List<PortalRecord>();
    private readonly Dictionary<int, OwnerFlight> ownerFlights = new Dictionary<int, OwnerFlight>();
    private readonly Queue<OwnerDelivery> ownerDeliveries = new Queue<OwnerDelivery>();
    private readonly List<int> expiredOwnerFlights = new List<int>();
    private SendBudget ownerServerBudget = new SendBudget(8192d, 512);
    /// <summary>
    /// 64 random bits taken from a new GUID's bytes. ReceiveOwnerReply compares every reply against
    /// it.
    /// </summary>
    private long ownerNonce = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
    private static readonly Func<object, ZDOID, int> sentOwner = OwnerWatermark();
    /// <summary>
    /// Compiles a reader for the native peer's sent map. It returns the entry's m_ownerRevision
    /// widened to int, or -1 when the id is absent. It returns null if that field is missing, is
    /// not a ushort, or any reflection step throws, and callers then fall back.
    /// </summary>
    private static Func<object, ZDOID, int> OwnerWatermark()
    {
      try
      {
        Type dictionary = Api.Sent.FieldType, pair = dictionary.GetGenericArguments()[1];
        FieldInfo revision = pair.GetField("m_ownerRevision", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (revision == null || revision.FieldType != typeof(ushort)) return null;
        var peerParameter = Expression.Parameter(typeof(object)); var id = Expression.Parameter(typeof(ZDOID));
        var row = Expression.Variable(pair);
        var found = Expression.Call(Expression.Field(Expression.Convert(peerParameter, Api.PeerType), Api.Sent), dictionary.GetMethod("TryGetValue"), id, row);
        return Expression.Lambda<Func<object, ZDOID, int>>(Expression.Block(new[] { row },
          Expression.Condition(found, Expression.Convert(Expression.Field(row, revision), typeof(int)), Expression.Constant(-1))), peerParameter, id).Compile();
      }
      catch { return null; }
    }
    /// <summary>
    /// The local state of an object at query time. Data keeps the instance so that apply can
    /// confirm it is the same object.
    /// </summary>
    private readonly struct OwnerWitness
    {
      internal readonly ZDO Data; internal readonly ZDOID Id;
      internal readonly uint Revision; internal readonly ushort Owner;
      internal readonly int Prefab;
      internal OwnerWitness(ZDO z)
      { Data = z; Id = z.m_uid; Revision = z.DataRevision; Owner = z.OwnerRevision; Prefab = z.GetPrefab(); }
    }
    /// <summary>
    /// Used both for client claims, where Owner is 0, and for server answers, where Owner holds the
    /// real owner.
    /// </summary>
    private readonly struct OwnerValue
    {
      internal readonly ZDOID Id; internal readonly uint Data;
      internal readonly ushort Revision; internal readonly long Owner;
      internal OwnerValue(ZDOID id, uint data, ushort revision, long owner)
      { Id = id; Data = data; Revision = revision; Owner = owner; }
    }
    /// <summary>
    /// One owner query in flight, keyed by Sequence, with a witness snapshot for each id asked
    /// about.
    /// </summary>
    private sealed class OwnerFlight
    {
      internal int Ticket, Sequence; internal float Started;
      internal ZDO Source, Target; internal ZDOID SourceId, TargetId;
      internal readonly Dictionary<ZDOID, OwnerWitness> Witnesses = new Dictionary<ZDOID, OwnerWitness>();
    }
    /// <summary>
    /// Values are applied one at a time, and Cursor lets a delivery span several frames.
    /// </summary>
    private sealed class OwnerDelivery
    {
      internal OwnerFlight Flight; internal OwnerValue[] Values; internal int Cursor;
    }
    /// <summary>
    /// Per-peer state. Its budgets and delivery history are shared by every route of that peer.
    /// </summary>
    private sealed class PeerStreams
    {
      internal float NextAdmission;
      internal int Cursor;
      internal readonly Dictionary<ZDOID, Subscription> Routes = new Dictionary<ZDOID, Subscription>();
      internal readonly SendBudget Budget = new SendBudget(1000d, 128);
      internal readonly RecentDelivery<ZDOID> Deliveries = new RecentDelivery<ZDOID>();
      internal readonly SendBudget OwnerBudget = new SendBudget(4096d, 256);
      internal readonly SendBudget OwnerRequests = new SendBudget(25d, 2);
    }

    private sealed class Subscription
    {
      public long Peer;
      public int Epoch;
      public ZDOID Source;
      public ZDOID Target;
      public float Expires;
      public float NextManifest;
      public float NextRefresh;
      public float NextDiagnostics;
      /// <summary>
      /// The number of manifest records already sent. When it equals the manifest count, the
      /// manifest is fully delivered.
      /// </summary>
      public int ManifestOffset;
      public int Cursor;
      public int LiveCursor;
      public int Generation;
      public int Limit;
      public int AreaCount;
      public int Sent;
      public int Retried;
      public int NativeQueued;
      public bool Preparing = true;
      /// <summary>
      /// -1 until the first offer or send, which the diagnostics report as -1.
      /// </summary>
      public float FirstOfferedAt = -1f;
      public float FirstSentAt = -1f;
      public SendBudget Budget;
      public RecentDelivery<ZDOID> Deliveries;
      public readonly NetworkScanCadence Scans = new NetworkScanCadence();
      public bool Foreground;
      public int Skipped;
      public Vector2s Center;
      public bool FullArea;
      public float NextRepair;
      public int ExpandedPackets, RepairRequested, RepairResent, RepairInFlight,
        DeletedRepairRefreshes, Inspected, PeerRateLimited, ServerRateLimited,
        MaxNativeQueued;
      public float StartedAt;
      /// <summary>
      /// Needed and NeededIds are kept in step: the queue holds the order and the set prevents
      /// duplicates.
      /// </summary>
      public readonly Queue<ZDOID> Needed = new Queue<ZDOID>();
      public readonly HashSet<ZDOID> NeededIds = new HashSet<ZDOID>();
      public readonly HashSet<ZDOID> Members = new HashSet<ZDOID>();
      public readonly Dictionary<ZDOID, ZDO.ObjectType> Types = new Dictionary<ZDOID, ZDO.ObjectType>();
      public readonly Dictionary<ZDOID, PortalRecord> Baselines = new Dictionary<ZDOID, PortalRecord>();
      /// <summary>
      /// Objects is the ordered, truncated member list walked by Cursor. Live holds its prioritized
      /// subset. Offered is the current unsettled batch.
      /// </summary>
      public readonly List<ZDO> Objects = new List<ZDO>();
      public readonly List<ZDO> Live = new List<ZDO>();
      public readonly List<ZDO> Offered = new List<ZDO>();
      public readonly Queue<ZDO> Retry = new Queue<ZDO>();
      public readonly List<PortalRecord> Manifest = new List<PortalRecord>();
    }
  }
}
