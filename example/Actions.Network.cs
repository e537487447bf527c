// The example's network part: a server listens on 127.0.0.1, a client joins its server over TCP before the
// player can type; :peers shows the connections, :settings the synced settings as this machine holds them.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        // Waiting this long for the server to answer a new connection.
        const float JoinSeconds = 15f;

        // Another machine is on the line (this one listens, or is a client): time keeps with the clock.
        internal static bool Networked;

        // The server listens on 127.0.0.1:port; what the banner says about it.
        internal static string Listen(int port)
        {
            try
            {
                int at = ZNet.instance.StandInListen(port);
                Networked = true;
                return "listening on 127.0.0.1:" + at;
            }
            catch (SocketException e) { return "cannot listen on 127.0.0.1:" + port + " (" + e.Message + "), so no other machine can join"; }
        }

        // The client joins the server at host:port as its player's id, and waits for the server's answer. What
        // the banner says about it, or null when it could not join (why is printed); the game ends when the
        // server goes later.
        internal static string Join(string host, int port, Player player)
        {
            ZNetPeer server;
            try { server = ZNet.instance.StandInConnect(host, port, player.GetPlayerID().ToString(CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is SocketException || e is AggregateException)
            {
                Out("Cannot connect to " + host + ":" + port + ": " + e.GetBaseException().Message);
                return null;
            }
            ZNet.StandInDisconnected += reason => Quit = true;
            var clock = Stopwatch.StartNew();
            while (!server.IsReady() && !Quit && clock.Elapsed.TotalSeconds < JoinSeconds)
            {
                Engine.Frame(Program.Step);
                Thread.Sleep((int)(Program.Step * 1000f));
            }
            if (server.IsReady())
            {
                Networked = true;
                return "joined the server at " + host + ":" + port;
            }
            if (!Quit) Out("The server at " + host + ":" + port + " did not answer within " + JoinSeconds + " s.");
            return null;
        }

        [Verb("peers", ":peers - the connections: on a server its players, on a client its server")]
        static void Peers(string[] args)
        {
            ZNet net = ZNet.instance;
            if (net == null) throw new InvalidOperationException("There is no world.");
            Out(net.GetPeers().Count + " connection(s)" + (net.IsServer() ? "" : " (a client)"));
            foreach (ZNetPeer peer in net.GetPeers())
            {
                string host = peer.m_socket != null ? peer.m_socket.GetHostName() : "";
                Out(peer.m_server ? "  the server at " + host + (peer.IsReady() ? "" : ", not yet answered")
                    : string.Format(CultureInfo.InvariantCulture, "  {0} (id {1}, host {2}){3}{4}{5}", peer.m_playerName, peer.m_playerID, host,
                        peer.IsReady() ? "" : ", not yet introduced", peer.m_characterID.IsNone() ? ", no character" : ", character " + peer.m_characterID,
                        net.IsAdmin(host) ? ", an admin" : ""));
            }
        }

        [Verb("settings", ":settings - the synced settings as this machine holds them")]
        static void Settings(string[] args)
        {
            foreach (ConfigSync sync in ConfigSync.ConfigSyncs.ToArray())
            {
                string server = "server " + sync.ServerVersion + (sync.IsLocked ? ", locked" : ", not locked");
                Out((sync.DisplayName ?? sync.Name) + " " + sync.CurrentVersion + ": " + (sync.IsSourceOfTruth ? "this machine's own values"
                    : sync.StandInHoldsServerValues ? "the server's values (" + server + ")"
                    : "this machine's own values (" + server + (sync.IsLocked ? ", but this player is an admin" : "") + ")"));
                foreach (OwnConfigEntryBase entry in sync.AllConfigs.Where(e => e.SynchronizedConfig))
                {
                    ConfigEntryBase c = entry.BaseConfig;
                    Out("  [" + c.Definition.Section + "] " + c.Definition.Key + " = " + c.GetSerializedValue());
                }
            }
        }
    }
}
