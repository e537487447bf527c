/*
 * Gives a territory guard NPC its per-instance behaviour, with state read from its ZDO in Awake
 * and Start: permanent guards get a post facing and a one-time floor settle, and called-in guards
 * resume their target on the owner. Every instance replays shouts that other peers write into the
 * ZDO. Only the owner runs the quarter-second tick that pursues a target, ends calls and removes
 * idle reinforcements. The static Live list and ByCharacter map let the BaseAI.IdleMovement prefix
 * find the guard behind an AI and keep him standing at his post instead of wandering.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TerroritySmellatory;

/// <summary>
/// The settlement's own fighters: named, talking NPCs that hold a post in their
/// territory and answer a call for help against a creature. Called-in reinforcements
/// leave again once they have been idle for a while or have lived too long.
/// </summary>
internal sealed class TerritoryGuard : MonoBehaviour, Interactable
{
    // ZDO vars this component owns.
    internal const string TerritoryKey  = "TS_GuardTerritory";
    internal const string PostKey       = "TS_GuardPost";
    internal const string AtKey         = "TS_GuardAt";      // where he was called to guard
    internal const string YawKey        = "TS_GuardYaw";
    internal const string NameKey       = "TS_GuardName";
    internal const string FemaleKey     = "TS_GuardFemale";
    internal const string TempKey       = "TS_GuardTemp";    // called-in reinforcement
    internal const string TargetKey     = "TS_GuardTarget";
    internal const string SettledKey    = "TS_GuardSettled";
    private const string ShoutKey       = "TS_GuardShout";   // "<count>|<words>", so replicas repeat each shout once
    internal const string GoRpc         = "TerroritySmellatory_GuardGo";

    /// <summary>
    /// A call runs for 60 s from its latest StartCall, so each new RPC_Go renews it; PostSlack is
    /// the horizontal distance within which he counts as standing at his post.
    /// </summary>
    private const float CallSeconds = 60f;
    private const float MaxLifeSeconds = 180f;
    private const float PostSlack = 0.6f;

    // Walking speed back to the post; only the walk home slows him.
    private const float PostWalkSpeed = 1.5f;

    /// <summary>
    /// Instances are added in Awake and removed in OnDestroy, so these hold only guards currently
    /// loaded on this peer.
    /// </summary>
    internal static readonly List<TerritoryGuard> Live = new();
    private static readonly Dictionary<Character, TerritoryGuard> ByCharacter = new();
    private static int s_postFailed;

    internal static int LiveCount => Live.Count;

    /// <summary>
    /// The LiveCount check skips the dictionary lookup for every creature while no guard is loaded.
    /// </summary>
    internal static bool IsGuard(Character c) =>
        c != null && LiveCount > 0 && ByCharacter.ContainsKey(c);

    internal static TerritoryGuard Of(Character c) =>
        c != null && LiveCount > 0 && ByCharacter.TryGetValue(c, out TerritoryGuard guard) ? guard : null;

    internal int TerritoryId => _territory;
    /// <summary>
    /// _postYaw is set only in Start for a guard that is not temporary, so reinforcements, and any
    /// guard before Start runs, never hold a post.
    /// </summary>
    internal bool HoldsPost => !_temp && !float.IsNaN(_postYaw);
    internal string DisplayName { get {
            Territory t = _territory > 0 ? TerritoryIndex.Find(_territory) : null;
            string title = GuardMath.Title(t != null ? t.DisplayName : "");
            if (_name.Length > 0)
                return _name + ", " + title;
            // Without a name, the title alone is shown with its first character upper-cased.
            return char.ToUpperInvariant(title[0]) + title.Substring(1);
        } }

    private ZNetView _nview;
    private Character _character;
    private MonsterAI _ai;
    private float _postYaw = float.NaN;     // facing at his post
    private int _territory;
    private string _name = "";
    private bool _female;
    private bool _temp;
    private bool _walkingHome;
    private ZDOID _target = ZDOID.None;     // creature being answered, if any
    /// <summary>
    /// -1 means the prefab's chase distance has not been captured yet, and it is then never
    /// restored.
    /// </summary>
    private float _baseChase = -1f;
    private float _callUntil;               // pursuit dissolves after this
    private float _idleSince;
    private float _next;
    private float _bornAt;
    private int _shoutCount;
    private float _nextShout;
    private string _shownShout = "";
    private float _settleAt;                 // >0: when to settle onto the floor over his post

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        Live.Add(this);
        if (_character != null)
            ByCharacter[_character] = this;
        _bornAt = _idleSince = Time.time;

        // In Awake the view may not have its ZDO yet, so the ZDO being instantiated in
        // ZNetView.m_initZDO is read instead.
        ZDO zdo = (_nview != null ? _nview.GetZDO() : null) ?? ZNetView.m_initZDO;
        if (zdo != null)
        {
            _territory = zdo.GetInt(TerritoryKey, 0);
            _name = zdo.GetString(NameKey, "");
            _female = zdo.GetBool(FemaleKey, false);
            _temp = zdo.GetBool(TempKey, false);
        }
        // Registered on every instance, but RPC_Go acts only on the owner.
        if (_nview != null)
            _nview.Register<ZDOID>(GoRpc, RPC_Go);
    }

    private void Start()
    {
        // Captured before any call sets the chase distance to 0, so EndCall can put the original
        // back.
        if (_ai != null)
            _baseChase = _ai.m_maxChaseDistance;
        GuardBodies.Attach(this, _female);
        if (_nview == null || !_nview.IsValid())
            return;

        ZDO zdo = _nview.GetZDO();
        if (!_temp)
        {
            // The facing stored in the ZDO wins; otherwise he keeps the way he was spawned facing.
            // Settle follows 2 s later.
            _postYaw = zdo.GetFloat(YawKey, float.NaN);
            if (float.IsNaN(_postYaw))
                _postYaw = transform.eulerAngles.y;
            _settleAt = Time.time + 2f;
        }
        else if (_nview.IsOwner())
        {
            // A reinforcement spawned with a target already stored starts chasing at once, but
            // only on the owner.
            ZDOID target = zdo.GetZDOID(TargetKey);
            if (target != ZDOID.None)
                StartCall(target);
        }
        // Seeding with the stored shout keeps a replica that has just loaded from repeating an old
        // line.
        _shownShout = zdo.GetString(ShoutKey, "");
    }

    private void OnDestroy()
    {
        Live.Remove(this);
        if (_character != null)
            ByCharacter.Remove(_character);
    }

    private void RPC_Go(long sender, ZDOID target)
    {
        if (_nview == null || !_nview.IsOwner() || target == ZDOID.None)
            return;
        StartCall(target);
    }

    private void StartCall(ZDOID target)
    {
        // Only a guard not already on a call shouts, so a busy guard just gets a new target and
        // timer. For example, a 4-letter name at Time.time 12.3 gives seed 4 + 123 = 127, and 127
        // % 4 = 3 gives "To arms!".
        bool fresh = _target == ZDOID.None;
        _target = target;
        _callUntil = Time.time + CallSeconds;
        if (fresh)
            Shout(Lines.Answer(_name.Length + (int)(Time.time * 10f)));
        Plugin.Debug($"[guards] {DisplayName} answers a call against {target}");
    }

    private void EndCall()
    {
        // Restarting the idle clock gives a reinforcement the full linger time after each call.
        _target = ZDOID.None;
        _idleSince = Time.time;
        if (_ai == null)
            return;
        if (_baseChase >= 0f)
            _ai.m_maxChaseDistance = _baseChase;
        _ai.m_targetCreature = null;
        _ai.SetAlerted(false);
    }

    private void Update()
    {
        if (_nview == null || !_nview.IsValid() || _ai == null)
            return;

        // Polled every 0.3 s on every peer, although ShowShout returns at once on the owner.
        if (Time.time >= _nextShout)
        {
            _nextShout = Time.time + 0.3f;
            ShowShout();
        }

        // Only the owner pursues; a replica drops whatever call it was running.
        if (!_nview.IsOwner())
        {
            // Ownership can move, so a replica drops the call and puts back the chase distance it
            // may have set while it was owner.
            if (_target != ZDOID.None)
            {
                _target = ZDOID.None;
                if (_baseChase >= 0f)
                    _ai.m_maxChaseDistance = _baseChase;
            }
            return;
        }

        // Anything to fight ends the slow walk home.
        if (_walkingHome && (_ai.m_targetCreature != null || _ai.m_targetStatic != null || _target != ZDOID.None))
        {
            _walkingHome = false;
            if (_character != null)
                _character.SetWalk(false);
        }

        // The call logic below runs at most every 0.25 s.
        _next -= Time.deltaTime;
        if (_next > 0f)
            return;
        _next = 0.25f;

        try
        {
            if (_settleAt > 0f && Time.time >= _settleAt)
                Settle();
            if (_target != ZDOID.None)
                TickCall();
            else if (_temp && (Time.time - _idleSince > TSConfig.GuardLingerSeconds.Value || Time.time - _bornAt > MaxLifeSeconds))
                Vanish();
        }
        catch (Exception e)
        {
            // An exception logs a warning and drops the call, and the next tick runs as usual.
            Plugin.Log.LogWarning("[guards] " + DisplayName + ": " + e.Message);
            _target = ZDOID.None;
        }
    }

    private void TickCall()
    {
        if (Time.time > _callUntil)
        {
            EndCall();
            return;
        }
        GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_target) : null;
        Character enemy = found != null ? found.GetComponent<Character>() : null;
        if (enemy == null)
        {
            // Not loaded here: keep the call while the creature still exists at all.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_target) : null;
            // The call ends early only once the creature's ZDO is gone or invalid; otherwise it
            // waits for the timer.
            if (zdo == null || !zdo.IsValid())
                EndCall();
            return;
        }
        // A call never turns a guard on a player.
        if (enemy.IsDead() || enemy is Player)
        {
            EndCall();
            return;
        }
        // Every tick re-targets the AI and refreshes its last-known position and sense timer, so
        // it keeps pursuing even without seeing the creature.
        _ai.m_maxChaseDistance = 0f;
        _ai.m_targetStatic = null;
        _ai.m_targetCreature = enemy;
        _ai.m_lastKnownTargetPos = enemy.transform.position;
        _ai.m_beenAtLastPos = false;
        _ai.m_timeSinceSensedTargetCreature = 0f;
        _ai.SetAlerted(true);
    }

    private void Vanish()
    {
        Plugin.Debug("[guards] " + DisplayName + " goes");
        ZNetScene.instance.Destroy(gameObject);
    }

    // Once per guard: when his post is on a built floor above the terrain, stand him on it.
    private void Settle()
    {
        _settleAt = 0f;
        ZDO zdo = _nview.GetZDO();
        // The flag lives in the ZDO, so settling happens once per guard across reloads and changes
        // of owner.
        if (zdo.GetBool(SettledKey, false))
            return;
        zdo.Set(SettledKey, true);

        Vector3 post = zdo.GetVec3(AtKey, transform.position);
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(post) : post.y;
        int mask = LayerMask.GetMask("piece", "static_solid", "Default_small");
        // The ray starts 4 m above terrain height and reaches 0.2 m below it, so only pieces in
        // that band count. With ground 10 and a floor at 12.5, the hit is 12.5, which is above 10
        // + 0.3, so he is moved to 12.6.
        if (!Physics.Raycast(new Vector3(post.x, ground + 4f, post.z), Vector3.down, out RaycastHit hit, 4.2f, mask, QueryTriggerInteraction.Ignore))
            return;
        if (hit.point.y <= transform.position.y + 0.3f)
            return;

        Vector3 floor = new Vector3(post.x, hit.point.y + 0.1f, post.z);
        if (_ai != null)
            _ai.m_spawnPoint = floor;
        // HoldPost walks him back to m_spawnPoint, so both the AI and the ZDO get the raised
        // point, or he would walk back down.
        zdo.Set(ZDOVars.s_spawnPoint, floor);
        transform.position = floor;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
            body.position = floor;
        Plugin.Debug($"[guards] {DisplayName} stood on the floor over his post, {hit.point.y - ground:0.0} m above the ground");
    }

    private void Shout(string words)
    {
        Say(words);
        // The rising count changes the value even when the same words repeat, so replicas
        // comparing whole strings still show it. It goes on from the stored shout's, which may
        // be from before a reload or from another owner.
        ZDO zdo = _nview.GetZDO();
        string last = zdo.GetString(ShoutKey, "");
        // The count comes from before the first '|'. An empty or unparseable stored value leaves
        // 0, so the first shout is stored as "1|words", and "3|Stand back!" is followed by
        // "4|...".
        int.TryParse(last.Substring(0, Math.Max(0, last.IndexOf('|'))), out _shoutCount);
        string value = ++_shoutCount + "|" + words;
        zdo.Set(ShoutKey, value);
        _shownShout = value;
    }

    private void ShowShout()
    {
        if (_nview.IsOwner())
            return;
        string value = _nview.GetZDO().GetString(ShoutKey, "");
        if (value == _shownShout)
            return;
        _shownShout = value;
        int bar = value.IndexOf('|');
        // Only the words after the first '|' are shown, and an empty tail shows nothing.
        if (bar >= 0 && bar + 1 < value.Length)
            Say(value.Substring(bar + 1));
    }

    private void Say(string text)
    {
        if (Chat.instance == null || Hud.instance == null || string.IsNullOrEmpty(text))
            return;
        Chat.instance.SetNpcText(gameObject, Vector3.up * 2.6f, 20f, 5f, "", text, false);
    }

    internal void HoldPost(BaseAI ai, float dt)
    {
        // The post is the AI's spawn point, which Settle may have raised onto a floor.
        Vector3 post = ai.m_spawnPoint;
        if (Utils.DistanceXZ(post, transform.position) > PostSlack)
        {
            if (_character != null)
            {
                // The slow walk is undone in Update as soon as he has something to fight, or here
                // once he arrives.
                _character.m_walkSpeed = PostWalkSpeed;
                _character.SetWalk(true);
                _walkingHome = true;
            }
            ai.MoveTo(dt, post, 0.3f, false);
            return;
        }
        ai.StopMoving();
        if (_character != null)
        {
            if (_walkingHome)
            {
                _character.SetWalk(false);
                _walkingHome = false;
            }
            // Within PostSlack he stops and faces the stored yaw.
            _character.SetLookDir(Quaternion.Euler(0f, _postYaw, 0f) * Vector3.forward, 0f);
        }
    }

    internal string HoverText() =>
        Localization.instance.Localize(DisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>] Talk");

    internal string HoverName() => DisplayName;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        Territory t = _territory > 0 ? TerritoryIndex.Find(_territory) : null;
        // The seed is never negative, so Talk can index with a plain modulo.
        Say(Lines.Talk(UnityEngine.Random.Range(0, 1048576), t != null ? t.DisplayName : "",
            GuardMath.FirstWord(TSConfig.GuardCallWords.Value)));
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>A guard with a post stands at it instead of wandering.</summary>
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class PostPatch
    {
        private static bool Prefix(BaseAI __instance, float dt)
        {
            try
            {
                TerritoryGuard guard = Of(__instance.m_character);
                // Returning true lets vanilla idle wandering run for non-guards and for guards
                // without a post.
                if (guard == null || !guard.HoldsPost)
                    return true;
                guard.HoldPost(__instance, dt);
                return false;
            }
            catch (Exception e)
            {
                // Only the first failure is logged, and every failure falls back to the vanilla
                // movement.
                if (s_postFailed++ == 0)
                    Plugin.Log.LogWarning($"[guards] holding a guard's post failed, so guards wander as the Dvergr does (logged once): {e}");
                return true;
            }
        }
    }

    private static class Lines
    {
        private static readonly string[] Answers =
        {
            "I'm coming!",
            "Hold on, I'll deal with it!",
            "Stand back!",
            "To arms!",
        };

        /// <summary>
        /// Math.Abs keeps the index non-negative when the seed is negative.
        /// </summary>
        internal static string Answer(int seed) => Answers[Math.Abs(seed) % Answers.Length];

        internal static string Talk(int seed, string territory, string callWord)
        {
            string place = territory.Length > 0 ? territory : "these lands";
            string[] lines =
            {
                "All quiet in " + place + ".",
                "Keep your blade clean while you're in " + place + ".",
                callWord.Length > 0
                    ? "Trouble on your heels? Shout \"" + callWord + "\" and we'll come."
                    : "Trouble on your heels? We'll be watching.",
                "Nothing gets past this post.",
                "Mind the woods at night.",
            };
            return lines[seed % lines.Length];
        }
    }
}
