/*
 * Paces and measures the game's native scene-object creation for a short window after a portal
 * arrival, and also decides whether a portal may be used and what shape its opening has. Api binds
 * private game members by reflection once, and Verify throws if the streaming members it checks
 * did not resolve. PortalAccess repeats the portal teleport gates and shows a rate-limited denial
 * message. PortalAperture fits each portal prefab's opening with raycasts spread over many frames,
 * and keeps one shared result per prefab hash. PortalArrival holds static arrival state that Begin
 * opens for 20 seconds; the patches below feed it batch, creation and grass timings, and the
 * transpiler routes the native loop counts through SortedLimit and DistantLimit. Tick reports once
 * per second, clears the counters and closes the window when it expires.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace InstaPort
{
  // Valheim keeps its prototype streaming APIs private.
  internal static class Api
  {
    /// <summary>
    /// HasZoneRoot reads this field as a non-generic IDictionary, so the key and value types are
    /// not needed here.
    /// </summary>
    static readonly FieldInfo zoneRoots = AccessTools.Field(typeof(ZoneSystem), "m_zones");
    internal static readonly Func<ZoneSystem, Vector2s, bool> Poke = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"));
    internal static readonly Func<ZoneSystem, Vector2s, bool> Generated = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated"));
    internal static readonly Func<ZNetScene, ZDO, GameObject> Create = AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(AccessTools.Method(typeof(ZNetScene), "CreateObject"));
    internal static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    internal static readonly AccessTools.FieldRef<Player, Vector3> Target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
    internal static readonly AccessTools.FieldRef<Player, float> Timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
    /// <summary>
    /// The peer type is private and nested, so it cannot appear in a typed delegate signature.
    /// These members stay as plain reflection handles.
    /// </summary>
    internal static readonly Type PeerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
    internal static readonly FieldInfo Peer = AccessTools.Field(PeerType, "m_peer");
    internal static readonly MethodInfo ShouldSend = AccessTools.Method(PeerType, "ShouldSend");
    internal static readonly FieldInfo Sent = AccessTools.Field(PeerType, "m_zdos");
    /// <summary>
    /// Returns true when the zone dictionary already holds an entry for the sector. Verify confirms
    /// beforehand that the field exists and is a dictionary.
    /// </summary>
    internal static bool HasZoneRoot(ZoneSystem system, Vector2s sector) {
      return ((System.Collections.IDictionary)zoneRoots.GetValue(system)).Contains(sector);
    }

    /// <summary>
    /// Throws MissingMemberException when one of the listed members is missing or a dictionary
    /// field has an unexpected type. Call it before any streaming feature relies on these bindings.
    /// </summary>
    internal static void Verify() {
      if(Poke == null || Create == null || Peer == null || ShouldSend == null ||
         Sent == null || !typeof(System.Collections.IDictionary).IsAssignableFrom(Sent.FieldType) ||
         zoneRoots == null || !typeof(System.Collections.IDictionary).IsAssignableFrom(zoneRoots.FieldType)) {
        throw new MissingMemberException("Required Valheim 1.0.16 streaming API not found.");
      }
    }
  }

  internal static class PortalAccess
  {
    /// <summary>
    /// A single static gate is shared by every portal, so its throttling state spans portals until
    /// ResetNotice clears it.
    /// </summary>
    static readonly InstaPort.Core.PortalNoticeGate notice = new InstaPort.Core.PortalNoticeGate();

    internal static void ResetNotice() => notice.Reset();

    /// <summary>
    /// Returns true only when the local, living, non-teleporting player stands at a supported and
    /// linked portal that Allowed refuses for a reason with a message token. In every other case it
    /// returns false and the caller continues normally. A refusal still returns true when the gate
    /// suppresses a repeated message.
    /// </summary>
    internal static bool DenyWithMessage(TeleportWorld portal, Player player, string origin) {
      if(Plugin.Instance?.Running != true || portal == null || player == null ||
         player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting()) return false;
      ZDO z = portal.GetComponent<ZNetView>()?.GetZDO();
      string reason;
      // Supported is tested before z is used, since z comes from null-conditional calls. A reason
      // without a token fails the pattern match, so the portal is not denied here.
      if(!PortalNetwork.Supported(z) || z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None ||
         Allowed(portal, player, out reason) || InstaPort.Core.PortalNoticeGate.Token(reason) is not string token) return false;
      // Take admits the message according to the time, the portal instance and the reason.
      // Repeated triggers at the same portal therefore do not flood the screen or the diagnostics.
      if(notice.Take(Time.unscaledTime, portal.GetInstanceID(), reason)) {
        player.Message(MessageHud.MessageType.Center, token);
        PortalDiagnostics.Event("portal_denied", "reason=" + reason + " origin=" + origin + " allow_all_items=" + portal.m_allowAllItems);
      }
      return true;
    }

    // Vanilla TeleportWorldTrigger.Teleport applies exactly these global and
    // Player.IsTeleportable gates. Duplicate rather than mutate or suppress state.
    internal static bool Allowed(TeleportWorld portal, Player player, out string reason) {
      // This default reason is what callers see when the portal, the player or the zone system is
      // null.
      reason = "portal_unavailable";
      if(portal == null || player == null || ZoneSystem.instance == null) return false;
      if(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorldPortals)) {
        reason = "world_portals_disabled";
        return false;
      }
      float timer;
      // Blocks when the PortalNoBossRestriction key is set and either a boss event is running or
      // the BossPortalTimer key holds a positive value.
      if(ZoneSystem.instance.GetGlobalKey(GlobalKeys.PortalNoBossRestriction) &&
         ((RandEventSystem.instance != null && RandEventSystem.instance.GetBossEvent() != null) ||
          (ZoneSystem.instance.GetGlobalKey(GlobalKeys.BossPortalTimer, out timer) && timer > 0f))) {
        reason = "world_boss_restriction";
        return false;
      }
      // The portal's own allow-all-items flag is passed through, so which items block travel
      // depends on the portal type.
      if(!player.IsTeleportable(portal.m_allowAllItems)) {
        reason = "items_not_teleportable";
        return false;
      }
      reason = "allowed";
      return true;
    }
  }

  internal sealed class Aperture
  {
    /// <summary>
    /// Set to "frame_colliders" after a successful fit, or to "manual_fallback:" followed by the
    /// failure reason when the fit fails.
    /// </summary>
    internal string Fit = "manual";
    internal Vector3 Center;
    internal Vector2 Fan;    // coverage seed relative to Center
    internal float Width, Height; // half sizes of the opening
    internal Vector2[] Outline; // relative to Center; computed once per prefab
    /// <summary>
    /// Incremented only on a successful fit, so holders of this shared object can detect that
    /// Outline and the sizes changed.
    /// </summary>
    internal int Revision;
  }

  internal static class PortalAperture
  {
    /// <summary>
    /// Sets both the number of outline vertices and the number of directions the sampler explores.
    /// </summary>
    const int Sides = 64;
    /// <summary>
    /// Keyed by prefab hash. All portals of one prefab share a single job, and its Aperture is
    /// updated in place when the fit finishes.
    /// </summary>
    static readonly Dictionary<int, FitJob> cache = new Dictionary<int, FitJob>();
    static readonly Stopwatch clock = new Stopwatch();

    /// <summary>
    /// One incremental fit. The constructor writes a manual ellipse right away, so Result is usable
    /// before the fit finishes, and Query advances the sampler until Finish records the outcome.
    /// </summary>
    sealed class FitJob
    {
      internal readonly TeleportWorld Portal;
      internal readonly Aperture Result;
      internal bool Done;
      internal double Cpu;
      readonly Collider[] colliders;
      readonly Bounds bounds;
      readonly InstaPort.Core.OpeningSampler sampler;
      readonly Func<float,float,bool> query;

      internal FitJob(TeleportWorld portal, ZDO z) {
        Portal = portal;
        // The stone settings apply only to the portal_stone prefab hash. Every other prefab uses
        // the wood settings.
        bool stone = z.GetPrefab()==StringExtensionMethods.GetStableHashCode("portal_stone");
        Result = new Aperture {
          Width = stone ? Plugin.StoneWidth.Value : Plugin.WoodWidth.Value,
          Height = stone ? Plugin.StoneHeight.Value : Plugin.WoodHeight.Value,
          Center = new Vector3(0f, stone ? Plugin.StoneCenter.Value : Plugin.WoodCenter.Value, 0.04f)
        };
        Result.Outline = new Vector2[Sides];
        // Builds the manual ellipse. For example, with Width 1 and Height 1.5, vertex 16 sits at
        // angle π/2, which gives (0, 1.5).
        for(int i=0;i<Sides;i++) {
          float angle=i*Mathf.PI*2f/Sides;
          Result.Outline[i]=new Vector2(Mathf.Cos(angle)*Result.Width,Mathf.Sin(angle)*Result.Height);
        }
        // When auto-fit is off or there is no model, the job is complete with the manual aperture.
        // Sampler and query stay unset.
        if(!Plugin.AutoFit.Value || portal==null || portal.m_model==null) { Done=true; return; }
        Renderer r=portal.m_model;
        var local=r.localBounds;
        // Maps the renderer's local box into portal space. The box starts as a zero-size box at
        // the mapped center and grows to take in the eight mapped corners.
        var mapped=new Bounds(portal.transform.InverseTransformPoint(r.transform.TransformPoint(local.center)),Vector3.zero);
        for(int i=0;i<8;i++) {
          // The low three bits of i pick the sign of each axis. For example, i=5 gives (+1, -1,
          // +1).
          Vector3 corner=local.center+Vector3.Scale(local.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
          mapped.Encapsulate(portal.transform.InverseTransformPoint(r.transform.TransformPoint(corner)));
        }
        bounds=mapped;
        var list=new List<Collider>();
        // Keeps only solid, active colliders of this portal. Barrier colliders and colliders owned
        // by a nested TeleportWorld are excluded so they do not count as frame.
        foreach(Collider c in portal.GetComponentsInChildren<Collider>(true)) {
          if(c.enabled && c.gameObject.activeInHierarchy && !c.isTrigger &&
             c.GetComponent<PortalBarrier>()==null && c.GetComponentInParent<TeleportWorld>()==portal) list.Add(c);
        }
        colliders=list.ToArray();
        Vector2 seed=new Vector2(mapped.center.x,mapped.center.y);
        // The target object is used as the seed only when it lies within 35% of the half-width and
        // 40% of the half-height from the box center. With extents.x of 2, that allows up to 0.7
        // sideways.
        if(portal.m_target_found!=null) {
          Vector3 t=portal.transform.InverseTransformPoint(portal.m_target_found.transform.position);
          if(Mathf.Abs(t.x-mapped.center.x)<mapped.extents.x*0.35f &&
             Mathf.Abs(t.y-mapped.center.y)<mapped.extents.y*0.4f) seed=new Vector2(t.x,t.y);
        }
        // Center moves to the seed even when the checks below end in failure.
        Result.Center=new Vector3(seed.x,seed.y,mapped.center.z);
        // A frame needs colliders and a box between 1 and 12 units on both x and y. Otherwise the
        // fit stops with the sampler unset, and Finish only reads the sampler on success.
        if(colliders.Length==0 || mapped.size.x<1f || mapped.size.y<1f || mapped.size.x>12f || mapped.size.y>12f) {
          Finish(false,"no_usable_frame_colliders");
          return;
        }
        sampler=new InstaPort.Core.OpeningSampler(mapped.min.x,mapped.min.y,mapped.max.x,mapped.max.y,seed.x,seed.y,Sides);
        query=Solid;
      }

      // Cast a ray backwards from 0.5m in front of the model bounds against the frame colliders.
      bool Solid(float x,float y) {
        // The ray starts 0.5 in front of the box and runs for its depth plus 1, scaled to world
        // units, so it crosses the whole frame and ends 0.5 behind it.
        var ray=new Ray(Portal.transform.TransformPoint(new Vector3(x,y,bounds.max.z+0.5f)),-Portal.transform.forward);
        float distance=(bounds.size.z+1f)*Mathf.Abs(Portal.transform.lossyScale.z);
        // A point counts as solid when any remaining enabled frame collider is hit. Colliders
        // destroyed since construction are skipped.
        foreach(Collider c in colliders) if(c!=null && c.enabled && c.Raycast(ray,out RaycastHit unused,distance)) return true;
        return false;
      }

      // If the portal is unloaded before the fit completes, the manual aperture remains.
      internal void Query() {
        // Unity's equality treats a destroyed portal as null, so the fit stops here and keeps the
        // manual sizes.
        if(Portal==null) { Finish(false,"portal_unloaded"); return; }
        sampler.Step(query);
        if(sampler.Done) Finish(sampler.Success,sampler.Failure);
      }

      /// <summary>
      /// Sets Done in every case. On failure the manual sizes stay and only Fit records the reason.
      /// </summary>
      void Finish(bool success,string failure) {
        Done=true;
        if(success) {
          // Takes the bounding box of the 64 sampled points. For example, an x range of -1 to 1.2
          // gives a center x of 0.1 and a Width of 1.1.
          var min=new Vector2(sampler.X[0],sampler.Y[0]);
          var max=min;
          for(int i=1;i<Sides;i++) {
            var p=new Vector2(sampler.X[i],sampler.Y[i]);
            min=Vector2.Min(min,p);
            max=Vector2.Max(max,p);
          }
          var center=(min+max)*0.5f;
          Result.Center=new Vector3(center.x,center.y,bounds.center.z);
          Result.Width=(max.x-min.x)*0.5f;
          Result.Height=(max.y-min.y)*0.5f;
          // Fan and Outline are stored relative to the new center, matching the Aperture field
          // conventions.
          Result.Fan=new Vector2(sampler.SeedX,sampler.SeedY)-center;
          for(int i=0;i<Sides;i++) Result.Outline[i]=new Vector2(sampler.X[i],sampler.Y[i])-center;
          Result.Fit="frame_colliders";
          Result.Revision++;
        } else Result.Fit="manual_fallback:"+failure;
        PortalDiagnostics.Event("aperture_fit","prefab="+(Portal==null?"unloaded":Portal.name)+" method="+Result.Fit+
          " center="+Result.Center.ToString("F3")+" half_size="+Result.Width.ToString("F3")+","+Result.Height.ToString("F3")+
          " colliders="+(colliders==null?0:colliders.Length)+" rays="+(sampler==null?0:sampler.Queries)+" cpu_total_ms="+Cpu.ToString("F2"));
      }
    }

    /// <summary>
    /// Reuses the cached job unless none exists or an unfinished job has lost its portal. In that
    /// case a fresh job with this portal restarts the fit. Finished jobs are kept even after their
    /// portal unloads.
    /// </summary>
    internal static Aperture Get(TeleportWorld portal,ZDO z) {
      int prefab=z.GetPrefab();
      FitJob job;
      if(!cache.TryGetValue(prefab,out job) || (!job.Done && job.Portal==null)) {
        job=new FitJob(portal,z);
        cache[prefab]=job;
      }
      return job.Result;
    }

    /// <summary>
    /// Time-slices the fit. Each call runs at most 96 queries or about 0.4 ms, whichever comes
    /// first, and adds the measured time to the job's Cpu total.
    /// </summary>
    internal static void Step(TeleportWorld portal,ZDO z) {
      if(portal==null || z==null) return;
      Get(portal,z);
      // Get has just ensured an entry exists for this prefab hash, so the indexer cannot miss.
      FitJob job=cache[z.GetPrefab()];
      if(job.Done) return;
      clock.Restart();
      int rays=0;
      while(!job.Done && rays++<96 && clock.Elapsed.TotalMilliseconds<0.4) job.Query();
      clock.Stop();
      job.Cpu+=clock.Elapsed.TotalMilliseconds;
    }

    internal static void Reset() => cache.Clear();
  }

  internal static class PortalArrival
  {
    /// <summary>
    /// Records observed construction candidates against created objects during the arrival window.
    /// Begin and Reset clear it.
    /// </summary>
    static InstaPort.Core.ArrivalBacklog construction=new InstaPort.Core.ArrivalBacklog();
    /// <summary>
    /// until is the end of the arrival window and stays 0 when idle. lastNativeCreation stamps the
    /// latest successful native creation.
    /// </summary>
    static float until,nextReport,lastNativeCreation;
    static InstaPort.Core.ArrivalWorkBudget budget=>StreamingController.Budget.Native;
    static Vector3 arrivalPosition;
    static int destructionReports,nativeDepth,nativeSampleFrame=-1,nativeSamples;
    static double nativeMaximumMs;
    internal static bool Available=true;
    /// <summary>
    /// Stays true for 0.35 s after the last native creation while arrival or world streaming is
    /// active.
    /// </summary>
    internal static bool LocalStreamingBusy=>(Active||WorldStreaming.Active) &&
      Time.unscaledTime-lastNativeCreation<0.35f;
    internal static int MissingNativeObjects=>construction.Missing;
    internal static double NativeBacklogAge=>construction.ObservationAge(Time.unscaledTime);

    static int created,batches,nearRecords,distantRecords,grassBatches,grassDeferred;
    static double createMs,batchMs,maxCreateMs,grassMs;
    static string slowestPrefab="none";

    /// <summary>
    /// Only observations made inside an active arrival window feed the backlog.
    /// </summary>
    internal static void ObserveConstruction(int candidates,int created) {
      if(Active) construction.Observe(Time.unscaledTime,candidates,created);
    }

    internal static bool WithinNativeBatch=>nativeDepth>0;
    /// <summary>
    /// Falls back to 24 when there is no client or no batch has started this frame. Otherwise the
    /// admission logic gets this frame's sample count and slowest creation time.
    /// </summary>
    internal static int NativeCountLimit {
      get {
        var client=Plugin.Instance?.Client;
        return client==null || nativeSampleFrame!=Time.frameCount ? 24:
          InstaPort.Core.NativeBatchAdmission.CreationLimit(nativeSamples,nativeMaximumMs,client.DisplayFrameMs,
            client.Budget.BaselineMs,Plugin.MinimumFps.Value,StreamingController.Transit);
      }
    }
    internal static double PreviousCreationMs(int frame)=>budget.PreviousMs(frame);
    /// <summary>
    /// Calls Begin with the current frame number before reading the amount spent.
    /// </summary>
    internal static double CurrentCreationMs { get { budget.Begin(Time.frameCount); return budget.SpentMs; } }

    /// <summary>
    /// Converts timestamp ticks to milliseconds. For example, 25,000 ticks at a frequency of
    /// 10,000,000 gives 2.5 ms.
    /// </summary>
    static double Milliseconds(long start) =>
      (Stopwatch.GetTimestamp()-start)*1000.0/Stopwatch.Frequency;

    internal static bool Active=>Available && (Plugin.Instance?.Running??false) && Plugin.SmoothArrival.Value &&
      Player.m_localPlayer!=null && !Player.m_localPlayer.IsTeleporting() && Time.unscaledTime<until;
    internal static bool Pacing=>Active || (Available && WorldStreaming.NativePacing);

    /// <summary>
    /// Opens a 20-second window and schedules the first report one second later. The arrival
    /// position anchors the 12-unit radius used by TraceDestruction.
    /// </summary>
    internal static void Begin() {
      ArrivalSafety.Track(Player.m_localPlayer.transform.position);
      lastNativeCreation=Time.unscaledTime;
      until=Time.unscaledTime+20f; nextReport=Time.unscaledTime+1f;
      construction.Reset();
      arrivalPosition=Player.m_localPlayer==null ? Vector3.positiveInfinity :
        Player.m_localPlayer.transform.position;
      destructionReports=0;
      created=batches=grassBatches=grassDeferred=0;
      createMs=batchMs=maxCreateMs=grassMs=0;
      slowestPrefab="none";
      PortalDiagnostics.Event("arrival_budget","seconds=20 soft_ms=2 base_creates_per_frame=24 measured_cheap_cap=100 native_count_retained=true available="+Available);
    }

    /// <summary>
    /// Never yields outside pacing. Otherwise it starts the frame's budget and defers to the
    /// streaming controller.
    /// </summary>
    internal static bool ShouldYield() {
      if(!Pacing) return false;
      budget.Begin(Time.frameCount);
      return StreamingController.NativeShouldYield();
    }

    /// <summary>
    /// Yielding returns 0 so the loop creates nothing. Otherwise the native count is clamped to
    /// NativeCountLimit while pacing, and then passed through WorldStreaming.NativeLimit.
    /// </summary>
    public static int SortedLimit(int native) => !ShouldYield() ? WorldStreaming.NativeLimit(Pacing ? Math.Min(native,NativeCountLimit) : native) : 0;
    /// <summary>
    /// Values here are one lower than the sorted limit because this loop branches on less-or-equal.
    /// For integers, a &lt;= n-1 means the same as a &lt; n, and -1 stands where the sorted helper
    /// gives 0.
    /// </summary>
    public static int DistantLimit(int native) => !ShouldYield() ? (Pacing ? Math.Min(native,NativeCountLimit-1) : native) : -1;

    /// <summary>
    /// Returns 0 outside pacing, which makes EndBatch do nothing. nativeDepth counts nested
    /// batches, and the per-frame samples reset on the first batch of each frame.
    /// </summary>
    internal static long StartBatch(List<ZDO> near,List<ZDO> distant) {
      if(!Pacing) return 0;
      budget.Begin(Time.frameCount);
      nativeDepth++;
      StreamingController.BeginNativeBatch();
      if(nativeSampleFrame!=Time.frameCount) { nativeSampleFrame=Time.frameCount; nativeSamples=0; nativeMaximumMs=0; }
      nearRecords=near.Count; distantRecords=distant.Count; batches++; return Stopwatch.GetTimestamp();
    }
    internal static void EndBatch(long start) {
      if(start==0) return;
      batchMs+=Milliseconds(start); nativeDepth=Math.Max(0,nativeDepth-1);
      StreamingController.EndNativeBatch();
    }
    /// <summary>
    /// Creation is timed only inside a paced batch. A result of 0 tells EndCreate to ignore the
    /// call.
    /// </summary>
    internal static long StartCreate() => nativeDepth>0 ? Stopwatch.GetTimestamp() : 0;
    /// <summary>
    /// A failed creation sets the frame's slowest time to infinity, and that value feeds into
    /// NativeCountLimit.
    /// </summary>
    internal static void EndCreate(long start,GameObject result,ZDO zdo) {
      if(start==0) return;
      double ms=Milliseconds(start);
      bool success=result!=null;
      budget.Spend(ms,success);
      createMs+=ms;
      if(success) {
        nativeSamples++;
        nativeMaximumMs=Math.Max(nativeMaximumMs,ms);
      } else nativeMaximumMs=double.PositiveInfinity;
      if(ms>maxCreateMs) { maxCreateMs=ms; slowestPrefab=ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.name??"unknown"; }
      if(success) {
        created++; lastNativeCreation=Time.unscaledTime;
        StreamingController.NativeCreated();
      }
    }
    /// <summary>
    /// During arrival, a requested full clutter rebuild is cleared through the ref argument, so the
    /// original method receives false. The deferral is counted.
    /// </summary>
    internal static long StartGrass(ref bool rebuildAll) {
      if(!Active) return 0;
      if(rebuildAll) { rebuildAll=false; grassDeferred++; }
      grassBatches++; return Stopwatch.GetTimestamp();
    }
    internal static void EndGrass(long start) { if(start!=0) grassMs+=Milliseconds(start); }
    /// <summary>
    /// Reports once per second while a window is open, then zeroes the per-report counters. When
    /// the window has expired, until drops to 0 and reporting stops.
    /// </summary>
    internal static void Tick() {
      if(until<=0 || Time.unscaledTime<nextReport) return;
      nextReport=Time.unscaledTime+1;
      PortalDiagnostics.Event("arrival_scene_work","created="+created+" batches="+batches+" create_cpu_ms="+createMs.ToString("F2")+
        " max_create_ms="+maxCreateMs.ToString("F2")+" slowest_prefab="+slowestPrefab+" batch_cpu_ms="+batchMs.ToString("F2")+
        " native_near_records="+nearRecords+" native_distant_records="+distantRecords+" native_missing_after_batch="+construction.Missing+
        " backlog_age_s="+NativeBacklogAge.ToString("F2")+" arrival_priority_enabled=false grass_batches="+grassBatches+
        " grass_cpu_ms="+grassMs.ToString("F2")+" grass_full_rebuilds_spread="+grassDeferred+
        " frame_ms="+(Time.unscaledDeltaTime*1000).ToString("F2"));
      created=batches=grassBatches=grassDeferred=0; createMs=batchMs=maxCreateMs=grassMs=0; slowestPrefab="none";
      if(Time.unscaledTime>=until) until=0;
    }

    /// <summary>
    /// Clears the window and per-frame sampling without emitting a report.
    /// </summary>
    internal static void Reset() {
      until=0f; nativeDepth=0; nativeSampleFrame=-1; nativeSamples=0; nativeMaximumMs=0;
      construction.Reset();
      ArrivalSafety.Reset();
    }

    /// <summary>
    /// Logs at most 8 piece destructions per arrival, and only while timings are on, inside the
    /// window and within 12 units of the arrival point (144 is 12 squared).
    /// </summary>
    internal static void TraceDestruction(WearNTear piece,HitData hit,ZNetView view,float support,bool supportWear) {
      if(!Plugin.Timings.Value || until<=0 || Time.unscaledTime>=until || piece==null ||
         (piece.transform.position-arrivalPosition).sqrMagnitude>144f || destructionReports>=8) return;
      destructionReports++;
      PortalDiagnostics.Event("arrival_piece_destroy","prefab="+piece.gameObject.name+
        " seconds_since_arrival="+(20f-(until-Time.unscaledTime)).ToString("F2")+
        " support="+support.ToString("F2")+" support_wear="+supportWear+" hit_present="+(hit!=null)+
        " owner="+(view!=null && view.IsOwner())+" object="+((view==null ? null : view.GetZDO()?.m_uid.ToString()) ?? "none"));
    }
  }

  [HarmonyPatch(typeof(WearNTear),"Destroy",new[]{typeof(HitData),typeof(bool)})]
  internal static class DiagnosePortalBuildingDestruction
  {
    // __0 binds the first argument, HitData, and the triple-underscore parameters bind private
    // fields. Every exception is caught, so diagnostics cannot interrupt the destruction.
    static void Prefix(WearNTear __instance,HitData __0,ZNetView ___m_nview,float ___m_support,bool ___m_noSupportWear) {
      try {
        ArrivalSafety.Trace(__instance,"building",__0);
        PortalArrival.TraceDestruction(__instance,__0,___m_nview,___m_support,___m_noSupportWear);
      } catch(Exception e) {
        Plugin.Trace("Building diagnostic unavailable: "+e.GetType().Name);
      }
    }
  }

  [HarmonyPatch(typeof(ClutterSystem),"GeneratePatches")]
  internal static class PaceArrivalGrass
  {
    /// <summary>
    /// __state carries the start timestamp to the Finalizer. The Finalizer runs even when the
    /// original throws and returns the exception unchanged.
    /// </summary>
    static void Prefix(ref bool rebuildAll,out long __state) { __state=PortalArrival.StartGrass(ref rebuildAll); }
    static Exception Finalizer(long __state,Exception __exception) { PortalArrival.EndGrass(__state); return __exception; }
  }

  [HarmonyPatch(typeof(ZNetScene),"CreateObjects")]
  internal static class MeasureArrivalBatch
  {
    /// <summary>
    /// The same batch hook also passes the near list to login population handling while that is
    /// active.
    /// </summary>
    static void Prefix(List<ZDO> currentNearObjects,List<ZDO> currentDistantObjects,out long __state) {
      __state=PortalArrival.StartBatch(currentNearObjects,currentDistantObjects);
      if(LoginPopulation.Active) Plugin.Instance?.Network?.LoginNear(currentNearObjects);
    }
    static Exception Finalizer(long __state,Exception __exception) { PortalArrival.EndBatch(__state); return __exception; }
  }

  [HarmonyPatch(typeof(ZNetScene),"CreateObject")]
  internal static class MeasureArrivalCreation
  {
    static void Prefix(out long __state) { __state=PortalArrival.StartCreate(); }
    static Exception Finalizer(long __state,GameObject __result,ZDO zdo,Exception __exception) {
      PortalArrival.EndCreate(__state,__result,zdo);
      // Unity's implicit bool excludes null or destroyed results. Login tracking sees only
      // creations that succeeded without an exception.
      if(__exception==null && LoginPopulation.Active && __result) LoginPopulation.SawCreated(zdo);
      return __exception;
    }
  }

  [HarmonyPatch]
  internal static class PaceNativeArrival
  {
    static IEnumerable<MethodBase> TargetMethods() {
      yield return AccessTools.Method(typeof(ZNetScene),"CreateObjectsSorted");
      yield return AccessTools.Method(typeof(ZNetScene),"CreateDistantObjects");
    }
    /// <summary>
    /// Skips the whole original method while pacing asks to yield for this frame.
    /// </summary>
    static bool Prefix() => !PortalArrival.ShouldYield();

    // Clamp the native creation count when the expected IL markers are found;
    // otherwise keep the original loop.
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod) {
      // Looks for argument 3 read by reference and then a local (sorted loop) or argument 2
      // (distant loop) right before the loop's less-than or less-or-equal branch.
      var source=instructions.ToList();
      bool sorted=__originalMethod.Name=="CreateObjectsSorted";
      var countLimits=new List<int>();
      for(int i=2;i<source.Count;i++) {
        if(sorted ? source[i].opcode==OpCodes.Blt || source[i].opcode==OpCodes.Blt_S :
           source[i].opcode==OpCodes.Ble || source[i].opcode==OpCodes.Ble_S)
          if(i>=3 && source[i-3].opcode==OpCodes.Ldarg_3 && source[i-2].opcode==OpCodes.Ldind_I4 &&
             (sorted ? source[i-1].IsLdloc() : source[i-1].opcode==OpCodes.Ldarg_2)) countLimits.Add(i);
      }
      // The sorted method must match exactly once and the distant method exactly twice. Any other
      // count disables pacing, so Active and Pacing report false.
      if(countLimits.Count!=(sorted ? 1 : 2)) {
        PortalArrival.Available=false;
        Plugin.Log.LogWarning("Arrival pacing unavailable: native creation-loop layout changed. Original loop retained.");
        return source;
      }
      MethodInfo helper=AccessTools.Method(typeof(PortalArrival),sorted?nameof(PortalArrival.SortedLimit):nameof(PortalArrival.DistantLimit));
      // Inserts from the last marker back so earlier indices stay valid. Each call goes just
      // before its branch and rewrites the value pushed last.
      for(int i=countLimits.Count-1;i>=0;i--) {
        int marker=countLimits[i];
        var instruction=new CodeInstruction(OpCodes.Call,helper);
        // Labels move from the branch to the inserted call, so jumps that targeted the branch now
        // run the helper first.
        instruction.labels.AddRange(source[marker].labels);
        source[marker].labels.Clear();
        source.Insert(marker,instruction);
      }
      return source;
    }
  }
}
