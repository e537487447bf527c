using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TerroritySmellatory;

/// <summary>
/// A guard's body that idles, walks, runs, works at its post, attacks, flinches and dies on the
/// clips of its kind, blended on a playable graph. Once it stands on the floor its feet are
/// measured and kept planted, and it is handed its atgeir. Whatever throws is reported and the
/// body goes on as it was.
/// </summary>
internal sealed class GuardBody : MonoBehaviour
{
    enum Slot
    {
        Idle,
        Walk,
        Run,
        Attack,
        SlashRight,
        SlashLeft,
        Combo,
        Hit,
        Death,
        Work,
        Count,
    }

    readonly AnimationClipPlayable[] _players = new AnimationClipPlayable[(int)Slot.Count];
    readonly bool[] _have = new bool[(int)Slot.Count];
    readonly float[] _weights = new float[(int)Slot.Count];
    readonly float[] _lengths = new float[(int)Slot.Count];
    /// <summary>
    /// -1 means no one-shot is playing; every check for one compares against zero.
    /// </summary>
    Slot _shot = (Slot)(-1);
    bool _atPost = true;
    const float Blend = 0.15f;
    const float RehideSeconds = 2f;
    Animator _animator;
    PlayableGraph _graph;
    AnimationMixerPlayable _mixer;

    Character _owner;
    TerritoryGuard _guard;
    Vector3 _last;
    bool _hasLast;
    bool _wasAttacking;
    bool _dead;
    float _speed;
    float _rehide;
    float _shotTime;
    int _throws;
    const float GuardPostRadius = 1.2f;
    float _postCheckAt;

    const float WalkStride = 0.77f;
    const float ValheimWalkMps = 2f;
    const float ValheimRunMps = 6f;
    const float GuardHipsHeight = 1.05f;

    // Where the soles are relative to what the grounding decided, and how high its mesh sits with
    // all of it in the rest pose: measured once, used thereafter.
    string _asset;
    float _footAboveSoles;
    float _standLift;
    bool _measured;

    // How quickly the body eases toward its planted height, and how far from its stance it may go.
    const float PlantSeconds = 0.06f;
    const float PlantReach = 0.35f;
    bool _planted;
    int _age;

    /// <summary>Whether the kind is humanoid and so walks, runs and idles on Valheim's own clips.</summary>
    bool ValheimMotion => GuardBodies.IsHumanoid(_asset);

    GuardHalberd _halberd;

    internal void Bind(TerritoryGuard guard, string asset)
    {
        // The first rehide comes two seconds after binding.
        _guard = guard; _owner = guard.GetComponent<Character>(); _asset = asset; _rehide = RehideSeconds;
        if (_owner != null) _owner.m_onDamaged += OnDamaged;
        try { BuildGraph(); }
        catch (Exception e) { Complain("building the animation graph", e); }
    }

    void BuildGraph()
    {
        _animator = GetComponentInChildren<Animator>(true);
        if (_animator == null) _animator = gameObject.AddComponent<Animator>();
        // Root motion stays off so clips never move the character itself. The body animates while
        // off screen until it has been measured.
        _animator.applyRootMotion = false; _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        _animator.logWarnings = false;

        _graph = PlayableGraph.Create("TerroritySmellatory.GuardBody");
        // One input per slot. A slot without a clip stays unconnected and is skipped everywhere by
        // its _have flag.
        _mixer = AnimationMixerPlayable.Create(_graph, (int)Slot.Count);
        AnimationPlayableOutput.Create(_graph, "body", _animator).SetSourcePlayable(_mixer);
        for (int i = 0; i < (int)Slot.Count; i++)
        {
            var clip = Pick((Slot)i);
            if (clip == null) continue;
            _players[i] = AnimationClipPlayable.Create(_graph, clip);
            // Foot IK is off because the feet are planted by hand in LateUpdate.
            _players[i].SetApplyFootIK(false);
            _graph.Connect(_players[i], 0, _mixer, i);
            // Lengths are at least 0.1 s, so a near-empty clip still plays briefly as a one-shot.
            _have[i] = true; _lengths[i] = Mathf.Max(clip.length, 0.1f);
            if (i == (int)Slot.Idle || i == (int)Slot.Work)
            {
                // Everything at once would look like a parade: idling and working begin
                // somewhere in their clip and run at a slightly different pace.
                _players[i].SetTime(UnityEngine.Random.value * _lengths[i]);
                // Pace is between 0.92 and 1.08.
                _players[i].SetSpeed(0.92f + UnityEngine.Random.value * 0.16f);
            }
        }
        _weights[(int)Slot.Idle] = 1f;
        Apply();
        _graph.Play();
    }

