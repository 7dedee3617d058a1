/*
 * Tracks the transforms of networked scene objects in native arrays so a parallel job can read
 * their positions and turn them into a set of occupied zone sectors. A Harmony postfix on
 * ZNetScene.AddInstance feeds Observe, which queues ZDO/view pairs. Prepare drains that queue into
 * aligned slots, transforms and stamps under a per-frame budget, and Tick revalidates a few slots
 * each call. Collect stamps each live, non-distant entry with the current epoch, runs the job and
 * maps stamped positions to sector keys. All state belongs to one ZNetScene, and after any
 * exception the feature stays disabled, since Clear never resets that flag.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using InstaPort.Core;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Jobs;
namespace InstaPort {
internal static class TerrainOccupancyJobs {
 /// <summary>
 /// Links one tracked ZDO to the view whose transform sits at index Slot in both slots and
 /// transforms; Slot must be updated whenever swap-back removal moves the entry.
 /// </summary>
 sealed class Entry { internal ZDO Data; internal ZNetView View; internal int Slot; }
 /// <summary>
 /// Writes (x,y,z,1) for a slot that is stamped with this call's epoch and has a live transform,
 /// and all zeros otherwise, so w works as a validity flag that Collect checks before using a
 /// position.
 /// </summary>
 struct PositionsJob : IJobParallelForTransform {
  [ReadOnly]public NativeArray<int> Stamps;
  [WriteOnly]public NativeArray<Vector4> Positions;
  public int Epoch;
  public void Execute(int index,TransformAccess transform){if(Stamps[index]==Epoch&&transform.isValid){Vector3 p=transform.position;Positions[index]=new Vector4(p.x,p.y,p.z,1f);}else Positions[index]=default;}
 }
 static readonly Dictionary<ZDO,Entry> entries=new Dictionary<ZDO,Entry>(ReferenceIdentity<ZDO>.Instance);
 static readonly List<Entry> slots=new List<Entry>();
 static readonly List<Entry> active=new List<Entry>();
 /// <summary>
 /// Paired with queued, which mirrors pending's keys so a ZDO is enqueued at most once until
 /// Prepare dequeues it; Queue refuses new items once 65536 are waiting.
 /// </summary>
 static readonly Queue<KeyValuePair<ZDO,ZNetView>> pending=new Queue<KeyValuePair<ZDO,ZNetView>>();
 static TransformAccessArray transforms;
 static NativeArray<int> stamps;
 static NativeArray<Vector4> positions;
 static ZNetScene scene;
 static readonly HashSet<ZDO> queued=new HashSet<ZDO>(ReferenceIdentity<ZDO>.Instance);
 static bool disabled;
 /// <summary>
 /// Raised once per Collect, and a slot counts as current only when its stamp equals it; it starts
 /// at 0 and is raised before use, so freshly zeroed stamps never match.
 /// </summary>
 static int epoch;
 static int cursor;
 static int workFrame=-1;
 static int addedThisFrame;
 static int scans,deferred,prepared;
 static long setupStarted;
 static double cpuMs,maxCpuMs,jobMs,maxJobMs;
 static float nextReport;
 internal enum Result { Deferred,Complete,Unavailable,Suppressed }
 internal static bool Available=>!Application.isBatchMode&&!disabled&&(Plugin.ParallelOccupancy?.Value??false);
 static double Ms(long start)=>(System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency;
 /// <summary>
 /// Compares by reference, so any change of scene, including to null, drops all tracked state
 /// because slots point at the old scene's objects.
 /// </summary>
 static void UseScene(ZNetScene current){if((object)scene==current)return;Clear();scene=current;}
 /// <summary>
 /// Example: stamps of length 1024 and count 1025 give size max(1024, 2048) = 2048. Reallocation
 /// discards the old stamps and positions, which is harmless because Collect restamps after Prepare
 /// and before the job runs.
 /// </summary>
 static void Grow(int count){
  if(!transforms.isCreated)transforms=new TransformAccessArray(1024);
  if(stamps.IsCreated&&stamps.Length>=count)return;
  int size=Math.Max(1024,stamps.IsCreated?stamps.Length*2:1024);while(size<count)size*=2;
  if(stamps.IsCreated)stamps.Dispose();if(positions.IsCreated)positions.Dispose();
  stamps=new NativeArray<int>(size,Allocator.Persistent);positions=new NativeArray<Vector4>(size,Allocator.Persistent);
 }
 static void Queue(ZDO data,ZNetView view){if(data==null||(object)view==null||queued.Count>=65536||!queued.Add(data))return;pending.Enqueue(new KeyValuePair<ZDO,ZNetView>(data,view));}
 internal static void Observe(ZNetScene current,ZDO data,ZNetView view){if(!Available||Plugin.Instance?.Running!=true)return;try{UseScene(current);Queue(data,view);}catch(Exception error){Fail(error);} }
 static void Remove(Entry entry){
  // Swap-back removal moves the last entry into the freed slot in both transforms and slots,
  // keeping their indexes aligned; if the removed entry is last, moved is itself and the list just
  // shrinks. Zeroing the freed index leaves the moved entry unstamped until the next Collect.
  int slot=entry.Slot;int last=slots.Count-1;transforms.RemoveAtSwapBack(slot);
  Entry moved=slots[last];slots[slot]=moved;moved.Slot=slot;slots.RemoveAt(last);entries.Remove(entry.Data);
  if(stamps.IsCreated&&slot<stamps.Length)stamps[slot]=0;
 }
 static void Prepare(){
  // The 128-item and 0.35 ms budget is shared by every Prepare call in a frame, whether from Tick
  // or Collect, and is timed from the first of them.
  if(workFrame!=Time.frameCount){workFrame=Time.frameCount;addedThisFrame=0;setupStarted=System.Diagnostics.Stopwatch.GetTimestamp();}
  while(pending.Count>0&&addedThisFrame<128&&Ms(setupStarted)<0.35){
   KeyValuePair<ZDO,ZNetView> item=pending.Dequeue();queued.Remove(item.Key);addedThisFrame++;
   // Items whose ZDO has left the scene's instance table are dropped; a tracked entry with the
   // same view is kept, and one with a different view is replaced.
   ZNetView current;if(!Api.Instances.Invoke(scene).TryGetValue(item.Key,out current))continue;
   if(entries.TryGetValue(item.Key,out var known)){if((object)known.View==current)continue;Remove(known);}
   // Unity's null check here skips destroyed views that passed the reference comparison above.
   if(current==null)continue;Grow(slots.Count+1);
   Entry entry=new Entry{Data=item.Key,View=current,Slot=slots.Count};
   transforms.Add(current.transform);slots.Add(entry);entries.Add(item.Key,entry);prepared++;
  }
 }
 internal static void Tick(){
  if(!Available){Clear();return;}
  try{
   ZNetScene current=ZNetScene.instance;UseScene(current);if(current==null||Player.m_localPlayer==null||Plugin.Instance?.Running!=true)return;
   // Checks at most 64 entries per tick, round robin through cursor; after a removal cursor stays
   // put because the swapped-in entry now occupies that slot.
   Prepare();int checks=Math.Min(64,slots.Count);
   while(checks-->0&&slots.Count>0){
    if(cursor>=slots.Count)cursor=0;Entry entry=slots[cursor];
    if(!Api.Instances.Invoke(current).TryGetValue(entry.Data,out ZNetView now)||(object)now!=entry.View)Remove(entry);else cursor++;
   }
  }catch(Exception error){Fail(error);}
 }
 internal static Result Collect(ZNetScene current,HashSet<int> occupied){
  if(!Available)return Result.Unavailable;
  long start=System.Diagnostics.Stopwatch.GetTimestamp();JobHandle handle=default;bool running=false;
  try{
   UseScene(current);Prepare();active.Clear();
   // Before wraparound all stamps are zeroed and epoch restarts, so the next value, 1, cannot
   // match a stale stamp.
   if(epoch==int.MaxValue){for(int i=0;i<slots.Count;i++)stamps[i]=0;epoch=0;}
   epoch++;bool complete=true;
   foreach(KeyValuePair<ZDO,ZNetView> pair in Api.Instances.Invoke(current)){
    ZNetView view=pair.Value;
    if((object)view==null||view.m_distant)continue;
    // A view that is untracked, or tracked with another view, is queued and makes the scan
    // Deferred; destroyed views are not queued and don't block completion.
    if(!entries.TryGetValue(pair.Key,out Entry entry)||(object)entry.View!=view){if(view!=null){Queue(pair.Key,view);complete=false;}continue;}
    stamps[entry.Slot]=epoch;active.Add(entry);
   }
   // Returning before occupied.Clear leaves the caller's previous set untouched.
   if(!complete){deferred++;return Result.Deferred;}
   occupied.Clear();if(active.Count==0){scans++;return Result.Complete;}
   long jobStart=System.Diagnostics.Stopwatch.GetTimestamp();
   var job=new PositionsJob{Stamps=stamps,Positions=positions,Epoch=epoch};
   // Scheduled read-only in batches of 128 transforms and waited on at once; running tells the
   // finally block whether a job may still be in flight.
   handle=job.ScheduleReadOnly(transforms,128);running=true;handle.Complete();running=false;
   double elapsed=Ms(jobStart);jobMs+=elapsed;maxJobMs=Math.Max(maxJobMs,elapsed);
   foreach(Entry entry in active){Vector4 p=positions[entry.Slot];if(p.w==0)continue;
    Vector2s sector=ZoneSystem.GetZone(new Vector3(p.x,p.y,p.z));
    // occupied.Add succeeds only for the first entry seen in a sector, so Remember receives one
    // ZDO/view pair per sector, in enumeration order.
    int packed=SectorKey.Pack(sector.x,sector.y);if(occupied.Add(packed))TerrainResidencyLookup.Remember(packed,new KeyValuePair<ZDO,ZNetView>(entry.Data,entry.View));}
   scans++;return Result.Complete;
  }catch(Exception error){Fail(error,false);return Result.Unavailable;}
  finally{
   // A failing Collect calls Fail without clearing, so any job is completed here before Clear
   // disposes the native arrays it reads.
   if(running)handle.Complete();if(disabled)Clear();double ms=Ms(start);cpuMs+=ms;maxCpuMs=Math.Max(maxCpuMs,ms);
   // Every five seconds of unscaled time the counters are logged and reset; handles is the current
   // count of tracked entries.
   if(Time.unscaledTime>=nextReport){nextReport=Time.unscaledTime+5;
    PortalDiagnostics.Event("terrain_occupancy_jobs","scans="+scans+" deferred="+deferred+" handles="+slots.Count+" pending="+pending.Count+" prepared="+prepared+" cpu_ms="+cpuMs.ToString("F2")+" max_ms="+maxCpuMs.ToString("F2")+" job_ms="+jobMs.ToString("F2")+" max_job_ms="+maxJobMs.ToString("F2")+" current_scope_only=true positions_read_only=true available="+Available);
    deferred=scans=prepared=0;jobMs=maxJobMs=cpuMs=maxCpuMs=0;
   }
  }
 }
 /// <summary>
 /// Warns only on the first failure; Available stays false afterwards because Clear leaves disabled
 /// set.
 /// </summary>
 static void Fail(Exception error,bool clear=true){if(!disabled)Plugin.Log.LogWarning("Parallel terrain occupancy unavailable; retaining native-safe lookup: "+error.GetType().Name);disabled=true;if(clear)Clear();}
 internal static void Clear(){if(transforms.isCreated)transforms.Dispose();if(stamps.IsCreated)stamps.Dispose();if(positions.IsCreated)positions.Dispose();transforms=default;stamps=default;positions=default;entries.Clear();slots.Clear();active.Clear();pending.Clear();queued.Clear();scene=null;cursor=epoch=0;workFrame=-1;}
}
[HarmonyPatch(typeof(ZNetScene),"AddInstance")] static class ObserveTerrainOccupancyInstance {
 /// <summary>
 /// Each AddInstance call forwards its ZDO and view, so objects entering the scene are queued
 /// before Collect needs them.
 /// </summary>
 static void Postfix(ZNetScene __instance,ZDO zdo,ZNetView nview){TerrainOccupancyJobs.Observe(__instance,zdo,nview);}
}
}
