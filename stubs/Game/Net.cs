// Stand-in for the game's session networking (ZNet, ZNetPeer, World): a world opened as a dedicated server, a
// host (a server with a local player) or a client of a server; peers join through any ISocket. Only what
// this plug-in calls, plus the opening and joining calls the host program and the tests use.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class World
{
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;                       // the other machine's session id, once it has introduced itself
    public string m_playerName = "";
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;                    // this peer is the server (seen from a client)

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public enum StandInMode { Dedicated, Host, Client }

    public class StandInOptions
    {
        public StandInMode Mode = StandInMode.Host;
        public string WorldName = "StandInWorld";
        public long WorldUid;                // 0: taken from the world name
        public string PlayerName = "Player";
        public long PlayerId;                // 0: taken from the player name
        public long SessionId;               // 0: random
        public float? GroundHeight = 32f;    // sets Physics.GroundHeight (null: left as it is)
    }

    public static ZNet instance;
    public static World m_world;
    public static World World => m_world;

    // Where adminlist.txt is read from.
    public static string DataFolder = Directory.GetCurrentDirectory();
    // The simulation area, in zones around each player.
    public static int StandInNearArea = 2;
    public static int StandInDistantArea = 4;

    static StandInOptions s_pending;
    static GameObject s_root;

    StandInOptions m_options;
    bool m_isServer, m_isDedicated;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    string m_worldName = "";
    long m_worldUid;
    ZDOID m_characterID = ZDOID.None;
    ZDOID m_sentCharacterID = ZDOID.None;
    Vector3 m_referencePosition;
    float m_refPosTimer;

    string m_adminPath;
    DateTime m_adminStamp;
    long m_adminLength = -1;
    readonly HashSet<string> m_admins = new HashSet<string>();

    // ---- opening and closing a world ----

    // Opens a world: ZNet, ZDOMan, ZRoutedRpc, ZoneSystem, WorldGenerator, Game and ZNetScene on one root
    // object. A client is then joined to its server with StandInConnect.
    public static ZNet StandInOpen(StandInOptions options)
    {
        if (instance != null || s_root != null) StandInClose();
        options = options ?? new StandInOptions();
        s_pending = options;
        if (options.GroundHeight.HasValue) Physics.GroundHeight = options.GroundHeight.Value;
        s_root = new GameObject("_NetSceneRoot");
        s_root.AddComponent<ZNet>();
        s_root.AddComponent<ZoneSystem>();
        Game game = s_root.AddComponent<Game>();
        long pid = options.PlayerId != 0 ? options.PlayerId : ((long)options.PlayerName.GetStableHashCode() & 0x7FFFFFFF) + 1;
        game.m_playerProfile = new PlayerProfile(options.PlayerName, pid);
        s_root.AddComponent<ZNetScene>();
        return instance;
    }

    // Leaves the world: its objects go first, then the root (ZNet.OnDestroy and the others run).
    public static void StandInClose()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.StandInDestroyAll();
        if (s_root != null) UnityEngine.Object.DestroyImmediate(s_root);
        s_root = null;
    }

    // A client joins its server over `socket`.
    public ZNetPeer StandInConnect(ISocket socket)
    {
        if (m_isServer) throw new InvalidOperationException("a server does not connect to a server");
        var peer = new ZNetPeer(socket, true);
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    // The server takes a new connection from a client over `socket`.
    public ZNetPeer StandInAccept(ISocket socket)
    {
        if (!m_isServer) throw new InvalidOperationException("a client does not accept connections");
        var peer = new ZNetPeer(socket, false);
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    // The introduction each end sends first ("PeerInfo"): who it is, from the server the world, and its mods' versions.
    public static ZPackage StandInPeerInfo(long uid, string playerName, long playerID, ZDOID characterID, Vector3 refPos,
        string worldName = "", long worldUid = 0, string versions = "")
    {
        var pkg = new ZPackage();
        pkg.Write(uid); pkg.Write(playerName ?? ""); pkg.Write(playerID); pkg.Write(characterID); pkg.Write(refPos);
        pkg.Write(worldName ?? ""); pkg.Write(worldUid); pkg.Write(versions ?? "");
        return pkg;
    }

    // ---- Unity messages ----

    void Awake()
    {
        instance = this;
        m_options = s_pending ?? new StandInOptions();
        s_pending = null;
        m_isServer = m_options.Mode != StandInMode.Client;
        m_isDedicated = m_options.Mode == StandInMode.Dedicated;
        long session = m_options.SessionId;
        if (session == 0) { var r = new System.Random(); session = ((long)r.Next(1, int.MaxValue) << 20) ^ r.Next(); }
        new ZDOMan(session);
        new ZRoutedRpc(m_isServer);
        new WorldGenerator();
        if (m_isServer)
        {
            m_worldName = m_options.WorldName ?? "";
            m_worldUid = m_options.WorldUid != 0 ? m_options.WorldUid : ((long)m_worldName.GetStableHashCode() << 16) ^ 0x5EED;
            m_world = new World();
            ServerSync.ConfigSync.SourceChanged += StandInSendConfigs;
        }
    }

    void OnDestroy()
    {
        StandInLeave();
        foreach (var peer in m_peers.ToArray()) Disconnect(peer);
        ZDOMan.instance?.Shutdown();
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
        m_world = null;
        if (instance == this) instance = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        StandInAcceptPending();
        UpdateLocalPlayer();
        foreach (var peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        ZNetPeer server = GetServerPeer();
        if (server != null && server.IsReady())
        {
            if (m_characterID != m_sentCharacterID) { m_sentCharacterID = m_characterID; server.m_rpc.Invoke("CharacterID", m_characterID); }
            m_refPosTimer += dt;
            if (m_refPosTimer >= 0.5f) { m_refPosTimer = 0f; server.m_rpc.Invoke("RefPos", m_referencePosition); }
        }
        ZDOMan.instance?.Update(dt);
    }

    void UpdateLocalPlayer()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_referencePosition = p.transform.position;
        ZNetView nview = p.GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo != null) m_characterID = zdo.m_uid;
    }

    // ---- connections ----

    void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => RPC_PeerInfo(peer, pkg));
        if (m_isServer)
        {
            peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
            peer.m_rpc.Register<Vector3>("RefPos", (rpc, pos) => peer.m_refPos = pos);
        }
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        StandInRegister(peer);
        if (!m_isServer) SendPeerInfo(peer);
    }

    void SendPeerInfo(ZNetPeer peer)
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        peer.m_rpc.Invoke("PeerInfo", StandInPeerInfo(ZDOMan.GetSessionID(), profile?.GetName() ?? "",
            profile?.GetPlayerID() ?? 0L, m_characterID, m_referencePosition,
            m_isServer ? m_worldName : "", m_isServer ? m_worldUid : 0L, ServerSync.ConfigSync.Versions()));
    }

    void RPC_PeerInfo(ZNetPeer peer, ZPackage pkg)
    {
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_playerID = pkg.ReadLong();
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_refPos = pkg.ReadVector3();
        string world = pkg.ReadString();
        long worldUid = pkg.ReadLong();
        string versions = pkg.ReadString();
        if (m_isServer) StandInAdmit(peer, versions);
        else { m_worldName = world; m_worldUid = worldUid; }
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZDOMan.instance?.RemovePeer(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
        peer.m_socket?.Close();
        StandInPeerGone(peer);
    }

    // ---- what the plug-in asks ----

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUid;
    public Vector3 GetReferencePosition() => m_referencePosition;

    public SimulationDistance GetSyncedSimulationDistance() =>
        new SimulationDistance(StandInNearArea, StandInDistantArea, true);

    // The records of the players' characters: this machine's own, and on a server every ready peer's.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        ZDOMan man = ZDOMan.instance;
        if (man == null) return list;
        ZDO mine = man.GetZDO(m_characterID);
        if (mine != null) list.Add(mine);
        if (m_isServer)
            foreach (var peer in m_peers)
            {
                ZDO z = peer.IsReady() ? man.GetZDO(peer.m_characterID) : null;
                if (z != null && !list.Contains(z)) list.Add(z);
            }
        return list;
    }

    // adminlist.txt in DataFolder: one host name a line; blank lines and lines starting with // are skipped.
    // The file is read again whenever it changes.
    public bool IsAdmin(string hostName)
    {
        if (string.IsNullOrEmpty(hostName)) return false;
        string path = Path.Combine(DataFolder ?? "", "adminlist.txt");
        bool exists = File.Exists(path);
        DateTime stamp = exists ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        long length = exists ? new FileInfo(path).Length : -1;
        if (path != m_adminPath || stamp != m_adminStamp || length != m_adminLength)
        {
            m_adminPath = path;
            m_adminStamp = stamp;
            m_adminLength = length;
            m_admins.Clear();
            if (exists)
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length > 0 && !line.StartsWith("//")) m_admins.Add(line);
                }
        }
        return m_admins.Contains(hostName.Trim());
    }
}
