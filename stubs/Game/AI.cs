// Stand-in for the game's creature brains, BaseAI and MonsterAI: only what this plug-in calls, written from
// its calls. The brain walks its body straight at a point (no path finding), in the fixed step before the
// frame's Update as the game's physics moves bodies, its Rigidbody's velocity set to the walk; a MonsterAI
// takes the nearest enemy in sight as its target, walks at it and strikes it in reach, and otherwise idles near
// its spawn point.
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
    // The host's handle: a spot the brain walks to and stays at, before anything else it would do.
    public Vector3? StandInWalkTo;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        ZDO zdo = (m_nview != null ? m_nview.GetZDO() : null) ?? ZNetView.m_initZDO;
        if (zdo != null) m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, m_spawnPoint);
        m_randomMoveTarget = m_spawnPoint;
    }

    protected virtual void FixedUpdate()
    {
        if (m_character != null && m_character.IsDead()) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (StandInWalkTo.HasValue) MoveTo(Time.deltaTime, StandInWalkTo.Value, 0.5f, false);
        else UpdateAI(Time.deltaTime);
    }

    protected virtual void UpdateAI(float dt) => IdleMovement(dt);

    public bool IsAlerted() => m_alerted;

    // The owner keeps the alert in the object's record too, where other machines (the server) read it.
    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
    }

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
        if (m_character != null && m_character.m_body != null) m_character.m_body.linearVelocity = dir * speed;
        if (m_character != null) m_character.SetLookDir(dir);
        return false;
    }

    public void StopMoving()
    {
        if (m_character != null && m_character.m_body != null) m_character.m_body.linearVelocity = Vector3.zero;
    }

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
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos;
    public bool m_beenAtLastPos;
    public float m_timeSinceSensedTargetCreature;

    // The host's handles: how far it sees an enemy, and the damage of one strike (0: it never strikes), once a second.
    public float StandInSight = 20f;
    public float StandInStrikeDamage;
    [NonSerialized] float m_strikeTimer;
    [NonSerialized] bool m_struck;

    public override void SetAlerted(bool alert) => base.SetAlerted(alert);

    // Takes the nearest enemy in sight as its target and is alerted (calm again once it has none); forgets a
    // target it has not seen for 10 s; chases its target creature (m_maxChaseDistance 0 means no limit), striking
    // it once a second while in reach; else idles.
    protected override void UpdateAI(float dt)
    {
        m_timeSinceSensedTargetCreature += dt;
        Character target = m_targetCreature;
        if (target != null && !target.IsDead() && Vector3.Distance(target.transform.position, transform.position) <= StandInSight)
            m_timeSinceSensedTargetCreature = 0f;
        if (target != null && (target.IsDead() || m_timeSinceSensedTargetCreature > 10f))
            m_targetCreature = target = null;
        if (target == null) m_targetCreature = target = NearestEnemy();
        if (target != null && !m_alerted) SetAlerted(true);
        else if (target == null && m_alerted) SetAlerted(false);
        if (m_struck && m_character != null) m_character.StandInAttacking = m_struck = false;
        if (target != null)
        {
            m_lastKnownTargetPos = target.transform.position;
            bool tooFar = m_maxChaseDistance > 0f && Vector3.Distance(m_lastKnownTargetPos, m_spawnPoint) > m_maxChaseDistance;
            if (!tooFar)
            {
                bool inReach = MoveTo(dt, m_lastKnownTargetPos, (m_character != null ? m_character.GetRadius() : 0.5f) + target.GetRadius() + 0.5f, true);
                m_strikeTimer += dt;
                if (inReach && StandInStrikeDamage > 0f && m_strikeTimer >= 1f)
                {
                    m_strikeTimer = 0f;
                    if (m_character != null) m_character.StandInAttacking = m_struck = true;
                    var hit = new HitData();
                    hit.m_damage.m_damage = StandInStrikeDamage;
                    hit.SetAttacker(m_character);
                    target.Damage(hit);
                }
                return;
            }
        }
        IdleMovement(dt);
    }

    Character NearestEnemy()
    {
        Character best = null;
        float bestD = StandInSight;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestD) { best = c; bestD = d; }
        }
        return best;
    }
}

// Something a monster can attack that is not a creature (a built piece).
public class StaticTarget : MonoBehaviour { }
