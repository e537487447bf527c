// Stand-in for the game's object scene (ZNetScene, ZNetView): the prefab registry, and the turning of records
// (ZDOs) near the players into objects and back; only what this plug-in calls, plus the hooks the stand-in
// world uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // The stand-in world's prefab catalog: whoever builds prefabs adds them here (keep them active under an
    // inactive holder); each new scene copies them into m_prefabs in its Awake.
    public static readonly List<GameObject> StandInPrefabs = new List<GameObject>();
    // Make an object for every record, wherever it is (otherwise only within the players' areas).
    public static bool StandInEverywhere;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly HashSet<ZNetView> m_madeHere = new HashSet<ZNetView>();
    readonly HashSet<int> m_missingPrefabs = new HashSet<int>();

    void Awake()
    {
        instance = this;
        foreach (GameObject p in StandInPrefabs)
            if (p != null && !m_prefabs.Contains(p)) m_prefabs.Add(p);
        foreach (GameObject p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy()
    {
        StandInDestroyAll();
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    // Removes the object; its record too when this machine owns it, so it goes on every machine.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            RemoveInstance(zdo, view);
            view.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && (object)v == view) m_instances.Remove(zdo);
        m_madeHere.Remove(view);
    }

    // Destroys every networked object at once (the world is being left).
    public void StandInDestroyAll()
    {
        var views = new List<ZNetView>(m_instances.Values);
        m_instances.Clear();
        m_madeHere.Clear();
        foreach (ZNetView v in views)
            if (v != null) UnityEngine.Object.DestroyImmediate(v.gameObject);
    }

    // Where objects are made: around this machine's player (or its reference position when it has no
    // player but is not a dedicated server) and, on a server, around every ready peer's character.
    public List<Vector3> StandInActivePoints()
    {
        var points = new List<Vector3>();
        ZNet net = ZNet.instance;
        if (net == null) return points;
        if (Player.m_localPlayer != null) points.Add(Player.m_localPlayer.transform.position);
        else if (!net.IsDedicated()) points.Add(net.GetReferencePosition());
        if (net.IsServer())
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (!peer.IsReady()) continue;
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                points.Add(z != null ? z.GetPosition() : peer.m_refPos);
            }
        return points;
    }

    public bool StandInInActiveArea(Vector2s zone, bool distant)
    {
        if (StandInEverywhere) return true;
        int range = ZNet.StandInNearArea + (distant ? ZNet.StandInDistantArea : 0);
        foreach (Vector3 p in StandInActivePoints())
        {
            Vector2s c = ZoneSystem.GetZone(p);
            if (Math.Max(Math.Abs(zone.x - c.x), Math.Abs(zone.y - c.y)) <= range) return true;
        }
        return false;
    }

    // Once a frame: the transforms and the records follow each other (the owner's object writes its
    // position and rotation, the others read them), objects whose record is gone go, and records in the
    // active areas that have no object get one made from their prefab.
    public void Update()
    {
        if (ZDOMan.instance == null) return;
        SyncTransforms();
        RemoveObjects();
        CreateObjects();
    }

    void SyncTransforms()
    {
        foreach (var kv in m_instances)
        {
            ZNetView v = kv.Value;
            if (v == null || !kv.Key.IsValid()) continue;
            Transform t = v.transform;
            if (kv.Key.IsOwner()) { kv.Key.SetPosition(t.position); kv.Key.SetRotation(t.rotation); }
            else
            {
                if (!t.position.Equals(kv.Key.GetPosition())) t.position = kv.Key.GetPosition();
                if (!t.rotation.Equals(kv.Key.GetRotation())) t.rotation = kv.Key.GetRotation();
            }
        }
    }

    void RemoveObjects()
    {
        foreach (var kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = kv.Key;
            ZNetView v = kv.Value;
            if (v == null) { m_instances.Remove(zdo); continue; }
            bool gone = !zdo.IsValid();
            // Objects this scene made leave again when their zone is outside every active area.
            bool away = !gone && m_madeHere.Contains(v) && !StandInInActiveArea(zdo.GetSector(), zdo.Distant);
            if (!gone && !away) continue;
            RemoveInstance(zdo, v);
            v.ResetZDO();
            UnityEngine.Object.Destroy(v.gameObject);
        }
    }

    void CreateObjects()
    {
        foreach (ZDO zdo in ZDOMan.instance.StandInAllZDOs())
        {
            if (m_instances.ContainsKey(zdo) || !zdo.IsValid()) continue;
            if (!StandInInActiveArea(zdo.GetSector(), zdo.Distant)) continue;
            CreateObject(zdo);
        }
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            if (m_missingPrefabs.Add(zdo.GetPrefab())) Debug.LogWarning("ZNetScene: no prefab with hash " + zdo.GetPrefab());
            return null;
        }
        GameObject go;
        ZNetView.m_initZDO = zdo;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null)
        {
            if (m_missingPrefabs.Add(zdo.GetPrefab())) Debug.LogWarning("ZNetScene: prefab " + prefab.name + " has no ZNetView");
            UnityEngine.Object.Destroy(go);
            return null;
        }
        if (view.GetZDO() == null) view.StandInAttach(zdo);
        m_instances[zdo] = view;
        m_madeHere.Add(view);
        return go;
    }
}

public partial class ZNetView : MonoBehaviour
{
    // The record the object being made belongs to (set by ZNetScene while it instantiates).
    public static ZDO m_initZDO;
    // While true, a new ZNetView takes no record at all.
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    [NonSerialized] ZDO m_zdo;
    [NonSerialized] Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    // An object made by game code (not by the scene) gets a new record of its own, owned here.
    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null) { StandInAttach(m_initZDO); return; }
        ZDO zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
        zdo.Persistent = m_persistent;
        zdo.Distant = m_distant;
        zdo.Type = m_type;
        zdo.SetRotation(transform.rotation);
        if (m_syncInitialScale) zdo.Set("scale", transform.localScale);
        StandInAttach(zdo);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public void StandInAttach(ZDO zdo)
    {
        m_zdo = zdo;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        while (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        return name;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;

    public void Register<T>(string name, Action<long, T> f) =>
        Functions()[name.GetStableHashCode()] = (s, p) => f(s, (T)ZRpc.ReadParameter(typeof(T), p));

    Dictionary<int, Action<long, ZPackage>> Functions() => m_functions ?? (m_functions = new Dictionary<int, Action<long, ZPackage>>());

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage args)
    {
        if (Functions().TryGetValue(methodHash, out var f)) f(sender, args);
    }
}
