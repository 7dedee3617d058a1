// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    int GetSendQueueSize();
    void Close();
}

public class ZPlayFabSocket : ISocket
{
    // The stand-in connection's send rate, in bytes per second.
    private const float c_sendRate = 153600f;
    private readonly Queue<ZPackage> m_sendQueue = new Queue<ZPackage>();
    private float m_partyResetTimeout;
    private float m_sendAllowance;
    private bool m_closed;

    public bool IsConnected() { return !m_closed; }
    public void Send(ZPackage pkg) { if (!m_closed) m_sendQueue.Enqueue(pkg); }

    public int GetSendQueueSize()
    {
        int size = 0;
        foreach (ZPackage pkg in m_sendQueue) size += pkg.Size();
        return size;
    }

    public void Close() { m_closed = true; m_sendQueue.Clear(); }

    // The transport: each update sends the queued packets, in order, that the send rate allows; a sent packet leaves the queue.
    internal void Update(float dt)
    {
        m_sendAllowance += c_sendRate * dt;
        while (m_sendQueue.Count > 0 && m_sendQueue.Peek().Size() <= m_sendAllowance) m_sendAllowance -= m_sendQueue.Dequeue().Size();
        if (m_sendQueue.Count == 0) m_sendAllowance = 0f;
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private float m_timeSinceLastPing;
    public readonly List<KeyValuePair<string, ZPackage>> m_outbox = new List<KeyValuePair<string, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }
    public bool IsConnected() { return m_socket != null && m_socket.IsConnected(); }
    public float GetTimeSinceLastPing() { return m_timeSinceLastPing; }
    public void Update(float dt)
    {
        m_timeSinceLastPing += dt;
        (m_socket as ZPlayFabSocket)?.Update(dt);
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        Serialize(parameters, pkg);
        pkg.SetPos(0);
        // The package carries only the parameters, with no method hash written ahead of them as
        // Valheim's ZRpc.Invoke does. The name and package are kept in m_outbox instead, and
        // neither is sent while the RPC is disconnected.
        m_outbox.Add(new KeyValuePair<string, ZPackage>(method, pkg));
        m_socket.Send(pkg);
    }

    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                // Parameter types that Valheim's ZRpc also writes, such as List<string> or
                // HitData, throw here.
                default: throw new ArgumentException("ZRpc: unsupported parameter " + p?.GetType());
            }
        }
    }

    public static object Deserialize(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadFloat();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        throw new ArgumentException("ZRpc: unsupported parameter " + type);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0L; }
    public Vector3 GetRefPos() { return m_refPos; }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }

    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender); }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID == self || targetPeerID == Everybody)
        {
            ZPackage pkg = new ZPackage();
            ZRpc.Serialize(parameters, pkg);
            pkg.SetPos(0);
            HandleRoutedRPC(self, targetZDO, methodName.GetStableHashCode(), pkg);
        }
        if (targetPeerID == self || ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady()) continue;
            // Peers get a direct call under the method's own name. Valheim instead wraps the
            // target, sender and ZDO into a routed message. A client here sends only to server
            // peers.
            if (m_server ? targetPeerID == Everybody || peer.m_uid == targetPeerID : peer.m_server) peer.m_rpc.Invoke(methodName, parameters);
        }
    }

    private void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, ZPackage parameters)
    {
        if (targetZDO == ZDOID.None)
        {
            if (m_functions.TryGetValue(methodHash, out Action<long, ZPackage> f)) f(sender, parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(sender, methodHash, parameters);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    /// <summary>
    /// This is fixed at true and nothing sets it or m_isDedicated, so every ZNet here acts as a
    /// non-dedicated server. Valheim's ZNet takes both from how the session was started.
    /// </summary>
    private static bool m_isServer = true;
    private static bool m_isDedicated;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition;
    private SimulationDistance m_simulationDistance = new SimulationDistance(2, 2, true);
    private double m_netTime;
    private float m_periodicSendTimer;

    private void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(512);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        m_zdoMan?.ShutDown();
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        m_netTime += dt;
        UpdatePeers(dt);
        m_zdoMan.Update(dt);
        m_periodicSendTimer += dt;
        if (m_periodicSendTimer < 2f) return;
        m_periodicSendTimer = 0f;
        if (IsServer()) SendPlayerList();
        else foreach (ZNetPeer peer in m_peers) if (peer.m_server && peer.IsReady()) SendServerSyncPlayerData(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePeers(float dt)
    {
        for (int i = m_peers.Count - 1; i >= 0; i--)
        {
            ZNetPeer peer = m_peers[i];
            peer.m_rpc.Update(dt);
            if (peer.m_rpc.IsConnected()) continue;
            m_peers.RemoveAt(i);
            m_zdoMan.RemovePeer(peer);
        }
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public double GetTimeSeconds() { return m_netTime; }
    public List<ZNetPeer> GetPeers() { return m_peers; }

    public int GetPeerConnections()
    {
        int count = 0;
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) count++;
        return count;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_rpc == rpc) return peer;
        return null;
    }

    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public bool IsReferencePositionPublic() { return m_publicReferencePosition; }
    public SimulationDistance GetSyncedSimulationDistance() { return m_simulationDistance; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendServerSyncPlayerData(ZNetPeer peer)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_referencePosition);
        pkg.Write(m_publicReferencePosition);
        peer.m_rpc.Invoke("ServerSyncedPlayerData", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = data.ReadVector3();
        peer.m_publicRefPos = data.ReadBool();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendPlayerList()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(GetPeerConnections());
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            pkg.Write(peer.m_playerName);
            pkg.Write(peer.m_characterID);
            pkg.Write(peer.m_publicRefPos);
            if (peer.m_publicRefPos) pkg.Write(peer.m_refPos);
        }
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", pkg);
    }
}
