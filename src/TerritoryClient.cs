using System;
using System.Collections.Generic;

namespace TerroritySmellatory
{
    /// <summary>
    /// The client's half: the territory list the server has shown it,
    /// and a way to phrase a request. The other half is <see cref="TerritoryServer"/>.
    /// </summary>
    internal static class TerritoryClient
    {
        internal static bool HasSnapshot { get; private set; }
        internal static bool IsAdmin { get; private set; }
        internal static bool AdminsBypass { get; private set; }
        internal static int ServerRevision { get; private set; }
        internal static readonly List<TerritoryMember> OnlinePlayers = new List<TerritoryMember>();

        internal static string LastResult { get; private set; } = "";
        /// <summary>
        /// Far in the past, so the age of the last result starts out large.
        /// </summary>
        internal static float LastResultAt { get; private set; } = -1000f;
        /// <summary>Raised for every answer delivered: success, message and territory id.</summary>
        internal static event Action<bool, string, int> ResultReceived;

        /// <summary>How many territory lists have arrived in more than one piece, to date of the session.</summary>
        internal static int PartedSnapshots { get; private set; }

        /// <summary>
        /// A list being put together out of its pieces is given this long to get
        /// them all before it is thrown away.
        /// </summary>
        private const float PartsTimeoutSeconds = 60f;

        private static int _nextRequestId = 1;
        private static readonly SnapshotParts.Assembler _parts = new SnapshotParts.Assembler();

        /// <summary>
        /// Both are needed: the server has to call this player an admin and let admins bypass
        /// protection.
        /// </summary>
        internal static bool Bypass => IsAdmin && AdminsBypass;

        /// <summary>
        /// 0 stands for no local player, for example between worlds.
        /// </summary>
        internal static long LocalPlayerId => Player.m_localPlayer == null
            ? 0 : Player.m_localPlayer.GetPlayerID();

        /// <summary>
        /// The request counter and the ResultReceived listeners are left untouched.
        /// </summary>
        internal static void Reset()
        {
            HasSnapshot = false;
            IsAdmin = false;
            AdminsBypass = false;
            ServerRevision = 0;
            OnlinePlayers.Clear();
            LastResult = "";
            LastResultOk = false;
            LastResultAt = -1000f;
            _parts.Clear();
            PartedSnapshots = 0;
        }

        internal static void Tick(float dt)
        {
            // nothing is refreshed between worlds, so a stale
            // snapshot would otherwise survive into an unrelated one
            if (ZNet.instance == null && HasSnapshot)
            {
                Reset();
                // The territory index is cleared here as well, because Reset does not clear it.
                TerritoryIndex.Clear();
            }

            // a list whose pieces stopped arriving is dropped
            if (_parts.Pending && _parts.Expire(UnityEngine.Time.realtimeSinceStartup, PartsTimeoutSeconds))
                Plugin.Log.LogWarning("A territory list that came in pieces stopped arriving; it is dropped, and the server's next list replaces it.");
        }

        /// <summary>One piece of a territory list that was too big to be sent as one.</summary>
        internal static void OnSnapshotPart(ZRpc rpc, ZPackage pkg)
        {
            // The host gathers nothing; only a connected client puts pieces together.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            string problem;
            var whole = _parts.Add(pkg, UnityEngine.Time.realtimeSinceStartup, out problem);
            // A problem can come with no package at all, so this is logged before the null check.
            if (problem != null)
                Plugin.Log.LogWarning("A piece of the territory list was refused: " + problem + ".");
            if (whole == null) return;

            // Only lists that were complete and matched their hash are counted.
            PartedSnapshots++;
            Plugin.Debug(string.Format("the territory list arrived in {0} pieces ({1} bytes)", _parts.Parts, whole.Size()));
            OnSnapshot(rpc, whole);
        }

