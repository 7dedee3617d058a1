// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Stub of the game's object data. ZDOID identifies a ZDO, and Vector2s names a zone. ZDO keeps
/// position, sector, owner and typed values keyed by hashes. DataRevision rises only when a value
/// actually changes, and for position only on the owner. OwnerRevision rises when the owner
/// changes. ZPackage reads and writes these values through one memory stream, which ZDO.Serialize
/// and Deserialize use.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public bool Equals(ZDOID other) { return this == other; }
    public override bool Equals(object obj) { return obj is ZDOID other && this == other; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public static bool operator ==(Vector2s a, Vector2s b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2s a, Vector2s b) { return !(a == b); }
    public bool Equals(Vector2s other) { return this == other; }
    public override bool Equals(object obj) { return obj is Vector2s other && this == other; }
    public override int GetHashCode() { return x << 16 | (ushort)y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public static class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal }
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;
    public float m_tempSortValue;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;
    private long m_owner;
    private bool m_persistent;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public bool Persistent
    {
        get { return m_persistent; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { m_persistent = value; }
    }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public bool Created { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
        m_uid = ZDOID.None;
        m_tempSortValue = 0f;
        m_prefab = 0;
        m_position = Vector3.zero;
        m_rotation = Quaternion.identity;
        m_sector = default;
        m_owner = 0L;
        m_persistent = Distant = Created = false;
        Type = ObjectType.Default;
        DataRevision = 0U;
        OwnerRevision = 0;
        m_ints.Clear(); m_floats.Clear(); m_longs.Clear(); m_strings.Clear(); m_vec3.Clear(); m_quats.Clear(); m_byteArrays.Clear(); m_connections.Clear();
    }

    public bool IsValid() { return m_uid != ZDOID.None; }
    public void IncreaseDataRevision() { DataRevision++; }
    public void IncreaseOwnerRevision() { OwnerRevision++; }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { if (m_prefab == prefab) return; m_prefab = prefab; IncreaseDataRevision(); }
    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public Vector2s GetSector() { return m_sector; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPosition(Vector3 pos) { InternalSetPosition(pos); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        SetSector(ZoneSystem.GetZone(pos));
        if (IsOwner()) IncreaseDataRevision();
    }

    private void SetSector(Vector2s sector)
    {
        if (m_sector == sector) return;
        ZDOMan man = ZDOMan.instance;
        if (man != null && m_uid != ZDOID.None) man.RemoveFromSector(this, m_sector);
        m_sector = sector;
        if (man != null && m_uid != ZDOID.None) man.AddToSector(this, m_sector);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        IncreaseOwnerRevision();
    }

    public void SetOwnerInternal(long uid) { m_owner = uid; }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return m_connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target == ZDOID.None) m_connections.Remove(type);
        else m_connections[type] = target;
        IncreaseDataRevision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (GetConnectionZDOID(type) == target) return;
        SetConnection(type, target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, int value) { if (Store(m_ints, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, float value) { if (Store(m_floats, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, long value) { if (Store(m_longs, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, string value) { if (Store(m_strings, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Vector3 value) { if (Store(m_vec3, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Quaternion value) { if (Store(m_quats, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, byte[] value) { if (Store(m_byteArrays, hash, value)) IncreaseDataRevision(); }

    private static bool Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        values[hash] = value;
        return true;
    }

    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { return m_longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue; }

    /// <summary>
    /// This uses its own layout, not the game's: flags, type, prefab and rotation, then each table
    /// as a count followed by pairs. It leaves out the id, owner, position and sector, so
    /// Deserialize keeps whatever position and sector the ZDO already has.
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_persistent); pkg.Write(Distant); pkg.Write((byte)Type);
        pkg.Write(m_prefab); pkg.Write(m_rotation);
        pkg.Write(m_ints.Count); foreach (KeyValuePair<int, int> p in m_ints) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_floats.Count); foreach (KeyValuePair<int, float> p in m_floats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_longs.Count); foreach (KeyValuePair<int, long> p in m_longs) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_strings.Count); foreach (KeyValuePair<int, string> p in m_strings) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_vec3.Count); foreach (KeyValuePair<int, Vector3> p in m_vec3) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_quats.Count); foreach (KeyValuePair<int, Quaternion> p in m_quats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_byteArrays.Count); foreach (KeyValuePair<int, byte[]> p in m_byteArrays) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_connections.Count); foreach (KeyValuePair<ZDOExtraData.ConnectionType, ZDOID> p in m_connections) { pkg.Write((byte)p.Key); pkg.Write(p.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_persistent = pkg.ReadBool(); Distant = pkg.ReadBool(); Type = (ObjectType)pkg.ReadByte();
        m_prefab = pkg.ReadInt(); m_rotation = pkg.ReadQuaternion();
        m_ints.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        m_floats.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadFloat();
        m_longs.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        m_strings.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        m_vec3.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        m_quats.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        m_byteArrays.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        m_connections.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_connections[(ZDOExtraData.ConnectionType)pkg.ReadByte()] = pkg.ReadZDOID();
    }

    public override string ToString() { return "ZDO " + m_uid + " prefab " + m_prefab; }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_writer.Flush(); m_stream.Position = 0; }

    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    public void Write(byte data) { m_writer.Write(data); }
    public void Write(ushort data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public byte ReadByte() { return m_reader.ReadByte(); }
    public ushort ReadUShort() { return m_reader.ReadUInt16(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadFloat() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); return new ZDOID(user, m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { float x = ReadFloat(), y = ReadFloat(); return new Vector3(x, y, ReadFloat()); }
    public Quaternion ReadQuaternion() { float x = ReadFloat(), y = ReadFloat(), z = ReadFloat(); return new Quaternion(x, y, z, ReadFloat()); }
}
