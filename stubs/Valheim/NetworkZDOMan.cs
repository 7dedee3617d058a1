// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    private class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public readonly uint m_dataRevision;
            public readonly ushort m_ownerRevision;
            public readonly float m_syncTime;
            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime) { m_dataRevision = dataRevision; m_ownerRevision = ownerRevision; m_syncTime = syncTime; }
        }

        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

        public bool ShouldSend(ZDO zdo)
        {
            if (!m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info)) return true;
            return zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;
        }

        public void ZDOSent(ZDO zdo) { m_zdos[zdo.m_uid] = new PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, Time.time); }
    }

    private static readonly long s_sessionID = (BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue) | 1L;
    public static ZDOMan instance { get; private set; }

    private readonly int m_width;
    private uint m_nextUid = 1U;
    private float m_sendTimer;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    /// <summary>
    /// Sectors live in one unbounded dictionary, so the width passed to the constructor limits
    /// nothing here. Valheim keeps sectors inside that width in an array and those outside it in a
    /// separate dictionary.
    /// </summary>
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempToSyncDistant = new List<ZDO>();
    private readonly List<ZDO> m_tempRemoveList = new List<ZDO>();
    private List<ZDO> m_tempSectorObjects = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDOMan(int width)
    {
        instance = this;
        m_width = width;
    }

    public static long GetSessionID() { return s_sessionID; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetBeforeLoad()
    {
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        m_destroySendList.Clear();
        m_nextUid = 1U;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown()
    {
        ResetBeforeLoad();
        m_peers.Clear();
        if (instance == this) instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwnerInternal(s_sessionID);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO();
        zdo.Initialize(uid, position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void RequestZDO(ZDOID id)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.m_server && peer.IsReady()) peer.m_rpc.Invoke("RequestZDO", id);
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        ZDOID uid = zdo.m_uid;
        m_destroySendList.Add(uid);
        HandleDestroyedZDO(uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(uid);
        foreach (ZDOPeer peer in m_peers) { peer.m_zdos.Remove(uid); peer.m_forceSend.Remove(uid); }
        zdo.Reset();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list) && list.Remove(zdo) && list.Count == 0) m_objectsBySector.Remove(sector);
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.NearSimulationDistance, total = Math.Max(near, distance.TotalSimulationDistance);
        ZoneSystem zones = ZoneSystem.instance;
        for (int dy = -total; dy <= total; dy++)
            for (int dx = -total; dx <= total; dx++)
            {
                Vector2s zone = new Vector2s(sector.x + dx, sector.y + dy);
                if (!m_objectsBySector.TryGetValue(zone, out List<ZDO> list)) continue;
                int ring = Math.Max(Math.Abs(dx), Math.Abs(dy));
                if (ring <= near && (ring == 0 || distance.IsClassic || zones == null || zones.ZonesWithinRadius(sector, zone, near, false)))
                    sectorObjects.AddRange(list);
                else if (distance.IsClassic || zones == null || zones.ZonesWithinRadius(sector, zone, total, true))
                    foreach (ZDO zdo in list) if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers) SendZDOs(peer, false);
        SendDestroyed();
    }

    private void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer.IsReady()) peer.m_peer.m_rpc.Invoke("DestroyZDO", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer)
    {
        // No ZDOData handler is registered on the peer's RPC here, unlike Valheim's AddPeer. So
        // nothing in this stub reads incoming ZDO data.
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = m_peers.Find(p => p.m_peer == netPeer);
        if (peer == null) return;
        m_peers.Remove(peer);
        if (ZNet.instance != null && ZNet.instance.IsServer()) RemoveOrphanNonPersistentZDOS();
    }

    private bool IsInPeerList(long uid)
    {
        if (uid == s_sessionID) return true;
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer.m_uid == uid) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveOrphanNonPersistentZDOS()
    {
        m_tempRemoveList.Clear();
        foreach (KeyValuePair<ZDOID, ZDO> pair in m_objectsByID)
        {
            ZDO zdo = pair.Value;
            if (!zdo.Persistent && (!zdo.HasOwner() || !IsInPeerList(zdo.GetOwner()))) m_tempRemoveList.Add(zdo);
        }
        foreach (ZDO zdo in m_tempRemoveList)
        {
            zdo.SetOwner(s_sessionID);
            DestroyZDO(zdo);
        }
        m_tempRemoveList.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int sendQueueSize = peer.m_peer.m_socket.GetSendQueueSize();
        if (!flush && sendQueueSize > 10240) return false;
        int available = 10240 - sendQueueSize;
        if (available < 2048) return false;
        m_tempToSync.Clear();
        CreateSyncList(peer, m_tempToSync);
        if (m_tempToSync.Count == 0) return false;
        ZPackage pkg = new ZPackage();
        ZPackage data = new ZPackage();
        bool sent = false;
        foreach (ZDO zdo in m_tempToSync)
        {
            if (pkg.Size() > available) break;
            peer.m_forceSend.Remove(zdo.m_uid);
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            data.Clear();
            zdo.Serialize(data);
            pkg.Write(data);
            peer.ZDOSent(zdo);
            sent = true;
        }
        pkg.Write(ZDOID.None);
        if (sent) peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return sent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            Vector3 refPos = peer.m_peer.GetRefPos();
            m_tempSectorObjects.Clear();
            m_tempToSyncDistant.Clear();
            FindSectorObjects(ZoneSystem.GetZone(refPos), ZNet.instance.GetSyncedSimulationDistance(), m_tempSectorObjects, m_tempToSyncDistant);
            foreach (ZDO zdo in m_tempSectorObjects) if (peer.ShouldSend(zdo)) toSync.Add(zdo);
            ServerSortSendZDOS(toSync, refPos, peer);
            foreach (ZDO zdo in m_tempToSyncDistant) if (peer.ShouldSend(zdo)) toSync.Add(zdo);
        }
        else
        {
            foreach (ZDO zdo in m_objectsByID.Values) if (zdo.IsOwner() && peer.ShouldSend(zdo)) toSync.Add(zdo);
        }
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null && !toSync.Contains(zdo)) toSync.Insert(0, zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        foreach (ZDO zdo in objects) zdo.m_tempSortValue = (zdo.GetPosition() - refPos).sqrMagnitude;
        objects.Sort((a, b) => a.m_tempSortValue.CompareTo(b.m_tempSortValue));
    }
}
