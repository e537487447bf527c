// Stand-in for the game's built and placed things and their item database: Piece, WearNTear, PrivateArea
// (the ward), Door, Container, Pickable, CraftingStation, CircleProjector, ZSFX, ItemDrop, ObjectDB,
// Attack and the components the plug-in only strips (CharacterDrop, NpcTalk, LevelEffects). Only what this
// plug-in calls, written from its calls; members named StandIn* are the host's handles, not the game's.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    [NonSerialized] private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;
}

// A built piece's health: hits take it down, a repair restores it, at zero the piece is gone.
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    [NonSerialized] private float m_healthNow = -1f;
    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_healthNow < 0f) m_healthNow = m_health;
    }

    public float GetHealth() => m_healthNow < 0f ? m_health : m_healthNow;

    public void Damage(HitData hit)
    {
        if (hit == null) return;
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null) return;
        m_healthNow = GetHealth() - hit.GetTotalDamage();
        if (m_healthNow > 0f) return;
        m_healthNow = 0f;
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        m_healthNow = m_health;
        return true;
    }
}

// The ward: inside its radius only its builder and the players it permits may build or open things.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public string m_name = "Ward";
    public float m_radius = 32f;
    public bool StandInActive = true;
    public readonly List<long> StandInPermitted = new List<long>();
    public int StandInFlashes;

    private void Awake() { if (!s_allAreas.Contains(this)) s_allAreas.Add(this); }
    private void OnDestroy() => s_allAreas.Remove(this);

    public bool IsEnabled() => StandInActive;

    public long GetCreator()
    {
        Piece piece = GetComponent<Piece>();
        return piece != null ? piece.GetCreator() : 0L;
    }

    public bool HaveAccess(long playerID) => playerID != 0L && (playerID == GetCreator() || StandInPermitted.Contains(playerID));

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public void FlashShield()
    {
        StandInFlashes++;
        System.Console.Out.WriteLine("[ward] " + m_name + " flashes");
    }

    // False when an active ward covering the point (within radius) does not let the local player in.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool ok = true;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area == null || !area.IsEnabled()) continue;
            // A ward being placed may not overlap a foreign ward's area.
            float reach = wardCheck ? radius + area.m_radius : radius;
            if (!area.IsInside(point, reach) || area.HaveAccess(me)) continue;
            ok = false;
            if (flash) area.FlashShield();
        }
        return ok;
    }
}

public class Door : MonoBehaviour, Interactable
{
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private int m_stateLocal;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // 0 closed, 1 open; kept in the ZDO's s_state when the door is networked.
    public int GetState()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : m_stateLocal;
    }

    private void SetState(int state)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_state, state);
        else m_stateLocal = state;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        int state = GetState();
        if (state == 0 && m_keyItem != null) return false;           // locked: its key opens it (UseItem)
        if (state != 0 && m_canNotBeClosed) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        SetState(state == 0 ? 1 : 0);
        return true;
    }

    // The key used on its locked door opens it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_keyItem == null || item == null || item.m_shared.m_name != m_keyItem.m_itemData.m_shared.m_name || GetState() != 0) return false;
        SetState(1);
        return true;
    }
}

public class Container : MonoBehaviour, Interactable
{
    public bool m_checkGuardStone = true;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Pickable : MonoBehaviour, Interactable
{
    public bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        m_picked = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CraftingStation : MonoBehaviour
{
    public GameObject m_areaMarker;
}

// The dashed ground circle under a crafting station: a segment prefab repeated round the circle.
public class CircleProjector : MonoBehaviour
{
    public GameObject m_prefab;
    public LayerMask m_mask;
}

// A sound effect: it plays once as its object first updates; StandInPlayed counts every play so far.
public class ZSFX : MonoBehaviour
{
    public static int StandInPlayed;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public string m_closedCaptionToken = "";
    public string m_secondaryCaptionToken = "";

    void Start() => StandInPlayed++;
}

public class CharacterDrop : MonoBehaviour { }
public class NpcTalk : MonoBehaviour { }
public class LevelEffects : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();   // its swing (a tool's reshapes the ground: m_spawnOnHitTerrain)
        }
        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    public void CopyOtherDB(ObjectDB other)
    {
        if (other == null) return;
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }
}

// A weapon's attack. Striking the ground with a tool that reshapes it spawns the terrain op there, which a
// ward refuses like a build.
[Serializable]
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public GameObject m_spawnOnHitTerrain;

    // The swing lands: a piece takes the weapon's damage; the ground (no target) gets the terrain op, if any.
    public bool StandInHit(GameObject target, Vector3 point)
    {
        if (target == null) return SpawnOnHitTerrain(point, m_spawnOnHitTerrain) != null;
        WearNTear wear = target.GetComponent<WearNTear>();
        if (wear == null) return false;
        HitData hit = new HitData();
        if (m_weapon != null) hit.m_damage = m_weapon.m_shared.m_damages;
        hit.SetAttacker(m_character);
        wear.Damage(hit);
        return true;
    }

    public GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab)
    {
        if (prefab == null) return null;
        if (!PrivateArea.CheckAccess(hitPoint, 0f, true, false)) return null;
        return UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}
