// Stand-in for the game's spawners and raids: SpawnSystem (the world's random spawns), CreatureSpawner (a
// single spawn point), SpawnArea (a placed spawner) and RandEventSystem. Only what this plug-in calls,
// written from its calls; members named StandIn* are the host's handles, not the game's.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
    }

    public float m_minDistanceFromPlayer = 10f;

    // A point is good away from players; it is put down on the ground.
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (spawn == null || !spawn.m_enabled || spawn.m_prefab == null) return false;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Utils.DistanceXZ(p.transform.position, spawnPoint) < m_minDistanceFromPlayer) return false;
        if (ZoneSystem.instance != null) spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        return true;
    }

    // One spawn attempt at a point, as the world's spawn tick makes it: null when the point is refused.
    public GameObject StandInSpawn(SpawnData spawn, Vector3 spawnPoint)
    {
        if (!IsSpawnPointGood(spawn, ref spawnPoint)) return null;
        return Instantiate(spawn.m_prefab, spawnPoint, Quaternion.identity);
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        return go.GetComponent<ZNetView>();
    }
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnRadius = 2f;
    public GameObject StandInLastSpawned;

    // Picks a creature by weight and puts it down within m_spawnRadius.
    public bool SpawnOne()
    {
        float total = 0f;
        foreach (SpawnData d in m_prefabs) if (d != null && d.m_prefab != null) total += d.m_weight;
        if (total <= 0f) return false;
        float pick = UnityEngine.Random.Range(0f, total);
        SpawnData chosen = null;
        foreach (SpawnData d in m_prefabs)
        {
            if (d == null || d.m_prefab == null) continue;
            chosen = d;
            pick -= d.m_weight;
            if (pick <= 0f) break;
        }
        float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), r = UnityEngine.Random.Range(0f, m_spawnRadius);
        Vector3 p = transform.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
        StandInLastSpawned = Instantiate(chosen.m_prefab, p, Quaternion.identity);
        return true;
    }
}

public class RandomEvent
{
    public bool m_enabled = true;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Where an event may start: at each character ZDO given (the players), outside interiors.
    private List<Vector3> GetValidEventPoints(RandomEvent ev, List<ZDO> characters)
    {
        var points = new List<Vector3>();
        if (ev == null || !ev.m_enabled || characters == null) return points;
        foreach (ZDO zdo in characters)
        {
            if (zdo == null) continue;
            Vector3 p = zdo.GetPosition();
            if (!Character.InInterior(p)) points.Add(p);
        }
        return points;
    }

    // The host's raid roll: the points the event could start at, after every check.
    public List<Vector3> StandInEventPoints(RandomEvent ev, List<ZDO> characters) => GetValidEventPoints(ev, characters);
}
