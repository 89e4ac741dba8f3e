// Stand-in for the game's network layer: ZPackage (real little-endian bytes), ZDOID/ZDO with one value store
// (ZDOExtraData), ZDOMan (by id and by 64 m sector), ZRpc over ZSteamSocket (an in-memory socket pair to the
// server stand-in), ZNet as a client with one server peer, ZNetView. Written from how the plug-in calls it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int p) { m_stream.Position = p; }
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(sbyte v) => m_writer.Write(v);
    public void Write(short v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); uint i = m_reader.ReadUInt32(); return new ZDOID(u, i); }
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)Math.Clamp(x, short.MinValue, short.MaxValue); this.y = (short)Math.Clamp(y, short.MinValue, short.MaxValue); }
    public bool Equals(Vector2s o) => o.x == x && o.y == y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area, m_distantArea; public bool m_distant;
    public SimulationDistance(int area, int distantArea, bool distant) { m_area = area; m_distantArea = distantArea; m_distant = distant; }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of a string that is the same in every run (the game names prefabs and values by it).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode(),
        s_dead = "dead".GetStableHashCode(), s_creator = "creator".GetStableHashCode(), s_fuel = "fuel".GetStableHashCode(),
        s_velHash = "vel".GetStableHashCode(), s_relPosHash = "relPos".GetStableHashCode(), s_relRotHash = "relRot".GetStableHashCode(),
        s_modelIndex = "ModelIndex".GetStableHashCode(), s_skinColor = "SkinColor".GetStableHashCode(), s_hairColor = "HairColor".GetStableHashCode(),
        s_beardItem = "BeardItem".GetStableHashCode(), s_hairItem = "HairItem".GetStableHashCode(), s_noBeard = "NoBeard".GetStableHashCode(), s_noHair = "NoHair".GetStableHashCode(),
        s_helmetItem = "HelmetItem".GetStableHashCode(), s_chestItem = "ChestItem".GetStableHashCode(), s_legItem = "LegItem".GetStableHashCode(),
        s_shoulderItem = "ShoulderItem".GetStableHashCode(), s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode(), s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode(),
        s_utilityItem = "UtilityItem".GetStableHashCode(), s_trinketItem = "TrinketItem".GetStableHashCode(),
        s_leftItem = "LeftItem".GetStableHashCode(), s_leftItemVariant = "LeftItemVariant".GetStableHashCode(), s_leftItemQuality = "LeftItemQuality".GetStableHashCode(),
        s_rightItem = "RightItem".GetStableHashCode(), s_rightItemQuality = "RightItemQuality".GetStableHashCode(),
        s_leftBackItem = "LeftBackItem".GetStableHashCode(), s_leftBackItemVariant = "LeftBackItemVariant".GetStableHashCode(), s_leftBackItemQuality = "LeftBackItemQuality".GetStableHashCode(),
        s_rightBackItem = "RightBackItem".GetStableHashCode(), s_rightBackItemQuality = "RightBackItemQuality".GetStableHashCode(),
        s_pvp = "pvp".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode(), s_playerID = "playerID".GetStableHashCode();
}

/// <summary>The one store of ZDO values: the ZDO getters read it and its setters write it.</summary>
public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
    /// <summary>
    /// All values of a ZDO share one dictionary keyed by hash, so setting a float under a hash
    /// replaces an int stored under that hash, and a Get of the other type then returns the
    /// default; the game's ZDOExtraData keeps a separate table for each value type, where both
    /// would be kept side by side.
    /// </summary>
    internal static readonly Dictionary<ZDOID, Dictionary<int, object>> s_values = new Dictionary<ZDOID, Dictionary<int, object>>();
    internal static readonly Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>> s_conn = new Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>>();
    static Dictionary<int, object> Of(ZDOID id) { if (!s_values.TryGetValue(id, out var d)) s_values[id] = d = new Dictionary<int, object>(); return d; }
    internal static T Get<T>(ZDOID id, int hash, T def) => s_values.TryGetValue(id, out var d) && d.TryGetValue(hash, out var v) && v is T t ? t : def;
    public static void Set(ZDOID id, int hash, float v) => Of(id)[hash] = v;
    public static void Set(ZDOID id, int hash, int v) => Of(id)[hash] = v;
    public static void Set(ZDOID id, int hash, long v) => Of(id)[hash] = v;
    public static void Set(ZDOID id, int hash, Vector3 v) => Of(id)[hash] = v;
    public static void Set(ZDOID id, int hash, Quaternion v) => Of(id)[hash] = v;
    public static void Set(ZDOID id, int hash, string v) => Of(id)[hash] = v;
    public static void SetConnection(ZDOID id, ConnectionType t, ZDOID target)
    {
        if (!s_conn.TryGetValue(id, out var d)) s_conn[id] = d = new Dictionary<ConnectionType, ZDOID>();
        if (target.IsNone()) d.Remove(t); else d[t] = target;
    }
    internal static ZDOID GetConnection(ZDOID id, ConnectionType t) => s_conn.TryGetValue(id, out var d) && d.TryGetValue(t, out var z) ? z : ZDOID.None;
    internal static void Release(ZDOID id) { s_values.Remove(id); s_conn.Remove(id); }
}

