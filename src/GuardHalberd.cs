using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TerroritySmellatory
{
    // A guard built from a Meshy body carries the game's AtgeirIron. The model is hung in
    // his right hand and measured once for where its shaft runs; every frame his arms are
    // then bent so that he carries it at his side or, when he has a left arm, holds it
    // two-handed while striking.
    internal sealed class GuardHalberd
    {
        /// <summary>
        /// The holder is named this.
        /// </summary>
        internal const string ChildName = "TS_GuardHalberd";

        // Where his palm meets the haft, measured off his hand bone: along the forearm's
        // direction past the hand, and towards his palm.
        private const float GripAlong = 0.1f;
        private const float GripIn    = 0.03f;

        // Where the carrying wrist is put, from his shoulder in his own frame: down, ahead
        // and out to his right.
        private const float CarryDrop  = 0.47f;
        private const float CarryAhead = 0.1f;
        private const float CarryOut   = 0.08f;

        // The weapon's butt sits this far below his carrying fist.
        private const float ButtUp     = 0.05f;

        // Where along the shaft, up from its butt, his fist holds it while striking.
        private const float StrikeGrip = 0.6f;

        // The left fist sits this far down the shaft from the right one.
        private const float LeftGap    = 0.3f;

        // Seconds to blend fully into or out of the carry and the strike.
        private const float BlendSeconds = 0.2f;

        // One of his arms and the grip of its hand.
        private sealed class Grip
        {
            public Transform Upper;
            public Transform Lower;
            public Transform Hand;
            // Thumb and finger directions in the hand's own frame.
            public Vector3 Thumb;
            public Vector3 Fingers;
            // Centre of his palm against the shaft, in the hand's own frame.
            public Vector3 Centre;
            // Those same two axes in his bind pose, in the root's frame.
            public Vector3 BindThumb;
            public Vector3 BindPalm;
            // Takes a rotation that points along the grip's axes to the hand's rotation.
            public Quaternion ToFrame;
        }

        // Assets already logged, so each body is reported once.
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        private readonly Transform _root;
        private readonly Transform _holder;
        private readonly Grip      _right;
        private readonly Grip      _left;

        // The holder's rotation in his right hand.
        private readonly Quaternion _turn;

        // The point of the shaft's line nearest the holder's origin, and the direction
        // from its butt to its head, both in the holder's frame.
        private readonly Vector3 _near;
        private readonly Vector3 _head;

        // Where the butt sits along that line, and where his fist holds it while carrying.
        private readonly float _buttAt;
        private readonly float _carryGrip;
        private readonly float _handScale;

        private float _strike;
        private float _carry = 1f;

        private GuardHalberd(Transform root, Transform holder, Grip right, Grip left,
            Quaternion turn, Vector3 near, Vector3 head, float buttAt, float carryGrip)
        {
            _root  = root;
            _holder = holder;
            _right = right;
            _left  = left;
            _turn  = turn;
            _near  = near;
            _head  = head;
            _buttAt = buttAt;
            _carryGrip = carryGrip;
            // Only the x of his hand's world scale is read, so the hand is taken to be scaled
            // evenly. Place divides by it to turn lengths in the holder's frame into the hand's
            // own units.
            _handScale = right.Hand.lossyScale.x;
        }

        internal bool TwoHanded { get { return _left != null; } }

        internal static GuardHalberd Attach(Transform root, GameObject body, string asset)
        {
            var transforms = body.GetComponentsInChildren<Transform>(true);

            // The bind pose is what says where his arms are, so only a weighted, bind-posed
            // mesh will do; of several, the one with the most vertices.
            var smr = body.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r != null && r.sharedMesh != null && r.bones != null
                            && r.bones.Length > 0 && r.sharedMesh.bindposes.Length == r.bones.Length)
                .OrderByDescending(r => r.sharedMesh.vertexCount)
                .FirstOrDefault();

            var right = smr != null ? MeasureGrip(root, smr, transforms, "Right") : null;
            var left  = smr != null ? MeasureGrip(root, smr, transforms, "Left")  : null;

            if (right == null)
            {
                Once(asset, $"[guards] Meshy body {asset}: no right arm bones with a bind pose (RightArm, RightForeArm, RightHand), so he holds no atgeir");
                return null;
            }

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GuardWeapon.ItemName) : null;
            Transform attach = null;
            Transform equip  = null;
            if (prefab != null)
            {
                foreach (Transform t in prefab.transform)
                {
                    if (t.name == "attach")          attach = t;
                    else if (t.name == "equipoffset") equip = t;
                }
            }
            if (attach == null)
            {
                Once(asset, $"[guards] Meshy body {asset}: AtgeirIron has no model to hold, so he holds no atgeir");
                return null;
            }

            // The colliders are never wanted in his hand.
            var holder = new GameObject(GuardHalberd.ChildName).transform;
            var model = UnityEngine.Object.Instantiate(attach.gameObject, holder, false);
            model.name = attach.name;
            model.SetActive(true);
            // The model takes the offset and turn of the item's `equipoffset` child, or none when
            // there is none.
            model.transform.localPosition = equip != null ? equip.localPosition : Vector3.zero;
            model.transform.localRotation = equip != null ? equip.localRotation : Quaternion.identity;
            foreach (var c in model.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // `equiped` holds the part shown while the item is wielded.
            var equiped = model.transform.Find("equiped");
            if (equiped != null) equiped.gameObject.SetActive(true);
            // The weapon goes on his own layer so that it is drawn and culled along with him.
            foreach (var t in holder.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = root.gameObject.layer;

            // The model's box in the holder's frame, from every mesh's own bounds, and the
            // largest mesh, which is the one its shaft is measured on.
            var box = new Bounds();
            bool any = false;
            Renderer main = null;
            Mesh mesh = null;
            foreach (var r in holder.GetComponentsInChildren<Renderer>(true))
            {
                // Only skinned and filtered meshes count; any other renderer is passed over.
                Mesh m = (r as SkinnedMeshRenderer) != null ? ((SkinnedMeshRenderer)r).sharedMesh
                         : r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null;
                if (m == null) continue;
                if (mesh == null || m.vertexCount > mesh.vertexCount) { main = r; mesh = m; }
                // Each mesh's eight box corners are carried into the holder's frame, so rotated or
                // scaled children still bound the box. For example, i = 5 sets bits 1 and 4 and
                // picks the corner (+x, −y, +z).
                var toLocal = holder.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = m.bounds.center;
                var extents = m.bounds.extents;
                for (int i = 0; i < 8; i++)
                {
                    var corner = toLocal.MultiplyPoint3x4(c + Vector3.Scale(extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    // The first corner seeds the box, because a default Bounds would also take in
                    // the origin.
                    if (!any) { box = new Bounds(corner, Vector3.zero); any = true; }
                    else box.Encapsulate(corner);
                }
            }
            if (!any)
            {
                // Nothing is parented yet, so destroying the holder removes everything built here.
                UnityEngine.Object.Destroy(holder.gameObject);
                Once(asset, $"[guards] Meshy body {asset}: AtgeirIron's model has no mesh, so he holds no atgeir");
                return null;
            }

            // The longest box side is the shaft's; the longer of the other two is where the
            // blade reaches out, on the side the box extends furthest.
            int axis = box.size.x >= box.size.y && box.size.x >= box.size.z ? 0 : (box.size.y >= box.size.z ? 1 : 2);
            int bladeAxis = (axis + 1) % 3, other = (axis + 2) % 3;
            if (box.size[other] > box.size[bladeAxis]) bladeAxis = other;
            // For example, with min −0.1 and max 0.3 on that axis, the blade is taken as +.
            var blade = Axis(bladeAxis) * (box.max[bladeAxis] >= -box.min[bladeAxis] ? 1f : -1f);

            Vector3 handle, near; float buttAt, headAt; string how;
            ShaftLine(holder, main, mesh, Axis(axis), out handle, out near, out buttAt, out headAt, out how);
            // This is for the log only: the angle between the measured line and the box's axis,
            // whichever way the line points.
            float off = Vector3.Angle(handle, Axis(axis) * Mathf.Sign(Vector3.Dot(handle, Axis(axis))));

            // The shaft along his fingers, the blade along his thumb.
            var from = Quaternion.LookRotation(right.Thumb, right.Fingers);
            var to   = Quaternion.LookRotation(handle, blade);
            // `turn` carries the holder's shaft direction onto the hand's thumb axis, and the
            // blade onto its finger axis as far as it is square to the shaft.
            var turn = from * Quaternion.Inverse(to);

            holder.SetParent(right.Hand, false);
            // This undoes the hand's scale so the weapon keeps its own size.
            holder.localScale = Vector3.one / right.Hand.lossyScale.x;
            holder.localRotation = turn;

            // Where his fist comes to rest while carrying, measured up his own axis, puts the
            // carry grip `ButtUp` above the butt.
            var probe = new GuardHalberd(root, holder, right, left, turn, near, handle, buttAt, 0f);
            var fist = probe.CarryWrist() + probe.CarryHand() * (right.Centre * right.Hand.lossyScale.x);
            float fistUp = root.InverseTransformPoint(fist).y;

            // For example, with the fist 0.95 m up the root, the carry grip is 0.90 m from the
            // butt. With the shaft upright, that leaves the butt 0.05 m above the root's origin.
            var g = new GuardHalberd(root, holder, right, left, turn, near, handle, buttAt, fistUp - ButtUp);
            // The weapon is in his hand at the carry grip before the first Carry call.
            g.Place(g._carryGrip);

            var hands = left != null ? $"with the left hand {LeftGap:0.00} below" : "ONE-HANDED (no left arm)";
            Once(asset, $"[guards] Meshy body {asset} holds AtgeirIron: {headAt - buttAt:0.00} m long, its shaft's line from {how} {off:0} deg off its box's {"xyz"[axis]} (blade along {"xyz"[bladeAxis]}), carried {g._carryGrip:0.00} m up from its butt (the player's grip {-buttAt:0.00}), struck {StrikeGrip:0.00} up {hands}; the right thumb's way in the bind pose {right.BindThumb:F2}, the palm's {right.BindPalm:F2}; carried with the fist {fistUp:0.00} m up; hand scale {right.Hand.lossyScale:F3}");
            return g;
        }

        private static Grip MeasureGrip(Transform root, SkinnedMeshRenderer smr, Transform[] all, string side)
        {
            Transform bone(string n)
            {
                // The first transform with the name wins, wherever it sits in the body.
                return all.FirstOrDefault(t => t.name == n);
            }
            var upper = bone(side + "Arm");
            var lower = bone(side + "ForeArm");
            var hand  = bone(side + "Hand");
            if (upper == null || lower == null || hand == null) return null;

            // Both bones must be skinned by this mesh, or they have no bind pose to measure.
            int iHand  = Array.IndexOf(smr.bones, hand);
            int iLower = Array.IndexOf(smr.bones, lower);
            if (iHand < 0 || iLower < 0) return null;

            // The bones' bind pose, in the root's frame.
            var toRoot = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
            var bindHand  = toRoot * smr.sharedMesh.bindposes[iHand].inverse;
            var bindLower = toRoot * smr.sharedMesh.bindposes[iLower].inverse;

            Vector3 handB  = bindHand.MultiplyPoint3x4(Vector3.zero);
            Vector3 lowerB = bindLower.MultiplyPoint3x4(Vector3.zero);

            // The forearm-to-hand direction stands for the fingers.
            Vector3 fingers = (handB - lowerB).normalized;

            // His thumb points to his front, square to the fingers.
            Vector3 thumb = Vector3.ProjectOnPlane(Vector3.forward, fingers).normalized;

            // The palm faces down.
            var cross = Vector3.Cross(fingers, thumb).normalized;
            // The cross product flips between the left and right arms, so the sign is set by
            // height rather than by side.
            if (cross.y > 0f) cross = -cross;

            // The grip's axes are kept in the hand's own frame, so they follow the hand as it
            // animates.
            var inv = bindHand.inverse;
            return new Grip
            {
                Upper = upper, Lower = lower, Hand = hand,
                BindThumb  = thumb,
                BindPalm   = cross,
                Thumb      = inv.MultiplyVector(thumb).normalized,
                Fingers    = inv.MultiplyVector(fingers).normalized,
                Centre     = inv.MultiplyPoint3x4(handB + fingers * GripAlong + cross * GripIn),
                ToFrame    = Quaternion.Inverse(Quaternion.LookRotation(inv.MultiplyVector(thumb).normalized,
                                                                        inv.MultiplyVector(fingers).normalized)),
            };
        }

        // The line the shaft runs along, in the holder's frame: from the mesh's vertices when
        // they can be read, otherwise from its box. `head` points from butt to head, and the
        // butt and head lie at `buttAt` and `headAt` along it from `near`.
        private static void ShaftLine(Transform holder, Renderer main, Mesh mesh, Vector3 first,
            out Vector3 head, out Vector3 near, out float buttAt, out float headAt, out string how)
        {
            var toLocal = holder.worldToLocalMatrix * main.transform.localToWorldMatrix;

            var arm = first;
            float lo = 0f, hi = 0f;
            Vector3[] verts = null;
            if (mesh.isReadable)
            {
                // A mesh whose vertices cannot be read falls back to its box below.
                try { verts = mesh.vertices; } catch (Exception) { verts = null; }
            }

            if (verts != null && verts.Length >= 8)
            {
                // The array is Unity's copy of the vertices, so rewriting it leaves the mesh
                // untouched.
                for (int i = 0; i < verts.Length; i++) verts[i] = toLocal.MultiplyPoint3x4(verts[i]);

                // Each pass takes the mean of the vertices in a band at either end of the span
                // along the current direction, and points the line from one mean to the other.
                Vector3 nearEnd = Vector3.zero, farEnd = Vector3.zero;
                // Three passes refine the line, starting from the box's longest axis. With a span
                // of 2.0, each end band is 0.16 deep.
                for (int i = 0; i < 3; i++)
                {
                    lo = float.MaxValue; hi = float.MinValue;
                    foreach (var v in verts) { float t = Vector3.Dot(v, arm); lo = Mathf.Min(lo, t); hi = Mathf.Max(hi, t); }
                    float band = (hi - lo) * 0.08f;

                    Vector3 nearMean = Vector3.zero, farMean = Vector3.zero;
                    int nearN = 0, farN = 0;
                    foreach (var v in verts)
                    {
                        float t = Vector3.Dot(v, arm);
                        if (t <= lo + band) { nearMean += v; nearN++; }
                        else if (t >= hi - band) { farMean += v; farN++; }
                    }
                    // The extreme vertices always fall in their own bands, so only a span of zero
                    // leaves the far band empty.
                    if (nearN == 0 || farN == 0) break;
                    nearEnd = nearMean / nearN;
                    farEnd  = farMean / farN;
                    if ((farEnd - nearEnd).sqrMagnitude < 0.000001f) break;
                    arm = (farEnd - nearEnd).normalized;
                }

                // p − (p·d)d is the point of the line through p along d that lies nearest the
                // origin.
                near = nearEnd - arm * Vector3.Dot(nearEnd, arm);
                lo = float.MaxValue; hi = float.MinValue;
                // The ends are re-measured along the refined line from `near`.
                foreach (var v in verts) { float t = Vector3.Dot(v - near, arm); lo = Mathf.Min(lo, t); hi = Mathf.Max(hi, t); }
                how = $"its {verts.Length} vertices";
            }
            else
            {
                var b = mesh.bounds;
                int axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : (b.size.y >= b.size.z ? 1 : 2);
                var c0 = toLocal.MultiplyPoint3x4(b.center - Axis(axis) * b.extents[axis]);
                var c1 = toLocal.MultiplyPoint3x4(b.center + Axis(axis) * b.extents[axis]);
                arm = (c1 - c0).normalized;
                near = c0 - arm * Vector3.Dot(c0, arm);
                lo = Vector3.Dot(c0 - near, arm);
                hi = Vector3.Dot(c1 - near, arm);
                how = "its mesh's own box (the mesh is not readable)";
            }

            // The head is the end further from the holder's origin.
            if (hi >= -lo)
            {
                head = arm;
                buttAt = lo;
                headAt = hi;
                return;
            }
            head = -arm;
            buttAt = -hi;
            headAt = -lo;
        }

        private static Vector3 Axis(int i)
        {
            switch (i) { case 0: return Vector3.right; case 1: return Vector3.up; default: return Vector3.forward; }
        }

        private static void Once(string asset, string line)
        {
            // Each asset logs one line ever, so the first message for it is the only one. All null
            // assets share one key.
            if (s_logged.Add(asset ?? "?")) Plugin.Log.LogInfo(line);
        }

        // Puts the point `fromButt` up the shaft from its butt into his right palm.
        private void Place(float fromButt)
        {
            // For example, with the butt at −0.4 and fromButt 0.9, the point 0.5 along `head` from
            // `near` lands on the palm's centre.
            _holder.localPosition = _right.Centre - _turn * (_near + _head * (_buttAt + fromButt)) / _handScale;
        }

        // Where the carrying wrist goes: down from his shoulder, ahead and out to his right.
        private Vector3 CarryWrist()
        {
            return _right.Upper.position - _root.up * CarryDrop + _root.forward * CarryAhead + _root.right * CarryOut;
        }

        // The carrying hand's rotation: fingers ahead, thumb up.
        private Quaternion CarryHand()
        {
            return Quaternion.LookRotation(_root.up, _root.forward) * _right.ToFrame;
        }

        internal void Carry(float dt, bool free, bool striking)
        {
            // Each blend takes 0.2 s: at a dt of 0.02 the step is 0.1, so a full blend takes ten
            // frames.
            float step = dt / BlendSeconds;
            _carry  = Mathf.MoveTowards(_carry,  free ? 1f : 0f, step);
            _strike = Mathf.MoveTowards(_strike, striking && _left != null ? 1f : 0f, step);

            // The grip slides towards StrikeGrip with the strike even when the right arm is not
            // posed.
            Place(Mathf.Lerp(_carryGrip, StrikeGrip, _strike));

            // Below this the arm is left wholly to the animation.
            if (_carry > 0.001f)
            {
                // The elbow is drawn down, back and out to his right.
                var pole = _right.Upper.position - _root.up * 0.3f - _root.forward * 0.45f + _root.right * 0.25f;
                // The right arm must be posed before the left, whose target is read from the right
                // hand where this leaves it.
                Pose(_right, CarryWrist(), CarryHand(), pole, _carry);
            }
            if (_strike > 0.001f)
            {
                // The left fist goes `LeftGap` down the shaft from the right one, its fingers
                // along the shaft and its thumb turned the way the right hand's fingers are.
                var fwd = _holder.TransformDirection(_head).normalized;
                // Centre is in the hand's own units, so TransformPoint also applies the hand's
                // scale.
                var wristTarget = _right.Hand.TransformPoint(_right.Centre) - fwd * LeftGap;

                var palm = Vector3.ProjectOnPlane(_right.Hand.rotation * _right.Fingers, fwd);
                // If the right fingers run along the shaft, his forward axis is used instead.
                if (palm.sqrMagnitude < 1e-6f) palm = Vector3.ProjectOnPlane(_root.forward, fwd);
                var grip = Quaternion.LookRotation(fwd, palm.normalized) * _left.ToFrame;

                // The wrist is set back from the palm's target by the left palm's offset, turned
                // and scaled with the hand.
                var wristPoint = wristTarget - grip * (_left.Centre * _left.Hand.lossyScale.x);

                var elbowPole = _left.Upper.position - _root.up * 0.3f - _root.right * 0.4f - _root.forward * 0.1f;
                Pose(_left, wristPoint, grip, elbowPole, _strike);
            }
        }

        // Bends the arm so its hand reaches `wrist` with the elbow towards `pole`, turns the
        // hand to `hand`, and blends the result with the animated pose by `weight`.
        private static void Pose(Grip g, Vector3 wrist, Quaternion hand, Vector3 pole, float weight)
        {
            // The animated rotations are kept first, so the blend is against this frame's
            // animation.
            var uppers = g.Upper.localRotation;
            var lowers = g.Lower.localRotation;
            var paws   = g.Hand.localRotation;

            Reach(g.Upper, g.Lower, g.Hand, wrist, pole);
            g.Hand.rotation = hand;

            if (weight < 0.999f)
            {
                g.Upper.localRotation = Quaternion.Slerp(uppers, g.Upper.localRotation, weight);
                g.Lower.localRotation = Quaternion.Slerp(lowers, g.Lower.localRotation, weight);
                g.Hand.localRotation  = Quaternion.Slerp(paws,   g.Hand.localRotation,  weight);
            }
        }

        // Two-bone reach: the elbow is bent to the distance wanted, the upper arm is turned
        // at the target, then rolled about that line towards the pole.
        private static void Reach(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
        {
            Vector3 shoulder = upper.position, elbow = lower.position, wrist = end.position;
            float l1 = (elbow - shoulder).magnitude, l2 = (wrist - elbow).magnitude;
            if (l1 < 0.0001f || l2 < 0.0001f) return;

            // The distance is kept 1 mm inside what the two bones can span, so acos stays in range
            // and the arm never locks straight. For example, l1 0.3 and l2 0.25 with a target 0.7
            // away give 0.549.
            float want = Mathf.Clamp((target - shoulder).magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);

            var plane = Vector3.Cross(shoulder - elbow, wrist - elbow);
            // When the arm is straight, the pole gives the bending plane.
            if (plane.sqrMagnitude < 1e-10f) plane = Vector3.Cross(shoulder - elbow, pole - elbow);

            if (plane.sqrMagnitude > 1e-10f)
            {
                float cur  = Vector3.Angle(shoulder - elbow, wrist - elbow);
                // This is the law of cosines for the elbow's inner angle. For example, l1 0.3, l2
                // 0.25 and want 0.4 give cos −0.05, about 92.9°.
                float wantAngle = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - want * want) / (2f * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg;
                lower.rotation = Quaternion.AngleAxis(wantAngle - cur, plane.normalized) * lower.rotation;
            }

            // This reads the hand's position after the elbow has bent, so the swing aims the bent
            // arm.
            upper.rotation = Quaternion.FromToRotation(end.position - shoulder, target - shoulder) * upper.rotation;

            var along = (target - shoulder).normalized;
            var e  = Vector3.ProjectOnPlane(lower.position - shoulder, along);
            var p  = Vector3.ProjectOnPlane(pole - shoulder, along);
            // When the elbow or the pole lies on the shoulder-target line, no roll is made.
            if (e.sqrMagnitude > 1e-8f && p.sqrMagnitude > 1e-8f)
                upper.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(e, p, along), along) * upper.rotation;
        }
    }
}
