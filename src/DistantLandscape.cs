/*
 * Holds three client-side features. DistantLandscape enlarges TerrainLod meshes: a prefix on
 * CreateMeshes swaps in a far terrain size and vertex spacing from DrawCellPolicy.Landscape and
 * stores the originals in a lease, and OnDisable or Stop puts them back. DistantTreePacing uses a
 * transpiler on ZNetScene.CreateDistantObjects to report expensive distant trees as already
 * created, so they are skipped for that frame. It admits at most one per frame and feeds each
 * measured creation time back into its cadence. EngineTimings samples profiler recorders on every
 * Tick and logs the totals every five seconds.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using InstaPort.Core;

namespace InstaPort {

static class DistantLandscape {
	/// <summary>
	/// A lease holds the original values and the values set here. Restoring writes the originals
	/// back only while the fields still hold the set values, so later changes made by others are
	/// kept.
	/// </summary>
	struct Lease {internal float Width,Step,SetWidth,SetStep;}
	/// <summary>
	/// Each TerrainLod holds at most one lease. Before skips instances that already have one, so
	/// the far values are never stored as the originals.
	/// </summary>
	static readonly Dictionary<TerrainLod,Lease> leases=new Dictionary<TerrainLod,Lease>(ReferenceIdentity<TerrainLod>.Instance);
	static AccessTools.FieldRef<TerrainLod,float> width,step;
	static Harmony owner;
	internal static void Install() {
		// Headless and null-device runs render no terrain, so nothing is patched.
		if(Application.isBatchMode||SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return;
		try{
			width=AccessTools.FieldRefAccess<TerrainLod,float>("m_terrainSize");
			step=AccessTools.FieldRefAccess<TerrainLod,float>("m_vertexDistance");
			var createMeshes=AccessTools.DeclaredMethod(typeof(TerrainLod),"CreateMeshes",Type.EmptyTypes);
			var onDisable=AccessTools.DeclaredMethod(typeof(TerrainLod),"OnDisable",Type.EmptyTypes);
			// Throwing here sends control to the catch, where Stop removes any patch that was
			// already applied.
			if(createMeshes==null||onDisable==null||width==null||step==null)throw new MissingMemberException();
			owner=new Harmony("com.lorvofen.instaport.horizon");
			owner.Patch(createMeshes,new HarmonyMethod(typeof(DistantLandscape),nameof(Before)));
			owner.Patch(onDisable,postfix:new HarmonyMethod(typeof(DistantLandscape),nameof(After)));
		}catch(Exception e){Stop();Plugin.Log.LogWarning("Native distant terrain retained: "+e.GetType().Name);}
	}
	/// <summary>
	/// Harmony fills the triple-underscore parameters from the private fields of the same names.
	/// </summary>
	static void Before(TerrainLod __instance,int ___m_regionsPerAxis,float ___m_updateStepDistance){
		try{
			if(ZNet.instance==null||ZNet.instance.IsDedicated()||!Plugin.FarBuildings.Value||leases.ContainsKey(__instance))return;
			// Leave the terrain untouched when another far-terrain mod is installed.
			foreach(var mod in BepInEx.Bootstrap.Chainloader.PluginInfos){
				string name=mod.Value.Metadata.Name;
				if(name.IndexOf("FarLands",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("RenderHeim",StringComparison.OrdinalIgnoreCase)>=0)return;
			}
			float originalWidth=width(__instance), originalStep=step(__instance);
			// When the policy declines, the native size and spacing are left as they are. The
			// integer interval is stored in the float spacing field.
			if(!DrawCellPolicy.Landscape(originalWidth,originalStep,___m_regionsPerAxis,___m_updateStepDistance,Plugin.FarBuildingDistance.Value,out int interval,out float farWidth))return;
			leases.Add(__instance,new Lease{Width=originalWidth,Step=originalStep,SetWidth=farWidth,SetStep=interval});
			width(__instance)=farWidth;step(__instance)=interval;
			PortalDiagnostics.Event("distant_landscape","width_m="+farWidth+" old_width_m="+originalWidth+" vertex_spacing_m="+interval+" regions_unchanged=true samples_per_tile_unchanged=true");
		}catch(Exception e){After(__instance);Plugin.Log.LogWarning("Distant horizon: native terrain retained. "+e.GetType().Name);}
	}
	static void After(TerrainLod __instance) {
		if(!leases.TryGetValue(__instance,out var lease))return;
		// The lease is removed before the Unity null check, so entries for destroyed terrains do
		// not pile up.
		leases.Remove(__instance);if(!__instance)return;
		if(Mathf.Approximately(width(__instance),lease.SetWidth))width(__instance)=lease.Width;
		if(Mathf.Approximately(step(__instance),lease.SetStep))step(__instance)=lease.Step;
	}
	internal static void Stop() {
		// The keys are copied first because After removes entries from the dictionary.
		foreach(var value in new List<TerrainLod>(leases.Keys))After(value);
		owner?.UnpatchSelf();owner=null;
	}
}

static class DistantTreePacing {
	static readonly DistantWorkCadence worldCadence=new DistantWorkCadence();
	static readonly DistantTreeAdmission admission=new DistantTreeAdmission();
	/// <summary>
	/// Caches prefab eligibility. Eligible caps it at 256 entries, and any prefab not yet cached
	/// after that is treated as ineligible.
	/// </summary>
	static readonly Dictionary<GameObject,bool> prefabs=new Dictionary<GameObject,bool>();
	internal static bool Available;
	static bool failed;
	static int deferred,admitted,speculationDeferred;
	static int admittedFrame=-1;
	static ZDO admittedData;
	static ZDOID admittedId;
	static double measuredMs;
	static float nextReport;
	/// <summary>
	/// World pacing applies only while streaming is active and the local player is alive, not
	/// teleporting, and not in portal travel.
	/// </summary>
	static bool WorldLane(){
		var player=Player.m_localPlayer;
		return Available&&!failed&&WorldStreaming.Active&&player!=null&&!player.IsDead()&&
			!player.IsTeleporting()&&!Travel.PortalInFlight&&!Travel.PendingPortalCompletion;
	}
	static bool Foreground(){
		var client=Plugin.Instance?.Client;var player=Player.m_localPlayer;
		if(!Available||failed||client==null||player==null||player.IsDead()||client.Source==null)return false;
		bool travelling=player.IsTeleporting()||Travel.PortalInFlight||Travel.PendingPortalCompletion;
		// This is a squared distance, so any threshold compared against it in
		// DistantTreeAdmission.Foreground is squared too.
		float distance=(client.Source.GetPosition()-player.transform.position).sqrMagnitude;
		return DistantTreeAdmission.Foreground(WorldStreaming.Active,client.NeedsDestinationPreparation,
			client.BackgroundPreparation,client.NativeAreaCovered,travelling,distance);
	}
	static bool Eligible(ZDO z){
		// Only distant, expensive, uncreated objects with a valid id are candidates.
		if(z==null||z.m_uid==ZDOID.None||z.Created||!z.Distant||!WorldStreaming.Expensive(z))return false;
		// The ZDO must be the instance registered for its uid, so copies with a stale uid are
		// rejected.
		if(ZNet.instance==null||ZoneSystem.instance==null||ZNetScene.instance==null||ZDOMan.instance==null||ZDOMan.instance.GetZDO(z.m_uid)!=z)return false;
		if(Plugin.Instance?.Client?.StageSelected(z)==true)return false;
		var me=ZNet.instance.GetReferencePosition();var center=ZoneSystem.GetZone(me);var sector=z.GetSector();
		var simulation=ZNet.instance.GetSyncedSimulationDistance();
		int ring=RegionStreamingPolicy.Ring(sector.x,sector.y,center.x,center.y);
		// Ring 0 and rings inside the near simulation distance go to native creation. Outside
		// classic mode, a near ring counts only when ZonesWithinRadius confirms it.
		if(ring==0||ring<=simulation.NearSimulationDistance&&(simulation.IsClassic||ZoneSystem.instance.ZonesWithinRadius(center,sector,simulation.NearSimulationDistance,false)))return false;
		var prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(prefab==null)return false;
		if(prefabs.TryGetValue(prefab,out bool safe))return safe;
		if(prefabs.Count>=256)return false;
		// A prefab is eligible only if it is a tree with no piece, character, item drop,
		// rigidbody, portal, location proxy or heightmap anywhere in its hierarchy, and has
		// exactly one ZNetView.
		safe=prefab.GetComponent<TreeBase>()!=null&&prefab.GetComponentInChildren<Piece>(true)==null&&
			prefab.GetComponentInChildren<Character>(true)==null&&prefab.GetComponentInChildren<ItemDrop>(true)==null&&
			prefab.GetComponentInChildren<Rigidbody>(true)==null&&prefab.GetComponentInChildren<TeleportWorld>(true)==null&&
			prefab.GetComponentInChildren<LocationProxy>(true)==null&&prefab.GetComponentInChildren<Heightmap>(true)==null&&
			prefab.GetComponentsInChildren<ZNetView>(true).Length==1;
		// Any missing script, or any behaviour from outside the game's assembly, makes the prefab
		// ineligible.
		if(safe)foreach(var behavior in prefab.GetComponentsInChildren<MonoBehaviour>(true)){
			if(behavior==null||behavior.GetType().Assembly!=typeof(Player).Assembly){safe=false;break;}
		}
		prefabs.Add(prefab,safe);return safe;
	}
	/// <summary>
	/// This replaces the ZDO.Created read, so returning true makes the loop skip the object this
	/// frame. Returning false lets it be created normally.
	/// </summary>
	internal static bool IsCreatedOrDeferred(ZDO z) {
		if(z.Created)return true;if(!z.Distant||!WorldStreaming.Expensive(z))return false;
		try {
			bool prioritize=Foreground()||BaseJoinPacing.YieldOptional&&WorldLane();
			// Admission fairness state is dropped whenever prioritization stops, so it does not
			// carry over into the next prioritized period.
			if(!prioritize)admission.Reset();
			if(!prioritize&&!WorldLane()){admittedFrame=-1;admittedData=null;worldCadence.Reset();return false;}
			if(!Eligible(z))return false;
			bool defer=prioritize
				? admission.Defer(Time.frameCount,Time.unscaledTime,true)
				: !worldCadence.Due(Time.unscaledTime);
			// Only one candidate may be admitted per frame.
			if(!defer){
				// A second candidate in the same frame is deferred. The admitted object and its
				// uid are recorded so that Created can match its measurement.
				if(admittedFrame==Time.frameCount)defer=true;
				else{admittedFrame=Time.frameCount;admittedData=z;admittedId=z.m_uid;}
			}
			if(defer)deferred++;else admitted++;
			return defer;
		}catch(Exception e){Fail(e);return false;}
	}
	internal static void Created(ZDO data,double milliseconds) {
		// Only the object admitted this frame, with the same uid, is measured. Clearing
		// admittedData stops a second call from counting twice.
		if(admittedFrame!=Time.frameCount||data!=admittedData||data==null||data.m_uid!=admittedId)return;
		admittedData=null;if(!WorldLane())return;
		// Feeds the measured time, the configured work budget and the minimum FPS into the cadence
		// that later decides Due.
		worldCadence.Observe(Time.unscaledTime,milliseconds,Plugin.WorkMs.Value,Plugin.MinimumFps.Value);
		measuredMs+=milliseconds;
	}
	internal static bool DeferSpeculation(ZDO z){
		try{bool defer=Foreground()&&Eligible(z);if(defer)speculationDeferred++;return defer;}
		catch(Exception e){Fail(e);return false;}
	}
	/// <summary>
	/// The failure latches: WorldLane and Foreground then return false, so candidates behave like a
	/// plain Created check until Reset.
	/// </summary>
	static void Fail(Exception e){
		if(failed)return;
		failed=true;
		admission.Reset();
		Plugin.Log.LogWarning("Distant tree prioritization disabled; native creation retained: "+e.GetType().Name);
	}
	internal static void Tick(){
		try {
			if(!Foreground()){
				// Admission state is kept only while login yielding still allows the world lane.
				if(!BaseJoinPacing.YieldOptional||!WorldLane())admission.Reset();
			}
			if(!WorldLane()){admittedFrame=-1;admittedData=null;worldCadence.Reset();}
			// The counters and measured milliseconds are reported at most every 5 s and then
			// zeroed.
			if(Time.unscaledTime<nextReport)return;
			nextReport=Time.unscaledTime+5f;
			if(deferred+admitted+speculationDeferred>0)PortalDiagnostics.Event("distant_tree_priority","deferred_candidate_checks="+deferred+" admitted_candidate_checks="+admitted+" deferred_speculations="+speculationDeferred+" foreground_fairness_interval_s=0.25 world_max_expensive_trees_per_frame=1 world_measured_ms="+measuredMs.ToString("F2")+" world_repayment_s="+worldCadence.Remaining(Time.unscaledTime).ToString("F3")+" login_fairness="+BaseJoinPacing.YieldOptional+" world_max_repayment_s=0.25 foreground_distance_m=16 near_sectors_unchanged=true saved_records_unchanged=true");
			deferred=admitted=speculationDeferred=0;measuredMs=0;
		} catch(Exception e) {Fail(e);}
	}
	internal static void Reset(){admission.Reset();worldCadence.Reset();prefabs.Clear();failed=false;deferred=admitted=speculationDeferred=0;admittedFrame=-1;admittedData=null;measuredMs=0;nextReport=0;}
}

// Replaces the single ZDO.Created check in the distant-object loop so that
// expensive distant candidates can be deferred.
[HarmonyPatch(typeof(ZNetScene),"CreateDistantObjects")]
static class PrioritizePortalOverDistantTrees {
	/// <summary>
	/// The patch is skipped unless the overload taking a list, an int and an int by reference
	/// exists.
	/// </summary>
	static bool Prepare()=>AccessTools.Method(typeof(ZNetScene),"CreateDistantObjects",new[]{typeof(List<ZDO>),typeof(int),typeof(int).MakeByRefType()})!=null;
	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
		var list=instructions.ToList();
		var matches=list.Where(i=>(i.opcode==OpCodes.Call||i.opcode==OpCodes.Callvirt)&&
			i.operand is MethodInfo m&&m.DeclaringType==typeof(ZDO)&&m.Name=="get_Created"&&
			m.ReturnType==typeof(bool)&&m.GetParameters().Length==0).ToArray();
		// Exactly one Created call must exist. Nops after it are skipped to find the instruction
		// that uses its result.
		int at=matches.Length==1?list.IndexOf(matches[0]):-1;int guard=at+1;
		while(at>=0&&guard<list.Count&&list[guard].opcode==OpCodes.Nop)guard++;
		// The next instruction must be a conditional branch on a bool, so a replacement that
		// returns bool leaves the stack unchanged. Otherwise the loop is returned untouched and
		// pacing stays off.
		DistantTreePacing.Available=at>=0&&guard<list.Count&&(
			list[guard].opcode==OpCodes.Brtrue||list[guard].opcode==OpCodes.Brtrue_S||
			list[guard].opcode==OpCodes.Brfalse||list[guard].opcode==OpCodes.Brfalse_S);
		if(!DistantTreePacing.Available){
			Plugin.Log.LogWarning("Distant tree prioritization unavailable: native loop layout changed; original loop retained.");
			return list;
		}
		// The static replacement takes the ZDO that is already on the stack as its argument, so
		// the opcode becomes Call.
		matches[0].opcode=OpCodes.Call;
		matches[0].operand=AccessTools.Method(typeof(DistantTreePacing),nameof(DistantTreePacing.IsCreatedOrDeferred));
		return list;
	}
}

// Keep a small fixed list of profiler recorders and report elapsed time
// totals and render counters every five seconds.
static class EngineTimings {
	/// <summary>
	/// Time marks nanosecond markers, which are reported in milliseconds. Total, Maximum and
	/// Samples cover the current five-second window.
	/// </summary>
	sealed class Entry {
		internal string Name,Unit;
		internal bool Time;
		internal ProfilerRecorder Recorder;
		internal double Total,Maximum;
		internal int Samples;
	}
	static readonly List<Entry> entries=new List<Entry>(16);
	static bool attempted;
	static float next;
	internal static void Tick() {
		if(Plugin.Timings?.Value!=true||Player.m_localPlayer==null){if(entries.Count>0)Reset();return;}
		try {
			// Discovery runs once. The catch sets attempted again after Reset, and with no entries
			// the disabled branch does not call Reset, so a failure is not retried every frame.
			if(!attempted){
				attempted=true;
				var available=new List<ProfilerRecorderHandle>();
				ProfilerRecorderHandle.GetAvailable(available);
				var names=new List<string>();
				foreach(var handle in available){
					var desc=ProfilerRecorderHandle.GetDescription(handle);
					string name=desc.Name;
					bool time=desc.UnitType.ToString()=="TimeNanoseconds"&&Interesting(name);
					if(!time&&!RenderCounter(name))continue;
					// Capacity 1 with samples summed per frame makes LastValue the last frame's
					// total.
					var recorder=new ProfilerRecorder(handle,1,ProfilerRecorderOptions.WrapAroundWhenCapacityReached|ProfilerRecorderOptions.SumAllSamplesInFrame);
					if(!recorder.Valid){recorder.Dispose();continue;}
					recorder.Start();entries.Add(new Entry{Name=name,Recorder=recorder,Time=time,Unit=desc.UnitType.ToString()});
					// At most 32 recorders are kept.
					names.Add(name.Replace(' ','_'));if(entries.Count>=32)break;
				}
				PortalDiagnostics.Event("engine_timing_available","recorders="+entries.Count+" markers="+string.Join(",",names));
			}
			// Nanosecond values are divided by 1,000,000, so 2,500,000 ns adds 2.5 ms. Counters
			// are added unscaled.
			foreach(var listedEntry in entries){if(listedEntry.Recorder.Count==0)continue;double value=listedEntry.Recorder.LastValue/(listedEntry.Time?1000000.0:1);listedEntry.Total+=value;listedEntry.Maximum=Math.Max(listedEntry.Maximum,value);listedEntry.Samples++;}
			if(Time.unscaledTime<next)return;next=Time.unscaledTime+5f;
			foreach(var listedEntry in entries){
				// Counters report the mean over the window: a total of 3000 over 3 samples gives a
				// mean of 1000.0.
				if(listedEntry.Samples>0)PortalDiagnostics.Event(listedEntry.Time?"engine_timing":"render_counter","marker="+listedEntry.Name.Replace(' ','_')+" samples="+listedEntry.Samples+(listedEntry.Time?" total_ms="+listedEntry.Total.ToString("F2")+" max_ms="+listedEntry.Maximum.ToString("F2"):" unit="+listedEntry.Unit+" mean="+(listedEntry.Total/listedEntry.Samples).ToString("F1")+" max="+listedEntry.Maximum.ToString("F0")));
				listedEntry.Total=listedEntry.Maximum=0;listedEntry.Samples=0;
			}
		} catch(Exception e) {Reset();attempted=true;PortalDiagnostics.Event("engine_timing_unavailable","cause="+e.GetType().Name);}
	}
	static bool Interesting(string name)=>name=="Main Thread"||name=="Render Thread"||
		name=="GPU Frame Time"||name=="CPU Main Thread Frame Time"||name=="CPU Render Thread Frame Time"||
		name=="CPU Main Thread Present Wait Time"||name=="CPU Total Frame Time"||
		name.IndexOf("Instantiate",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Integrat",StringComparison.OrdinalIgnoreCase)>=0||
		name.IndexOf("BakeMesh",StringComparison.OrdinalIgnoreCase)>=0||name=="Physics.Simulate"||name=="Physics.Processing"||
		name=="Physics.SyncTransforms"||name=="GC.Collect"||name=="Camera.Render"||name=="Gfx.WaitForPresentOnGfxThread";
	static bool RenderCounter(string name)=>name=="Draw Calls Count"||name=="SetPass Calls Count"||
		name=="Batches Count"||name=="Total Batches Count"||name=="Triangles Count"||name=="Vertices Count"||name=="Shadow Casters Count"||
		name=="Render Textures Count"||name=="Render Textures Bytes"||name=="Texture Memory"||name=="Gfx Used Memory"||
		name=="Gfx Reserved Memory"||name=="Vertex Buffer Upload In Frame Bytes"||name=="Index Buffer Upload In Frame Bytes";
	/// <summary>
	/// Disposing the recorders releases their native buffers, and clearing attempted lets discovery
	/// run again.
	/// </summary>
	internal static void Reset(){foreach(var listedEntry in entries)listedEntry.Recorder.Dispose();entries.Clear();attempted=false;next=0;}
}

}