    /// <summary>The clip a situation is in, or null to fall back to the Idle the kind always has.</summary>
    AnimationClip Pick(Slot s) => ValheimMotion
        ? (s switch { Slot.Run => GuardBodies.ValheimClip("Run New"), Slot.Walk => GuardBodies.ValheimClip("Walk New"),
            Slot.Idle => GuardBodies.ValheimClip("IdleTweaked"), _ => null })
            ?? (s switch
            {
                Slot.Idle => GuardBodies.Clip(_asset, "Idle") ?? GuardBodies.Clip(_asset, "IdleSway"),
                Slot.Walk => GuardBodies.Clip(_asset, "Walk"), Slot.Work => GuardBodies.Clip(_asset, "Work"),
                Slot.Run => GuardBodies.Clip(_asset, "Run"), Slot.Attack => GuardBodies.Clip(_asset, "Attack"),
                Slot.SlashRight => GuardBodies.Clip(_asset, "SlashRight"), Slot.SlashLeft => GuardBodies.Clip(_asset, "SlashLeft"),
                Slot.Combo => GuardBodies.Clip(_asset, "Combo"), Slot.Hit => GuardBodies.Clip(_asset, "Hit"),
                Slot.Death => GuardBodies.Clip(_asset, "Death") ?? GuardBodies.Clip(_asset, "Dead"), _ => null,
            })
        : (s switch
        {
            Slot.Idle => GuardBodies.Clip(_asset, "Idle") ?? GuardBodies.Clip(_asset, "IdleSway"),
            Slot.Walk => GuardBodies.Clip(_asset, "Walk"), Slot.Work => GuardBodies.Clip(_asset, "Work"),
            Slot.Run => GuardBodies.Clip(_asset, "Run"), Slot.Attack => GuardBodies.Clip(_asset, "Attack"),
            Slot.SlashRight => GuardBodies.Clip(_asset, "SlashRight"), Slot.SlashLeft => GuardBodies.Clip(_asset, "SlashLeft"),
            Slot.Combo => GuardBodies.Clip(_asset, "Combo"), Slot.Hit => GuardBodies.Clip(_asset, "Hit"),
            Slot.Death => GuardBodies.Clip(_asset, "Death") ?? GuardBodies.Clip(_asset, "Dead"), _ => null,
        });

    /// <summary>Whether the actor is standing on its post rather than walking about it.</summary>
    bool AtPost()
    {
        // The post is looked up at most twice a second; in between, the last answer stands.
        if (Time.time < _postCheckAt) return _atPost;
        _postCheckAt = Time.time + 0.5f;
        var root = transform.parent; var ai = root != null ? root.GetComponent<BaseAI>() : null;
        // On post means holding it and within 1.2 m of the spawn point on the ground plane.
        _atPost = _guard != null && _guard.HoldsPost && ai != null && Utils.DistanceXZ(ai.m_spawnPoint, root.position) <= GuardPostRadius;
        return _atPost;
    }

    void OnDamaged(float damage, Character attacker)
    {
        // A hit only plays when nothing else one-shot is playing, so it never cuts into an attack
        // or a death.
        if (!_dead && damage > 0f && _shot < 0) Fire(Slot.Hit);
    }

    void Fire(Slot s)
    {
        if (!_have[(int)s]) return;
        _shot = s; _shotTime = 0f;
        _players[(int)s].SetTime(0d);
        _players[(int)s].SetSpeed(1d);
    }

