/*
 * After ZNet.UpdatePeers runs on a server, closes the PlayFab sockets of ready client peers whose
 * socket has stayed in a party-reset timeout too long. Each such peer's RPC is stored with the
 * time it was first seen suspended. DisconnectedPeerPolicy.Expired decides when to close it, using
 * that elapsed time, the ping age, the configured grace and whether any healthy client peer
 * exists. Install must succeed first, because it binds the field accessor that the postfix reads.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Profiling;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using InstaPort.Core;

namespace InstaPort {
internal static class DisconnectedPeerRecovery {
	static AccessTools.FieldRef<ZPlayFabSocket,float> resetTimeout;
	internal static void Install(Harmony h){
		try{
			resetTimeout=AccessTools.FieldRefAccess<ZPlayFabSocket,float>("m_partyResetTimeout");
			h.Patch(AccessTools.DeclaredMethod(typeof(ZNet),"UpdatePeers"),postfix:new HarmonyMethod(typeof(DisconnectedPeerRecovery),nameof(AfterPeers)));
		}catch(Exception e){Plugin.Log.LogWarning("Disconnected peer recovery unavailable: "+e.Message);}
	}
	static readonly Dictionary<ZRpc,float>suspended=new Dictionary<ZRpc,float>();
	static readonly HashSet<ZRpc>live=new HashSet<ZRpc>();
	static readonly List<ZRpc>stale=new List<ZRpc>();
	internal static void AfterPeers(ZNet __instance){
		// Clearing here means that start times recorded before the feature was switched off are
		// not reused when it is switched back on.
		if(Plugin.Instance?.Running!=true||Plugin.DisconnectedPeerGrace.Value<=0||!__instance.IsServer()){suspended.Clear();return;}
		var peers=__instance.GetPeers();float now=Time.realtimeSinceStartup;bool activeHost=false;live.Clear();
		// This is true when at least one ready client is connected, was pinged in the last 5 s,
		// and is either not on PlayFab or not in a reset timeout.
		foreach(var p in peers)if(p.IsReady()&&!p.m_server&&p.m_rpc!=null&&p.m_rpc.IsConnected()&&p.m_rpc.GetTimeSinceLastPing()<5f&&(!(p.m_rpc.GetSocket() is ZPlayFabSocket own)||resetTimeout(own)<=0f))activeHost=true;
		foreach(var p in peers){
			var r=p.m_rpc; if(r==null)continue; live.Add(r);
			if(p.m_server||!p.IsReady()||!r.IsConnected()||!(r.GetSocket() is ZPlayFabSocket socket)||resetTimeout(socket)<=0f){suspended.Remove(r);continue;}
			// A first sighting only records the time, so a socket is closed no earlier than a
			// later update. A stored time later than now restarts the clock.
			if(!suspended.TryGetValue(r,out float since)||now<since)suspended[r]=now;
			else if(DisconnectedPeerPolicy.Expired(now-since,r.GetTimeSinceLastPing(),Plugin.DisconnectedPeerGrace.Value,activeHost)){
				PortalDiagnostics.Event("disconnected_peer_recovery","peer="+p.m_uid+" suspended_s="+(now-since).ToString("F1")+" ping_age_s="+r.GetTimeSinceLastPing().ToString("F1")+" action=close_stalled_transport native_cleanup=true");
				socket.Close();suspended.Remove(r);
			}
		}
		// Stale keys are gathered into a separate list first, because removing from the dictionary
		// while enumerating its keys would throw.
		stale.Clear();foreach(var r in suspended.Keys)if(!live.Contains(r))stale.Add(r);foreach(var r in stale)suspended.Remove(r);
	}
}

}
