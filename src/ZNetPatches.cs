using HarmonyLib;

namespace TerroritySmellatory
{
    /// <summary>
    /// Per-connection setup: on the SERVER every new peer gets the request and guard-call rpcs
    /// registered; on a CLIENT every new connection gets the snapshot, result and guard-notice
    /// rpcs registered, so the server's messages have somewhere to land.
    ///
    /// Peers without an rpc are skipped.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNetOnNewConnectionPatch
    {
        /// <summary>
        /// Postfix runs after ZNet's own OnNewConnection, once for each new peer.
        /// </summary>
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            // A peer without an rpc has nothing to register on.
            if (peer?.m_rpc == null) return;

            if (__instance.IsServer())
            {
                // The lambda captures `peer`, so the handler knows which connection sent the
                // request.
                peer.m_rpc.Register<ZPackage>(Protocol.RpcRequest, (rpc, pkg) => TerritoryServer.OnRequest(peer, pkg));
                peer.m_rpc.Register<ZDOID>(Protocol.RpcGuardCall, (rpc, target) => Guards.OnPeerCall(peer, target));
            }
            else
            {
                // A client registers only server-to-client handlers, and a server registers only
                // client-to-server ones.
                peer.m_rpc.Register<ZPackage>(Protocol.RpcSnapshot, TerritoryClient.OnSnapshot);
                peer.m_rpc.Register<ZPackage>(Protocol.RpcSnapshotPart, TerritoryClient.OnSnapshotPart);
                peer.m_rpc.Register<ZPackage>(Protocol.RpcResult, TerritoryClient.OnResult);
                peer.m_rpc.Register<string>(Protocol.RpcGuardNotice, Guards.OnNotice);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        /// <summary>
        /// Per-session statics are cleared when ZNet starts, so a new session never sees the
        /// previous world's territories.
        /// </summary>
        private static void Postfix()
        {
            TerritoryClient.Reset();
            TerritoryServer.Reset();
            TerritoryIndex.Clear();
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNetOnDestroyPatch
    {
        /// <summary>
        /// Only shutdown unloads TerritoryStore; Awake leaves it alone.
        /// </summary>
        private static void Postfix()
        {
            TerritoryClient.Reset();
            TerritoryServer.Reset();
            TerritoryStore.Unload();
            TerritoryIndex.Clear();

            // Presence does not survive a session.
            Presence.ResetSession();
        }
    }
}