public class ZDO
{
    public ZDOID m_uid;
    Vector3 m_position;
    Vector3 m_rotation;
    int m_prefab;
    long m_owner;
    internal Vector2s m_sector = new Vector2s(short.MinValue, short.MinValue);
    internal bool m_valid = true;
    public bool Created;
    public bool Persistent = true;
    public bool Distant;
    public uint DataRevision { get; private set; }
    public uint OwnerRevision { get; private set; }
    internal ZDO(ZDOID id, Vector3 pos) { m_uid = id; m_position = pos; }
    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int p) { m_prefab = p; DataRevision++; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p)
    {
        if (m_position == p) return;
        m_position = p; DataRevision++;
        ZDOMan.instance?.UpdateSector(this);
    }
    public Quaternion GetRotation() => Quaternion.Euler(m_rotation);
    public void SetRotation(Quaternion q) { m_rotation = q.eulerAngles; DataRevision++; }
    public Vector2s GetSector() => m_sector;
    public void InvalidateSector() => ZDOMan.instance?.RemoveFromSector(this);
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }
    internal void SetOwnerInternal(long uid) => m_owner = uid;
    public int GetInt(int hash, int def = 0) => ZDOExtraData.Get(m_uid, hash, def);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => ZDOExtraData.Get(m_uid, hash, def);
    public long GetLong(int hash, long def = 0L) => ZDOExtraData.Get(m_uid, hash, def);
    public bool GetBool(int hash, bool def = false) => ZDOExtraData.Get(m_uid, hash, def ? 1 : 0) != 0;
    public string GetString(int hash, string def = "") => ZDOExtraData.Get(m_uid, hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => ZDOExtraData.Get(m_uid, hash, def);
    public Quaternion GetQuaternion(int hash, Quaternion def) => ZDOExtraData.Get(m_uid, hash, def);
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType t) => ZDOExtraData.GetConnection(m_uid, t);
    public void Set(int hash, int v) { ZDOExtraData.Set(m_uid, hash, v); DataRevision++; }
    public void Set(int hash, float v) { ZDOExtraData.Set(m_uid, hash, v); DataRevision++; }
    public void Set(int hash, long v) { ZDOExtraData.Set(m_uid, hash, v); DataRevision++; }
    public void Set(int hash, bool v) { ZDOExtraData.Set(m_uid, hash, v ? 1 : 0); DataRevision++; }
    public void Set(int hash, string v) { ZDOExtraData.Set(m_uid, hash, v); DataRevision++; }
    public void Set(int hash, Vector3 v) { ZDOExtraData.Set(m_uid, hash, v); DataRevision++; }
    public void Set(int hash, Quaternion v) { ZDOExtraData.Set(m_uid, hash, v); DataRevision++; }
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>Holds the ZDOs by id and by sector (64 m zones), and runs the send pass.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    readonly Dictionary<ZDOID, uint> m_sentRevision = new Dictionary<ZDOID, uint>();
    public int SyncListCalls, SyncedLast;
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;
    public int NrOfObjects() => m_objectsByID.Count;
    public ZDO CreateNewZDO(Vector3 pos, int prefab) => CreateNewZDO(new ZDOID(s_sessionID, m_nextUid++), pos, prefab, s_sessionID);
    public ZDO CreateNewZDO(ZDOID id, Vector3 pos, int prefab, long owner)
    {
        var z = new ZDO(id, pos); z.SetPrefab(prefab); z.SetOwnerInternal(owner);
        m_objectsByID[id] = z; UpdateSector(z);
        return z;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public IEnumerable<ZDO> All => m_objectsByID.Values;
    /// <summary>
    /// This removes an owned ZDO only on this side and queues no destroy message for peers, whereas
    /// the game's ZDOMan also sends the ids of destroyed ZDOs to the other peers.
    /// </summary>
    public void DestroyZDO(ZDO z)
    {
        if (z == null || !z.IsOwner()) return;
        Remove(z);
    }
    internal void Remove(ZDO z)
    {
        RemoveFromSector(z);
        m_objectsByID.Remove(z.m_uid);
        m_deadZDOs[z.m_uid] = DateTime.UtcNow.Ticks;
        z.m_valid = false;
        ZDOExtraData.Release(z.m_uid);
    }
    internal static Vector2s SectorOf(Vector3 p) => ZoneSystem.GetZone(p);
    internal void UpdateSector(ZDO z)
    {
        Vector2s s = SectorOf(z.GetPosition());
        if (s == z.m_sector && m_objectsBySector.TryGetValue(s, out var cur) && cur.Contains(z)) return;
        RemoveFromSector(z);
        if (!m_objectsBySector.TryGetValue(s, out var l)) m_objectsBySector[s] = l = new List<ZDO>();
        l.Add(z); z.m_sector = s;
    }
    internal void RemoveFromSector(ZDO z)
    {
        if (m_objectsBySector.TryGetValue(z.m_sector, out var l)) l.Remove(z);
        z.m_sector = new Vector2s(short.MinValue, short.MinValue);
    }
    /// <summary>ZDOs in the sectors around a sector: the near area, then the distant ring (Distant ZDOs only).</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance dist, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = dist.m_area, far = Math.Max(dist.m_distantArea, area);
        for (int y = sector.y - far; y <= sector.y + far; y++)
            for (int x = sector.x - far; x <= sector.x + far; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(x, y), out var l)) continue;
                bool near = Math.Abs(x - sector.x) <= area && Math.Abs(y - sector.y) <= area;
                foreach (var z in l)
                {
                    if (near) sectorObjects.Add(z);
                    else if (distantSectorObjects != null && z.Distant) distantSectorObjects.Add(z);
                }
            }
    }

    /// <summary>The send pass: own ZDOs whose data changed since they were last sent go to the peer.</summary>
    internal void SendZDOs(ZNetPeer peer)
    {
        var toSync = new List<ZDO>();
        CreateSyncList(peer, toSync);
        SyncListCalls++; SyncedLast = toSync.Count;
        if (toSync.Count == 0) return;
        var pkg = new ZPackage(); pkg.Write(toSync.Count);
        foreach (var z in toSync)
        {
            WriteZDO(pkg, z);
            m_sentRevision[z.m_uid] = z.DataRevision;
        }
        peer.m_rpc.Invoke("ZDOData", pkg);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZNetPeer peer, List<ZDO> toSync)
    {
        foreach (var z in m_objectsByID.Values)
            if (z.IsOwner() && (!m_sentRevision.TryGetValue(z.m_uid, out uint r) || r != z.DataRevision)) toSync.Add(z);
    }
    /// <summary>
    /// Only int, float, long, string and Vector3 values are written, with bools going out as ints
    /// because they are stored that way; Quaternion values and connections are left out, unlike the
    /// game's ZDO serialization, which carries them as well.
    /// </summary>
    internal static void WriteZDO(ZPackage pkg, ZDO z)
    {
        pkg.Write(z.m_uid); pkg.Write(z.GetPrefab()); pkg.Write(z.GetOwner()); pkg.Write(z.GetPosition()); pkg.Write(z.GetRotation());
        pkg.Write(z.Distant);
        var vals = ZDOExtraData.s_values.TryGetValue(z.m_uid, out var d) ? d : new Dictionary<int, object>();
        var simple = vals.Where(kv => kv.Value is int || kv.Value is float || kv.Value is long || kv.Value is string || kv.Value is Vector3).ToList();
        pkg.Write(simple.Count);
        foreach (var kv in simple)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: pkg.Write((byte)0); pkg.Write(i); break;
                case float f: pkg.Write((byte)1); pkg.Write(f); break;
                case long l: pkg.Write((byte)2); pkg.Write(l); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break;
                case Vector3 v: pkg.Write((byte)4); pkg.Write(v); break;
            }
        }
    }
    /// <summary>Applies ZDOs the server sent (created when new; foreign ones only).</summary>
    internal void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDOID id = pkg.ReadZDOID(); int prefab = pkg.ReadInt(); long owner = pkg.ReadLong();
            Vector3 pos = pkg.ReadVector3(); Quaternion rot = pkg.ReadQuaternion(); bool distant = pkg.ReadBool();
            ZDO z = GetZDO(id);
            bool mine = z != null && z.IsOwner();
            if (z == null) { z = CreateNewZDO(id, pos, prefab, owner); z.Distant = distant; z.SetRotation(rot); }
            else if (!mine) { z.SetOwner(owner); z.SetPosition(pos); z.SetRotation(rot); }
            int nv = pkg.ReadInt();
            for (int k = 0; k < nv; k++)
            {
                int h = pkg.ReadInt(); byte t = pkg.ReadByte();
                object v = t switch { 0 => pkg.ReadInt(), 1 => pkg.ReadSingle(), 2 => pkg.ReadLong(), 3 => pkg.ReadString(), _ => (object)pkg.ReadVector3() };
                if (mine) continue;
                switch (v) { case int iv: z.Set(h, iv); break; case float fv: z.Set(h, fv); break; case long lv: z.Set(h, lv); break; case string sv: z.Set(h, sv); break; case Vector3 vv: z.Set(h, vv); break; }
            }
        }
    }
    internal void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { var z = GetZDO(pkg.ReadZDOID()); if (z != null && !z.IsOwner()) Remove(z); }
    }
}