        /// <summary>A fresh copy of the territory list has arrived from the server.</summary>
        internal static void OnSnapshot(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;

            Protocol.Snapshot snapshot;
            try
            {
                snapshot = Protocol.ReadSnapshot(pkg);
            }
            catch (Exception e)
            {
                // keep whatever was known
                Plugin.Log.LogError("Could not read the server's territory list (" + e.Message + "). Is the server running a much newer TerroritySmellatory?");
                // Neither a failed read nor a null snapshot changes any of the state held so far.
                return;
            }
            if (snapshot == null) return;
            HasSnapshot = true;
            IsAdmin = snapshot.YouAreAdmin;
            AdminsBypass = snapshot.AdminsBypass;
            ServerRevision = snapshot.Revision;
            SetOnlinePlayers(snapshot.OnlinePlayers);
            TerritoryIndex.Set(Inheritance.Resolve(snapshot.Territories));
            Plugin.Debug(string.Format("received {0} territories (rev {1}, admin {2})",
                snapshot.Territories.Count, snapshot.Revision, snapshot.YouAreAdmin));
        }

        /// <summary>The server's answer to a request of ours.</summary>
        internal static void OnResult(ZRpc rpc, ZPackage pkg)
        {
            // The server answers its own requests in TerritoryServer.OnLocalRequest.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            try
            {
                string message;
                bool ok;
                int territoryId, requestId;
                // An answer that does not read as a result is dropped without notice.
                if (!Protocol.ReadResult(pkg, out requestId, out ok, out message, out territoryId)) return;
                Deliver(ok, message, territoryId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Unreadable answer from the server: " + e.Message);
            }
        }

        /// <summary>
        /// The server's own interface has no separate server to ask - it
        /// takes the host's state as its own.
        /// </summary>
        internal static void ApplyLocalHost(int revision, List<TerritoryMember> online)
        {
            HasSnapshot = true;
            // The host always acts as its own admin, and whether admins bypass protection comes
            // from its own config.
            IsAdmin = true;
            AdminsBypass = TSConfig.AdminsBypassProtection.Value;
            ServerRevision = revision;
            SetOnlinePlayers(online);
        }

        internal static void SetOnlinePlayers(List<TerritoryMember> players)
        {
            OnlinePlayers.Clear();
            if (players != null) OnlinePlayers.AddRange(players);
        }

        internal static void Deliver(bool ok, string message, int territoryId)
        {
            LastResult = message ?? "";
            LastResultOk = ok;
            LastResultAt = UnityEngine.Time.realtimeSinceStartup;
            Print((ok ? "" : "Refused: ") + LastResult);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                "Territory: " + LastResult, 0, null, false, true);
            // An exception from a listener is logged instead of escaping into the RPC handler.
            try { ResultReceived?.Invoke(ok, LastResult, territoryId); }
            catch (Exception e) { Plugin.Log.LogError($"A territory result listener threw (non-fatal): {e}"); }
        }
        internal static bool LastResultOk { get; private set; }

        internal static bool MayRequest(out string why)
        {
            why = "";
            if (ZNet.instance == null)
            {
                why = "You are not in a world.";
                return false;
            }
            // A client with no snapshot yet is let through, and the server's answer decides; the
            // host is never refused here.
            if (!ZNet.instance.IsServer() && HasSnapshot && !IsAdmin)
            {
                why = "Only server admins can change territories, and the server says you are not one.";
                return false;
            }
            return true;
        }

        internal static bool Send(RequestOp op, Territory record = null,
            int targetId = 0, int otherId = 0, int part = 0,
            int baseRevision = 0)
        {
            if (!MayRequest(out string why))
            {
                Print(why);
                return false;
            }
            // The id is used up before the connection check, so a failed send leaves a gap in the
            // ids.
            ZPackage pkg = Protocol.WriteRequest(_nextRequestId++, op, record,
                targetId, otherId, part, baseRevision);

            // dedicated host acting as its own admin: server-side logic
            if (ZNet.instance.IsServer())
            {
                // The host hands the request straight to the server logic without an RPC.
                TerritoryServer.OnLocalRequest(pkg);
                return true;
            }

            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null || peer.m_rpc == null)
            {
                Print("There is no server connection.");
                return false;
            }
            peer.m_rpc.Invoke(Protocol.RpcRequest, new object[] { pkg });
            Print($"{op} sent to the server - the answer will follow.");
            return true;
        }

        internal static void Print(string text)
        {
            // The console may be missing or fail, and the log line below is written either way.
            try { Console.instance?.Print("[Territory] " + text); }
            catch { }
            Plugin.Log.LogInfo(text);
        }
    }
}
