// Stand-in for the game's session networking between two machines (more of ZNet; the rest is in Net.cs): a
// server listens on 127.0.0.1 and takes new connections in its frame, a client joins it over TCP (TcpSocket).
// The client's introduction (PeerInfo) carries its mods' versions; a server that requires a newer one refuses
// it with the game's "Error" message and closes the connection. ServerSync's part of the session: the server
// sends each client its synced settings on joining, and again when one changes; the client takes them
// (ConfigSync.Apply) and gives them back on leaving (ConfigSync.Release).
using System;
using System.Linq;
using ServerSync;

public partial class ZNet
{
    // Raised on a client when its connection to the server ends, with the reason.
    public static event Action<string> StandInDisconnected;
    // Why the last connection to a server ended, as the client was told ("" while none has).
    public static string StandInDisconnectReason = "";

    TcpSocketListener m_listener;
    string m_refusedBecause;
    bool m_leaving;

    // The server listens on 127.0.0.1:port (0: a free port) and returns the port. Throws when it is taken.
    public int StandInListen(int port)
    {
        if (!m_isServer) throw new InvalidOperationException("a client does not listen");
        m_listener?.Stop();
        m_listener = new TcpSocketListener(port);
        return m_listener.Port;
    }

    // A client joins the server at host:port, introducing itself as `id` (the host name the server knows it by).
    public ZNetPeer StandInConnect(string host, int port, string id)
    {
        StandInDisconnectReason = "";
        return StandInConnect(TcpSocket.Connect(host, port, id));
    }

    // In the server's frame: every connection that has come in becomes a peer.
    void StandInAcceptPending()
    {
        if (m_listener == null) return;
        TcpSocket socket;
        while ((socket = m_listener.Accept()) != null) StandInAccept(socket);
    }

    // The world is being left: nobody more is taken, and a client's settings are its own again.
    void StandInLeave()
    {
        m_leaving = true;
        m_listener?.Stop();
        m_listener = null;
        ConfigSync.SourceChanged -= StandInSendConfigs;
        if (!m_isServer) foreach (ConfigSync sync in ConfigSync.ConfigSyncs.ToArray()) sync.Release();
    }

    // A client hears the server's refusal and its settings, one message per ConfigSync as ServerSync sends them.
    void StandInRegister(ZNetPeer peer)
    {
        if (m_isServer) return;
        peer.m_rpc.Register<string>("Error", (rpc, reason) =>
        {
            m_refusedBecause = reason;
            Disconnect(peer);
        });
        foreach (ConfigSync sync in ConfigSync.ConfigSyncs.ToArray())
            peer.m_rpc.Register<string, bool>(sync.Name + " ConfigSync", (rpc, snapshot, isAdmin) => sync.Apply(snapshot, isAdmin));
    }

    // On the server, when a client has introduced itself: refused (and let go) if its versions fall short,
    // otherwise answered with the server's own introduction and sent the synced settings.
    void StandInAdmit(ZNetPeer peer, string versions)
    {
        string host = peer.m_socket?.GetHostName() ?? "";
        string refusal = ConfigSync.Refusal(versions);
        if (refusal != null)
        {
            Print("[ZNet] " + peer.m_playerName + " (host " + host + ") is refused: " + refusal);
            peer.m_rpc.Invoke("Error", refusal);
            Disconnect(peer);
            return;
        }
        SendPeerInfo(peer);
        foreach (ConfigSync sync in ConfigSync.ConfigSyncs.ToArray()) StandInSendConfig(peer, sync);
        Print("[ZNet] " + peer.m_playerName + " (id " + peer.m_playerID + ", host " + host + ") joined" + (IsAdmin(host) ? ", an admin" : "") + ".");
    }

    void StandInSendConfig(ZNetPeer peer, ConfigSync sync) =>
        peer.m_rpc.Invoke(sync.Name + " ConfigSync", sync.Snapshot(), IsAdmin(peer.m_socket?.GetHostName()));

    // A synced setting changed on the server: every client gets the settings again.
    void StandInSendConfigs(ConfigSync sync)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.IsReady()) StandInSendConfig(peer, sync);
    }

    // A peer is gone: the server says who left; a client that lost its server says why and takes its settings back.
    void StandInPeerGone(ZNetPeer peer)
    {
        if (m_leaving) return;
        if (m_isServer)
        {
            if (peer.IsReady()) Print("[ZNet] " + peer.m_playerName + " left.");
            return;
        }
        if (!peer.m_server) return;
        StandInDisconnectReason = m_refusedBecause != null ? "the server refused the connection: " + m_refusedBecause : "the server closed the connection";
        m_refusedBecause = null;
        foreach (ConfigSync sync in ConfigSync.ConfigSyncs.ToArray()) sync.Release();
        Print("[ZNet] Disconnected: " + StandInDisconnectReason);
        StandInDisconnected?.Invoke(StandInDisconnectReason);
    }

    static void Print(string line) => System.Console.Out.WriteLine(line);
}
