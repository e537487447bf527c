// Stand-in for the game's living things: Character, Humanoid, Player and what hangs off them (HitData,
// status effects and their manager, skills, the current biome). Only what this plug-in calls, written from
// its calls; members named StandIn* are the host's handles on the stand-in world, not the game's.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters,
        Boss, MistlandsMonsters, Dverger, PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_hideHud;
    public bool m_tamed;
    public bool m_flying;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_health = 10f;
    public float m_radius = 0.5f;
    public float m_height = 1.8f;
    public float m_maxAirAltitude = -10000f;
    public Action<float, Character> m_onDamaged;

    public ZNetView m_nview;
    public Rigidbody m_body;
    [NonSerialized] protected BaseAI m_baseAI;
    [NonSerialized] protected SEMan m_seman;
    [NonSerialized] protected bool m_dead;
    [NonSerialized] protected Vector3 m_lookDir = Vector3.forward;
    [NonSerialized] protected float m_currentHealth = -1f;

    // The host's handles: a swing in progress, and a velocity for bodies without a Rigidbody.
    public bool StandInAttacking;
    public Vector3 StandInVelocity;

    public static List<Character> GetAllCharacters() => s_characters;

    // Interiors (dungeons, crypts) sit far above the world's surface.
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public bool InInterior() => InInterior(transform.position);

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan();
        if (m_currentHealth < 0f) m_currentHealth = m_health;
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        if (m_seman != null) m_seman.Update(Time.deltaTime);
    }

    public virtual bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsFlying() => m_flying;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : StandInVelocity;
    public float GetRadius() => m_radius;
    public float GetHeight() => m_height;
    public BaseAI GetBaseAI() => m_baseAI != null ? m_baseAI : (m_baseAI = GetComponent<BaseAI>());
    public Faction GetFaction() => m_faction;
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan());
    public bool InAttack() => StandInAttacking;
    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Max(0f, Mathf.Min(health, m_health));

    public ZDOID GetZDOID()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    /// <summary>
    /// Empty in this stub; in the game this switches the character between walking and running.
    /// </summary>
    public void SetWalk(bool walk) { }

    public void SetLookDir(Vector3 dir, float turnSpeed = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        transform.rotation = Quaternion.LookRotation(m_lookDir, Vector3.up);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // Where a hit enters: the owner of the character takes it (one process here, so straight through).
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        ApplyDamage(hit, true, true);
    }

    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead()) return;
        // The plain total of all damage types is subtracted here; the game first applies the
        // character's damage modifiers and armor.
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        // Only marks the character dead and destroys it; the game also plays death effects and
        // drops loot before the object goes.
        m_dead = true;
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void StandInKill() { if (!IsDead()) { SetHealth(0f); OnDeath(); } }

    public string GetHoverText() => m_name;

    public string GetHoverName() => m_name;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop.ItemData m_rightItem;

    // Takes up the first weapon it carries (its default items first, else one of its random weapons).
    protected virtual void Start()
    {
        if (m_rightItem != null) return;
        foreach (GameObject[] list in new[] { m_defaultItems, m_randomWeapon })
            foreach (GameObject item in list ?? new GameObject[0])
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                m_rightItem = drop.m_itemData;
                return;
            }
    }
}

// The ship a player can stand on; only compared with null.
public class Ship : MonoBehaviour { }

// What the map shows as the current biome: one shared instance per name, so it can be compared by reference.
public sealed class BiomeData
{
    private static readonly Dictionary<string, BiomeData> s_byName = new Dictionary<string, BiomeData>();
    public readonly string m_name;
    private BiomeData(string name) { m_name = name; }
    public static BiomeData Get(string name)
    {
        if (name == null) return null;
        if (!s_byName.TryGetValue(name, out BiomeData b)) s_byName[name] = b = new BiomeData(name);
        return b;
    }
    public override string ToString() => m_name;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    [NonSerialized] private long m_playerID;
    [NonSerialized] private string m_playerName = "";
    [NonSerialized] private bool m_pvp;
    [NonSerialized] protected Skills m_skills;

