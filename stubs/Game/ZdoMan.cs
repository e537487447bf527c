// Stand-in for the game's object-record manager (ZDOMan): keeps every record of the session in a dictionary,
// answers area and prefab searches, and syncs records with the connected peers over ZRpc ("ZDOData"): a peer
// is sent each record whose revision is above the one it last had, and the ids of destroyed records.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    static long s_sessionID;
    public static long GetSessionID() => s_sessionID;

    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();
    readonly List<PeerSync> m_peers = new List<PeerSync>();
    uint m_nextUid = 1;
    float m_sendTimer;
    public float m_sendInterval = 0.05f;

    class PeerSync
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, uint> m_known = new Dictionary<ZDOID, uint>();
        public readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    }

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    internal void Shutdown()
    {
        foreach (var z in m_objectsByID.Values) z.m_valid = false;
        m_objectsByID.Clear();
        m_peers.Clear();
        if (instance == this) { instance = null; s_sessionID = 0; }
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    // Every live record (a copy, so callers may create or destroy while walking it).
    public List<ZDO> StandInAllZDOs() => new List<ZDO>(m_objectsByID.Values);

    // Only the owner destroys a record; the destruction then goes to every peer.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
        Remove(zdo.m_uid, null);
    }

    void Remove(ZDOID id, PeerSync from)
    {
        if (m_objectsByID.TryGetValue(id, out ZDO zdo))
        {
            zdo.m_valid = false;
            m_objectsByID.Remove(id);
        }
        m_deadZDOs.Add(id);
        foreach (var p in m_peers)
        {
            p.m_known.Remove(id);
            if (p != from) p.m_destroyed.Add(id);
        }
    }

    // Marks the record to be sent again to every peer.
    public void SetDirtySector(ZDO zdo)
    {
        if (zdo == null) return;
        foreach (var p in m_peers) p.m_known.Remove(zdo.m_uid);
    }

    // Walks the records for those made from `prefab`; true when the walk is finished (it finishes in one call).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var sorted = new List<ZDO>(m_objectsByID.Values);
        sorted.Sort((a, b) => a.m_uid.UserID != b.m_uid.UserID ? a.m_uid.UserID.CompareTo(b.m_uid.UserID) : a.m_uid.ID.CompareTo(b.m_uid.ID));
        for (; index < sorted.Count; index++)
            if (sorted[index].GetPrefab() == hash) zdos.Add(sorted[index]);
        return true;
    }

    // The records in the zones within area.NearSimulationDistance of `sector` go to sectorObjects; with
    // area.IncludeDistant, those marked Distant in the ring up to DistantSimulationDistance zones further out go
    // to distantSectorObjects (or to sectorObjects when that list is null).
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = area.NearSimulationDistance, far = near + (area.IncludeDistant ? area.DistantSimulationDistance : 0);
        foreach (var zdo in m_objectsByID.Values)
        {
            Vector2s z = zdo.GetSector();
            int d = Math.Max(Math.Abs(z.x - sector.x), Math.Abs(z.y - sector.y));
            if (d <= near) sectorObjects.Add(zdo);
            else if (d <= far && zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }

    // ---- sync with peers ----

    internal void AddPeer(ZNetPeer peer)
    {
        var sync = new PeerSync { m_peer = peer };
        m_peers.Add(sync);
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => RPC_ZDOData(sync, pkg));
    }

    // When a peer leaves, the server destroys its passing records and takes over its lasting ones.
    internal void RemovePeer(ZNetPeer peer)
    {
        PeerSync sync = m_peers.Find(p => p.m_peer == peer);
        if (sync != null) m_peers.Remove(sync);
        if (ZNet.instance == null || !ZNet.instance.IsServer() || peer.m_uid == 0) return;
        foreach (var zdo in StandInAllZDOs())
        {
            if (zdo.GetOwner() != peer.m_uid) continue;
            zdo.SetOwner(s_sessionID);
            if (!zdo.Persistent) DestroyZDO(zdo);
        }
    }

    public void Update(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < m_sendInterval) return;
        m_sendTimer = 0f;
        foreach (var p in m_peers.ToArray()) SendZDOs(p);
    }

    void SendZDOs(PeerSync p)
    {
        if (p.m_peer.m_rpc == null || !p.m_peer.m_rpc.IsConnected()) return;
        var changed = new List<ZDO>();
        foreach (var zdo in m_objectsByID.Values)
            if (!p.m_known.TryGetValue(zdo.m_uid, out uint rev) || zdo.DataRevision > rev) changed.Add(zdo);
        if (changed.Count == 0 && p.m_destroyed.Count == 0) return;

        var pkg = new ZPackage();
        pkg.Write(p.m_destroyed.Count);
        foreach (var id in p.m_destroyed) pkg.Write(id);
        p.m_destroyed.Clear();
        pkg.Write(changed.Count);
        foreach (var zdo in changed)
        {
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.DataRevision);
            zdo.Serialize(pkg);
            p.m_known[zdo.m_uid] = zdo.DataRevision;
        }
        p.m_peer.m_rpc.Invoke("ZDOData", pkg);
    }

    void RPC_ZDOData(PeerSync from, ZPackage pkg)
    {
        int dead = pkg.ReadInt();
        for (int i = 0; i < dead; i++) Remove(pkg.ReadZDOID(), from);
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            uint rev = pkg.ReadUInt();
            var incoming = new ZDO(id, Vector3.zero);
            incoming.Deserialize(pkg);
            if (m_deadZDOs.Contains(id)) continue;
            from.m_known[id] = rev;
            if (m_objectsByID.TryGetValue(id, out ZDO local))
            {
                if (local.DataRevision >= rev) continue;
                var copy = new ZPackage();
                incoming.Serialize(copy);
                copy.SetPos(0);
                local.Deserialize(copy);
                local.DataRevision = rev;
            }
            else
            {
                incoming.DataRevision = rev;
                m_objectsByID[id] = incoming;
            }
        }
    }
}
