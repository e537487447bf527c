/*
 * Draws a short-lived glowing lattice patch, a rune burst and a hit sound at a struck point on the
 * barrier, and reports the store panel as visible while the territory panel is open. Flare checks
 * the hit and passes it to Spawn, which builds the shared texture and material on demand, merges
 * close hits on the same face, and otherwise draws a pooled BarrierPatch from Take. Each patch
 * lays out its grid mesh from BarrierPattern, then repaints its vertex colours every Update until
 * its lifetime ends and it hands itself to Retire, which returns it to the free queue.
 * BarrierMaterials picks a shader by searching and scoring, and publishes the blend Mode that
 * every patch's Paint reads. Failures are caught and logged with throttling or backoff, and they
 * degrade the effect rather than stop the game.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TerroritySmellatory
{
    /// <summary>
    /// Harmony runs Postfix after StoreGui.IsVisible returns, and the ref parameter lets it
    /// overwrite that result.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), "IsVisible")]
    internal static class StoreGuiIsVisiblePatch
    {
        /// <summary>
        /// If the territory panel closed at frame 100, frames 100 and 101 still report true and
        /// frame 102 falls back to the unpatched result. A false result is never forced, only a
        /// true one.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            // IsVisible reads true while the territory panel is open and for
            // one frame after it closes.
            if (TerritoryPanel.IsOpen || Time.frameCount - TerritoryPanel.ClosedFrame <= 1)
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// The barrier flash: one dynamic mesh patch at the hit point with the
    /// full lattice pattern stretched over it, plus a rune burst and the
    /// hit sound.
    /// </summary>
    internal static class BarrierFlare
    {
        /// <summary>
        /// Requested counts every valid hit that reaches the config check, even when effects are
        /// off or there is no graphics device. Drawn counts each fresh layout, and it also feeds
        /// the seed, so successive patches differ.
        /// </summary>
        internal static int Requested;
        internal static int Drawn;

        /// <summary>
        /// MaxActive caps how many patches are ever created. MergeRadius and the 0.3 facing
        /// threshold decide when a hit reuses a nearby patch. RestartAfter, SoundGap and BurstGap
        /// are in game seconds, and RetryGap is in real seconds.
        /// </summary>
        private const int MaxActive = 24;
        private const float MergeRadius = 1.5f;
        private const float RestartAfter = 0.3f;
        private const float SoundGap = 0.3f;
        private const float BurstGap = 0.9f;
        private const float RetryGap = 60f;

        /// <summary>
        /// Patches move between these two collections. Take adds to _live, and Retire moves a patch
        /// from _live to _free. _made counts creations under the current root.
        /// </summary>
        private static readonly List<BarrierPatch> _live = new List<BarrierPatch>(MaxActive);
        private static readonly Queue<BarrierPatch> _free = new Queue<BarrierPatch>(MaxActive);
        private static GameObject _root;
        private static int _made;

        private static Texture2D _texture;
        private static Material _material;
        /// <summary>
        /// 0 means not yet checked, -1 means no graphics device and 1 means one is present.
        /// NoGraphics fills it once.
        /// </summary>
        private static int _graphics;
        /// <summary>
        /// Each positive count makes the next build attempt in EnsureWall throw once and decrements
        /// the count, so the retry path can be driven on demand.
        /// </summary>
        internal static int InjectBuildFaults;
        private static int _wallFailures;
        private static int _runeFailures;
        private static float _wallRetryAt;
        private static float _runeRetryAt;

        private const string SoundPrefab = "sfx_shieldgenerator_hit";
        private static GameObject _soundPrefab;
        private static bool _soundFailed;
        /// <summary>
        /// Both start at -100 so the first sound and the first error are never held back by their
        /// gaps.
        /// </summary>
        private static float _lastSound = -100f;
        private static float _lastError = -100f;

        /// <summary>
        /// The wall, a rune burst and the hit sound at a world point on the
        /// live barrier. Never throws.
        /// </summary>
        internal static void Flare(Vector3 at, Vector3 outward, float height, float strength)
        {
            // Every failure below ends in Failed, so a bad hit can never propagate into the
            // caller.
            try
            {
                if (!Finite(at) || !Finite(outward))
                {
                    return;
                }
                // The facing is flattened to the horizontal plane and normalised. An upward or
                // downward vector has nothing left after flattening and is dropped.
                outward.y = 0f;
                float len = outward.magnitude;
                if (len < 0.0001f)
                {
                    return;
                }
                outward /= len;
                Requested++;
                // A missing config entry counts as enabled, and only an explicit false stops the
                // flare.
                if (TSConfig.BarrierEffects != null && !TSConfig.BarrierEffects.Value)
                {
                    return;
                }
                // Nothing is drawn on a build without graphics.
                if (NoGraphics())
                {
                    return;
                }
                // strength != strength is true only for NaN, which becomes 0.5. Anything else is
                // clamped, so 1.7 becomes 1 and -0.2 becomes 0.
                Spawn(at, outward, height, Mathf.Clamp01(strength != strength ? 0.5f : strength));
            }
            catch (Exception ex)
            {
                Failed("flare", ex);
            }
        }

        private static void Spawn(Vector3 at, Vector3 outward, float height, float strength)
        {
            // Game time drives patch ages, so the fade and the gaps stretch with the time scale.
            float now = Time.time;
            // The texture and the shared material come first; without them
            // nothing is drawn.
            if (!EnsureWall())
            {
                return;
            }
            BarrierPatch existing = null;
            bool found = false;
            // The search takes the first live patch within 1.5 units (squared distance up to 2.25)
            // whose facing has a dot product of at least 0.3 with the new one, which is within
            // roughly 72 degrees. Retired patches are skipped because Live is false.
            for (int i = 0; i < _live.Count && !found; i++)
            {
                BarrierPatch p = _live[i];
                if (p == null || !p.Live)
                {
                    continue;
                }
                if ((p.At - at).sqrMagnitude <= MergeRadius * MergeRadius
                    && Vector3.Dot(p.Outward, outward) >= 0.3f)
                {
                    existing = p;
                    found = true;
                }
            }
            if (found)
            {
                // Inside RestartAfter only a hit more than 0.15 stronger
                // re-lays the mesh, keeping its pattern; past the hold the
                // patch restarts.
                if (now - existing.Born < RestartAfter)
                {
                    // A merged hit of strength 0.5 on a patch at 0.3 re-lays it (0.5 > 0.45),
                    // while 0.4 is ignored. Either way no burst, sound or Drawn increment follows,
                    // and Born is not reset.
                    if (strength > existing.Look.Strength + 0.15f)
                    {
                        existing.Layout(height, strength, false, 0);
                    }
                    return;
                }
            }
            else
            {
                // A recycled oldest patch is still in _live and still showing. Its position,
                // facing and burst timer are overwritten here, and Show below restarts it.
                existing = Take();
                if (existing == null)
                {
                    return;
                }
                existing.At = at;
                existing.Outward = outward;
                existing.LastBurst = -100f;
            }
            // Multiplication binds before XOR, so only the z term is scaled by 31. For At=(1,0,2)
            // and Drawn=0: (int)7.3=7 and (int)22.2=22, so 22*31=682, 7^682=685, and 685^0=685. A
            // restarted merged patch keeps its old At, so only Drawn changes its seed.
            int seed = ((int)(existing.At.x * 7.3f) ^ (int)(existing.At.z * 11.1f) * 31) ^ Drawn;
            // Layout must run before Show. For a patch that is not live yet, Layout skips painting
            // and Show paints from age zero.
            existing.Layout(height, strength, true, seed);
            existing.Show(now);
            Drawn++;

            // Rune bursts stay capped at one per BurstGap per patch.
            if (now - existing.LastBurst >= BurstGap && EnsureRunes())
            {
                existing.LastBurst = now;
                BarrierRunes.Burst(existing.At + Vector3.up * existing.Look.ImpactV,
                    existing.Outward, strength);
            }
            // The sound sits at half the barrier height above the hit, capped at 1.2 units, so a
            // height of 4 gives 1.2 and a height of 1 gives 0.5.
            Sound(existing.At + Vector3.up * Mathf.Min(1.2f, height * 0.5f), strength, now);
        }

        /// <summary>
        /// A free patch, else a new one while under the cap, else the
        /// oldest live one.
        /// </summary>
        private static BarrierPatch Take()
        {
            // The root outlives scene loads and is rebuilt if anything
            // cleared it.
            if (!Alive(_root))
            {
                // The old lists pointed at patches that lived under the lost root, so they are
                // dropped and creation counting restarts from zero.
                _live.Clear();
                _free.Clear();
                _made = 0;
                _root = new GameObject("TS_BarrierFlares");
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            // Null entries in the free queue are discarded until a usable patch turns up or the
            // queue is empty.
            while (_free.Count > 0)
            {
                BarrierPatch p = _free.Dequeue();
                if (p != null)
                {
                    _live.Add(p);
                    return p;
                }
            }
            if (_made < MaxActive)
            {
                // _made++ both names the new object and counts it, so names run patch0 to patch23
                // per root.
                BarrierPatch p = BarrierPatch.Create(_root.transform, _made++, _material);
                _live.Add(p);
                return p;
            }
            // At the cap with nothing free, the live patch with the smallest Born is stolen. The
            // result is null only when _live holds no non-null entry.
            BarrierPatch oldest = null;
            for (int i = 0; i < _live.Count; i++)
            {
                if (_live[i] == null)
                {
                    continue;
                }
                if (oldest == null || _live[i].Born < oldest.Born)
                {
                    oldest = _live[i];
                }
            }
            return oldest;
        }

        internal static void Retire(BarrierPatch p)
        {
            if (p == null)
            {
                return;
            }
            // The patch is queued only while the root exists. After the root is lost, the patch is
            // hidden and dropped, and Take rebuilds from scratch.
            p.Hide();
            _live.Remove(p);
            if (Alive(_root))
            {
                _free.Enqueue(p);
            }
        }

        private static bool EnsureWall()
        {
            // Alive also catches textures and materials that Unity has destroyed, such as on a
            // scene unload, and these are rebuilt here.
            if (Alive(_texture) && Alive(_material))
            {
                return true;
            }
            // Real time keeps the backoff running while the game is paused or time-scaled.
            float now = Time.realtimeSinceStartup;
            if (now < _wallRetryAt)
            {
                return false;
            }
            try
            {
                if (InjectBuildFaults > 0)
                {
                    InjectBuildFaults--;
                    throw new InvalidOperationException(
                        "an injected build fault (BarrierFlare.InjectBuildFaults, the e2e rig's retry proof)");
                }
                if (!Alive(_texture))
                {
                    byte[] bytes = BarrierPattern.TextureBytes();
                    Color32[] pixels = new Color32[BarrierPattern.TexSize * BarrierPattern.TexSize];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        // TextureBytes must hold at least TexSize*TexSize*4 bytes, four per pixel in R, G,
                        // B, A order.
                        pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
                    }
                    // RGBA32 matches the four bytes unpacked per pixel. The true flag requests
                    // mipmaps, and Apply(true) generates them for trilinear filtering. Repeat
                    // wrapping lets the lattice UVs run past 0 to 1.
                    Texture2D texture = new Texture2D(BarrierPattern.TexSize, BarrierPattern.TexSize,
                        TextureFormat.RGBA32, true);
                    texture.name = "TS_BarrierLattice";
                    texture.wrapMode = TextureWrapMode.Repeat;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.anisoLevel = 4;
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    texture.SetPixels32(pixels);
                    texture.Apply(true);
                    _texture = texture;
                }
                if (!Alive(_material))
                {
                    // A rebuilt material is pushed onto every pooled and live renderer, because
                    // each holds a sharedMaterial reference to the one it was created with.
                    _material = BarrierMaterials.Create("TS_BarrierFlare", _texture, true);
                    foreach (BarrierPatch p in _free)
                    {
                        if (p != null)
                        {
                            p.Renderer.sharedMaterial = _material;
                        }
                    }
                    for (int i = 0; i < _live.Count; i++)
                    {
                        if (_live[i] != null)
                        {
                            _live[i].Renderer.sharedMaterial = _material;
                        }
                    }
                }
                // Success clears the failure count, so a later failure again gets an immediate
                // retry.
                _wallFailures = 0;
                return true;
            }
            catch (Exception ex)
            {
                // If failures happen at t=10 and t=10.5, the first sets the retry time to 0, and
                // the second sets it to 70.5, so calls before 70.5 return false without trying.
                _wallFailures++;
                // The first failure retries at the next flare and every one
                // after that waits a minute.
                _wallRetryAt = _wallFailures <= 1 ? 0f : now + RetryGap;
                Plugin.Log.LogError("Barrier flare: could not build its texture or material (failure "
                    + _wallFailures + "; "
                    + (_wallFailures <= 1 ? "trying again at the next flare" : "trying again in a minute")
                    + "), so the barrier will not flash. Gameplay is unaffected. " + ex);
                return false;
            }
        }

        /// <summary>
        /// The rune sprites, built on first use. A failure retries on the
        /// wall's own backoff and never stops the wall.
        /// </summary>
        private static bool EnsureRunes()
        {
            // Ready is checked first so the retry clock is only consulted while the sprites are
            // missing.
            if (BarrierRunes.Ready)
            {
                return true;
            }
            float now = Time.realtimeSinceStartup;
            if (now < _runeRetryAt)
            {
                return false;
            }
            try
            {
                BarrierRunes.Ensure();
                _runeFailures = 0;
                return true;
            }
            catch (Exception ex)
            {
                _runeFailures++;
                // Same first-attempt rule as the wall.
                _runeRetryAt = _runeFailures <= 1 ? 0f : now + RetryGap;
                Plugin.Log.LogError("Barrier flare: could not build the rune sprites (failure "
                    + _runeFailures + "; "
                    + (_runeFailures <= 1 ? "trying again at the next flare" : "trying again in a minute")
                    + "), so the flare will show its wall without runes. " + ex);
                return false;
            }
        }

        private static bool Alive(UnityEngine.Object o)
        {
            // ReferenceEquals catches a true null cheaply, and Unity's overloaded != also treats
            // destroyed objects as null.
            return !ReferenceEquals(o, null) && o != null;
        }

        /// <summary>
        /// The hit sound: a stock effect cloned at the hit point, at most
        /// once per SoundGap.
        /// </summary>
        private static void Sound(Vector3 at, float strength, float now)
        {
            // Once _soundFailed is set it is never cleared, so after one missing prefab or
            // exception the flare stays silent for the rest of the session.
            if (_soundFailed || now - _lastSound < SoundGap)
            {
                return;
            }
            // The gap is taken before anything can fail, so a call that finds no ZNetScene or
            // throws still blocks sounds for the next 0.3 s.
            _lastSound = now;
            try
            {
                if (ZNetScene.instance != null)
                {
                    if (!Alive(_soundPrefab))
                    {
                        _soundPrefab = ZNetScene.instance.GetPrefab(SoundPrefab);
                    }
                    // A prefab without a ZSFX anywhere in its children counts as missing, because
                    // the volume and caption edits below need one.
                    if (!Alive(_soundPrefab)
                        || _soundPrefab.GetComponentInChildren<ZSFX>(true) == null)
                    {
                        _soundFailed = true;
                        Plugin.Log.LogWarning("Barrier flare: the sound prefab '" + SoundPrefab
                            + "' was not found; the barrier will flash silently.");
                        return;
                    }
                    // Network init is forced off while the clone is made.
                    bool oldForced = ZNetView.m_forceDisableInit;
                    // The previous flag value is restored in finally, so a throwing Instantiate
                    // cannot leave it forced on.
                    ZNetView.m_forceDisableInit = true;
                    GameObject sound;
                    try
                    {
                        sound = UnityEngine.Object.Instantiate(_soundPrefab, at, Quaternion.identity);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = oldForced;
                    }
                    ZSFX zsfx = sound.GetComponentInChildren<ZSFX>(true);
                    if (zsfx != null)
                    {
                        // Quieter with a weaker strength.
                        float vol = 0.2f + 0.25f * strength;
                        // The clones carry no captions.
                        zsfx.m_minVol *= vol;
                        zsfx.m_maxVol *= vol;
                        zsfx.m_closedCaptionToken = "";
                        zsfx.m_secondaryCaptionToken = "";
                    }
                    // The clone is destroyed after 4 real seconds whether or not it finished
                    // playing.
                    UnityEngine.Object.Destroy(sound, 4f);
                }
            }
            catch (Exception ex)
            {
                _soundFailed = true;
                Plugin.Log.LogWarning("Barrier flare: the sound failed, so the barrier will flash silently. "
                    + ex.Message);
            }
        }

        /// <summary>
        /// True when there is no graphics device, as on a headless server.
        /// </summary>
        private static bool NoGraphics()
        {
            if (_graphics == 0)
            {
                // The device type is read once and cached, since it cannot change while running.
                _graphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? -1 : 1;
            }
            return _graphics < 0;
        }

        private static bool Finite(Vector3 v)
        {
            // Each component is checked separately, so one NaN or infinite coordinate rejects the
            // whole hit.
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// One 30 s window is shared by flare and tick errors, so any logged error mutes every
        /// other for that long.
        /// </summary>
        internal static void Failed(string what, Exception ex)
        {
            float now = Time.realtimeSinceStartup;
            if (now - _lastError < 30f)
            {
                return;
            }
            _lastError = now;
            Plugin.Log.LogError("Barrier flare " + what + " failed (non-fatal, repeats suppressed for 30 s): " + ex);
        }
    }

    /// <summary>
    /// Whichever particle shader this install has, picked by looking
    /// rather than assumed.
    /// </summary>
    internal static class BarrierMaterials
    {
        // 0 additive with brightness in alpha, 1 One/One with brightness in
        // colour, 2 alpha blend.
        internal static int Mode = BarrierPattern.ModeAdditiveOne;

        /// <summary>
        /// Chosen fills this once and reuses it until Unity destroys it.
        /// </summary>
        private static Shader _shader;
        private static bool _logged;

        /// <summary>
        /// Order is priority: the first name that resolves wins, both in Shader.Find and in the
        /// loaded-shader scan.
        /// </summary>
        private static readonly string[] Preferred =
        {
            "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Alpha Blended",
            "Particles/Additive",
            "Legacy Shaders/Particles/Additive",
            "Mobile/Particles/Additive",
        };

        private const string LastResort = "Sprites/Default";

        private static bool Alive(UnityEngine.Object o)
        {
            return !ReferenceEquals(o, null) && o != null;
        }

        internal static Shader Chosen()
        {
            if (Alive(_shader))
            {
                return _shader;
            }
            _shader = Resolve();
            return _shader;
        }

        /// <summary>
        /// One lattice material, with the texture on every slot the shader
        /// may read it from.
        /// </summary>
        internal static Material Create(string name, Texture2D texture, bool doubleSided)
        {
            // A null shader throws rather than returning null. EnsureWall catches that, counts it
            // as a failure and applies its backoff.
            Shader shader = Chosen();
            if (!Alive(shader))
            {
                throw new InvalidOperationException("no usable stock particle shader was found "
                    + "(Particles/Standard Unlit and every fallback are missing, and no loaded "
                    + "material scored)");
            }
            Material material = new Material(shader);
            material.name = name;
            material.hideFlags = HideFlags.HideAndDontSave;
            if (Alive(texture))
            {
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", texture);
                }
                if (material.HasProperty("_BaseMap"))
                {
                    material.SetTexture("_BaseMap", texture);
                }
                // Setting mainTexture may throw when a shader declares no main texture, so any
                // exception is swallowed. The named slots above already cover the usual shaders.
                try { material.mainTexture = texture; } catch { }
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.white);
            }
            if (material.HasProperty("_InvFade"))
            {
                material.SetFloat("_InvFade", 3f);
            }

            // An additive shader keeps its blend; one with blend properties
            // is forced to One/One so the brightness lives in the colour;
            // anything else falls back to its own blend.
            string shaderName = shader.name.ToLowerInvariant();
            bool hasBlend = material.HasProperty("_SrcBlend") && material.HasProperty("_DstBlend");
            string how;
            if (shaderName.Contains("additive"))
            {
                // Mode is static and set on every Create, so the last material built decides how
                // every patch shades its vertex colours, including older patches.
                Mode = BarrierPattern.ModeAdditiveAlpha;
                how = "additive, brightness in alpha";
            }
            else if (hasBlend)
            {
                // 1 is the One blend factor on both sides, giving source plus destination. The
                // keywords select the shader's blended variant over alpha test or premultiply.
                material.SetInt("_SrcBlend", 1);
                material.SetInt("_DstBlend", 1);
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                Mode = BarrierPattern.ModeAdditiveOne;
                how = "additive One/One, brightness in colour";
            }
            else
            {
                // A shader without blend properties and without "additive" in its name still
                // counts as additive when the name contains "add". Otherwise it is treated as a
                // plain alpha blend.
                Mode = shaderName.Contains("add") ? BarrierPattern.ModeAdditiveAlpha : BarrierPattern.ModeBlend;
                how = Mode == BarrierPattern.ModeBlend ? "alpha-blended fallback, a translucent pane" : "additive, brightness in alpha";
            }
            if (material.HasProperty("_ZWrite"))
            {
                // Depth writes are turned off so overlapping patches and the scene behind stay
                // visible through the glow.
                material.SetInt("_ZWrite", 0);
            }
            // Culling off for a double-sided material, back faces culled
            // otherwise.
            if (material.HasProperty("_Cull"))
            {
                material.SetInt("_Cull", doubleSided ? 0 : 2);
            }
            // 3000 is Unity's Transparent queue, so the patches draw after opaque geometry.
            material.renderQueue = 3000;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Barrier flare: drawing with shader " + shader.name + " ("
                    + how + ").");
            }
            return material;
        }

        private static Shader Resolve()
        {
            for (int i = 0; i < Preferred.Length; i++)
            {
                Shader s = Shader.Find(Preferred[i]);
                if (Alive(s))
                {
                    return s;
                }
            }
            // Then the loaded shaders, by the same names.
            Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
            for (int i = 0; i < Preferred.Length; i++)
            {
                for (int j = 0; j < all.Length; j++)
                {
                    if (Alive(all[j]) && all[j].name == Preferred[i])
                    {
                        return all[j];
                    }
                }
            }
            // Then a scored pick among the loaded materials: an additive
            // particle shader with a tint and a texture scores highest.
            Shader best = null;
            // A shader must score above zero to be picked, and a tie keeps the first one found.
            // "particles/additive" scores 6+3=9, and any shader hit by a penalty word loses 8.
            float bestScore = 0f;
            Material[] mats = Resources.FindObjectsOfTypeAll<Material>();
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (!Alive(m) || !Alive(m.shader) || !m.HasProperty("_MainTex"))
                {
                    continue;
                }
                if (!m.HasProperty("_TintColor") && !m.HasProperty("_Color"))
                {
                    continue;
                }
                string n = m.shader.name.ToLowerInvariant();
                float score = 0f;
                // "add" is only checked when "additive" is absent, so a name earns at most 6 from
                // this pair.
                if (n.Contains("additive"))
                {
                    score += 6f;
                }
                else if (n.Contains("add"))
                {
                    score += 3f;
                }
                if (n.Contains("particle"))
                {
                    score += 3f;
                }
                if (n.Contains("unlit"))
                {
                    score += 2f;
                }
                if (n.Contains("transparent"))
                {
                    score += 1.5f;
                }
                if (n.Contains("lux") || n.Contains("lit ") || n.Contains("bump")
                    || n.Contains("distort") || n.Contains("heat") || n.Contains("surface")
                    || n.Contains("refract") || n.Contains("hidden/"))
                {
                    score -= 8f;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = m.shader;
                }
            }
            if (Alive(best))
            {
                Plugin.Log.LogWarning("Barrier flare: none of the usual stock shaders was found; fell back to '"
                    + best.name + "' by scoring. The flare may look different from intended.");
                return best;
            }
            // Last, Unity's built-in sprite shader: a translucent pane
            // rather than a glow.
            Shader sprites = Shader.Find(LastResort);
            if (Alive(sprites))
            {
                Plugin.Log.LogWarning("Barrier flare: no glowing stock shader was found; drawing with '"
                    + LastResort + "', so the flare will be a translucent pane and not a glow.");
                return sprites;
            }
            // Returning null makes Create throw, so nothing is drawn until a later retry finds a
            // shader.
            return null;
        }
    }

    /// <summary>
    /// One dynamic mesh patch at the hit point, the full lattice stretched
    /// over it, faded over 1.2 s, its vertex colours repainted each tick.
    /// </summary>
    internal sealed class BarrierPatch : MonoBehaviour
    {
        /// <summary>
        /// Live is true from Show until Hide. Spawn skips dead patches, and Layout repaints only
        /// live ones.
        /// </summary>
        internal bool Live;
        internal float Born;
        internal Vector3 At;
        internal Vector3 Outward;
        internal BarrierPattern.Look Look;
        /// <summary>
        /// Kept so EnsureWall can swap the shared material on pooled patches without a component
        /// lookup.
        /// </summary>
        internal MeshRenderer Renderer;

        /// <summary>
        /// These are shared scratch buffers for every patch's Layout, and the mesh setters copy out
        /// of them. VertexCount must stay at or below MaxVertices and Triangles must write at most
        /// MaxIndices indices, the same MaxVertices that sizes the per-patch arrays in Create.
        /// </summary>
        private static readonly Vector3[] Verts = new Vector3[BarrierPattern.MaxVertices];
        /// <summary>
        /// The mesh setters copy these, so one set serves every patch. Layout fills and consumes
        /// them in one call, and only on the main thread where Unity runs it.
        /// </summary>
        private static readonly Vector2[] Uvs = new Vector2[BarrierPattern.MaxVertices];
        private static readonly int[] Tris = new int[BarrierPattern.MaxIndices];

        private Mesh _mesh;
        private int _count;
        /// <summary>
        /// Each patch owns its colours because Paint rewrites them every frame long after Layout
        /// has finished with the shared buffers.
        /// </summary>
        private Color32[] _colors;
        // Per-vertex constants the brightness needs, computed with the mesh.
        private float[] _distance;
        private float[] _mask;
        private int[] _seed;

        internal static BarrierPatch Create(Transform parent, int index, Material material)
        {
            GameObject go = new GameObject("patch" + index);
            go.transform.SetParent(parent, false);
            // The object starts inactive and stays hidden until Show activates it.
            go.SetActive(false);
            BarrierPatch p = go.AddComponent<BarrierPatch>();
            p._mesh = new Mesh();
            p._mesh.name = "TS_BarrierPatch";
            p._mesh.hideFlags = HideFlags.HideAndDontSave;
            // MarkDynamic suits a mesh whose colours are replaced every frame.
            p._mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = p._mesh;
            p.Renderer = go.AddComponent<MeshRenderer>();
            p.Renderer.sharedMaterial = material;
            p.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            p.Renderer.receiveShadows = false;
            p.Renderer.lightProbeUsage = LightProbeUsage.Off;
            p.Renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            p._colors = new Color32[BarrierPattern.MaxVertices];
            p._distance = new float[BarrierPattern.MaxVertices];
            p._mask = new float[BarrierPattern.MaxVertices];
            p._seed = new int[BarrierPattern.MaxVertices];
            return p;
        }

        /// <summary>
        /// The geometry and the per-vertex constants for this look.
        /// </summary>
        internal void Layout(float height, float strength, bool fresh, int seed)
        {
            BarrierPattern.Look old = Look;
            // A merge passes seed 0 and then copies back the old offsets, so the lattice does not
            // jump while height and strength change.
            BarrierPattern.Look look = BarrierPattern.MakeLook(height, strength, fresh ? seed : 0);
            if (!fresh)
            {
                // A merge keeps the pattern still.
                look.OffX = old.OffX;
                look.OffY = old.OffY;
            }
            Look = look;
            int stride = look.Nx + 1;
            int count = BarrierPattern.VertexCount(look);
            for (int j = 0; j <= look.Ny; j++)
            {
                for (int i = 0; i <= look.Nx; i++)
                {
                    // The grid has (Nx+1) by (Ny+1) vertices in row-major order. With Nx=4, stride
                    // is 5, and vertex i=2, j=1 lands at index 7.
                    int v = j * stride + i;
                    float x, y;
                    BarrierPattern.VertexPos(look, i, j, out x, out y);
                    float u, t;
                    BarrierPattern.VertexUv(look, x, y, out u, out t);
                    BarrierPattern.Precompute(look, x, y, out _distance[v], out _mask[v], out _seed[v]);
                    Verts[v] = new Vector3(x, y, 0f);
                    Uvs[v] = new Vector2(u, t);
                    // Colours start fully transparent, so a freshly laid mesh shows nothing until
                    // the first Paint.
                    _colors[v] = new Color32(0, 0, 0, 0);
                }
            }
            int triCount = BarrierPattern.Triangles(look.Nx, look.Ny, Tris);
            _count = count;
            Mesh mesh = _mesh;
            mesh.Clear();
            mesh.SetVertices(Verts, 0, count);
            mesh.SetUVs(0, Uvs, 0, count);
            mesh.SetColors(_colors, 0, count);
            // Bounds are not recalculated here, so they are set by hand just below. They are
            // centred halfway up the lattice, in the local plane, with a 0.2 depth.
            mesh.SetTriangles(Tris, 0, triCount, 0, false);
            mesh.bounds = new Bounds(
                new Vector3(0f, look.V0 + look.Height * 0.5f, 0f),
                new Vector3(look.Width, look.Height, 0.2f));
            if (Live)
            {
                // A live patch re-laid by a merge is repainted at its current age, because its
                // colours were just zeroed.
                Paint(Time.time - Born);
            }
        }

        internal void Show(float now)
        {
            Born = now;
            Live = true;
            // LookRotation points local +z along the facing, so the mesh, laid in the local x-y
            // plane, stands upright across the barrier at the hit.
            transform.SetPositionAndRotation(At, Quaternion.LookRotation(Outward, Vector3.up));
            Renderer.enabled = true;
            gameObject.SetActive(true);
            Paint(0f);
        }

        private void Update()
        {
            if (!Live)
            {
                return;
            }
            try
            {
                // The 1.2 s fade.
                float t = Time.time - Born;
                // Once the age reaches Lifetime the patch is returned to the pool instead of
                // painted, so the last frame never renders past the fade.
                if (t >= BarrierPattern.Lifetime)
                {
                    BarrierFlare.Retire(this);
                    return;
                }
                Paint(t);
            }
            catch (Exception ex)
            {
                BarrierFlare.Failed("tick", ex);
            }
        }

        private void Paint(float t)
        {
            // Mode is read on every paint, so a material rebuilt with another blend changes the
            // shading from the next frame.
            int mode = BarrierMaterials.Mode;
            int count = _count;
            for (int i = 0; i < count; i++)
            {
                byte r, g, b, a;
                BarrierPattern.Shade(Look, _distance[i], _mask[i], _seed[i], t, mode,
                    out r, out g, out b, out a);
                _colors[i] = new Color32(r, g, b, a);
            }
            // Only the first _count colours are uploaded, matching the vertices set in Layout.
            _mesh.SetColors(_colors, 0, count);
        }

        internal void Hide()
        {
            Live = false;
            // Both checks are needed because a destroyed renderer compares equal to null without
            // being a null reference.
            if (!ReferenceEquals(Renderer, null) && Renderer != null)
            {
                Renderer.enabled = false;
            }
            gameObject.SetActive(false);
        }
        /// <summary>
        /// -100 makes the first burst on a patch always pass the 0.9 s gap. Spawn resets it
        /// whenever a free or new patch is taken.
        /// </summary>
        internal float LastBurst = -100f;
    }
}