    void Update()
    {
        try
        {
            // Capped at 0.25 s, so a hitch cannot snap speeds, blends or heights in one frame.
            var dt = Mathf.Min(Time.deltaTime, 0.25f);
            var pos = transform.position;
            if (_hasLast && dt > 0.0001f)
            {
                var d = pos - _last; d.y = 0f;
                // Eased with a 0.15 s time constant. At 60 fps each frame moves about 10% of the
                // way to the measured speed.
                _speed = Mathf.Lerp(_speed, d.magnitude / dt, 1f - Mathf.Exp(-dt / Blend));
            }
            _last = pos; _hasLast = true;

            if (_owner != null)
            {
                // Death is fired once, and it replaces any one-shot already playing.
                if (!_dead && _owner.IsDead()) { _dead = true; Fire(Slot.Death); }
                var attacking = !_dead && _owner.InAttack();
                // Only the start of an attack picks a clip, not every frame it lasts.
                if (attacking && !_wasAttacking)
                {
                    // A guard holding its atgeir in both hands swings the one attack made for it.
                    if (_halberd != null && _halberd.TwoHanded && _have[(int)Slot.Attack]) Fire(Slot.Attack);
                    else
                    {
                        // Otherwise any of the attacks the kind has, at random.
                        var attacks = new[] { Slot.Attack, Slot.SlashRight, Slot.SlashLeft, Slot.Combo }.Where(x => _have[(int)x]).ToArray();
                        if (attacks.Length > 0) Fire(attacks[UnityEngine.Random.Range(0, attacks.Length)]);
                    }
                }
                _wasAttacking = attacking;
            }

            if (_shot >= 0)
            {
                _shotTime += dt;
                var len = _lengths[(int)_shot];
                // A death holds its last frame. Any other one-shot lets go at 90% of its length,
                // so the blend back is under way before the clip runs out.
                if (_shot == Slot.Death && _shotTime >= len)
                {
                    // A death stops on its last frame and stays there.
                    _players[(int)_shot].SetSpeed(0d);
                    _players[(int)_shot].SetTime(len);
                }
                else if (_shot != Slot.Death && _shotTime >= len * 0.9f) _shot = (Slot)(-1);
            }

            // A guard standing still on its post works; one standing anywhere else idles.
            Slot s = _speed < 0.15f
                ? (_have[(int)Slot.Work] && AtPost() ? Slot.Work : Slot.Idle)
                : _speed < 3.2f || !_have[(int)Slot.Run] ? Slot.Walk : Slot.Run;
            // Until the feet are measured only Idle plays, so the measurement reads a standing
            // pose rather than a stride.
            if (!_have[(int)s] || !_measured) s = Slot.Idle;

            if (_have[(int)Slot.Walk])
            {
                // A playback rate of 1 matches 2 m/s on Valheim's walk, or 0.77 m/s on the kind's
                // own, times the stride scale. On the kind's own walk, 3 m/s would give 3.9, held
                // to 2.4.
                _players[(int)Slot.Walk].SetSpeed(Mathf.Clamp(_speed / ((ValheimMotion ? ValheimWalkMps : WalkStride) * _strideScale), 0.5f, 2.4f));
            }
            if (_have[(int)Slot.Run])
            {
                _players[(int)Slot.Run].SetSpeed(Mathf.Clamp(_speed / (ValheimMotion ? ValheimRunMps * _strideScale : 5f), 0.6f, 1.5f));
            }

            // Weights ease with a 0.075 s time constant, about 19% per frame at 60 fps.
            var k = 1f - Mathf.Exp(-dt / 0.075f);
            for (int i = 0; i < (int)Slot.Count; i++)
            {
                // A one-shot takes all the weight from locomotion while it plays.
                var want = _shot >= 0 ? (i == (int)_shot ? 1f : 0f) : (i == (int)s ? 1f : 0f);
                _weights[i] = Mathf.Lerp(_weights[i], want, k);
            }
            Apply();

            _rehide -= dt;
            if (_rehide <= 0f) HideDonorNow();
        }
        catch (Exception e) { Complain("ticking", e); }
    }

    /// <summary>
    /// Sends Valheim's body back under the fur, taking its equipment with it. Said again every
    /// couple of seconds, because Valheim's visual logic can raise the meshes again.
    /// </summary>
    internal void HideDonorNow()
    {
        // The countdown restarts on every call, including calls from outside.
        _rehide = RehideSeconds;
        if (transform.parent != null) GuardBodies.HideDonor(transform.parent, transform);
    }

    void LateUpdate()
    {
        // A dead body is neither planted nor carries its atgeir.
        if (_dead) return;
        // The body stands on the floor a few frames after it is built; it is read on the third.
        if (!_measured) { if (++_age >= 3) MeasureFeet(); return; }
        // Feet are planted and the atgeir carried only while some skin is drawn.
        if (!Visible()) return;
        var dt = Mathf.Min(Time.deltaTime, 0.25f);
        if (dt <= 0f) return;
        if (_planted) PlantFeet(dt);
        if (_halberd != null)
        {
            var attacking = _shot == Slot.Attack || _shot == Slot.SlashRight || _shot == Slot.SlashLeft || _shot == Slot.Combo;
            try { _halberd.Carry(dt, _shot < 0, attacking); }
            catch (Exception e) { _halberd = null; Complain("carrying the atgeir", e); }
        }
    }

