// Stand-in for the game's ZNet (a client with one server peer) and ZNetScene (prefabs by name and stable
// hash, the create/destroy pass that turns nearby ZDOs into objects and removes the rest).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// ZNet holds one server peer and registers the handlers that feed ZDOMan, the chat and the player
/// list; each frame it reads the socket and sends ZDOs at most every 0.05 s once the server has
/// answered. ZNetScene, each frame, instantiates registered prefabs for the near and distant ZDOs
/// around the reference position, at most ten per frame (a hundred in the first two seconds). It
/// then destroys views whose ZDO became invalid or left range.
/// </summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }
    public struct PlayerInfo
    {
        public string m_name;
        public long m_userID;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }
    public static ZNet instance;
    static ConnectionStatus s_status = ConnectionStatus.None;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    float m_nextSend;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Connects to the server over a socket: the peer becomes ready when the server answers the hello.</summary>
    public void Connect(ZSteamSocket socket, string playerName)
    {
        var peer = new ZNetPeer(socket);
        m_peers.Add(peer);
        s_status = ConnectionStatus.Connecting;
        peer.m_rpc.Register<long>("ServerReady", (rpc, uid) => { peer.m_ready = true; peer.m_uid = uid; s_status = ConnectionStatus.Connected; });
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => ZDOMan.instance.RPC_ZDOData(rpc, pkg));
        peer.m_rpc.Register<ZPackage>("DestroyZDO", (rpc, pkg) => ZDOMan.instance.RPC_DestroyZDO(rpc, pkg));
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Register<long, Vector3, int, string, string>("ChatMessage", (rpc, sender, pos, type, name, text) => Chat.instance?.OnNewChatMessage(sender, pos, (Talker.Type)type, name, text));
        peer.m_rpc.Invoke("PeerInfo", ZDOMan.GetSessionID(), playerName);
    }
    void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
            m_players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_userID = pkg.ReadLong(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3() });
    }
    public static ConnectionStatus GetConnectionStatus() => s_status;
    /// <summary>
    /// Both always give false here, so anything run against this stub takes the client path; the
    /// game's ZNet answers from how the session was started.
    /// </summary>
    public bool IsServer() => false;
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_peers.FirstOrDefault();
    /// <summary>
    /// Gives the local UTC clock, not the time kept in step with the server that the game's ZNet
    /// returns.
    /// </summary>
    public DateTime GetTime() => DateTime.UtcNow;
    public float GetWrappedDayTimeSeconds() => EnvMan.instance != null ? EnvMan.instance.GetDayFraction() * EnvMan.instance.m_dayLengthSec : 0;
    public int GetNrOfPlayers() => Math.Max(1, m_players.Count);
    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        return GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
    }
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(2, 4, true);
    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null) return;
        peer.m_socket.Close();
        m_peers.Remove(peer);
        s_status = ConnectionStatus.ErrorDisconnected;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        long me = ZDOMan.GetSessionID();
        foreach (var p in m_players) if (p.m_publicPosition && p.m_userID != me) playerList.Add(p);
    }
    /// <summary>Reads the socket until empty, then the ZDO send pass.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (var peer in m_peers.ToList())
        {
            peer.m_rpc.Update();
            if (peer.IsReady() && Time.unscaledTime >= m_nextSend)
            {
                m_nextSend = Time.unscaledTime + 0.05f;
                ZDOMan.instance?.SendZDOs(peer);
            }
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static ZDO s_creatingZDO;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private float m_startTime;
    private void Awake() { instance = this; m_startTime = Time.time; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    internal static int PrefabHash(GameObject go) => go.name.Replace("(Clone)", "").GetStableHashCode();
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public bool IsPrefabZDOValid(ZDO zdo) => zdo != null && zdo.IsValid() && GetPrefab(zdo.GetPrefab()) != null;
    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZNetView view)
    {
        var z = view.GetZDO();
        if (z != null && m_instances.TryGetValue(z, out var v) && v == view) { m_instances.Remove(z); z.Created = false; }
    }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        var z = ZDOMan.instance?.GetZDO(id);
        var v = FindInstance(z);
        return v != null ? v.gameObject : null;
    }
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;
    public Dictionary<ZDO, ZNetView> Instances => m_instances;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        var list = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), list, null);
        return list.All(z => !IsPrefabZDOValid(z) || FindInstance(z) != null);
    }
    /// <summary>Destroys an object of the scene; its ZDO goes too when this client owns it.</summary>
    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDO z = nv.GetZDO();
            m_instances.Remove(z); z.Created = false;
            if (z.IsOwner()) ZDOMan.instance.DestroyZDO(z);
            nv.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
    public bool InLoadingScreen() => Time.time - m_startTime < 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => CreateDestroyObjects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear(); m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int max = InLoadingScreen() ? 100 : 10, created = 0;
        CreateObjectsSorted(currentNearObjects, max, ref created);
        CreateDistantObjects(currentDistantObjects, max, ref created);
    }
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        foreach (var z in currentNearObjects.Where(z => !z.Created).OrderBy(z => (z.GetPosition() - refPos).sqrMagnitude).ToList())
        {
            if (created >= maxCreatedPerFrame) break;
            if (CreateObject(z) != null) created++;
            else if (!IsPrefabZDOValid(z) && z.IsOwner()) ZDOMan.instance.DestroyZDO(z);
        }
    }
    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (var z in objects)
        {
            if (created >= maxCreatedPerFrame) break;
            if (z.Created) continue;
            if (CreateObject(z) != null) created++;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        s_creatingZDO = zdo;
        try
        {
            var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (go.GetComponent<ZNetView>() == null) return null;
            return go;
        }
        finally { s_creatingZDO = null; }
    }
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects); keep.UnionWith(currentDistantObjects);
        foreach (var kv in m_instances.ToList())
        {
            ZDO z = kv.Key; ZNetView v = kv.Value;
            if (v == null) { m_instances.Remove(z); z.Created = false; continue; }
            if (!z.IsValid() || (!keep.Contains(z)))
            {
                m_instances.Remove(z); z.Created = false; v.ResetZDO();
                UnityEngine.Object.Destroy(v.gameObject);
            }
        }
    }
}