/// <summary>An in-memory socket; two of them make a connected pair (client and server stand-in).</summary>
public class ZSteamSocket
{
    readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    ZSteamSocket m_peer;
    public long SentBytes, RecvBytes;
    public bool Connected = true;
    double m_t0 = Time.realtimeSinceStartup;
    public static (ZSteamSocket client, ZSteamSocket server) Pair()
    {
        var a = new ZSteamSocket(); var b = new ZSteamSocket(); a.m_peer = b; b.m_peer = a;
        return (a, b);
    }
    public bool IsConnected() => Connected && m_peer != null && m_peer.Connected;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Send(ZPackage pkg)
    {
        if (!IsConnected() || pkg.Size() == 0) return;
        byte[] b = pkg.GetArray(); SentBytes += b.Length;
        lock (m_peer.m_inbox) m_peer.m_inbox.Enqueue(b);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZPackage Recv()
    {
        lock (m_inbox)
        {
            if (m_inbox.Count == 0) return null;
            byte[] b = m_inbox.Dequeue(); RecvBytes += b.Length;
            return new ZPackage(b);
        }
    }
    public void Close() { Connected = false; }
    /// <summary>
    /// Quality is fixed at 1 and ping at 0, and the byte rates are averages over the socket's whole
    /// life, counted as at least one second. The game's socket instead reports measured figures
    /// from its transport.
    /// </summary>
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        float t = Math.Max(1f, (float)(Time.realtimeSinceStartup - m_t0));
        localQuality = remoteQuality = 1f; ping = 0;
        outByteSec = SentBytes / t; inByteSec = RecvBytes / t;
    }
}