    /// <summary>
    /// Eases the body toward the height where its planted soles touch the floor, and raises
    /// each leg whose sole would otherwise sink into it. Without both legs, only the lowest
    /// foot is kept at the height it was measured at.
    /// </summary>
    void PlantFeet(float dt)
    {
        try
        {
            var root = transform.parent;
            if (_left == null || _right == null)
            {
                var off = LowestFoot() - _footAboveSoles;
                if (Mathf.Abs(off) < 0.002f) return;
                var q = transform.localPosition;
                q.y = Mathf.Clamp(q.y - off * (1f - Mathf.Exp(-dt / PlantSeconds)), _standLift - PlantReach, _standLift + PlantReach);
                transform.localPosition = q;
                return;
            }

            Stance(_left, dt); Stance(_right, dt);
            var sink = float.NegativeInfinity;
            foreach (var leg in new[] { _left, _right })
                if (leg.Planted) sink = Mathf.Max(sink, Sole(leg, root) - Ground(leg, root));
            // With no leg planted this frame the height is left alone.
            if (!float.IsNegativeInfinity(sink) && Mathf.Abs(sink) > 0.002f)
            {
                var p = transform.localPosition;
                // Eased with a 0.06 s time constant and held within 0.35 of the stance height. At
                // 60 fps a sink of 0.1 moves the body about 0.023 this frame.
                p.y = Mathf.Clamp(p.y - sink * (1f - Mathf.Exp(-dt / PlantSeconds)), _standLift - PlantReach, _standLift + PlantReach);
                transform.localPosition = p;
            }

            foreach (var leg in new[] { _left, _right })
            {
                var lift = Ground(leg, root) - Sole(leg, root);
                // The lift is in the root's units but the bones turn in world space, so it is
                // scaled by the root's height scale.
                if (lift > 0.003f) Raise(leg, lift * root.lossyScale.y);
            }
        }
        catch (Exception e) { _planted = false; Complain("planting the feet", e); }
    }

    static readonly string[] FootBones = { "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase" };
    readonly List<Transform> _feet = new List<Transform>();

    /// <summary>
    /// How much longer or shorter this kind's stride is than the one the clips were made for,
    /// read from the height of its hips.
    /// </summary>
    float _strideScale = 1f;

