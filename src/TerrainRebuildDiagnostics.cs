/*
 * Gathers per-heightmap timing and height-change counts, plus a tally of where terrain requests
 * come from, and emits them as diagnostic events. Begin and End bracket a call on a Heightmap: the
 * outermost Begin snapshots m_heights, and the matching End compares against it to tell whether
 * the call changed anything. Request counts requests per tile and per origin, reading the Kind and
 * Prefab that TerrainRequestOrigin sets while patched terrain methods run. Report emits the
 * slowest tiles and all origins, then zeroes counters. New tiles and origins are recorded only
 * while DetailedTimings.Active is set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace InstaPort {
// Separates CPU cost from visible terrain effect. Heights are sampled only for tiles under observation.
internal static class TerrainRebuildDiagnostics {
 /// <summary>
 /// Depth counts nested Begin calls; Before and Captured hold the snapshot taken at the outermost
 /// one.
 /// </summary>
 sealed class Tile{public float[] Before;public int Depth,Calls,Unchanged,Changed,Unknown,Requests,Loading,Immediate;public double Ms,Max;public bool Captured;}
 sealed class Origin{public string Kind,Prefab;public int Requests;}
 static readonly AccessTools.FieldRef<Heightmap,List<float>> heights=AccessTools.FieldRefAccess<Heightmap,List<float>>("m_heights");
 static readonly Dictionary<Heightmap,Tile> tiles=new Dictionary<Heightmap,Tile>();
 static readonly Dictionary<string,Origin> origins=new Dictionary<string,Origin>();
 static readonly List<KeyValuePair<Heightmap,Tile>> report=new List<KeyValuePair<Heightmap,Tile>>();
 static readonly List<Heightmap> dead=new List<Heightmap>();
 static int omitted;
 static double probeMs;
 /// <summary>
 /// At most 128 tiles are tracked; each refused tile raises omitted, which Report emits under
 /// requests together with refused origins.
 /// </summary>
 static Tile Get(Heightmap map){if(map==null||!DetailedTimings.Active)return null;if(tiles.TryGetValue(map,out Tile t))return t;if(tiles.Count>=128){omitted++;return null;}return tiles[map]=new Tile();}
 /// <summary>
 /// Every Begin clears Captured, so a nested Begin voids the outer snapshot and both the inner and
 /// the outer End count as unknown.
 /// </summary>
 internal static void Begin(Heightmap map){Tile tile=Get(map);if(tile==null)return;long start=System.Diagnostics.Stopwatch.GetTimestamp();try{tile.Depth++;tile.Captured=false;if(tile.Depth!=1)return;
  // Empty lists and lists of more than 66049 values aren't copied, so End counts the call as
  // unknown.
  List<float> current=heights(map);if(current==null||current.Count==0||current.Count>66049)return;
  // The buffer is reused across calls and is reallocated only when the height count changes.
  if(tile.Before==null||tile.Before.Length!=current.Count)tile.Before=new float[current.Count];current.CopyTo(tile.Before);tile.Captured=true;
 }finally{probeMs+=(System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency;}}
 /// <summary>
 /// Looks the tile up without Get, so a bracket already begun still closes if detailed timing is
 /// switched off; an End without a matching Begin is ignored.
 /// </summary>
 internal static void End(Heightmap map,double ms,Exception error){if(map==null||!tiles.TryGetValue(map,out Tile tile)||tile.Depth<=0)return;long start=System.Diagnostics.Stopwatch.GetTimestamp();
  try{tile.Depth--;tile.Calls++;tile.Ms+=ms;tile.Max=Math.Max(tile.Max,ms);if(tile.Depth!=0||!tile.Captured||error!=null){tile.Unknown++;return;}
  // Uses exact float comparison, so any differing value or a changed count marks the call as
  // changed.
  List<float> current=heights(map);bool same=current!=null&&current.Count==tile.Before.Length;if(same)for(int i=0;i<current.Count;i++)if(current[i]!=tile.Before[i]){same=false;break;}
  if(same)tile.Unchanged++;else tile.Changed++;tile.Captured=false;
 }finally{probeMs+=(System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency;}}
 /// <summary>
 /// A delayed value of zero counts as an immediate request.
 /// </summary>
 internal static void Request(Heightmap map,int delayed){Tile tile=Get(map);if(tile==null)return;tile.Requests++;if(LoadingTerrainScope.Active)tile.Loading++;if(delayed==0)tile.Immediate++;
  string kind=TerrainRequestOrigin.Kind??"other",prefab=TerrainRequestOrigin.Prefab??"none",key=kind+":"+prefab;
  // Origins are keyed as kind:prefab and capped at 64; the tile's counters are already raised when
  // an origin is refused.
  if(!origins.TryGetValue(key,out Origin origin)){if(origins.Count>=64){omitted++;return;}origins[key]=origin=new Origin{Kind=kind,Prefab=prefab};}origin.Requests++;
 }
 internal static void Report(){long start=System.Diagnostics.Stopwatch.GetTimestamp();
  report.Clear();dead.Clear();
  // Destroyed heightmaps compare equal to null and are gathered for removal after the loop, since
  // the dictionary can't change while it is enumerated.
  foreach(KeyValuePair<Heightmap,Tile> pair in tiles){if(pair.Key==null)dead.Add(pair.Key);else if(pair.Value.Calls>0||pair.Value.Requests>0)report.Add(pair);}
  // Sorted by total milliseconds, largest first; only the first 12 are emitted, and the rest are
  // reported as omitted tiles.
  report.Sort((a,b)=>b.Value.Ms.CompareTo(a.Value.Ms));
  int count=Math.Min(12,report.Count);
  if(DetailedTimings.Active)for(int i=0;i<count;i++){var item=report[i];Heightmap map=item.Key;Tile tile=item.Value;Vector2s sector=ZoneSystem.GetZone(map.transform.position);
   PortalDiagnostics.Event("terrain_tile","instance="+map.GetInstanceID()+" sector_x="+sector.x+" sector_y="+sector.y+" width="+map.m_width+" scale="+map.m_scale+" distant_lod="+map.IsDistantLod+" calls="+tile.Calls+" total_ms="+tile.Ms.ToString("F2")+" max_ms="+tile.Max.ToString("F2")+" height_unchanged="+tile.Unchanged+" height_changed="+tile.Changed+" height_unknown="+tile.Unknown+" requests="+tile.Requests+" loading_requests="+tile.Loading+" immediate_requests="+tile.Immediate);
  }
  if(DetailedTimings.Active)foreach(Origin origin in origins.Values)PortalDiagnostics.Event("terrain_request_source","kind="+origin.Kind+" prefab="+origin.Prefab.Replace(' ','_')+" requests="+origin.Requests);
  if(DetailedTimings.Active&&(omitted>0||report.Count>count))PortalDiagnostics.Event("terrain_detail_omitted","requests="+omitted+" tiles="+(report.Count-count));
  // Counters are zeroed but tiles stay, keeping their buffers and Depth so a bracket left open
  // across a report still closes; origins are rebuilt from scratch.
  foreach(Tile tile in tiles.Values){tile.Calls=tile.Unchanged=tile.Changed=tile.Unknown=tile.Requests=tile.Loading=tile.Immediate=0;tile.Ms=tile.Max=0;}
  foreach(Heightmap map in dead)tiles.Remove(map);origins.Clear();omitted=0;
  if(DetailedTimings.Active)PortalDiagnostics.Event("terrain_detail_overhead","tracked_tiles="+tiles.Count+" probe_cpu_ms="+probeMs.ToString("F2")+" report_cpu_ms="+((System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency).ToString("F2"));
  probeMs=0;
 }
 internal static void Reset(){tiles.Clear();origins.Clear();report.Clear();dead.Clear();omitted=0;probeMs=0;}
}
// Identifies the source of terrain requests without storing tile heights and without patching Heightmap.
[HarmonyPatch] static class TerrainRequestOrigin {
 internal struct State{internal string Kind,Prefab;internal bool Applied;}
 internal static string Kind,Prefab;
 static IEnumerable<System.Reflection.MethodBase> TargetMethods(){
  yield return AccessTools.Method(typeof(TerrainModifier),"Awake");
  yield return AccessTools.Method(typeof(TerrainModifier),"OnDestroy");
  yield return AccessTools.Method(typeof(TerrainComp),"CheckLoad");
  yield return AccessTools.Method(typeof(TerrainComp),"InternalDoOperation");
 }
 /// <summary>
 /// Saves the previous Kind and Prefab in __state so nested patched calls restore the outer origin;
 /// with detailed timing off nothing is set and Applied stays false.
 /// </summary>
 static void Prefix(Component __instance,System.Reflection.MethodBase __originalMethod,out State __state){__state=new State();if(!DetailedTimings.Active)return;
  __state=new State{Kind=Kind,Prefab=Prefab,Applied=true};
  Kind=__instance is TerrainModifier?(__originalMethod.Name=="Awake"?"TerrainModifier.Awake":"TerrainModifier.OnDestroy"):(__originalMethod.Name=="CheckLoad"?"TerrainComp.CheckLoad":"TerrainComp.InternalDoOperation");
  // A TerrainModifier reports its object name, while every TerrainComp method reports
  // terrain_compiler.
  Prefab=__instance is TerrainModifier?__instance.name:"terrain_compiler";
 }
 /// <summary>
 /// Runs on both normal and exceptional exit, restoring the saved origin and returning the
 /// exception unchanged so it still propagates.
 /// </summary>
 static Exception Finalizer(State __state,Exception __exception){if(__state.Applied){Kind=__state.Kind;Prefab=__state.Prefab;}return __exception;}
}
}
