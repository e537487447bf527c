// Stand-in for the game's creature brains, BaseAI and MonsterAI: only what this plug-in calls, written from
// its calls. The brain walks its body straight at a point (no path finding); a MonsterAI with a target
// walks at it, and otherwise idles near its spawn point.
using System;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public Vector3 m_spawnPoint;
    public bool m_aggravatable = true;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    [NonSerialized] protected bool m_alerted;
    [NonSerialized] protected float m_randomMoveTimer;
    [NonSerialized] protected Vector3 m_randomMoveTarget;
    [NonSerialized] protected bool m_moving;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        ZDO zdo = (m_nview != null ? m_nview.GetZDO() : null) ?? ZNetView.m_initZDO;
        if (zdo != null) m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, m_spawnPoint);
        m_randomMoveTarget = m_spawnPoint;
    }

    protected virtual void Update()
    {
        if (m_character != null && m_character.IsDead()) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.deltaTime);
    }

    protected virtual void UpdateAI(float dt) => IdleMovement(dt);

    public bool IsAlerted() => m_alerted;
    public virtual void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsMoving() => m_moving;

    // Wanders to a random spot within m_randomMoveRange of the spawn point every m_randomMoveInterval seconds.
    protected void IdleMovement(float dt)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer >= m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), r = UnityEngine.Random.Range(0f, m_randomMoveRange);
            m_randomMoveTarget = m_spawnPoint + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, false)) StopMoving();
    }

    // Steps towards point on the ground plane; true once within dist of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position;
        Vector3 d = point - pos;
        d.y = 0f;
        float left = d.magnitude;
        if (left <= dist) { StopMoving(); return true; }
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_walkSpeed) : 2f;
        float step = Mathf.Min(speed * dt, left);
        Vector3 dir = d / left;
        transform.position = pos + dir * step;
        if (m_character != null) m_character.SetLookDir(dir);
        m_moving = true;
        return false;
    }

    public void StopMoving() => m_moving = false;

    // Sides: the players' (players, their creatures, tamed ones), the Dvergr, animals, and monsters (bosses too).
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        int sa = Side(a), sb = Side(b);
        if (sa == sb) return false;
        if (sa > sb) { int t = sa; sa = sb; sb = t; }
        // players-monsters, players-animals, dvergr-monsters
        return (sa == 0 && (sb == 2 || sb == 3)) || (sa == 1 && sb == 3);
    }

    private static int Side(Character c)
    {
        if (c.IsTamed()) return 0;
        switch (c.GetFaction())
        {
            case Character.Faction.Players:
            case Character.Faction.PlayerSpawned: return 0;
            case Character.Faction.Dverger: return 1;
            case Character.Faction.AnimalsVeg: return 2;
            default: return 3;
        }
    }
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_enableHuntPlayer;
    public float m_maxChaseDistance;
    public float m_alertRange = 9999f;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos;
    public bool m_beenAtLastPos;
    public float m_timeSinceSensedTargetCreature;

    public override void SetAlerted(bool alert) => m_alerted = alert;

    public Character GetTargetCreature() => m_targetCreature;

    // Chases its target creature (m_maxChaseDistance 0 means no limit), else idles.
    protected override void UpdateAI(float dt)
    {
        m_timeSinceSensedTargetCreature += dt;
        Character target = m_targetCreature;
        if (target != null && target.IsDead()) m_targetCreature = target = null;
        if (target != null)
        {
            m_lastKnownTargetPos = target.transform.position;
            bool tooFar = m_maxChaseDistance > 0f && Vector3.Distance(m_lastKnownTargetPos, m_spawnPoint) > m_maxChaseDistance;
            if (!tooFar)
            {
                MoveTo(dt, m_lastKnownTargetPos, (m_character != null ? m_character.GetRadius() : 0.5f) + target.GetRadius() + 0.5f, true);
                return;
            }
        }
        IdleMovement(dt);
    }
}

// Something a monster can attack that is not a creature (a built piece).
public class StaticTarget : MonoBehaviour { }
