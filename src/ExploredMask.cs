using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TerroritySmellatory
{
    /// <summary>
    /// The minimap's own record of what the player has explored, as a 2-D
    /// mask the game can apply: alpha 255 where a texel has been seen, 0 where
    /// it has not.  Changed cells are marked and copied over on the next
    /// request, so a territory stays hidden under the cloud exactly as long
    /// as the vanilla map does.
    /// </summary>
    internal static class ExploredMask
    {
        /// <summary>
        /// One box shared by every map. Marks made before the first Current are kept, and a map
        /// change marks it whole.
        /// </summary>
        private static readonly ExploredBox Box = new ExploredBox();

        private static Minimap _owner;
        private static int _size;
        private static Texture2D _texture;
        private static byte[] _cells;
        private static int[] _self, _others;
        /// <summary>
        /// Once set, stays set until a different or resized map arrives.
        /// </summary>
        private static bool _failed;

        internal static void Mark(int x, int y) { Box.Mark(x, y); }
        internal static void MarkAll() { Box.MarkAll(); }

        /// <summary>The player's mask, refreshed for whatever has been
        /// explored since the last call -- or null while there is no map to
        /// read, or after the mask has failed and territories go back to being
        /// drawn in full.</summary>
        internal static Texture2D Current(Minimap map)
        {
            if (map == null) return null;
            if (map != _owner || map.m_textureSize != _size)
            {
                // A different map or a rebuilt one: nothing of the last one's
                // record describes this one.
                Discard();
                _owner = map;
                _size = map.m_textureSize;
                // A new or resized map gets a fresh attempt at building the mask.
                _failed = false;
                Box.MarkAll();
            }
            if (_failed) return null;
            // No texture is built while either record is missing.
            if (map.m_explored == null || map.m_exploredOthers == null || _size <= 0) return null;
            try
            {
                if (_texture == null) Create();
                if (Box.Dirty) Flush(map);
                return _texture;
            }
            catch (Exception ex)
            {
                // After this, Current returns null, and territories are drawn unmasked.
                _failed = true;
                Discard();
                Plugin.Log.LogError($"The map's explored mask could not be made, so territories are drawn over the whole map this session (cosmetic only): {ex}");
                return null;
            }
        }

        internal static void Discard()
        {
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
            _cells = null;
            _self = null;
            _others = null;
        }

        private static void Create()
        {
            // Alpha8 so the mask is read from the alpha channel; a format the
            // device cannot sample is a failure, not something to paper over
            // with another.
            if (!SystemInfo.SupportsTextureFormat(TextureFormat.Alpha8))
                throw new InvalidOperationException("this graphics device has no Alpha8 texture format");
            // Computed in long so that size * size cannot overflow int. A 2048 map gives 4,194,304
            // cells, which is one byte each in _cells.
            long cells = (long)_size * _size;
            if (cells > int.MaxValue / 2)
                throw new InvalidOperationException($"a {_size} x {_size} map texture is too big for the mask");
            _texture = new Texture2D(_size, _size, TextureFormat.Alpha8, false, true);
            _texture.name = "TS_ExploredMask";
            // Point, not bilinear: a reveal turns whole cells on at once and
            // must not glow at its edges.
            _texture.filterMode = FilterMode.Point;
            _texture.wrapMode = TextureWrapMode.Clamp;
            _cells = new byte[cells];
            // One int per 32 bits, the layout BitArray.CopyTo into an int[] uses.
            _self = new int[ExploredBits.Words((int)cells)];
            _others = new int[_self.Length];
            // A new texture holds no data, so the whole map must be written on the first Flush.
            Box.MarkAll();
        }

        /// <summary>Copies the changed rectangle out of the two bitarrays and
        /// uploads the mask.</summary>
        private static void Flush(Minimap map)
        {
            // Both records are copied whole on every flush, before Take; a record longer than the
            // int arrays throws here and is caught by Current.
            map.m_explored.CopyTo(_self, 0);
            map.m_exploredOthers.CopyTo(_others, 0);
            if (!Box.Take(_size, out int x0, out int y0, out int x1, out int y1)) return;
            ExploredBits.Fill(_self, _others, _size, x0, y0, x1, y1, _cells);
            // The full byte array is uploaded. Texels outside the rectangle keep the values
            // written by earlier flushes, because _cells persists between calls.
            _texture.LoadRawTextureData(_cells);
            _texture.Apply(false);
        }
    }

    /// <summary>
    /// Marks the mask where a cell of the explored record turns on, through
    /// Explore and ExploreOthers; the resets mark it whole.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) })]
    internal static class MinimapExploreCellPatch
    {
        // Harmony passes Explore's return value in as __result; a false return marks nothing.
        private static void Postfix(bool __result, int x, int y)
        {
            if (__result) ExploredMask.Mark(x, y);
        }
    }

    [HarmonyPatch(typeof(Minimap), "ExploreOthers", new[] { typeof(int), typeof(int) })]
    internal static class MinimapExploreOthersCellPatch
    {
        private static void Postfix(bool __result, int x, int y)
        {
            if (__result) ExploredMask.Mark(x, y);
        }
    }

    [HarmonyPatch(typeof(Minimap), "Reset")]
    internal static class MinimapResetPatch
    {
        private static void Postfix()
        {
            ExploredMask.MarkAll();
        }
    }

    /// <summary>Replacing the shared map data changes the record the mask is
    /// made from.</summary>
    [HarmonyPatch(typeof(Minimap), "ResetSharedMapData")]
    internal static class MinimapResetSharedPatch
    {
        private static void Postfix()
        {
            ExploredMask.MarkAll();
        }
    }

    /// <summary>ResetAndExplore rewrites the explored record wholesale.</summary>
    [HarmonyPatch(typeof(Minimap), "ResetAndExplore", new[] { typeof(BitArray), typeof(BitArray) })]
    internal static class MinimapResetAndExplorePatch
    {
        private static void Postfix()
        {
            ExploredMask.MarkAll();
        }
    }

    /// <summary>A UI mask stretched over its parent, showing the explored
    /// mask texture with the given UVs; without a texture it is switched
    /// off.</summary>
    internal sealed class ExploredGate
    {
        internal RectTransform Rect { get; }
        private readonly RawImage _image;
        private readonly Mask _mask;

        private ExploredGate(RectTransform rect, RawImage image, Mask mask)
        {
            Rect = rect;
            _image = image;
            _mask = mask;
        }

        internal bool On => _image.enabled;

        internal static ExploredGate Build(RectTransform parent)
        {
            GameObject child = new GameObject("TS_ExploredGate", typeof(RectTransform), typeof(RawImage), typeof(Mask));
            // Kept on the parent's layer so the same camera renders it.
            child.layer = parent.gameObject.layer;
            RectTransform rect = (RectTransform)child.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            RawImage image = child.GetComponent<RawImage>();
            // The mask must not catch clicks meant for the map beneath.
            image.raycastTarget = false;
            image.enabled = false;
            Mask mask = child.GetComponent<Mask>();
            // The texture only clips the children; it is not drawn itself.
            mask.showMaskGraphic = false;
            mask.enabled = false;
            return new ExploredGate(rect, image, mask);
        }

        internal void Set(Texture2D texture, Rect uv)
        {
            bool on = texture != null;
            if (on)
            {
                if (_image.texture != texture) _image.texture = texture;
                if (_image.uvRect != uv) _image.uvRect = uv;
            }
            if (_image.enabled == on) return;
            _image.enabled = on;
            // Image and Mask are switched together, so children are clipped exactly while a
            // texture is shown.
            _mask.enabled = on;
        }
    }
}