    // The host's handles on what the player is doing and where he is.
    public bool StandInTeleporting, StandInCutscene, StandInIntro, StandInInBed, StandInAttached, StandInRiding, StandInAttachedToShip;
    public Ship StandInStandingOnShip;
    public BiomeData StandInBiome = BiomeData.Get("Meadows");
    // Building: the piece being placed and where, and the piece under the crosshair (remove, repair).
    public bool StandInPlaceMode;
    public GameObject StandInPlacementPrefab;
    public Vector3 StandInPlacementPoint;
    public bool StandInPlacementValid;
    public Piece StandInHoveringPiece;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public void StandInSetIdentity(long playerID, string playerName)
    {
        m_playerID = playerID;
        m_playerName = playerName ?? "";
        if (string.IsNullOrEmpty(m_name)) m_name = m_playerName;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public bool IsTeleporting() => StandInTeleporting;
    public bool InCutscene() => StandInCutscene;
    public bool InIntro() => StandInIntro;
    public bool InBed() => StandInInBed;
    public bool IsAttached() => StandInAttached;
    public bool IsRiding() => StandInRiding;
    public bool IsAttachedToShip() => StandInAttachedToShip;
    public Ship GetStandingOnShip() => StandInStandingOnShip;
    public bool InPlaceMode() => StandInPlaceMode;
    public BiomeData GetCurrentBiomeData() => StandInBiome;
    public void SetPVP(bool enabled) => m_pvp = enabled;
    public bool IsPVPEnabled() => m_pvp;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    protected override void OnDeath()
    {
        // Lowers the skills and shows a message only; the game's death also leaves the inventory
        // in a tombstone.
        m_dead = true;
        if (m_skills != null) m_skills.OnDeath();
        Message(MessageHud.MessageType.Center, "You died");
    }

    public void StandInRespawn()
    {
        m_dead = false;
        SetHealth(m_health);
    }

    // The ghost of the piece being placed: it is valid where the wards let the player build, and a ward's
    // only where its area reaches into no foreign ward's.
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        PrivateArea ward = StandInPlacementPrefab != null ? StandInPlacementPrefab.GetComponent<PrivateArea>() : null;
        // Only ward access decides validity in this stub; the game also checks the ground,
        // overlaps, support and the crafting stations a piece needs.
        StandInPlacementValid = StandInPlaceMode && StandInPlacementPrefab != null
            && PrivateArea.CheckAccess(StandInPlacementPoint, 0f, flashGuardStone, false)
            && (ward == null || PrivateArea.CheckAccess(StandInPlacementPoint, ward.m_radius, flashGuardStone, true));
    }

    // Places a piece the way a click in place mode does: the ghost is updated, then the piece is built if valid.
    public GameObject StandInPlacePiece(GameObject prefab, Vector3 point, Quaternion rotation)
    {
        if (!TakeInput()) return null;
        StandInPlaceMode = true;
        StandInPlacementPrefab = prefab;
        StandInPlacementPoint = point;
        UpdatePlacementGhost(true);
        if (!StandInPlacementValid) return null;
        GameObject go = Instantiate(prefab, point, rotation);
        Piece piece = go.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(GetPlayerID());
        return go;
    }

    private bool RemovePiece()
    {
        Piece piece = StandInHoveringPiece;
        if (piece == null || !piece.m_canBeRemoved) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        ZNetView nview = piece.GetComponent<ZNetView>();
        // Destroys the piece only; the game's removal also gives back its building resources.
        if (ZNetScene.instance != null && nview != null && nview.IsValid()) ZNetScene.instance.Destroy(piece.gameObject);
        else Destroy(piece.gameObject);
        StandInHoveringPiece = null;
        return true;
    }

    private bool Repair(ItemDrop.ItemData toolItem)
    {
        // toolItem is ignored in this stub; the game spends the tool's stamina and durability on a
        // repair.
        Piece piece = StandInHoveringPiece;
        if (piece == null) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        return wear != null && wear.Repair();
    }

    public bool StandInRemovePiece(Piece piece) { StandInHoveringPiece = piece; return TakeInput() && RemovePiece(); }
    public bool StandInRepair(Piece piece) { StandInHoveringPiece = piece; return TakeInput() && Repair(m_rightItem); }

    // The player's own input (clicks, the use key, a swing): none is taken while a window is up.
    private bool TakeInput() =>
        (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();

    public bool StandInTakesInput() => TakeInput();

    // The use key on an object: its Interactable (a door, a chest, a pickable) is used.
    public bool StandInInteract(GameObject go, bool hold = false)
    {
        Interactable target = go != null ? go.GetComponent<Interactable>() : null;
        return target != null && TakeInput() && !IsDead() && target.Interact(this, hold, false);
    }

    // A swing of a weapon or tool: it lands on the target (a piece) or, with none, on the ground at point.
    public bool StandInAttack(ItemDrop.ItemData weapon, GameObject target, Vector3 point)
    {
        if (weapon == null || !TakeInput() || IsDead()) return false;
        Attack attack = new Attack { m_character = this, m_weapon = weapon, m_spawnOnHitTerrain = weapon.m_shared.m_attack?.m_spawnOnHitTerrain };
        StandInAttacking = true;
        bool landed = attack.StandInHit(target, point);
        StandInAttacking = false;
        return landed;
    }
}

[Serializable]
public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;
    [NonSerialized] private Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    // Adds a copy of the template; an effect already there is restarted instead.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i] != null && m_statusEffects[i].NameHash() == nameHash)
            {
                m_statusEffects.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            if (se == null) { m_statusEffects.RemoveAt(i); continue; }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.RemoveAt(i);
        }
    }
}

// A player's skills by name. A death lowers each one by m_deathLowerFactor.
public class Skills : MonoBehaviour
{
    public Player m_player;
    public float m_deathLowerFactor = 0.25f;
    public readonly Dictionary<string, float> StandInLevels = new Dictionary<string, float>();

    public void SetSkillLevel(string skill, float level) => StandInLevels[skill] = Mathf.Max(0f, level);

    public void OnDeath()
    {
        foreach (string skill in new List<string>(StandInLevels.Keys))
            StandInLevels[skill] = StandInLevels[skill] * (1f - m_deathLowerFactor);
    }
}
