/*
 * Spawns short-lived rune sprites that rise and drift from a barrier impact point. Ensure must
 * succeed before Burst does anything: it rasterises every glyph from BarrierRuneGlyphs into a
 * mipmapped texture and sprite, creates one material, and swaps them in for any previous set.
 * Burst lazily builds a persistent root object holding a pool of RuneFader objects, takes one
 * fader per rune and launches it. Each fader moves itself every frame, fades, shrinks and faces
 * the main camera, then hands itself back through Return. Rebuilding the sprite set resets the
 * pool and the count of created faders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>Rune sprites on pooled world quads with shader-owned materials.</summary>
    internal static class BarrierRunes
    {
        private const int PoolInitial = 12, PoolMax = 48;
        private const float Gravity = -0.15f, Drag = 1.5f, SpriteUnits = BarrierRuneGlyphs.Size / 100f;

        private static Sprite[] _sprites;
        private static Material _material;
        private static GameObject _root;
        private static readonly Queue<RuneFader> Pool = new Queue<RuneFader>(PoolMax);
        private static int _made;

        /// <summary>
        /// Relies on Unity's overloaded comparison, under which a destroyed object compares equal
        /// to null.
        /// </summary>
        private static bool Alive(UnityEngine.Object o) { return o != null; }
        /// <summary>
        /// Only the first sprite is checked, since Ensure installs the whole array at once.
        /// </summary>
        internal static bool Ready { get { return _sprites != null && Alive(_material) && Alive(_sprites[0]); } }

        internal static void Ensure()
        {
            if (Ready) return;
            Sprite[] sprites = new Sprite[BarrierRuneGlyphs.Count];
            // Collects every object made in this attempt, so a failure while building destroys
            // them all before the exception is rethrown.
            List<UnityEngine.Object> created = new List<UnityEngine.Object>(BarrierRuneGlyphs.Count * 2);
            try
            {
                byte[] rgba = new byte[BarrierRuneGlyphs.Size * BarrierRuneGlyphs.Size * 4];
                Color32[] pixels = new Color32[BarrierRuneGlyphs.Size * BarrierRuneGlyphs.Size];
                for (int glyph = 0; glyph < BarrierRuneGlyphs.Count; glyph++)
                {
                    BarrierRuneGlyphs.Draw(glyph, rgba);
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
                    Texture2D texture = new Texture2D(BarrierRuneGlyphs.Size, BarrierRuneGlyphs.Size,
                        TextureFormat.RGBA32, true);
                    texture.name = "TS_BarrierRune" + glyph;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    created.Add(texture);
                    texture.SetPixels32(pixels);
                    // Apply(true) recomputes the mip levels the texture was created with.
                    texture.Apply(true);
                    // Centre pivot at 100 pixels per unit makes each sprite 1.28 world units
                    // across before scaling; Burst divides that back out through SpriteUnits.
                    Sprite sprite = Sprite.Create(texture,
                        new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = "TS_BarrierRune" + glyph;
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                    created.Add(sprite);
                    sprites[glyph] = sprite;
                }
                Material material = BarrierMaterials.Create("TS_BarrierRunes", null, false);
                created.Add(material);
                // The last set, whatever of it is still alive, goes now: HideAndDontSave objects
                // are never unloaded on their own.
                if (_sprites != null)
                    foreach (Sprite old in _sprites)
                        if (Alive(old)) { if (Alive(old.texture)) UnityEngine.Object.Destroy(old.texture); UnityEngine.Object.Destroy(old); }
                if (Alive(_material)) UnityEngine.Object.Destroy(_material);
                _sprites = sprites; _material = material;
            }
            catch
            {
                for (int i = 0; i < created.Count; i++) if (Alive(created[i])) UnityEngine.Object.Destroy(created[i]);
                throw;
            }
            // Faders still point at the old material, so the root is destroyed along with every
            // fader parented under it; the next Burst rebuilds the pool.
            Pool.Clear(); _made = 0;
            if (Alive(_root)) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        internal static void Burst(Vector3 origin, Vector3 outward, float strength)
        {
            if (!Ready) return;
            // A missing root means the pool holds dead faders, so the pool is emptied and refilled
            // with PoolInitial fresh ones under a root that survives scene loads.
            if (!Alive(_root)) { Pool.Clear(); _made = 0; _root = new GameObject("TS_BarrierRunes");
                UnityEngine.Object.DontDestroyOnLoad(_root);
                for (int i = 0; i < PoolInitial; i++) Pool.Enqueue(NewFader()); }
            // Horizontal axis perpendicular to outward, used to fan runes sideways. It is zero
            // when outward is vertical, and then there is no sideways spread.
            Vector3 axis = Vector3.Cross(Vector3.up, outward);
            // Strength 0 gives 3 runes, 0.5 gives 3 + (int)1.9995 = 4, and 1 gives 6.
            int count = BarrierPattern.RuneCount(strength);
            for (int i = 0; i < count; i++)
            {
                RuneFader rune = Take();
                // With the pool empty and PoolMax faders already made, the rest of this burst is
                // dropped.
                if (rune == null) return;
                // Evenly spaced in -1..1; with count 4 the values are -0.75, -0.25, 0.25 and 0.75.
                float spread = ((i + 0.5f) / count) * 2f - 1f;
                float side = spread * 1.1f + UnityEngine.Random.Range(-0.12f, 0.12f);
                Vector3 start = origin + axis * side + Vector3.up * UnityEngine.Random.Range(-0.15f, 0.2f)
                    + outward * 0.15f;
                Vector3 velocity = Vector3.up * UnityEngine.Random.Range(2f, 3f)
                    + axis * (spread * 0.25f) + outward * UnityEngine.Random.Range(0.1f, 0.4f);
                float size = BarrierPattern.RuneSize(strength) * UnityEngine.Random.Range(0.85f, 1.15f);
                // Integer Random.Range excludes its upper bound, so every sprite index can be
                // picked. Dividing by SpriteUnits makes world size equal size, e.g. 0.7 / 1.28 ≈
                // 0.55 scale.
                rune.Play(_sprites[UnityEngine.Random.Range(0, _sprites.Length)], start, velocity,
                    size / SpriteUnits, UnityEngine.Random.Range(-25f, 25f));
            }
        }

        private static RuneFader Take()
        {
            // Destroyed faders compare equal to null and are skipped by recursing to the next
            // queued one.
            if (Pool.Count > 0) { RuneFader ready = Pool.Dequeue(); return ready != null ? ready : Take(); }
            // _made counts faders created since the last reset, not live ones, so PoolMax caps
            // creation.
            return _made >= PoolMax ? null : NewFader();
        }

        private static RuneFader NewFader()
        {
            GameObject go = new GameObject("TS_Rune");
            // Needs a live _root; this is reached only from Burst after the root has been ensured.
            go.transform.SetParent(_root.transform, false);
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sharedMaterial = _material; renderer.sortingLayerName = "Default";
            renderer.sortingOrder = 5000; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            RuneFader fader = go.AddComponent<RuneFader>(); fader.Init(renderer);
            // Stays inactive until Play, so pooled faders neither render nor update.
            go.SetActive(false); _made++; return fader;
        }

        internal static void Return(RuneFader fader)
        {
            if (fader == null) return;
            fader.gameObject.SetActive(false);
            // A fader is destroyed instead of queued when the root is gone or the queue already
            // holds PoolMax.
            if (Alive(_root) && Pool.Count < PoolMax) Pool.Enqueue(fader);
            else UnityEngine.Object.Destroy(fader.gameObject);
        }

        internal sealed class RuneFader : MonoBehaviour
        {
            private SpriteRenderer _sr; private Vector3 _vel; private float _age, _size;
            private Quaternion _roll;

            internal void Init(SpriteRenderer sr) { _sr = sr; }

            internal void Play(Sprite sprite, Vector3 pos, Vector3 vel, float scale, float rollDegrees)
            {
                _sr.sprite = sprite; _vel = vel; _age = 0f; _size = scale;
                _roll = Quaternion.Euler(0f, 0f, rollDegrees);
                transform.position = pos;
                gameObject.SetActive(true);
                // Sets the starting pose, colour and scale before the first Update runs.
                Apply(0f);
            }

            private void Update()
            {
                try
                {
                    float dt = Time.deltaTime;
                    _age += dt;
                    // Exponential drag is frame-rate independent: each second keeps exp(-1.5) ≈
                    // 0.22 of the velocity. Gravity then adds -0.15 units per second squared.
                    _vel *= Mathf.Exp(-Drag * dt);
                    _vel.y += Gravity * dt;
                    transform.position += _vel * dt;
                    float life01 = _age / BarrierPattern.RuneLifetime;
                    // Life ends at RuneLifetime (1.5 s). Return deactivates the object, which
                    // stops further Update calls.
                    if (life01 >= 1f) { Return(this); return; }
                    Apply(life01);
                }
                catch (Exception e) { BarrierFlare.Failed("rune", e); Return(this); }
            }

            private void Apply(float life01)
            {
                Camera cam = Camera.main;
                // Faces the main camera with the rune's own roll about the view axis; without a
                // main camera only the roll is applied.
                transform.rotation = cam != null ? cam.transform.rotation * _roll : _roll;
                float r, g, b, a;
                // At life01 0.65, fade is 1 - 0.5² = 0.75 and is multiplied by a sine shimmer of
                // ±28%; RuneScale gives 1 - 0.35 / 0.7 = 0.5.
                BarrierPattern.RuneTint(
                    BarrierPattern.RuneFade(life01) * BarrierPattern.RuneShimmer(_age, life01),
                    BarrierMaterials.Mode, out r, out g, out b, out a);
                _sr.color = new Color(r, g, b, a);
                float scale = _size * BarrierPattern.RuneScale(life01);
                transform.localScale = new Vector3(scale, scale, scale);
            }
        }
    }
}
