/*
 * Diagnoses and adjusts portal arrivals. A periodic logger samples the loading screen, the local
 * player's teleport state and the arrival area's pending work. A record type snapshots a network
 * object. Geometry checks decide whether a portal pair is upright, unscaled and linked, and
 * whether a teleport request matches the exit point the portal itself would give. A Harmony
 * transpiler reroutes the prefab-validity call inside ZNetScene.IsAreaReady so that short-lived
 * sound and particle objects do not hold up readiness during a tracked portal trip. A physics
 * helper nudges an arrival capsule out of the destination portal's own colliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace InstaPort;

/// <summary>
/// Logs loading-screen and teleport state only while the Timings setting is on. All state is static
/// and shared by the calls below.
/// </summary>
internal static class PortalLoadingDiagnostics
{
    /// <summary>
    /// Reflection handles for private Hud fields. Every read goes through ?. so a missing field
    /// gives null instead of throwing.
    /// </summary>
    static FieldInfo screenField = AccessTools.Field(typeof(Hud), "m_loadingScreen");
    static FieldInfo progressField = AccessTools.Field(typeof(Hud), "m_teleportingProgress");
    /// <summary>
    /// The -1000 start values make each age huge until a real event is recorded, so request_age_s
    /// starts far above the 30 second request window.
    /// </summary>
    static float lastRequest=-1000,lastHud=-1000,lastGate=-1000,nextSample,nextReport;
    static bool visible,teleporting,disabled,ownersReported,nativeGate,commitGate;
    static Player player;
    static Hud trackedHud;
    static CanvasGroup loadingGroup;

    /// <summary>
    /// Caches the loading CanvasGroup per Hud instance. It re-reads the field when the Hud changes
    /// or when the cached group compares equal to null, as a destroyed Unity object does. The
    /// screen counts as opaque only when active and at alpha 0.99 or more.
    /// </summary>
    internal static bool Opaque()
    {
        Hud current = Hud.instance;
        if(current==null)return false;
        if(current!=trackedHud||loadingGroup==null)
        {
            trackedHud=current;
            loadingGroup=screenField?.GetValue(current) as CanvasGroup;
        }
        return loadingGroup!=null&&
            loadingGroup.gameObject.activeInHierarchy&&
            loadingGroup.alpha>=0.99f;
    }

    /// <summary>
    /// Forces the next Opaque call to fetch the screen again.
    /// </summary>
    internal static void ClearScreenReference()
    {
        trackedHud=null;
        loadingGroup=null;
    }

    /// <summary>
    /// Installs a finalizer on UpdateBlackScreen, so lastHud is stamped on every exit, including
    /// exits that throw. If the method is missing, nothing is patched. Patch errors only produce a
    /// warning.
    /// </summary>
    internal static void Initialize(Harmony harmony)
    {
        try
        {
            var update=AccessTools.Method(typeof(Hud),"UpdateBlackScreen",new[]{typeof(Player),typeof(float)});
            if(update!=null)harmony.Patch(update,finalizer:new HarmonyMethod(
                typeof(PortalLoadingDiagnostics),nameof(HudFinished)));
        }
        catch(Exception e){Plugin.Log.LogWarning("Loading-screen diagnostic hook unavailable: "+
            e.GetType().Name);}
    }
    /// <summary>
    /// Returns the exception unchanged, so patched behaviour is identical apart from the timestamp.
    /// </summary>
    static Exception HudFinished(Exception __exception){lastHud=Time.realtimeSinceStartup;return __exception;}

    internal static void Request(Player player)
    {
        // Ignores remote players and the disabled setting, so only local requests open the
        // reporting window.
        if(player==null||player!=Player.m_localPlayer||Plugin.Timings?.Value!=true)return;
        lastRequest=Time.realtimeSinceStartup;
        // Zeroing both deadlines makes the very next Tick sample and report at once.
        nextSample=nextReport=0;
    }

    /// <summary>
    /// Stores the most recent readiness results with the time they were taken, for the gate fields
    /// of the log line.
    /// </summary>
    internal static void AreaGate(bool native,bool committed)
    {
        nativeGate=native;commitGate=committed;
        lastGate=Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Gives the comma-joined Harmony owner IDs for a method. It gives "none" when the method is
    /// absent or unpatched.
    /// </summary>
    static string Owners(Type type,string method)
    {
        var original=AccessTools.Method(type,method);
        var owners=original==null?null:Harmony.GetPatchInfo(original)?.Owners;
        return owners!=null&&owners.Count>0?string.Join(",",owners):"none";
    }

    /// <summary>
    /// Samples at most every 0.5 s of real time. Once a diagnostic throws, it stays disabled for
    /// the rest of the session.
    /// </summary>
    internal static void Tick()
    {
        if(disabled||Plugin.Timings?.Value!=true)return;
        try{
            float now=Time.realtimeSinceStartup;
            if(now<nextSample)return;
            nextSample=now+.5f;
            var local=Player.m_localPlayer;
            // A new or vanished local player resets the tracked flags and gate age, so earlier
            // state is not compared against the new player.
            if(player!=local)
            {
                player=local;
                visible=teleporting=false;
                nextReport=0;
                lastGate=-1000;
            }
            if(local==null)return;
            var hud=Hud.instance;
            var loading=hud==null?null:screenField?.GetValue(hud) as CanvasGroup;
            var icon=hud==null?null:progressField?.GetValue(hud) as GameObject;
            // Visibility uses a low alpha threshold of 0.01, unlike Opaque's 0.99, so fades are
            // logged as soon as they start.
            bool shown=loading!=null&&
                loading.gameObject.activeInHierarchy&&
                loading.alpha>.01f;
            bool native=local.IsTeleporting();
            bool changed=shown!=visible||native!=teleporting;
            visible=shown;teleporting=native;
            bool requested=now-lastRequest<30;
            // Logs at once on any change. Otherwise it logs at most every 5 s, and only while the
            // screen shows, the player teleports, or a request is under 30 s old. Example: with a
            // request at t=100 and nothing changing, samples log at 100, 105, 110 and so on up to
            // 130.
            if(!changed&&(!shown&&!native&&!requested||now<nextReport))return;
            nextReport=now+5;
            // The owner list is logged once per process, since the flag is never reset.
            if(!ownersReported)
            {
                ownersReported=true;
                Plugin.Log.LogInfo("[IP LOAD] patch_owners hud_update="+
                    Owners(typeof(Hud),"Update")+" hud_fade="+
                    Owners(typeof(Hud),"UpdateBlackScreen")+" native_teleport="+
                    Owners(typeof(Player),"UpdateTeleport")+" teleport_request="+
                    Owners(typeof(Player),"TeleportTo"));
            }
            // While teleporting natively, area counts are taken at the teleport target; otherwise
            // they are taken at the player's current position.
            Vector3 target=native?Api.Target(local):local.transform.position;
            Plugin.Log.LogInfo("[IP LOAD] t="+now.ToString("F3")+
                " hud_visible="+shown+
                " hud_alpha="+(loading==null?"unavailable":loading.alpha.ToString("F3"))+
                " hud_teleport_icon="+(icon!=null&&icon.activeInHierarchy)+
                " hud_update_age_s="+(now-lastHud).ToString("F2")+
                " native_teleporting="+native+
                " teleport_timer_s="+Api.Timer(local).ToString("F2")+
                " tracked_portal="+Travel.PortalInFlight+
                " request_age_s="+(now-lastRequest).ToString("F2")+
                " selected_target_matches="+
                (Plugin.Instance?.Client?.Target!=null&&
                 Travel.MatchesArrival(Plugin.Instance.Client.Target.GetPosition()))+
                " native_area_ready="+nativeGate+
                " commit_ready="+commitGate+
                " gate_sample_age_s="+(now-lastGate).ToString("F2")+
                " location_pending="+
                LocationPreparation.PendingInArea(target)+
                " "+LocationPreparation.LoadingState()+
                " terrain_pending="+
                RemoteTerrainRebuild.CountInArea(target)+
                " paint_pending="+PaintLoadingBridge.PendingInArea(target)+
                " native_missing_after_batch="+PortalArrival.MissingNativeObjects+
                " backlog_age_s="+PortalArrival.NativeBacklogAge.ToString("F2")+
                " arrival_priority_enabled=false"+
                " dead="+local.IsDead()+
                " sleeping="+local.IsSleeping()+
                " intro="+local.InIntro()+
                " waiting_respawn="+
                (Game.instance!=null&&Game.instance.WaitingForRespawn())+
                " shutting_down="+(Game.instance!=null&&
                    Game.instance.IsShuttingDown())+
                " focused="+Application.isFocused+
                " time_scale="+Time.timeScale.ToString("F2")+
                " mod_running="+(Plugin.Instance?.Running??false)+" point="+
                target.ToString("F1"));
        }catch(Exception e)
        {
            // Disables further sampling so a failing diagnostic cannot repeat every half second.
            // Travel itself is not touched.
            disabled=true;
            Plugin.Log.LogWarning(
                "Loading-state diagnostics disabled; travel unchanged: "+e);
        }
    }
}

/// <summary>
/// Value snapshot of a network object's identity, revisions, prefab hash, type and persistence. It
/// can be compared later without holding the ZDO.
/// </summary>
internal struct PortalRecord
{
    internal ZDOID Id;
    internal ZDO.ObjectType Type;internal uint DataRevision;
    internal ushort OwnerRevision;internal int Prefab;
    internal bool Persistent;
    internal PortalRecord(ZDO z){
        Id=z.m_uid;Type=z.Type;
        DataRevision=z.DataRevision;OwnerRevision=z.OwnerRevision;
        Prefab=z.GetPrefab();Persistent=z.Persistent;
    }
    internal PortalRecord(ZDOID id,ZDO.ObjectType type,
        uint dataRevision,ushort ownerRevision,int prefab,bool persistent)
    {
        Id=id;Type=type;DataRevision=dataRevision;
        OwnerRevision=ownerRevision;Prefab=prefab;Persistent=persistent;
    }
}

internal static class PortalPairGeometry
{
    /// <summary>
    /// Both ends must pass PortalNetwork.Supported, and the source's destination must be exactly
    /// this target. An unloaded target passes only with allowUnloaded, and then only its ZDO
    /// rotation is checked. A loaded target must own the same ZDO and carry a TeleportWorld.
    /// </summary>
    internal static bool Supported(TeleportWorld source,ZDO target,
        ZNetScene scene,bool allowUnloaded)
    {
        if(source==null||target==null||scene==null)return false;
        var sourceView=source.GetComponent<ZNetView>();
        var sourceZdo=sourceView?.GetZDO();
        if(!PortalNetwork.Supported(sourceZdo)||!PortalNetwork.Supported(target)||
           PortalNetwork.Destination(sourceZdo)!=target)return false;
        var targetView=scene.FindInstance(target);
        if(targetView==null&&!allowUnloaded)return false;
        if(targetView!=null)
        {
            if(targetView.GetZDO()!=target||targetView.GetComponent<TeleportWorld>()==null)
                return false;
        }
        // A dot product above 0.999 limits tilt to about 2.6 degrees from vertical. A squared
        // deviation below 0.001 limits scale drift to about 0.03 in length.
        const float tilt=.999f;
        const float scaleTolerance=.001f;
        return Vector3.Dot(source.transform.up,Vector3.up)>tilt&&
               Vector3.Dot(target.GetRotation()*Vector3.up,Vector3.up)>tilt&&
               (source.transform.lossyScale-Vector3.one).sqrMagnitude<scaleTolerance&&
               (targetView==null||
                (targetView.transform.lossyScale-Vector3.one).sqrMagnitude<scaleTolerance);
    }

    internal static bool MatchesNativeRequest(TeleportWorld source,ZDO target,
        Vector3 arrival,Quaternion rotation)
    {
        // A non-finite exit distance can never match, so it is rejected up front.
        if(source==null||target==null||!Core.Rules.Finite(source.m_exitDistance))
            return false;
        // The expected point is the target position, moved forward by the exit distance, plus one
        // unit up. Example: target at the origin facing +Z with exit distance 1 gives (0,1,1). The
        // tolerances are 5 cm (0.0025 squared) and 0.1 degrees.
        Vector3 expected=target.GetPosition()+target.GetRotation()*
            Vector3.forward*source.m_exitDistance+Vector3.up;
        return (arrival-expected).sqrMagnitude<=.0025f&&
               Quaternion.Angle(rotation,target.GetRotation())<=.1f;
    }
}

/// <summary>
/// Depth above zero means a readiness check is running in which transient effects may be exempted.
/// </summary>
internal static class PortalReadiness
{
    internal static bool Available;
    internal static int Depth,LastIgnored;
    static int ignored,visualIgnored;
    /// <summary>
    /// Delegate to the private native validity check, so the original test still runs inside the
    /// replacement.
    /// </summary>
    static readonly Func<ZNetScene,ZDO,bool> valid=AccessTools.MethodDelegate<Func<ZNetScene,ZDO,bool>>(
        AccessTools.Method(typeof(ZNetScene),"IsPrefabZDOValid"));
    /// <summary>
    /// A single component buffer shared by both prefab checks. The checks must not run concurrently
    /// or reenter each other.
    /// </summary>
    static readonly List<Component> components=new List<Component>(24);
    static readonly HashSet<int> acceptedVisuals=new HashSet<int>(),
        rejectedVisuals=new HashSet<int>();
    static ZNetScene diagnosticScene;
    static float nextReport;

    internal static bool IsAreaReady(ZNetScene scene,Vector3 point)
    {
        // Restores the previous depth in finally, so nested calls and exceptions leave the counter
        // as they found it.
        int previous=Depth;Depth++;
        try{return scene.IsAreaReady(point);}
        finally{Depth=previous;}
    }

    /// <summary>
    /// Replaces the native call inside IsAreaReady. Invalid prefabs stay invalid. At depth zero
    /// every valid prefab is reported as required. Inside a check, exempted effects get the same
    /// false result as an invalid prefab and are counted.
    /// </summary>
    internal static bool RequiredPrefab(ZNetScene scene,ZDO z)
    {
        if(!valid(scene,z))return false;
        if(Depth<=0||!IsTransientSound(scene,z))return true;
        LastIgnored++;ignored++;return false;
    }

    internal static bool IsTransientSound(ZNetScene scene,ZDO z)
    {
        if(z==null)return false;
        return IsSoundPrefab(scene,z.GetPrefab(),z.Persistent,z.Type)||
               IsVisualPrefab(scene,z.GetPrefab(),z.Persistent,z.Type);
    }

    internal static bool IsTransientRecord(ZNetScene scene,
        PortalRecord record,ZDO local)
    {
        // Persistent and terrain objects are never transient.
        if(record.Persistent||record.Type==ZDO.ObjectType.Terrain)return false;
        // When a local object exists, it must still have the snapshot's prefab, persistence and
        // type. Otherwise the record no longer describes it.
        if(local!=null)
        {
            if(local.GetPrefab()!=record.Prefab||local.Persistent!=record.Persistent||
               local.Type!=record.Type)return false;
        }
        return IsSoundPrefab(scene,record.Prefab,record.Persistent,record.Type)||
               IsVisualPrefab(scene,record.Prefab,record.Persistent,record.Type);
    }

    /// <summary>
    /// Accepts only non-persistent Default objects whose prefab name starts with vfx_ or fx_. Every
    /// component must be of an allowed exact type, so subclasses fall through to rejection. The
    /// prefab needs particles, a root timer and a root network view.
    /// </summary>
    static bool IsVisualPrefab(ZNetScene scene,int hash,bool persistent,
        ZDO.ObjectType kind)
    {
        if(!Available||Plugin.Instance?.Running!=true||scene==null||persistent||
           kind!=ZDO.ObjectType.Default)return false;
        var prefab=scene.GetPrefab(hash);
        if(prefab==null||(!prefab.name.StartsWith("vfx_",StringComparison.OrdinalIgnoreCase)&&
           !prefab.name.StartsWith("fx_",StringComparison.OrdinalIgnoreCase)))return false;
        components.Clear();
        prefab.GetComponentsInChildren(true,components);
        // More than 64 components is rejected outright rather than scanned.
        if(components.Count>64)return VisualDecision(scene,hash,prefab.name,
            false,"component_limit");
        bool particles=false,timer=false,network=false;
        foreach(var component in components)
        {
            // A null entry is a component whose script cannot be loaded, so the prefab is
            // rejected.
            if(component==null)return VisualDecision(scene,hash,prefab.name,
                false,"missing_script");
            var type=component.GetType();
            if(type==typeof(Transform))continue;
            if(type==typeof(ParticleSystemRenderer))continue;
            if(type==typeof(ParticleSystem))
            {
                var particle=(ParticleSystem)component;
                if(particle.collision.enabled||particle.trigger.enabled||
                   particle.subEmitters.enabled)
                    return VisualDecision(scene,hash,prefab.name,false,
                        "particle_collision_trigger_or_subemitter");
                particles=true;continue;
            }
            if(type==typeof(TimedDestruction))
            {
                var destruction=(TimedDestruction)component;
                // The negated comparisons also reject a NaN timeout. A valid timeout must lie in
                // (0,30] seconds, fire on awake and sit on the root.
                if(component.gameObject!=prefab||!destruction.m_triggerOnAwake||
                    !(destruction.m_timeout>0)||!(destruction.m_timeout<=30))
                    return VisualDecision(scene,hash,prefab.name,false,
                        "root_timer_contract");
                timer=true;continue;
            }
            if(type==typeof(ZNetView))
            {
                var view=(ZNetView)component;
                if(component.gameObject!=prefab||view.m_persistent)
                    return VisualDecision(scene,hash,prefab.name,false,"network_contract");
                network=true;continue;
            }
            if(type==typeof(AudioSource)||type==typeof(ZSFX))
                continue;
            return VisualDecision(scene,hash,prefab.name,false,
                "component_"+type.Name);
        }
        // Rejects any prefab lacking particles, a timer or a network view.
        if(!particles||!timer||!network)
            return VisualDecision(scene,hash,prefab.name,false,"incomplete_contract");
        visualIgnored++;
        return VisualDecision(scene,hash,prefab.name,true,"verified_timed_particles");
    }

    static bool VisualDecision(ZNetScene scene,int hash,string prefab,
        bool accepted,string reason)
    {
        // A new scene clears both sample sets, so prefabs are logged again for it.
        if(diagnosticScene!=scene)
        {
            diagnosticScene=scene;
            acceptedVisuals.Clear();rejectedVisuals.Clear();
        }
        var seen=accepted?acceptedVisuals:rejectedVisuals;
        // Logs each prefab once per verdict, up to 32 per set. The verdict itself is recomputed on
        // every call and is only returned here.
        if(seen.Count<32&&seen.Add(hash))
            PortalDiagnostics.Event("readiness_visual_contract",
                "prefab="+prefab+" accepted="+accepted+" reason="+reason+
                " sampled_once_per_prefab=true approval_revalidated_each_check=true");
        return accepted;
    }

    static bool IsSoundPrefab(ZNetScene scene,int hash,bool persistent,ZDO.ObjectType kind)
    {
        // Unlike the visual check, only Terrain is excluded, and the timer and network view may
        // sit on child objects.
        if(!Available||Plugin.Instance?.Running!=true||scene==null||persistent||
           kind==ZDO.ObjectType.Terrain)return false;
        var prefab=scene.GetPrefab(hash);
        if(prefab==null||!prefab.name.StartsWith("sfx_",
            StringComparison.OrdinalIgnoreCase))return false;
        components.Clear();prefab.GetComponentsInChildren(true,components);
        bool source=false,audio=false,timer=false,network=false;
        // Prefabs with more than 24 components are never treated as sounds.
        if(components.Count>24)return false;
        foreach(var c in components)
        {
            if(c==null)return false;
            var type=c.GetType();
            if(type==typeof(Transform))continue;
            if(type==typeof(ZSFX)){source=true;continue;}
            if(type==typeof(AudioSource)){audio=true;continue;}
            if(type==typeof(TimedDestruction))
            {
                var timed=(TimedDestruction)c;
                if(!timed.m_triggerOnAwake||!(timed.m_timeout>0)||
                   !(timed.m_timeout<=30))return false;
                timer=true;continue;
            }
            if(type==typeof(ZNetView))
            {
                if(((ZNetView)c).m_persistent)return false;
                network=true;continue;
            }
            return false;
        }
        // All four parts are needed: ZSFX, an AudioSource, a timer on awake of at most 30 s, and a
        // non-persistent network view.
        return source&&audio&&timer&&network;
    }

    internal static void Tick()
    {
        // Reports only when something was exempted, at most every 5 s of unscaled time, then
        // resets the counts.
        if((ignored==0&&visualIgnored==0)||Time.unscaledTime<nextReport)return;
        nextReport=Time.unscaledTime+5;
        PortalDiagnostics.Event("readiness_cosmetics","native_transient_exemptions="+
            ignored+" verified_particle_checks="+visualIgnored+
            " gameplay_data_freshness_required=true collision_objects_required=true");
        ignored=visualIgnored=0;
    }
}

[HarmonyPatch(typeof(ZNetScene),nameof(ZNetScene.IsAreaReady))]
static class IgnorePortalTransientSounds
{
    /// <summary>
    /// Saves the caller's depth in __state. Exemptions are enabled only while the local travel
    /// update runs with a tracked portal in flight. LastIgnored counts per call.
    /// </summary>
    static void Prefix(out int __state)
    {
        __state=PortalReadiness.Depth;
        if(Travel.UpdatingLocal&&Travel.PortalInFlight)
            PortalReadiness.Depth++;
        PortalReadiness.LastIgnored=0;
    }

    /// <summary>
    /// Restores the saved depth even if IsAreaReady throws.
    /// </summary>
    static Exception Finalizer(int __state,Exception __exception)
    {
        PortalReadiness.Depth=__state;
        return __exception;
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code=instructions.ToList();
        var method=AccessTools.Method(typeof(ZNetScene),"IsPrefabZDOValid",
            new[]{typeof(ZDO)});
        // Finds every direct or virtual call to the one-argument IsPrefabZDOValid.
        var calls=code.Where(i=>(i.opcode==OpCodes.Call||i.opcode==OpCodes.Callvirt)&&
            i.operand is MethodInfo called&&called==method).ToArray();
        // Rewriting needs exactly one call site. Otherwise Available stays false, which also turns
        // off both prefab exemptions.
        PortalReadiness.Available=calls.Length==1;
        if(!PortalReadiness.Available)
        {
            Plugin.Log.LogWarning("Portal sound readiness retained native checks: layout changed.");
            return code;
        }
        // The instance call becomes a static call. The scene reference already on the stack
        // becomes RequiredPrefab's first argument.
        calls[0].opcode=OpCodes.Call;
        calls[0].operand=AccessTools.Method(typeof(PortalReadiness),
            nameof(PortalReadiness.RequiredPrefab));
        return code;
    }
}

/// <summary>
/// Pushes an arrival capsule forward out of the destination portal's own geometry.
/// </summary>
internal static class PortalThreshold
{
    /// <summary>
    /// Fixed 32-slot buffers. A full buffer may have dropped results, so the move is abandoned.
    /// </summary>
    static readonly Collider[] exitOverlaps=new Collider[32];
    static readonly RaycastHit[] thresholdHits=new RaycastHit[32];

    static readonly int bodies=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle","character","character_net","character_noenv");

    /// <summary>
    /// Returns the distance moved, or 0. point changes only on success.
    /// </summary>
    internal static float Move(ref Vector3 point,Quaternion rotation,Vector3 scale,
        CapsuleCollider capsule,float radius,ZDO target)
    {
        if(ZNetScene.instance==null||target==null||capsule==null)return 0;
        var destination=ZNetScene.instance.FindInstance(target);
        if(destination==null)return 0;
        const float overlap=.03f,probe=.02f,increment=.2f;
        const int steps=8;
        const float maximum=steps*increment;

        // Rebuilds the capsule in world space. Example: height 1.8, scale.y 1 and radius 0.4 give
        // segment ends 0.5 above and below center. The radius is shrunk by 0.03 to 0.37 so that
        // touching contacts do not count.
        Vector3 center=point+rotation*Vector3.Scale(capsule.center,scale);
        float scaledHeight=capsule.height*Mathf.Abs(scale.y);
        float vertical=Mathf.Max(0,scaledHeight*.5f-radius);
        float safeRadius=Mathf.Max(.05f,radius-overlap);
        Vector3 a=center+Vector3.up*vertical,b=center-Vector3.up*vertical;
        int count=Physics.OverlapCapsuleNonAlloc(a,b,safeRadius,
            exitOverlaps,bodies,QueryTriggerInteraction.Ignore);
        if(count==0||count>=exitOverlaps.Length)return 0;
        // Moves only if the start overlaps the destination and nothing else.
        bool insideTarget=false,insideOrUnknown=false;
        for(int i=0;i<count;i++)
        {
            // Clears each slot after reading, so the shared buffer keeps no collider references.
            var c=exitOverlaps[i];exitOverlaps[i]=null;
            if(c==null||c==capsule)continue;
            // Colliders on the capsule's own rigidbody are ignored.
            if(capsule.attachedRigidbody!=null&&
               c.attachedRigidbody==capsule.attachedRigidbody)continue;
            bool isTarget=c.GetComponentInParent<ZNetView>()==destination;
            insideTarget|=isTarget;insideOrUnknown|=!isTarget;
        }
        if(!insideTarget||insideOrUnknown)return 0;

        var direction=target.GetRotation()*Vector3.forward;
        int hits=Physics.CapsuleCastNonAlloc(a,b,safeRadius,direction,thresholdHits,maximum,bodies,
            QueryTriggerInteraction.Ignore);
        if(hits>=thresholdHits.Length)return 0;
        // The nearest non-destination hit, minus 0.02, caps the travel. Example: a wall hit at 0.5
        // allows 0.48, so steps 0.2 and 0.4 are tried and 0.6 stops the loop.
        float allowed=maximum;
        for(int i=0;i<hits;i++)
        {
            var hit=thresholdHits[i];var hitCollider=hit.collider;thresholdHits[i]=default;
            if(hitCollider==null||hitCollider==capsule)continue;
            if(capsule.attachedRigidbody!=null&&
               hitCollider.attachedRigidbody==capsule.attachedRigidbody)continue;
            if(hitCollider.GetComponentInParent<ZNetView>()!=destination)
                allowed=Mathf.Min(allowed,hit.distance-probe);
        }
        // Steps forward 0.2 at a time, up to 1.6. Any foreign overlap aborts the whole move. A
        // destination-only overlap tries the next step.
        for(int i=1;i<=steps;i++)
        {
            // The 1e-5 slack keeps float rounding from skipping a step that lands exactly on the
            // limit.
            float distance=i*increment;if(distance>allowed+1e-5f)break;
            Vector3 offset=direction*distance;
            int checkCount=Physics.OverlapCapsuleNonAlloc(a+offset,b+offset,safeRadius,
                exitOverlaps,bodies,QueryTriggerInteraction.Ignore);
            if(checkCount>=exitOverlaps.Length)return 0;
            bool clear=true;
            for(int j=0;j<checkCount;j++)
            {
                var c=exitOverlaps[j];exitOverlaps[j]=null;
                if(c==null||c==capsule)continue;
                if(capsule.attachedRigidbody!=null&&
                   c.attachedRigidbody==capsule.attachedRigidbody)continue;
                if(c.GetComponentInParent<ZNetView>()!=destination)return 0;
                clear=false;
            }
            if(clear){point+=offset;return distance;}
        }
        return 0;
    }
}
