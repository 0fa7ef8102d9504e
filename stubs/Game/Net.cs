// Stand-in for the game: the network in one process (session, peers, RPCs, packages, networked views, the scene).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

// The session: the local peer is the server unless the host says otherwise.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID = 4242L;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public DateTime m_startTime = new DateTime(2000, 1, 1);
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZNetPeer m_serverPeer;

    public void Awake() { instance = this; }

    // Calls sent over peers arrive here, one frame later, as over a network.
    public void Update() { ZRpc.DeliverPending(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }

    public long GetWorldUID() => m_worldUID;
    public void SetWorldUID(long uid) => m_worldUID = uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public DateTime GetTime() => m_startTime.AddMilliseconds(Math.Round(Time.timeAsDouble * 1000d));

    // The host's helper: connects a peer made of two ZRpc ends joined in process and returns it.
    public ZNetPeer AddPeer(long uid, ZDOID characterID)
    {
        var local = new ZRpc();
        var remote = new ZRpc();
        local.m_remote = remote;
        remote.m_remote = local;
        var peer = new ZNetPeer { m_rpc = local, m_uid = uid, m_characterID = characterID };
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { peer.m_ready = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        if (m_serverPeer == peer) m_serverPeer = null;
        if (peer.m_rpc != null) peer.m_rpc.m_remote = null;
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public bool m_ready = true;

    public bool IsReady() => m_ready;
}

// One end of a connection: Invoke reaches the handler registered on the other end when ZNet next updates.
public partial class ZRpc
{
    public static List<Action> s_pending = new List<Action>();
    public ZRpc m_remote;
    public Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, a) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, a) => f(rpc, (T)a[0]);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name] = (rpc, a) => f(rpc, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name] = (rpc, a) => f(rpc, (T)a[0], (U)a[1], (V)a[2]);
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>
    /// Unlike the game, which writes the call into a package and sends it over the peer's socket,
    /// this stub queues it in process and drops it silently when the far end is gone (m_remote is
    /// null).
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        ZRpc target = m_remote;
        if (target == null) return;
        var args = new object[parameters.Length];
        for (int i = 0; i < args.Length; i++)
            args[i] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        s_pending.Add(() => { if (target.m_functions.TryGetValue(method, out Action<ZRpc, object[]> f)) f(target, args); });
    }

    // Runs the calls sent so far (ZNet does this every frame; the host may call it too).
    public static void DeliverPending()
    {
        Action[] due = s_pending.ToArray();
        s_pending.Clear();
        foreach (Action call in due) call();
    }
}

// A byte package; reading past the end throws an EndOfStreamException (an IOException).
public partial class ZPackage
{
    MemoryStream m_stream;
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? new byte[0] : Convert.FromBase64String(base64)) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); return new ZDOID(user, m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(); return new Vector3(x, y, ReadSingle()); }
    public Vector2i ReadVector2i() { int x = ReadInt(); return new Vector2i(x, ReadInt()); }

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
}

// A networked object: its ZDO and its named RPCs, which reach the handlers registered on this view.
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent = true;
    [NonSerialized] public ZDO m_zdo;
    [NonSerialized] public Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    // Set while the placement ghost is made: its view gets no ZDO nor a place in the scene, and its parts join no list of placed ones.
    public static bool s_ghost;

    public void Awake()
    {
        if (s_ghost) return;
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.m_persistent = m_persistent;
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (W)a[3]);
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>
    /// Unlike the game, this stub ignores targetID and runs only the handler registered on this
    /// same view, at once and in this process; the game routes the call through the network to the
    /// target peer, or to all peers for Everybody.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Action<long, object[]> f)) f(ZDOMan.GetSessionID(), parameters);
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
}

// The scene: the networked prefabs and every live view by its ZDO.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    // Keeps owned ZDOs where their objects stand.
    public void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value == null || !pair.Key.IsOwner()) continue;
            pair.Key.SetPosition(pair.Value.transform.position);
            pair.Key.SetRotation(pair.Value.transform.rotation);
        }
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        return zdo == null ? null : FindInstance(zdo);
    }

    public GameObject FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    // Removes a networked object and its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go == null ? null : go.GetComponent<ZNetView>();
        ZDO zdo = view == null ? null : view.GetZDO();
        UnityEngine.Object.Destroy(go);
        if (zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
    }
}
