/*
 * Loads an asset bundle embedded in the assembly and uses its skinned body prefabs to replace how
 * a guard looks. Attach is the entry point. It opens the bundle through Load and picks a body. It
 * instantiates that body as a named child, turns it to face the guard's forward and dresses it in
 * a copy of a material taken from the guard's existing renderers, textured from the bundle. It
 * then lifts the body so its lowest vertex sits at the parent's origin height, hides the guard's
 * other renderers and binds a GuardBody. Static caches keyed by name hold prefabs, textures,
 * materials and clips for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace TerroritySmellatory {
    internal static class GuardBodies {

        /// <summary>
        /// Name passed to GetManifestResourceStream, which returns null unless it matches the
        /// embedded resource's full name exactly.
        /// </summary>
        internal const string ResourceName = "TerroritySmellatory.terroritysmellatory-guards.bundle";

        /// <summary>
        /// Attach finds an earlier body by this child name, so renaming it makes existing bodies go
        /// unrecognised and get duplicated.
        /// </summary>
        internal const string ChildName = "TS_GuardBody";

        
        /// <summary>
        /// The fallback body: Load reports success only when the bundle contains it.
        /// </summary>
        internal const string MaleBody = "guard_v2";

        /// <summary>
        /// Chosen only when a female body is asked for and the bundle actually contains this name.
        /// </summary>
        internal const string FemaleBody = "guard_warrior_f";

        /// <summary>
        /// File names, without extension, of every .fbx in the bundle, filled by Load; Prefab loads
        /// only names listed here.
        /// </summary>
        private static readonly HashSet<string> s_available =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Null results are cached too, so a missing body is warned about once rather than on every
        /// Attach.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_prefabs =
            new Dictionary<string, GameObject>();

        /// <summary>
        /// Filled by Prefab when a body first loads; until then Clip and IsHumanoid treat that
        /// asset as non-humanoid.
        /// </summary>
        private static readonly Dictionary<string, bool> s_humanoid =
            new Dictionary<string, bool>();

        private static readonly Dictionary<string, Texture2D> s_textures =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// Keys are clip names straight from the bundle; Clip looks them up as "asset.name",
        /// "h.name" or the bare name.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> s_clips =
            new Dictionary<string, AnimationClip>();

        /// <summary>
        /// Keyed by asset and donor shader name, so guards sharing a donor shader share one dressed
        /// material.
        /// </summary>
        private static readonly Dictionary<string, Material> s_materials =
            new Dictionary<string, Material>();

        /// <summary>
        /// Assets whose facing turn has already been logged, keeping the debug line to once per
        /// body.
        /// </summary>
        private static readonly HashSet<string> s_facingLogged =
            new HashSet<string>();

        /// <summary>
        /// Set on the first Load attempt; after a failed open, Load keeps returning false without
        /// retrying.
        /// </summary>
        private static bool s_tried;
        private static AssetBundle s_bundle;
        /// <summary>
        /// Kept in a field and never disposed, because Unity reads from a stream-loaded bundle for
        /// as long as the bundle is loaded.
        /// </summary>
        private static Stream s_stream;

        
        /// <summary>
        /// Cleared on the copied material so the donor's normal, gloss, emission and mask maps do
        /// not land on the new body's UVs.
        /// </summary>
        private static readonly string[] DonorMapsToClear = {
            "_BumpMap", "_SkinBumpMap", "_MetallicGlossMap", "_EmissionMap",
            "_ChestTex", "_LegsTex", "_MaskTex",
        };

        /// <summary>
        /// Set to black on the copy so it does not glow with the donor's emission.
        /// </summary>
        private static readonly string[] DonorGlow =
            { "_EmissionColor", "_EmissiveColor", "_GlowColor" };

        /// <summary>
        /// Lookup order: "asset.name" first, then, for a humanoid asset, only "h.name". Otherwise
        /// it falls back to the bare name. For example, asset guard_v2 and name Walk try
        /// "guard_v2.Walk", then "h.Walk" if the avatar is human, else "Walk". A null asset skips
        /// straight to the bare name.
        /// </summary>
        internal static AnimationClip Clip(string asset, string name) {
            if (name == null) return null;
            if (asset != null && s_clips.TryGetValue(asset + "." + name, out AnimationClip own)) return own;
            if (asset != null && s_humanoid.TryGetValue(asset, out bool human) && human) {
                return s_clips.TryGetValue(SharedPrefix + name, out AnimationClip shared) ? shared : null;
            }
            return s_clips.TryGetValue(name, out AnimationClip c) ? c : null;
        }

        internal static AnimationClip ValheimClip(string name) {
            LoadValheimClips();
            return name != null && s_valheimClips.TryGetValue(name, out AnimationClip c) ? c : null;
        }

        private static Dictionary<string, AnimationClip> s_valheimClips;

        /// <summary>
        /// Built once. If ZNetScene or the Player prefab's Animator is not available on the first
        /// call, the dictionary stays empty for good, because the non-null check returns early on
        /// every later call. Only the first clip of each name is kept.
        /// </summary>
        private static void LoadValheimClips() {
            if (s_valheimClips != null) return;
            s_valheimClips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
            GameObject player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Animator anim = player != null ? player.GetComponentInChildren<Animator>(true) : null;
            if (anim == null || anim.runtimeAnimatorController == null) return;
            foreach (AnimationClip clip in anim.runtimeAnimatorController.animationClips) {
                if (clip != null && !s_valheimClips.ContainsKey(clip.name)) s_valheimClips[clip.name] = clip;
            }
        }

        internal static bool IsHumanoid(string asset) {
            return asset != null && s_humanoid.TryGetValue(asset, out bool h) && h;
        }

        /// <summary>
        /// Returns true when the guard ends up with a body. It returns false with no graphics
        /// device, with no bundle, with a missing prefab or on any exception, leaving the guard's
        /// look unchanged. An existing child that already carries a GuardBody is kept as it is.
        /// Object.Destroy is deferred, so a stale child still exists during this call, and
        /// HideDonor disables its renderers along with the rest.
        /// </summary>
        internal static bool Attach(TerritoryGuard guard, bool female) {
            try {
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || !Load()) return false;
                string asset = female && s_available.Contains(FemaleBody) ? FemaleBody : MaleBody;
                GameObject prefab = Prefab(asset);
                if (prefab == null) return false;

                Transform root = guard.transform;
                Transform old = root.Find(ChildName);
                if (old != null) {
                    if (old.GetComponent<GuardBody>() != null) return true;
                    UnityEngine.Object.Destroy(old.gameObject);
                }

                GameObject go = UnityEngine.Object.Instantiate(prefab);
                go.name = ChildName;
                go.transform.SetParent(root, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.Euler(0f, FacingTurn(root, go, asset), 0f);
                // Every object in the body takes the guard's layer, so camera culling masks treat
                // it like the guard.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) {
                    t.gameObject.layer = root.gameObject.layer;
                }
                Dress(go, MaterialFor(asset, root, go.transform));
                // The body was at local zero while measured, so the lift is the negated lowest
                // height: a lowest vertex at -0.12 gives y 0.12.
                go.transform.localPosition = new Vector3(0f, MeasureLift(root, go), 0f);
                HideDonor(root, go.transform);
                go.AddComponent<GuardBody>().Bind(guard, asset);
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning("[guards] a guard's body: " + e.Message
                                      + "; it keeps the Dvergr's look");
                return false;
            }
        }

        
        /// <summary>
        /// Disables every renderer and LODGroup under root except those under keep, including keep
        /// itself; a null keep hides them all.
        /// </summary>
        internal static void HideDonor(Transform root, Transform keep) {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) {
                if (keep != null && r.transform.IsChildOf(keep)) continue;
                r.enabled = false;
            }
            foreach (LODGroup l in root.GetComponentsInChildren<LODGroup>(true)) {
                if (keep != null && l.transform.IsChildOf(keep)) continue;
                l.enabled = false;
            }
        }
        private const string SharedPrefix = "h.";

        /// <summary>
        /// Uses s_bundle without a null check, so it must only run after Load has succeeded. The
        /// humanoid flag comes from the prefab's first Animator in children having a human avatar.
        /// </summary>
        private static GameObject Prefab(string asset) {
            if (s_prefabs.TryGetValue(asset, out GameObject cached)) return cached;
            GameObject p = s_available.Contains(asset) ? s_bundle.LoadAsset<GameObject>(asset) : null;
            if (p == null) Plugin.Log.LogWarning("[guards] the guard bundle has no body '" + asset + "'");
            s_prefabs[asset] = p;
            if (p != null) { Animator a = p.GetComponentInChildren<Animator>(true); s_humanoid[asset] = a != null && a.avatar != null && a.avatar.isHuman; }
            return p;
        }

        /// <summary>
        /// Caches null as well, so a texture absent from the bundle is looked up only once.
        /// </summary>
        private static Texture2D Tex(string name) {
            if (s_textures.TryGetValue(name, out Texture2D t)) return t;
            t = s_bundle != null ? s_bundle.LoadAsset<Texture2D>(name) : null;
            s_textures[name] = t;
            return t;
        }

        /// <summary>
        /// Uses the skinned renderer with the most vertices whose bone and bind pose counts match.
        /// Bound inverts a bone's bind pose to get that bone's rest position, then maps it into
        /// root space. Forward is the cross of left-to-right with up. For example, left at (-1,0,0)
        /// and right at (1,0,0) give (0,0,2), so +z and a turn of 0; a forward of +x gives -90.
        /// Legs are tried before arms, and 0 is returned when neither side or the direction can be
        /// found.
        /// </summary>
        private static float FacingTurn(Transform root, GameObject go, string asset) {
            SkinnedMeshRenderer smr = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r != null && r.sharedMesh != null && r.bones != null && r.bones.Length > 0
                            && r.sharedMesh.bindposes.Length == r.bones.Length)
                .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            if (smr == null) return 0f;
            Transform[] bones = smr.bones;
            Matrix4x4[] binds = smr.sharedMesh.bindposes;
            Vector3? Bound(string name) {
                int j = Array.FindIndex(bones, m => m != null && m.name == name);
                return j < 0 ? (Vector3?)null
                    : root.InverseTransformPoint(
                        smr.transform.TransformPoint(binds[j].inverse.MultiplyPoint3x4(Vector3.zero)));
            }
            Vector3? l = Bound("LeftUpLeg") ?? Bound("LeftArm"), r = Bound("RightUpLeg") ?? Bound("RightArm");
            if (l == null || r == null) return 0f;
            Vector3 fwd = Vector3.Cross(r.Value - l.Value, Vector3.up);
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-8f) return 0f;
            fwd.Normalize();
            // If the head-to-headfront direction points more than 120 degrees away from the
            // computed forward (dot below -0.5), the forward is flipped.
            Vector3? head = Bound("Head"), face = Bound("headfront");
            if (head != null && face != null) {
                Vector3 toFace = face.Value - head.Value;
                toFace.y = 0f;
                if (toFace.sqrMagnitude > 1e-8f && Vector3.Dot(toFace.normalized, fwd) < -0.5f) fwd = -fwd;
            }
            float turn = -Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            if (s_facingLogged.Add(asset)) Plugin.Debug($"[guards] body {asset} is turned {turn:0} deg to face its guard's forward");
            return turn;
        }

        /// <summary>
        /// Returns whether the male body is available. Once the bundle is open, later calls only
        /// repeat that check.
        /// </summary>
        private static bool Load() {
            if (s_bundle != null) return s_available.Contains(MaleBody);
            if (s_tried) return false;
            s_tried = true;
            try {
                s_stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
                if (s_stream == null) {
                    Plugin.Log.LogInfo("[guards] this build carries no guard bodies (no embedded bundle): "
                                       + "guards keep the Dvergr's look");
                    return false;
                }
                s_bundle = AssetBundle.LoadFromStream(s_stream);
                if (s_bundle == null) {
                    Plugin.Log.LogError("[guards] the embedded guard bundle did not open: guards keep the Dvergr's look");
                    return false;
                }
                foreach (string path in s_bundle.GetAllAssetNames()) {
                    if (path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase)) {
                        s_available.Add(Path.GetFileNameWithoutExtension(path));
                    }
                }
                foreach (AnimationClip clip in s_bundle.LoadAllAssets<AnimationClip>()) {
                    // Clips whose names start with "__preview" are skipped; a later clip with the
                    // same name replaces an earlier one.
                    if (clip != null && !clip.name.StartsWith("__preview", StringComparison.Ordinal)) {
                        s_clips[clip.name] = clip;
                    }
                }
                Plugin.Log.LogInfo("[guards] guard bodies: "
                                   + string.Join(", ", s_available.OrderBy(k => k, StringComparer.Ordinal))
                                   + "; " + s_clips.Count + " clip(s)");
                return s_available.Contains(MaleBody);
            } catch (Exception e) {
                Plugin.Log.LogError($"[guards] the embedded guard bundle: {e}");
                return false;
            }
        }

        
        /// <summary>
        /// The donor is the first skinned renderer under root, outside the body, that has a shared
        /// material. With no donor it returns null, and Dress then keeps the body's own materials.
        /// A cached copy that Unity has destroyed compares equal to null and is rebuilt.
        /// </summary>
        private static Material MaterialFor(string asset, Transform root, Transform ours) {
            Material donor = null;
            foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (r == null || r.transform.IsChildOf(ours) || r.sharedMaterial == null) continue;
                donor = r.sharedMaterial;
                break;
            }
            if (donor == null) return null;
            string key = asset + "|" + (donor.shader != null ? donor.shader.name : "");
            if (s_materials.TryGetValue(key, out Material cached) && cached != null) return cached;

            Material m = new Material(donor);
            m.name = "TS guard body " + asset;
            foreach (string map in DonorMapsToClear) {
                if (m.HasProperty(map)) m.SetTexture(map, null);
            }
            Texture2D albedo = Tex(asset + "_albedo");
            // Shaders without a _MainTex property get the albedo through mainTexture instead.
            if (albedo != null) {
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", albedo);
                else m.mainTexture = albedo;
            }
            Texture2D normal = Tex(asset + "_normal");
            // The normal map is applied only where the shader has _BumpMap, together with the
            // _NORMALMAP keyword.
            if (normal != null && m.HasProperty("_BumpMap")) {
                m.SetTexture("_BumpMap", normal);
                m.EnableKeyword("_NORMALMAP");
            }
            foreach (string glow in DonorGlow) {
                if (m.HasProperty(glow)) m.SetColor(glow, Color.black);
            }
            m.DisableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            s_materials[key] = m;
            Plugin.Log.LogInfo($"[guards] body {asset} dressed in a copy of '{donor.name}' "
                               + $"({(donor.shader != null ? donor.shader.name : "?")}), albedo "
                               + (albedo != null ? albedo.width + "x" + albedo.height : "missing"));
            return m;
        }

        
        /// <summary>
        /// Renderers that are not skinned are hidden. Skinned ones update even when offscreen and
        /// cast and receive shadows. When a material is given, every slot gets it and the slot
        /// count is kept.
        /// </summary>
        private static void Dress(GameObject go, Material dressed) {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) {
                if (r == null) continue;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr == null) { r.enabled = false; continue; }
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = ShadowCastingMode.On;
                smr.receiveShadows = true;
                if (dressed == null) continue;
                Material[] slots = smr.sharedMaterials;
                for (int i = 0; i < slots.Length; i++) slots[i] = dressed;
                smr.sharedMaterials = slots;
            }
        }

        private static float MeasureLift(Transform parent, GameObject go) {
            float lowest = Lowest(parent, go, out bool any);
            // Returns 0 when nothing was measured or the lowest point is more than 3 units from
            // the origin, so an oddly scaled mesh is not moved far.
            if (!any || Mathf.Abs(lowest) > 3f) return 0f;
            return -lowest;
        }

        
        /// <summary>
        /// Bakes each enabled skinned mesh in its current pose, maps its vertices into parent space
        /// and returns the smallest y. When no vertex is found, any stays false and 0 is returned.
        /// A failed bake is logged and skipped, and each baked mesh is destroyed in the finally
        /// block.
        /// </summary>
        internal static float Lowest(Transform parent, GameObject go, out bool any) {
            any = false;
            float lowest = 0f;
            foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (r == null || !r.enabled || r.sharedMesh == null) continue;
                Mesh baked = new Mesh();
                try {
                    r.BakeMesh(baked);
                    Vector3[] v = baked.vertices;
                    Matrix4x4 toParent = parent.worldToLocalMatrix * r.transform.localToWorldMatrix;
                    foreach (Vector3 p in v) {
                        float y = toParent.MultiplyPoint3x4(p).y;
                        if (!any || y < lowest) { lowest = y; any = true; }
                    }
                } catch (Exception e) {
                    Plugin.Debug("[guards] BakeMesh failed on " + r.name + ": " + e.Message);
                } finally {
                    UnityEngine.Object.Destroy(baked);
                }
            }
            return lowest;
        }

    }
}