/// <summary>Remote calls by name over a socket: the name's stable hash, then the arguments.</summary>
public class ZRpc
{
    readonly ZSteamSocket m_socket;
    readonly Dictionary<int, (Type[] types, Delegate fn)> m_functions = new Dictionary<int, (Type[], Delegate)>();
    public readonly Dictionary<string, int> Received = new Dictionary<string, int>();
    readonly Dictionary<int, string> m_names = new Dictionary<int, string>();
    public ZRpc(ZSteamSocket socket) { m_socket = socket; }
    public ZSteamSocket GetSocket() => m_socket;
    void Reg(string name, Delegate d, params Type[] t) { int h = name.GetStableHashCode(); m_functions[h] = (t, d); m_names[h] = name; }
    public void Register(string name, Action<ZRpc> f) => Reg(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Reg(name, f, typeof(T));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Reg(name, f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Reg(name, f, typeof(T), typeof(U), typeof(V));
    public void Register<T, U, V, W>(string name, Action<ZRpc, T, U, V, W> f) => Reg(name, f, typeof(T), typeof(U), typeof(V), typeof(W));
    public void Register<T, U, V, W, X>(string name, Action<ZRpc, T, U, V, W, X> f) => Reg(name, f, typeof(T), typeof(U), typeof(V), typeof(W), typeof(X));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    public void Invoke(string method, params object[] args)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object a in args) WriteArg(pkg, a);
        m_socket.Send(pkg);
    }
    static void WriteArg(ZPackage p, object a)
    {
        switch (a)
        {
            case int i: p.Write(i); break;
            case uint u: p.Write(u); break;
            case long l: p.Write(l); break;
            case float f: p.Write(f); break;
            case double d: p.Write(d); break;
            case bool b: p.Write(b); break;
            case string s: p.Write(s); break;
            case byte[] ba: p.Write(ba); break;
            case ZPackage z: p.Write(z); break;
            case ZDOID id: p.Write(id); break;
            case Vector3 v: p.Write(v); break;
            case Quaternion q: p.Write(q); break;
            default: throw new ArgumentException("ZRpc: cannot send " + a?.GetType());
        }
    }
    static object ReadArg(ZPackage p, Type t)
    {
        if (t == typeof(int)) return p.ReadInt();
        if (t == typeof(uint)) return p.ReadUInt();
        if (t == typeof(long)) return p.ReadLong();
        if (t == typeof(float)) return p.ReadSingle();
        if (t == typeof(double)) return p.ReadDouble();
        if (t == typeof(bool)) return p.ReadBool();
        if (t == typeof(string)) return p.ReadString();
        if (t == typeof(byte[])) return p.ReadByteArray();
        if (t == typeof(ZPackage)) return p.ReadPackage();
        if (t == typeof(ZDOID)) return p.ReadZDOID();
        if (t == typeof(Vector3)) return p.ReadVector3();
        if (t == typeof(Quaternion)) return p.ReadQuaternion();
        throw new ArgumentException("ZRpc: cannot read " + t);
    }
    /// <summary>Reads the socket until it is empty and calls the registered handlers.</summary>
    public void Update()
    {
        ZPackage pkg;
        int guard = 0;
        while (guard++ < 10000 && (pkg = m_socket.Recv()) != null)
        {
            int h = pkg.ReadInt();
            if (!m_functions.TryGetValue(h, out var f)) continue;
            string name = m_names[h];
            Received[name] = Received.TryGetValue(name, out int c) ? c + 1 : 1;
            var args = new object[f.types.Length + 1]; args[0] = this;
            for (int i = 0; i < f.types.Length; i++) args[i + 1] = ReadArg(pkg, f.types[i]);
            try { f.fn.DynamicInvoke(args); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSteamSocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_ready;
    public ZNetPeer(ZSteamSocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
    public bool IsReady() => m_ready && m_socket.IsConnected();
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    public bool m_persistent = true;
    public bool m_distant;
    /// <summary>
    /// m_persistent is never copied to the ZDO here, so ZDO.Persistent keeps its default of true;
    /// the game's view copies it onto the ZDO at this point.
    /// </summary>
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // Made by the scene for an existing ZDO, or placed anew: then it gets an own ZDO.
        m_zdo = ZNetScene.s_creatingZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabHash(gameObject));
        m_zdo.Created = true;
        m_zdo.Distant = m_distant;
        if (ZNetScene.s_creatingZDO == null) m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    private void OnDestroy() { ZNetScene.instance?.RemoveInstance(this); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { if (m_zdo != null) m_zdo.Created = false; m_zdo = null; }
    internal void SetZDO(ZDO z) { m_zdo = z; }
    public void Destroy() { ZNetScene.instance?.Destroy(gameObject); }
    /// <summary>Routed calls on this object run at once for the owner (one client here).</summary>
    public void InvokeRPC(string method, params object[] args)
    {
        // The handler is the first component method whose C# name equals the method argument,
        // called by reflection with the local session id as the sender, and nothing happens when
        // none matches. The game's view instead sends the call by its registered name through
        // routed RPC to the owner.
        var m = GetComponents<MonoBehaviour>().Select(c => (c, c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))).FirstOrDefault(x => x.Item2 != null);
        if (m.Item2 == null) return;
        var full = new object[args.Length + 1]; full[0] = ZDOMan.GetSessionID(); Array.Copy(args, 0, full, 1, args.Length);
        m.Item2.Invoke(m.c, full);
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
}
