// Stand-in for the game's synced object records (ZDO, ZDOID, ZDOVars) and the zone value types (Vector2s,
// SimulationDistance): a plain key/value record per object; only what this plug-in calls, plus the wire form
// the stand-in's object sync uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => unchecked(UserID.GetHashCode() * 397 ^ (int)ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => x * 65599 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

// An area measured in zones around a centre zone: every record within NearSimulationDistance zones, and
// (when includeDistant) records marked Distant up to DistantSimulationDistance zones further out.
public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int DistantSimulationDistance;
    public bool IncludeDistant;

    public SimulationDistance(int nearArea, int distantArea, bool includeDistant)
    {
        NearSimulationDistance = nearArea;
        DistantSimulationDistance = distantArea;
        IncludeDistant = includeDistant;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public partial class ZDO
{
    /// <summary>
    /// Only Default exists in this stub; the game's object type has more kinds than that one.
    /// </summary>
    public enum ObjectType { Default }

    public ZDOID m_uid;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    bool m_persistent, m_distant;
    ObjectType m_type;
    internal bool m_valid = true;

    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> m_vec3s = new Dictionary<int, Vector3>();
    readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    // Rises with every change; the object sync sends a record to a peer when it is above what the peer has.
    public uint DataRevision { get; internal set; }

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    void Changed() => DataRevision++;

    static void Put<T>(Dictionary<int, T> d, int hash, T value, ZDO z)
    {
        if (d.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        d[hash] = value;
        z.Changed();
    }

    static T Get<T>(Dictionary<int, T> d, int hash, T def) => d.TryGetValue(hash, out T v) ? v : def;

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; Changed(); } }

    public bool Persistent { get => m_persistent; set { if (m_persistent != value) { m_persistent = value; Changed(); } } }
    public bool Distant { get => m_distant; set { if (m_distant != value) { m_distant = value; Changed(); } } }
    public ObjectType Type { get => m_type; set { if (m_type != value) { m_type = value; Changed(); } } }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; Changed(); } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (!m_position.Equals(pos)) { m_position = pos; Changed(); } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (!m_rotation.Equals(rot)) { m_rotation = rot; Changed(); } }
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public void Set(int hash, int value) => Put(m_ints, hash, value, this);
    public void Set(int hash, float value) => Put(m_floats, hash, value, this);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0, this);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "", this);
    public void Set(int hash, Vector3 value) => Put(m_vec3s, hash, value, this);
    public void Set(int hash, ZDOID value) => Put(m_zdoids, hash, value, this);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3s, hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(m_zdoids, hash, ZDOID.None);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;

    // The wire form of the whole record (without its id and revision), for the stand-in's object sync.
    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_owner); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_persistent); pkg.Write(m_distant); pkg.Write((int)m_type);
        WriteMap(pkg, m_ints, pkg.Write);
        WriteMap(pkg, m_longs, pkg.Write);
        WriteMap(pkg, m_floats, pkg.Write);
        WriteMap(pkg, m_strings, pkg.Write);
        WriteMap(pkg, m_vec3s, pkg.Write);
        WriteMap(pkg, m_zdoids, pkg.Write);
    }

    internal void Deserialize(ZPackage pkg)
    {
        m_owner = pkg.ReadLong(); m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        m_persistent = pkg.ReadBool(); m_distant = pkg.ReadBool(); m_type = (ObjectType)pkg.ReadInt();
        ReadMap(pkg, m_ints, pkg.ReadInt);
        ReadMap(pkg, m_longs, pkg.ReadLong);
        ReadMap(pkg, m_floats, pkg.ReadSingle);
        ReadMap(pkg, m_strings, pkg.ReadString);
        ReadMap(pkg, m_vec3s, pkg.ReadVector3);
        ReadMap(pkg, m_zdoids, pkg.ReadZDOID);
    }

    static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> d, Action<T> write)
    {
        pkg.Write(d.Count);
        foreach (var kv in d) { pkg.Write(kv.Key); write(kv.Value); }
    }

    static void ReadMap<T>(ZPackage pkg, Dictionary<int, T> d, Func<T> read)
    {
        d.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); d[k] = read(); }
    }
}
