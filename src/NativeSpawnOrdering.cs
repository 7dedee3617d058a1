/*
 * Adds Harmony patches to a Unity game client. They swap the one sort in
 * ZNetScene.CreateObjectsSorted for a faster ordering while the native comparer is unpatched and
 * passes a check. They queue a paint plugin's per-piece hook and drain it under a time budget.
 * They keep observed objects unowned, unwritable, undeleted and visible, and they track portals
 * and travel state around TeleportWorld.Teleport. NativeSpawnOrdering.Install and
 * PaintLoadingBridge.Tick/Stop are the entry points, and each feature falls back to native
 * behaviour when checks or calls fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InstaPort {
/// <summary>
/// Swaps the comparison sort of the spawn queue for SpawnQueueOrder, and only while the native
/// comparer is patched by no other Harmony owner.
/// </summary>
static class NativeSpawnOrdering {
  /// <summary>
  /// enabled is set by Edit when exactly one call site was rewritten; fastLayout means ZDOCompare
  /// and CompareFloats are unpatched by others and passed SpawnQueueContract.Known.
  /// </summary>
  static bool fastLayout, enabled;
  static float nextOwnerCheck;
  static long calls, keys;
  static readonly InstaPort.Core.SpawnQueueOrder<ZDO> order = new InstaPort.Core.SpawnQueueOrder<ZDO>();
  static readonly Func<ZDO,int> type = z => (int)z.Type;
  static readonly Func<ZDO,float> distance = z => z.m_tempSortValue;
  static readonly MethodInfo compare = AccessTools.DeclaredMethod(typeof(ZNetScene),"ZDOCompare");
  static readonly MethodInfo floats = AccessTools.DeclaredMethod(typeof(Utils),"CompareFloats");
  static readonly MethodInfo sorted = AccessTools.DeclaredMethod(typeof(ZNetScene),"CreateObjectsSorted");
  static readonly MethodInfo sort = typeof(List<ZDO>).GetMethod("Sort",new[]{typeof(Comparison<ZDO>)});
  /// <summary>
  /// True when the method has Harmony patches and at least one patch owner is not this plugin's id;
  /// an unpatched method counts as not outside.
  /// </summary>
  static bool Outside(MethodInfo m){var p=Harmony.GetPatchInfo(m);return p!=null&&p.Owners.Any(o=>o!="com.lorvofen.instaport");}
  internal static void Install(Harmony h){
    try{
      if(Application.isBatchMode)return;
      if(compare==null||sorted==null||sort==null)return;
      // A missing CompareFloats, a foreign patch on either method, or a failed contract check
      // leaves fastLayout false, so Sort always uses the native comparison.
      fastLayout=floats!=null&&!Outside(compare)&&!Outside(floats)&&Core.SpawnQueueContract.Known(compare,floats);
      h.Patch(sorted,transpiler:new HarmonyMethod(typeof(NativeSpawnOrdering),"Edit"));
      // h.Patch runs Edit, so enabled already holds the transpiler's result when this line is
      // logged.
      Plugin.Log.LogInfo("Large client spawn queues: "+(enabled&&fastLayout?"verified Valheim ordering available":"native ordering retained"));
    }catch(Exception e){enabled=false;Plugin.Log.LogWarning("Native spawn ordering kept unchanged: "+e.Message);}
  }
  static IEnumerable<CodeInstruction> Edit(IEnumerable<CodeInstruction> input){
    var il=input.ToList();
    // Matches ldnull, ldftn ZDOCompare, newobj Comparison<ZDO>, then the Sort call; starting at
    // index 3 keeps il[i-3] in range, and Math.Max avoids a negative count for bodies of under
    // three instructions.
    var targets=Enumerable.Range(3,Math.Max(0,il.Count-3)).Where(i=>il[i].Calls(sort)&&il[i-1].opcode==OpCodes.Newobj&&il[i-1].operand is ConstructorInfo c&&c.DeclaringType==typeof(Comparison<ZDO>)&&il[i-2].opcode==OpCodes.Ldftn&&Equals(il[i-2].operand,compare)&&il[i-3].opcode==OpCodes.Ldnull).ToArray();
    // Zero or several matches leave the IL unchanged and keep enabled false, so only one
    // unambiguous site is ever redirected.
    if(targets.Length==1){
      var call=il[targets[0]];
      // The list and the delegate are already on the stack, which matches the static
      // Sort(List<ZDO>, Comparison<ZDO>) below, so only the opcode and target change.
      call.opcode=OpCodes.Call;
      call.operand=AccessTools.DeclaredMethod(typeof(NativeSpawnOrdering),"Sort");
      enabled=true;
    }else enabled=false;
    return il;
  }
  static void Sort(List<ZDO> list,Comparison<ZDO> native){
    bool used=false;
    // The fast path needs a verified layout, a queue size that Eligible accepts, the config switch
    // on, a non-headless client, and a delegate that still points at ZDOCompare.
    if(enabled&&fastLayout&&Core.SpawnQueueOrder<ZDO>.Eligible(list.Count)&&Plugin.FastSpawnQueue.Value&&!BaseJoinPacing.Headless&&native.Method==compare){
      var now=Time.unscaledTime;
      // Patch owners are checked again at most every 2 s of unscaled time; if a foreign patch
      // appears, fastLayout stays false from then on.
      if(now>=nextOwnerCheck){nextOwnerCheck=now+2f;fastLayout=!Outside(compare)&&!Outside(floats);}
      if(fastLayout&&order.TryOrder(list,type,distance)){calls++;keys+=list.Count;used=true;}
    }
    // Any path not taken above, including TryOrder returning false, sorts with the native
    // comparison, so the list is always ordered.
    if(!used)list.Sort(native);
    LoginPopulation.Sorted(list);
  }
  internal static string Stats=>" large_queue_sorts="+calls+" ordered_records="+keys;
}

static class PaintLoadingBridge {
  /// <summary>
  /// Bound on queued pieces; an enqueue beyond it lets the paint hook run normally.
  /// </summary>
  internal const int Capacity=512;
  static readonly Core.LifecycleQueue<Piece> pending=new Core.LifecycleQueue<Piece>(Capacity,Core.ReferenceIdentity<Piece>.Instance);
  static readonly HashSet<Piece> owned=new HashSet<Piece>(Core.ReferenceIdentity<Piece>.Instance);
  static Harmony harmony;static MethodInfo hook;static Type lifetimeType;static Func<bool> ready;static bool attempted,installed,stopping,errorReported;
  /// <summary>
  /// Set only when the paint plugin exposes its own PendingInArea; then PendingInArea here
  /// delegates to it, and no patches are installed.
  /// </summary>
  static Func<Vector3,bool> nativePending;
  internal const string VerifiedModule="1f4ed95f-fbd1-4132-ad3e-ca2050cf99d2";
  static Action<Piece> track,forget;
  static int saved,processed,cleaned,fallbacks,peak;static double cpu,maxCpu;static float nextReport;
  static double Ms(long start)=>(Stopwatch.GetTimestamp()-start)*1000.0/Stopwatch.Frequency;

  /// <summary>
  /// Runs its body once, because attempted is set first, even when it returns early or throws.
  /// </summary>
  static void Setup(){
    if(attempted)return;attempted=true;
    if(Application.isBatchMode)return;
    if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("valheim.paintyourbuild",out var info)||info.Instance==null)return;
    try{
      var asm=info.Instance.GetType().Assembly;
      var lifecycle=asm.GetType("PaintStreamingLifecycle");
      var api=lifecycle?.GetField("ApiVersion",BindingFlags.Public|BindingFlags.Static);
      var officialPending=lifecycle?.GetMethod("PendingInArea",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(Vector3)},null);
      // API version 1 means the paint plugin handles its own lifecycle, so installed stays false
      // and Tick never drains.
      if(api?.IsLiteral==true&&api.FieldType==typeof(int)&&(int)api.GetRawConstantValue()==1&&officialPending?.ReturnType==typeof(bool)){
        nativePending=(Func<Vector3,bool>)Delegate.CreateDelegate(typeof(Func<Vector3,bool>),officialPending);
        PortalDiagnostics.Event("paint_lifecycle_bridge","enabled=true mode=paint_native api=1 version="+info.Metadata.Version+" helper_detours=false independent_lifecycle=true");
        return;
      }
      if(Plugin.OptimizePaintLifecycle?.Value!=true)return;
      // Patching needs the exact plugin version and module id; any other build is left alone.
      if(info.Metadata.Version!=new System.Version(1,6,11)||asm.ManifestModule.ModuleVersionId.ToString()!=VerifiedModule){
        PortalDiagnostics.Event("paint_lifecycle_bridge","enabled=false reason=unverified_build version="+info.Metadata.Version);
        return;
      }
      var paint=asm.GetType("NaturalPaintPlugin");
      var furniture=asm.GetType("PaintFurnitureStartPatch");
      lifetimeType=asm.GetType("PaintPieceLifetime");
      hook=furniture==null?null:AccessTools.Method(furniture,"Postfix",new[]{typeof(Piece)});
      var track=paint==null?null:AccessTools.Method(paint,"Track",new[]{typeof(Piece)});
      var forget=paint==null?null:AccessTools.Method(paint,"ForgetDestroyedPiece",new[]{typeof(Piece)});
      var readyField=paint==null?null:AccessTools.Field(paint,"Ready");
      var destroy=AccessTools.Method(typeof(Piece),"OnDestroy");
      // Track must be an instance method, because it is bound to info.Instance below, while the
      // hook and ForgetDestroyedPiece must be static; any mismatch leaves everything unpatched.
      if(hook==null||!hook.IsStatic||hook.ReturnType!=typeof(void)||track==null||track.IsStatic||track.ReturnType!=typeof(void)||forget==null||!forget.IsStatic||forget.ReturnType!=typeof(void)||readyField==null||!readyField.IsStatic||readyField.FieldType!=typeof(bool)||destroy==null||lifetimeType==null||!typeof(MonoBehaviour).IsAssignableFrom(lifetimeType))return;
      PaintLoadingBridge.track=(Action<Piece>)Delegate.CreateDelegate(typeof(Action<Piece>),info.Instance,track);
      PaintLoadingBridge.forget=(Action<Piece>)Delegate.CreateDelegate(typeof(Action<Piece>),forget);
      ready=()=>(bool)readyField.GetValue(null);
      harmony=new Harmony("com.lorvofen.instaport.paint_lifecycle");
      harmony.Patch(destroy,prefix:new HarmonyMethod(typeof(PaintLoadingBridge),nameof(Destroyed)));
      harmony.Patch(hook,prefix:new HarmonyMethod(typeof(PaintLoadingBridge),nameof(Enqueue)));
      installed=true;
      PortalDiagnostics.Event("paint_lifecycle_bridge","enabled=true version=1.6.11 verified_module=true capacity="+Capacity+" original_track=true original_cleanup=true per_piece_helper_removed=true");
    }catch(Exception e){harmony?.UnpatchSelf();harmony=null;Warn(e);}
  }
  /// <summary>
  /// A Harmony prefix on the paint hook; returning false skips the hook and defers the piece, and
  /// returning true lets it run as usual.
  /// </summary>
  static bool Enqueue(Piece __0){
    if(!installed||stopping||Plugin.Instance?.Running!=true||Plugin.OptimizePaintLifecycle?.Value!=true||Application.isBatchMode)return true;
    try{
      if(__0==null||!ready())return true;
      // A piece that is already owned is skipped without queuing it twice.
      if(owned.Contains(__0))return false;
      if(__0.GetComponent(lifetimeType)!=null)return true;
      // A full queue counts as a fallback, and the original hook handles the piece.
      if(!pending.Enqueue(__0)){fallbacks++;return true;}
      owned.Add(__0);
      saved++;peak=Math.Max(peak,pending.Count);
      return false;
    }catch(Exception e){Warn(e);return true;}
  }
  /// <summary>
  /// Acts only on owned pieces: it drops them from the queue and runs the plugin's cleanup; during
  /// shutdown, the last owned piece to be destroyed completes FinishStop.
  /// </summary>
  static void Destroyed(Piece __instance){
    if(ReferenceEquals(__instance,null))return;
    if(!owned.Remove(__instance))return;
    pending.Remove(__instance);
    try{forget(__instance);cleaned++;}catch(Exception e){Warn(e);}
    if(stopping&&owned.Count==0)FinishStop();
  }
  /// <summary>
  /// Gives a deferred piece the plugin's own lifetime component when it can't be tracked here, and
  /// counts this as a fallback.
  /// </summary>
  static void RestoreOriginal(Piece piece){
    owned.Remove(piece);
    fallbacks++;
    // owned.Remove runs first so that even destroyed (Unity-null) pieces are released.
    if(piece==null)return;
    try{if(piece.GetComponent(lifetimeType)==null)piece.gameObject.AddComponent(lifetimeType);}catch(Exception e){Warn(e);}
  }
  internal static void Tick(){
    // Any exception in setup or draining hands every queued piece back to the original helper.
    try{TickCore();}catch(Exception e){Warn(e);FailOpen();}
  }
  static void TickCore(){
    Setup();if(!installed)return;
    Drain(false);
    // Reports at most every 5 s, and only if some counter moved; the counters reset after each
    // report.
    if(Time.unscaledTime<nextReport||saved+processed+cleaned+fallbacks==0)return;
    nextReport=Time.unscaledTime+5;
    PortalDiagnostics.Event("paint_lifecycle","helpers_avoided="+saved+" tracked="+processed+" pending="+pending.Count+" peak_pending="+peak+" owned="+owned.Count+" cleaned="+cleaned+" fallback_helpers="+fallbacks+" track_cpu_ms="+cpu.ToString("F2")+" max_track_ms="+maxCpu.ToString("F2"));
    peak=fallbacks=cleaned=processed=saved=0;cpu=maxCpu=0;
  }
  static void Drain(bool finish){
    if(pending.Count==0)return;
    var started=Stopwatch.GetTimestamp();
    var client=Plugin.Instance?.Client;
    // The per-tick budget is the client's remaining preparation time clamped to 0.05–0.35 ms, e.g.
    // 0.02 gives 0.05 and 1.0 gives 0.35; with no client it is 0.35.
    double budget=finish?0.5:Math.Min(0.35,Math.Max(0.05,client?.RemainingPreparation??0.35));
    // At most 64 pieces per tick; a final drain can take the whole capacity with no time limit.
    int limit=finish?Capacity:64;
    for(int i=0;i<limit&&(finish||Ms(started)<budget)&&pending.TryTake(out var p);i++){
      if(p==null){owned.Remove(p);continue;}
      var t=Stopwatch.GetTimestamp();
      try{
        // Inactive or disabled pieces, or a paint plugin that is not ready, get the original
        // helper instead of tracking.
        if(!p.gameObject.activeInHierarchy||!p.enabled||!ready())RestoreOriginal(p);
        else{track(p);processed++;}
      }catch(Exception e){Warn(e);RestoreOriginal(p);}
      var elapsed=Ms(t);cpu+=elapsed;maxCpu=Math.Max(maxCpu,elapsed);
    }
    // Time spent is taken from the client's preparation budget only during normal running.
    if(!finish&&(Plugin.Instance?.Running??false))client?.SpendPreparation(Ms(started));
  }
  /// <summary>
  /// True when a queued, active piece lies within ring 1 of the position's zone; if the native
  /// delegate throws, the answer is true.
  /// </summary>
  internal static bool PendingInArea(Vector3 position){
    if(nativePending!=null){
      try{return nativePending(position);}catch(Exception e){Warn(e);return true;}
    }
    if(pending.Count==0)return false;
    var target=ZoneSystem.GetZone(position);
    foreach(var piece in pending.Items){
      if(piece==null||!piece.gameObject.activeInHierarchy)continue;
      var zone=ZoneSystem.GetZone(piece.transform.position);
      if(Core.RegionStreamingPolicy.Ring(zone.x,zone.y,target.x,target.y)<=1)return true;
    }
    return false;
  }
  /// <summary>
  /// Only the first error is logged, so later failures don't fill the log.
  /// </summary>
  static void Warn(Exception e){
    if(errorReported)return;
    errorReported=true;
    Plugin.Log?.LogWarning("Paint loading compatibility retained the original helper after: "+e.GetType().Name);
  }
  /// <summary>
  /// Drains everything, then removes only the enqueue hook; the Destroyed patch stays until owned
  /// is empty, so cleanup still runs for tracked pieces.
  /// </summary>
  internal static void Stop(){
    stopping=true;
    if(!installed)return;
    try{Drain(true);}catch(Exception e){Warn(e);FailOpen();}
    if(hook!=null&&harmony!=null)harmony.Unpatch(hook,HarmonyPatchType.Prefix,harmony.Id);
    if(owned.Count==0)FinishStop();
  }
  /// <summary>
  /// Hands every queued piece back to the original helper, then finishes stopping if none are still
  /// owned.
  /// </summary>
  static void FailOpen(){
    stopping=true;
    while(pending.TryTake(out var p))RestoreOriginal(p);
    if(owned.Count==0)FinishStop();
  }
  /// <summary>
  /// Removes every patch under this bridge's Harmony id.
  /// </summary>
  static void FinishStop(){harmony?.UnpatchSelf();installed=false;pending.Clear();}
};

[HarmonyPatch(typeof(TeleportWorld),"Awake")]
static class TrackPortal{
  static void Postfix(TeleportWorld __instance)=>Register(__instance);
  /// <summary>
  /// Adds each portal to the list once, but tries to attach the barrier on every call for active
  /// portals whose ZDO PortalNetwork.Supported accepts.
  /// </summary>
  internal static void Register(TeleportWorld portal){
    if(portal==null)return;
    var nv=portal.GetComponent<ZNetView>();
    var z=nv?.GetZDO();
    if(!PortalClient.Portals.Contains(portal)){
      PortalClient.Portals.Add(portal);
      PortalDiagnostics.Event("portal_registered","network_ready="+(z!=null)+" source="+(z?.m_uid.ToString()??"none")+" prefab="+portal.name.Replace(' ','_'));
    }
    if(portal.gameObject.activeInHierarchy&&PortalNetwork.Supported(z))try{PortalBarrier.Attach(portal);}catch(Exception e){Plugin.Log.LogError("Unable to attach portal barrier: "+e);}
  }
}

// Works whether the source portal is already visible or discovered later.
[HarmonyPatch(typeof(TeleportWorld),nameof(TeleportWorld.GetHoverText))]
static class PortalHint{
  /// <summary>
  /// The status line is added only while the plugin runs and HoverStatus returns text.
  /// </summary>
  static void Postfix(TeleportWorld __instance,ref string __result){
    var client=Plugin.Instance?.Client;
    if(client==null||Plugin.Instance?.Running!=true)return;
    TrackPortal.Register(__instance);
    var status=client.HoverStatus(__instance);
    if(status!=null)__result+="\n<color=#a8dbe6>InstaPort: "+status+"</color>";
  }
}

// RemoveObjects destroys anything it did not select near the player.
[HarmonyPatch(typeof(ZNetScene),"RemoveObjects")]
static class KeepRemoteInstances{
  /// <summary>
  /// Runs before RemoveObjects uses the two lists, so the client sees them first.
  /// </summary>
  static void Prefix(List<ZDO> currentNearObjects,List<ZDO> currentDistantObjects){
    Plugin.Instance?.Client?.Retain(currentNearObjects,currentDistantObjects);
  }
}

// Mirror the objects which native ZDOMan has chosen to sync.
[HarmonyPatch]
static class StreamDestination{
  static MethodBase TargetMethod(){return AccessTools.Method(typeof(ZDOMan),"CreateSyncList");}
  /// <summary>
  /// Any failure stops the plugin's network layer and leaves native sync as it was.
  /// </summary>
  static void Postfix(object peer,List<ZDO> toSync){
    try{Plugin.Instance?.Network?.AppendSync(peer,toSync);
    }catch(Exception e){Plugin.Instance?.Network?.Stop();Plugin.Log.LogError("InstaPort streaming stopped; native networking retained. "+e);}
  }
}

// SendZDOs caps a data packet at 10 KiB. The ceiling is passed through the
// network layer, leaving room for the native packet header.
[HarmonyPatch]
static class ExpandPreparingPacket{
  static MethodBase TargetMethod(){return AccessTools.Method(typeof(ZDOMan),"SendZDOs");}
  /// <summary>
  /// Replaces the native ceiling with the network layer's value for this peer; without a network,
  /// or on error, the native value stays.
  /// </summary>
  static int Ceiling(int native,object peer){
    try{return Plugin.Instance?.Network?.PreparationPacketCeiling(native,peer)??native;}
    catch(Exception e){Plugin.Trace("Native packet ceiling retained: "+e.GetType().Name);return native;}
  }
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
    var code=instructions.ToList();
    // Anchor the exact compiled expression: the 10 KiB native ceiling followed
    // by packet-header subtraction.
    var targets=code.Where(i=>i.opcode==OpCodes.Ldc_I4&&i.operand is int&&(int)i.operand==10240).ToArray();int safety=targets.Length==2?code.IndexOf(targets[1]):-1;
    if(safety<0||safety+2>=code.Count||code[safety+2].opcode!=OpCodes.Sub){
      Plugin.Log.LogWarning("Preparation packet acceleration unavailable: native layout changed.");return code;
    }
    // Ceiling(10240, peer) is inserted right after the constant, so the header subtraction uses
    // the new ceiling; e.g. 65536 minus the header instead of 10240 minus it.
    int insertion=safety+1;
    code.InsertRange(insertion,new[]{
      new CodeInstruction(OpCodes.Ldarg_1),
      new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(ExpandPreparingPacket),nameof(Ceiling)))});
    return code;
  }
}

// Account for each native send after it completes.
[HarmonyPatch]
static class AccountForDestinationSync{
  static MethodBase TargetMethod(){return AccessTools.Method(typeof(ZDOMan),"SendZDOs");}
  static void Postfix(object peer){
    try{Plugin.Instance?.Network?.AfterSend(peer);}catch(Exception e){Plugin.Instance?.Network?.Stop();Plugin.Log.LogError("InstaPort send accounting stopped; native networking retained. "+e);}
  }
}

// Observed objects are never reported as owned, so native systems do not
// simulate or write to them.
[HarmonyPatch(typeof(ZDO),nameof(ZDO.IsOwner))]
static class ObserveWithoutSimulating{
  static void Postfix(ZDO __instance,ref bool __result){
    // Only changes true to false, so native ownership is never granted to anyone.
    if(__result&&(Plugin.Instance?.Client?.IsObserver(__instance)??false))__result=false;
  }
}

// Ownership of an observed object must not be claimed.
[HarmonyPatch(typeof(ZNetView),nameof(ZNetView.ClaimOwnership))]
static class DoNotClaimRemote{
  static bool Prefix(ZNetView __instance)
    =>!(Plugin.Instance?.Client?.IsObserver(__instance.GetZDO())??false);
}

// A remote projection is not allowed to publish local visual/container state
// back to the object's authoritative owner.
[HarmonyPatch]
static class ReadOnlyRemoteData{
  /// <summary>
  /// Patches every public instance overload with these names.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods(){
    return typeof(ZDO).GetMethods(BindingFlags.Public|BindingFlags.Instance)
      .Where(m=>m.Name=="Set"||m.Name=="SetPosition"||m.Name=="SetRotation"
        ||m.Name=="SetConnection"||m.Name=="UpdateConnection");
  }
  static bool Prefix(ZDO __instance)
    =>!(Plugin.Instance?.Client?.IsObserver(__instance)??false);
}

// Some native effect paths invoke an RPC directly instead of checking owner.
[HarmonyPatch]
static class NoPreviewActions{
  static IEnumerable<MethodBase> TargetMethods(){
    return typeof(ZNetView).GetMethods(BindingFlags.Public|BindingFlags.Instance)
      .Where(m=>m.Name=="InvokeRPC");
  }
  static bool Prefix(ZNetView __instance)
    =>!(Plugin.Instance?.Client?.IsObserver(__instance.GetZDO())??false);
}

// Observed objects are kept alive when the native scene would destroy them.
[HarmonyPatch(typeof(ZNetScene),nameof(ZNetScene.Destroy),new[]{typeof(GameObject)})]
static class DoNotDeleteObservedObjects{
  // Null objects and objects with no observed ZDO are destroyed as usual.
  static bool Prefix(GameObject go)
    =>go==null||!(Plugin.Instance?.Client?.IsObserver(go.GetComponent<ZNetView>()?.GetZDO())??false);
}

// Character.SetVisible can hide characters. Keep observed characters visible.
[HarmonyPatch(typeof(Character),nameof(Character.SetVisible))]
static class ShowSavedEnemies{
  static void Prefix(ZNetView ___m_nview,ref bool visible){
    if(!visible&&___m_nview!=null&&(Plugin.Instance?.Client?.IsObserver(___m_nview.GetZDO())??false))visible=true;}
}

[HarmonyPatch(typeof(TeleportWorld),"Teleport")]
static class MarkPortalTravel{
  /// <summary>
  /// Holds the previous travel flags so that nested Teleport calls restore the outer call's state.
  /// </summary>
  internal struct CallState{internal bool InPortal;internal TeleportWorld Portal;}
  static bool Prefix(TeleportWorld __instance,Player player,out CallState __state){
    __state=new CallState{InPortal=Travel.InPortalCall,Portal=Travel.CallingPortal};
    // InPortalCall is set only for the local player, and CallingPortal only when it is.
    Travel.InPortalCall=player==Player.m_localPlayer;Travel.CallingPortal=Travel.InPortalCall?__instance:null;
    PortalLoadingDiagnostics.Request(player);
    try{
    // Returning false skips the native teleport, either because access was denied or because
    // SeamlessTravel deferred the trigger.
    if(PortalAccess.DenyWithMessage(__instance,player,"portal_attempt"))return false;
    return!SeamlessTravel.DeferTrigger(__instance,player);
    }catch(Exception e){
      SeamlessTravel.Reset();
      Plugin.Log.LogWarning("Run-through arming failed; using native portal. "+e);return true;
    }
  }
  /// <summary>
  /// Runs even when the prefix or the original throws; it restores the saved flags and rethrows by
  /// returning the exception unchanged.
  /// </summary>
  static Exception Finalizer(CallState __state,Exception __exception){
    Travel.InPortalCall=__state.InPortal;Travel.CallingPortal=__state.Portal;return __exception;
  }
}
}
