// Stand-in for the game's network layer (ZNet, ZNetPeer, ZRoutedRpc, ZPackage, ZDO, ZDOID, ZDOMan,
// ZNetView): one process is the server and the local client at once. ZDOs store typed values; RPCs
// reach handlers registered here with the sender's id; a peer can join, a call can arrive from a
// peer (Deliver), and calls addressed to a peer land in ZRoutedRpc.m_outbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same in every run, unlike string.GetHashCode: 32-bit FNV-1a over the UTF-16 code units.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own stable hash uses a different algorithm, so a hash made here does not
            // match the one the game stores for the same string. Hashes only agree with other
            // hashes made by this stub.
            uint hash = 2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }
    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;

    internal void WriteParam(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] bytes: Write(bytes); break;
            case ZPackage p: Write(p); break;
            case ZDOID id: Write(id); break;
            case Vector3 v: Write(v); break;
            default: throw new ArgumentException("Unsupported RPC parameter type " + value?.GetType());
        }
    }

    internal object ReadParam(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("Unsupported RPC parameter type " + type);
    }

    internal static ZPackage Pack(object[] args)
    {
        var pkg = new ZPackage();
        foreach (object arg in args)
            pkg.WriteParam(arg);
        pkg.SetPos(0);
        return pkg;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    // One map per value type, as the game keeps them: a float and a string may share a name.
    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(typeof(T).Name + ":" + name, out object v) ? (T)v : defaultValue;
    private void SetValue<T>(string name, T value) => m_values[typeof(T).Name + ":" + name] = value;

    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    public void Set(string name, float value) => SetValue(name, value);
    public void Set(string name, int value) => SetValue(name, value);
    public void Set(string name, long value) => SetValue(name, value);
    public void Set(string name, bool value) => SetValue(name, value ? 1 : 0);
    public void Set(string name, string value) => SetValue(name, value);

    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_values.Count);
        foreach (KeyValuePair<string, object> pair in m_values)
        {
            pkg.Write(pair.Key);
            pkg.WriteParam(pair.Value);
        }
    }

    internal static ZDO Read(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            zdo.m_values[key] = pkg.ReadParam(Type.GetType("System." + key.Substring(0, key.IndexOf(':'))));
        }
        return zdo;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;
    // ZDOs forced to a peer: (peer uid, ZDO id), readable by a host.
    public readonly List<KeyValuePair<long, ZDOID>> m_forcedSends = new List<KeyValuePair<long, ZDOID>>();

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null)
            m_objectsByID.Remove(zdo.m_uid);
    }

    // Fills zdos with every ZDO of the prefab, a batch of 100 per call from index on; true when done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = m_objectsByID.Values.ToList();
        int end = Math.Min(all.Count, index + 100);
        for (; index < end; index++)
            if (all[index].GetPrefab() == hash)
                zdos.Add(all[index]);
        return index >= all.Count;
    }

    public void ForceSendZDO(long peerID, ZDOID id) => m_forcedSends.Add(new KeyValuePair<long, ZDOID>(peerID, id));

    public ZPackage Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_objectsByID.Count);
        foreach (ZDO zdo in m_objectsByID.Values)
            zdo.Save(pkg);
        return pkg;
    }

    // World load: reads the ZDOs a Save wrote.
    public void Load(ZPackage pkg)
    {
        pkg.SetPos(0);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = ZDO.Read(pkg);
            zdo.SetOwner(GetSessionID());
            m_objectsByID[zdo.m_uid] = zdo;
            m_nextUid = Math.Max(m_nextUid, zdo.m_uid.ID + 1);
        }
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public ISocket m_socket;

    public ZNetPeer(ISocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_uid = uid;
        m_playerName = playerName;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static event Action<ZNetPeer> PeerConnected;
    private static long s_uid = 1000001L;
    private static readonly DateTime s_epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
        new ZRoutedRpc();
        new ZDOMan();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public bool IsServer() => m_isServer;
    /// <summary>
    /// There is one fixed id for every run, shared by the server and the local client. In the game,
    /// each session draws its own random id.
    /// </summary>
    public static long GetUID() => s_uid;
    /// <summary>
    /// Both clocks here follow Unity's Time.time, counted from the start of play. The game's clocks
    /// run on the network time that the server keeps and synchronizes.
    /// </summary>
    public DateTime GetTime() => s_epoch.AddSeconds(Time.time);
    public double GetTimeSeconds() => Time.time;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    // A peer (another player's connection) joins this server.
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        PeerConnected?.Invoke(peer);
    }

    // The peer leaves.
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);
}

// The handlers registered under RPC names, each called with the sender and its parameters read back.
internal class RpcTable
{
    private readonly Dictionary<int, Tuple<Type[], Action<long, object[]>>> m_handlers = new Dictionary<int, Tuple<Type[], Action<long, object[]>>>();

    public void Add(string name, Type[] types, Action<long, object[]> f) => m_handlers[name.GetStableHashCode()] = Tuple.Create(types, f);

    public void Invoke(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_handlers.TryGetValue(data.m_methodName.GetStableHashCode(), out var f))
            f.Item2(data.m_senderPeerID, f.Item1.Select(t => data.m_parameters.ReadParam(t)).ToArray());
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public string m_methodName;
        public ZPackage m_parameters;
    }

    private readonly RpcTable m_functions = new RpcTable();
    // Calls addressed to another peer, readable by a host.
    public readonly List<RoutedRPCData> m_outbox = new List<RoutedRPCData>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions.Add(name, new Type[0], (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance == null || ZNet.instance.IsServer() ? ZNet.GetUID() : GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodName = methodName,
            m_parameters = ZPackage.Pack(parameters)
        };
        if (targetPeerID == Everybody && ZNet.instance != null)
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                m_outbox.Add(new RoutedRPCData { m_senderPeerID = data.m_senderPeerID, m_targetPeerID = peer.m_uid, m_targetZDO = targetZDO, m_methodName = methodName, m_parameters = ZPackage.Pack(parameters) });
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
            Handle(data);
        else
            m_outbox.Add(data);
    }

    private static long GetServerPeerID() => ZNet.instance?.GetPeers().FirstOrDefault()?.m_uid ?? 0L;

    // A call arriving from a peer, as the network would deliver it.
    public void Deliver(long senderPeerID, string methodName, params object[] parameters) =>
        Deliver(senderPeerID, ZDOID.None, methodName, parameters);

    public void Deliver(long senderPeerID, ZDOID targetZDO, string methodName, params object[] parameters) =>
        Handle(new RoutedRPCData { m_senderPeerID = senderPeerID, m_targetPeerID = ZNet.GetUID(), m_targetZDO = targetZDO, m_methodName = methodName, m_parameters = ZPackage.Pack(parameters) });

    private void Handle(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance?.FindInstance(data.m_targetZDO)?.GetComponent<ZNetView>();
            view?.HandleRoutedRPC(data);
            return;
        }
        m_functions.Invoke(data);
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly RpcTable m_functions = new RpcTable();

    private void Awake()
    {
        if (ZDOMan.instance == null)
            return;
        string prefabName = gameObject.name.Replace("(Clone)", "");
        // Every view gets a brand-new ZDO owned by this session, even when it stands for a saved
        // object. The game instead binds a view to the existing ZDO that the scene spawned it
        // from.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions.Add(name, new Type[0], (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));

    // To the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        m_functions.Invoke(data);
    }
}