    /// <summary>Whether any of the body's skins is being drawn.</summary>
    bool Visible()
    {
        // The skins are gathered once, inactive ones included.
        if (_skins == null) _skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var r in _skins) if (r != null && r.isVisible) return true;
        return false;
    }

    SkinnedMeshRenderer[] _skins;

    static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");

    /// <summary>
    /// One leg: the bones it is straightened with, and how far the sole sits below the lower
    /// of the ankle and the toe.
    /// </summary>
    sealed class Leg
    {
        public Transform Hip, Knee, Ankle, Toe;
        public Vector3 Last;
        public bool HasLast, Planted;
        public float Above;
    }

    Leg _left, _right;

    /// <summary>
    /// Whether the toe is at rest this frame: a toe moving forward or up or down is a foot in
    /// the air.
    /// </summary>
    void Stance(Leg leg, float dt)
    {
        var now = transform.InverseTransformPoint(leg.Toe.position);
        if (leg.HasLast)
        {
            var velocity = transform.localRotation * ((now - leg.Last) / dt);
            // The local velocity is turned into the parent's axes. The forward-speed limit is
            // 0.15 per second.
            leg.Planted = velocity.z < 0.15f && Mathf.Abs(velocity.y) < 0.3f;
        }
        leg.Last = now; leg.HasLast = true;
    }

    /// <summary>
    /// The down-most point of the sole, in the root's own units: the lower of the ankle and
    /// the toe, less the measured gap down to the sole.
    /// </summary>
    static float Sole(Leg leg, Transform root) =>
        Mathf.Min(root.InverseTransformPoint(leg.Ankle.position).y,
            root.InverseTransformPoint(leg.Toe.position).y) - leg.Above;

    static float Ground(Leg leg, Transform root)
    {
        // The ray starts 0.6 above the toe and reaches 0.8 below it. A miss counts as the root's
        // own floor, 0.
        if (!Physics.Raycast(leg.Toe.position + Vector3.up * 0.6f, Vector3.down, out var hit, 1.4f,
            GroundMask, QueryTriggerInteraction.Ignore)) return 0f;
        // Kept within 0.3 of the root's floor, so a ledge or hole cannot drag the body far.
        return Mathf.Clamp(root.InverseTransformPoint(hit.point).y, -0.3f, 0.3f);
    }

    /// <summary>
    /// Straightens the leg toward a higher foot: the knee is brought to the angle its new reach
    /// requires, then the hip and the whole thigh turn toward where the ankle has to be.
    /// </summary>
    static void Raise(Leg leg, float d)
    {
        var hip = leg.Hip.position; var knee = leg.Knee.position; var ankle = leg.Ankle.position;
        var wantedAnkle = ankle + Vector3.up * d;
        var upper = (knee - hip).magnitude; var lower = (ankle - knee).magnitude;
        if (upper < 1e-4f || lower < 1e-4f) return;
        var requested = (wantedAnkle - hip).magnitude;
        // The reach is held just inside what the two bones can span, so the cosine below stays
        // within -1..1 and the knee never reads as fully straight or folded.
        var reachable = Mathf.Clamp(requested, Mathf.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
        // The ankle's world rotation is kept and restored last, so the foot keeps its angle to the
        // floor while the leg above it turns.
        var ankleWorld = leg.Ankle.rotation;

        // Bent somewhere: the knee is brought to its new angle first, about its own axis (the
        // way the hinge it has turns), and the hip--and so the whole thigh--is turned toward
        // where the ankle must be with the knee as bent as that requires. Once gone straight
        // there is no such axis: the ankle needs the whole leg to move, the hip is turned the
        // whole of the angle between where the ankle is and where it has to be, and nothing
        // further along is touched. Whatever bent or straightened after the hip is set changes
        // where the ankle is again, which is why the hip goes last in all of them.
        var crease = Vector3.Cross(hip - knee, ankle - knee);
        if (crease.sqrMagnitude > 1e-12f)
        { 
            var wasBent = Vector3.Angle(hip - knee, ankle - knee);
            // Law of cosines for the knee angle. With both bones 0.45 and a reach of 0.8, the
            // cosine is (0.2025 + 0.2025 - 0.64) / 0.405 ≈ -0.58, about 125°.
            var bent = Mathf.Acos(Mathf.Clamp((upper * upper + lower * lower - reachable * reachable) / (2f * upper * lower), -1f, 1f)) * Mathf.Rad2Deg;
            leg.Knee.rotation = Quaternion.AngleAxis(bent - wasBent, crease.normalized) * leg.Knee.rotation;
        }

        leg.Hip.rotation = Quaternion.FromToRotation(leg.Ankle.position - hip, wantedAnkle - hip) * leg.Hip.rotation;
        leg.Ankle.rotation = ankleWorld;
    }

    void MeasureFeet()
    {
        try { MeasureFeetCore(); }
        catch (Exception e) { _planted = false; Complain("measuring the feet", e); }
        // After, and independently of, anything measuring above might have thrown: a kind
        // whose feet failed to read still carries a weapon in its hand.
        if (transform.parent != null && _halberd == null)
            try { _halberd = GuardHalberd.Attach(transform.parent, gameObject, _asset); }
            catch (Exception e) { _halberd = null; Complain("putting the atgeir in his hand", e); }
    }

    void MeasureFeetCore()
    {
        // Set first, so a measurement that throws is not tried again every frame.
        _measured = true;
        // Once measured, an unseen body no longer moves its bones.
        if (_animator != null) _animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        var root = transform.parent;
        if (root == null) return;
        // The lowest point of the body as worn, armour too, is set on the floor.
        var lowest = GuardBodies.Lowest(root, gameObject, out var below);
        // With no floor below, or more than 1 away from it, the body stays where it is and gets
        // neither stride scaling nor footplant.
        if (!below || Mathf.Abs(lowest) > 1.0f) return;
        var p = transform.localPosition;
        p.y -= lowest;
        transform.localPosition = p;
        _standLift = p.y;

        // The stride is scaled by how high this kind's hips stand against the guard's own.
        var hips = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Hips");
        // This asset keeps a stride scale of 1.
        if (hips != null && _asset != GuardBodies.MaleBody)
        {
            var mine = root.InverseTransformPoint(hips.position).y;
            // Hips at 1.26 give a stride scale of 1.2. Hips at 0.63 would give 0.6, which is held
            // at 0.7.
            if (mine > 0.4f && mine < 2f)
                _strideScale = Mathf.Clamp(mine / GuardHipsHeight, 0.7f, 1.25f);
        }

        // No measured foot to watch, no footplant--nothing else touches the feet.
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (Array.IndexOf(FootBones, t.name) >= 0) _feet.Add(t);
        if (_feet.Count == 0) return;

        _footAboveSoles = LowestFoot();

        // Planting is on even without both legs; PlantFeet then only keeps the lowest foot at its
        // measured height.
        _planted = true; 
        _left = MakeLeg("Left"); _right = MakeLeg("Right");
        if (_left != null && _right != null) MeasureSoles(root);
    }

    /// <summary>
    /// How far each sole sits below its leg's lowest bone: the lowest vertex of the enabled
    /// skins near the floor that lies closer to that foot than to the other.
    /// </summary>
    void MeasureSoles(Transform root)
    {
        float BoneLow(Leg leg) => Mathf.Min(
            root.InverseTransformPoint(leg.Ankle.position).y,
            root.InverseTransformPoint(leg.Toe.position).y);

        var l = float.MaxValue; var r = float.MaxValue;
        var lc = root.InverseTransformPoint((_left.Ankle.position + _left.Toe.position) * 0.5f);
        var rc = root.InverseTransformPoint((_right.Ankle.position + _right.Toe.position) * 0.5f);
        // The one bake mesh is reused for every skin and destroyed even if baking throws.
        var baked = new Mesh();
        try
        {
            foreach (var skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin == null || !skin.enabled || skin.sharedMesh == null) continue;
                skin.BakeMesh(baked);
                var m = root.worldToLocalMatrix * skin.transform.localToWorldMatrix;
                foreach (var v in baked.vertices)
                {
                    var p = m.MultiplyPoint3x4(v);
                    // Only vertices within 0.3 of the floor count, and each goes to whichever
                    // foot's ankle–toe midpoint is nearer on the ground plane.
                    if (p.y > 0.3f) continue;
                    var left = (p.x - lc.x) * (p.x - lc.x) + (p.z - lc.z) * (p.z - lc.z);
                    var right = (p.x - rc.x) * (p.x - rc.x) + (p.z - rc.z) * (p.z - rc.z);
                    if (left <= right) l = Mathf.Min(l, p.y); else r = Mathf.Min(r, p.y);
                }
            }
        }
        finally { Destroy(baked); }
        // A foot with no vertex near it has its sole taken at the root's floor.
        _left.Above = BoneLow(_left) - (l < float.MaxValue ? l : 0f);
        _right.Above = BoneLow(_right) - (r < float.MaxValue ? r : 0f);
    }

    Leg MakeLeg(string side)
    {
        Transform Find(string name) => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        var leg = new Leg { Hip = Find(side + "UpLeg"), Knee = Find(side + "Leg"), Ankle = Find(side + "Foot"), Toe = Find(side + "ToeBase") };
        return leg.Hip != null && leg.Knee != null && leg.Ankle != null && leg.Toe != null ? leg : null;
    }

    /// <summary>
    /// The lowest of the foot bones, in the root's own units, or the remembered height when
    /// none of them is left.
    /// </summary>
    float LowestFoot()
    {
        var root = transform.parent;
        var found = float.MaxValue;
        foreach (var t in _feet) if (t != null) found = Mathf.Min(found, root.InverseTransformPoint(t.position).y);
        // With every foot bone gone, the remembered height gives a zero offset, so the body stops
        // moving.
        return found == float.MaxValue ? _footAboveSoles : found;
    }

    void Apply()
    {
        if (!_mixer.IsValid()) return;
        float sum = 0f;
        for (int i = 0; i < (int)Slot.Count; i++) if (_have[i]) sum += _weights[i];
        for (int i = 0; i < (int)Slot.Count; i++)
            if (_have[i]) _mixer.SetInputWeight(i, sum > 0.0001f ? _weights[i] / sum : (i == (int)Slot.Idle ? 1f : 0f));
    }

    void OnDestroy()
    {
        // Unsubscribed so a destroyed body is not sent damage.
        if (_owner != null) _owner.m_onDamaged -= OnDamaged;
        try { if (_graph.IsValid()) _graph.Destroy(); }
        catch (Exception e) { Complain("destroying the animation graph", e); }
    }

    void Complain(string what, Exception e)
    {
        // Only the first three failures of a body are logged.
        if (_throws++ < 3) Plugin.Log.LogError($"[guards] a guard's body: {what} threw: {e}");
    }
}
