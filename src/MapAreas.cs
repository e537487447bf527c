using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TerroritySmellatory
{
    /// <summary>
    /// Draws the territories whose rule allows it on the large map and on the minimap: each one's
    /// parts as a single outline, merged where they overlap and tinted inside, in its colour, with
    /// its name; a territory shown by name only gets the name alone. With HideUnexploredTerritories
    /// everything sits under the explored mask, so it shows only over ground the player has
    /// uncovered. Client-only; the server neither knows nor cares.
    /// </summary>
    internal static class MapAreas
    {
        /// <summary>
        /// The outline's rim and its soft edges, in the map's own pixels, so the line keeps one
        /// weight against the map whatever the world's scale.
        /// </summary>
        private const float RimPixels = 1f;
        private const float FeatherPixels = 1f;

        // How strongly the line and the tint inside it cover the map.
        private const float LineAlpha = 0.9f;
        private const float TintAlpha = 0.2f;

        // Names are read at a glance on the minimap and looked for on the large map.
        private const float SmallNameSize = 14f;
        private const float LargeNameSize = 18f;

        private static readonly MapView _small = new MapView("Small", SmallNameSize);
        private static readonly MapView _large = new MapView("Large", LargeNameSize);

        /// <summary>
        /// What is drawn, built once per territory list and shared by both maps.
        /// </summary>
        private static readonly List<Area> _areas = new List<Area>();
        private static Minimap _owner;
        /// <summary>
        /// The list revision _areas was built from; -1 forces a rebuild on the next tick.
        /// </summary>
        private static int _builtRevision = -1;
        private static float _builtPixelSize;
        private static int _builtSize;

        // UnionOutlineGeometry's inputs and outputs, reused for every territory.
        private static readonly List<UnionOutlineGeometry.Part> _parts = new List<UnionOutlineGeometry.Part>();
        private static readonly List<float> _xs = new List<float>(), _ys = new List<float>();
        private static readonly List<float> _solid = new List<float>(), _fill = new List<float>();
        private static readonly List<int> _tris = new List<int>();

        /// <summary>
        /// One territory as the maps draw it, in map pixels: x and y count pixels from the map's
        /// lower-left corner.
        /// </summary>
        internal sealed class Area
        {
            public int Id;
            public string Name;
            public Color32 NameColor;
            // Null for a territory drawn by name only, or whose outline could not be built.
            public Vector2[] Points;
            public Color32[] Colors;
            public int[] Triangles;
            public Vector2 NameAt;
            // Over the top of the outline, rather than centred on NameAt.
            public bool NameAbove;
        }

        /// <summary>Runs after the game's own Update, so the drawing follows the maps the game
        /// moved this frame.</summary>
        internal static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null || !TSConfig.MapAreas.Value) { HideAll(); return; }
            // A new minimap (another world) holds none of the objects made for the last one.
            if (map != _owner) { HideAll(); _owner = map; }

            bool rebuilt = false;
            if (_builtRevision != TerritoryIndex.LocalRevision || _builtPixelSize != map.m_pixelSize || _builtSize != map.m_textureSize)
            {
                Rebuild(map);
                rebuilt = true;
            }

            // Null with the option off, and also when the mask cannot be made: territories are
            // then drawn over the whole map rather than not at all.
            Texture2D mask = TSConfig.MapHideUnexplored.Value ? ExploredMask.Current(map) : null;
            // The minimap's label already names the territory the player stands in.
            _small.Draw(map, map.m_mapImageSmall, rebuilt, mask, MapBiomeLabel.Showing);
            _large.Draw(map, map.m_mapImageLarge, rebuilt, mask, null);
        }

        /// <summary>Takes everything off both maps; the next tick that wants them draws afresh.</summary>
        internal static void HideAll()
        {
            // Nothing drawn since the last call, so nothing to take away.
            if (_owner == null && _builtRevision == -1) return;
            _small.Clear();
            _large.Clear();
            _areas.Clear();
            _builtRevision = -1;
            _owner = null;
            ExploredMask.Discard();
        }

        private static void Rebuild(Minimap map)
        {
            _builtRevision = TerritoryIndex.LocalRevision;
            _builtPixelSize = map.m_pixelSize;
            _builtSize = map.m_textureSize;
            _areas.Clear();
            // A map without a size has no pixels to draw on.
            if (!(map.m_pixelSize > 0f) || map.m_textureSize <= 0) return;

            foreach (Territory t in TerritoryIndex.All)
            {
                if (!t.Has(TerritoryFlags.ShowOnMap)) continue;
                TerritoryGround ground = t.Ground;
                var area = new Area { Id = t.Id, Name = t.DisplayName, NameColor = MapBiomeLabel.Readable(t.Color) };
                // A continent or a region is named, not coloured over.
                if (!t.Has(TerritoryFlags.MapNameOnly)) Outline(t, ground, map, area);
                // With no outline to sit on, the name goes in the middle of the ground.
                area.NameAbove = area.Triangles != null;
                area.NameAt = ToMap(map, area.NameAbove ? Top(ground) : Middle(ground));
                _areas.Add(area);
            }
        }

        private static void Outline(Territory t, TerritoryGround ground, Minimap map, Area area)
        {
            _parts.Clear();
            for (int i = 0; i < ground.Count; i++)
            {
                TerritoryShape s = ground[i];
                if (s.IsEmpty) continue;
                // The map's y is the world's z, seen from above. The shape turns clockwise seen
                // from above and the part counter-clockwise, hence the sign.
                _parts.Add(new UnionOutlineGeometry.Part(s.Kind == TerritoryShapeKind.Circle,
                    s.CenterX, s.CenterZ, s.HalfX, s.HalfZ, -s.Yaw));
            }
            float pixel = map.m_pixelSize;
            UnionOutlineGeometry.Build(_parts, RimPixels * pixel, FeatherPixels * pixel, _xs, _ys, _solid, _fill, _tris);
            // Too many parts or too many vertices leave the mesh empty: the name still shows.
            if (_tris.Count == 0)
            {
                Plugin.Debug($"'{t.DisplayName}' has no outline on the map; its name still shows.");
                return;
            }
            if (UnionOutlineGeometry.LastScale < 1f)
                Plugin.Debug($"'{t.DisplayName}' is outlined on the map at {UnionOutlineGeometry.LastScale:0.###} of its detail.");

            Color32 c = t.Color;
            int n = _xs.Count;
            area.Points = new Vector2[n];
            area.Colors = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                area.Points[i] = ToMap(map, new Vector3(_xs[i], 0f, _ys[i]));
                // Solid counts for the line, fill for the tint; the feather's outer edge has
                // neither and fades to nothing.
                float alpha = Mathf.Clamp01(_solid[i] * LineAlpha + _fill[i] * TintAlpha);
                area.Colors[i] = new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(alpha * 255f));
            }
            area.Triangles = _tris.ToArray();
        }

        /// <summary>A world point in map pixels from the map's lower-left corner.</summary>
        internal static Vector2 ToMap(Minimap map, Vector3 p)
        {
            // Pixel (x, y) is the one explored for the ground round ((x - size/2)·pixelSize,
            // (y - size/2)·pixelSize), so a point's place in pixels is that, half a pixel on.
            int half = map.m_textureSize / 2;
            return new Vector2(p.x / map.m_pixelSize + half + 0.5f, p.z / map.m_pixelSize + half + 0.5f);
        }

        /// <summary>The top of the first part, in the ground's order, whose top is on the merged
        /// outline: the territory's own shape unless another part has grown over its top. The name
        /// stands there, over the line, and not over the base at the middle.</summary>
        private static Vector3 Top(TerritoryGround ground)
        {
            for (int i = 0; i < ground.Count; i++)
            {
                if (ground[i].IsEmpty) continue;
                Vector3 top = TopOf(ground[i]);
                // A part's top that another part covers has no line to stand over.
                if (ground.OnOuterEdge(i, top)) return top;
            }
            // Parts whose tops all lie on each other's edges: the first part's top serves.
            return TopOf(ground[0]);
        }

        private static Vector3 TopOf(TerritoryShape s)
        {
            if (s.Kind == TerritoryShapeKind.Circle) return new Vector3(s.CenterX, 0f, s.CenterZ + s.HalfX);
            int at = 0;
            for (int k = 1; k < 4; k++) if (s.Corner(k).z > s.Corner(at).z) at = k;
            Vector3 top = s.Corner(at);
            // A box square to north has a flat top, whose middle, not a corner, carries the name.
            Vector3 next = s.Corner((at + 1) & 3), before = s.Corner((at + 3) & 3);
            if (top.z - next.z < 0.01f) return (top + next) * 0.5f;
            if (top.z - before.z < 0.01f) return (top + before) * 0.5f;
            return top;
        }

        /// <summary>The middle of the ground's bounds when the ground covers it, else the middle of
        /// its first part.</summary>
        private static Vector3 Middle(TerritoryGround ground)
        {
            ground.Bounds(out float minX, out float minZ, out float maxX, out float maxZ);
            var middle = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
            return ground.Contains(middle) ? middle : ground[0].Center;
        }

        /// <summary>
        /// One map's drawing: the explored gate over the map's image, and under it, clipped to the
        /// image, the outlines in a layer scaled to map pixels and the names above them.
        /// </summary>
        private sealed class MapView
        {
            private readonly string _name;
            private readonly float _nameSize;
            private RawImage _image;
            private ExploredGate _gate;
            private RectTransform _shapes;
            private RectTransform _names;
            private readonly Dictionary<int, Drawn> _drawn = new Dictionary<int, Drawn>();
            private readonly List<int> _gone = new List<int>();

            private sealed class Drawn
            {
                public Area Area;
                public MapAreaMesh Mesh;
                public TextMeshProUGUI Name;
            }

            internal MapView(string name, float nameSize)
            {
                _name = name;
                _nameSize = nameSize;
            }

            internal void Draw(Minimap map, RawImage image, bool rebuilt, Texture2D mask, Territory labelled)
            {
                if (image == null) { Clear(); return; }
                // The game may rebuild its map, taking our objects with it.
                bool fresh = image != _image || _gate == null || _gate.Rect == null;
                if (fresh)
                {
                    Clear();
                    Build(image);
                }
                if (fresh || rebuilt) Show(map);
                Place(map, mask, labelled);
            }

            internal void Clear()
            {
                if (_gate != null && _gate.Rect != null) Object.Destroy(_gate.Rect.gameObject);
                _gate = null;
                _image = null;
                _shapes = null;
                _names = null;
                _drawn.Clear();
            }

            private void Build(RawImage image)
            {
                _image = image;
                _gate = ExploredGate.Build(image.rectTransform);
                // Without the mask's texture nothing else keeps the drawing within the map's
                // image, and the large map's outlines would spill over the screen around it.
                RectTransform clip = Child("TS_MapAreas_" + _name, _gate.Rect, typeof(RectMask2D));
                clip.anchorMin = Vector2.zero;
                clip.anchorMax = Vector2.one;
                clip.offsetMin = Vector2.zero;
                clip.offsetMax = Vector2.zero;
                // Placed and scaled each frame so that one of its units is one map pixel and its
                // corner the map's lower-left corner; the geometry never changes as the map pans.
                _shapes = Child("TS_MapAreaShapes", clip);
                _shapes.anchorMin = Vector2.zero;
                _shapes.anchorMax = Vector2.zero;
                _shapes.pivot = Vector2.zero;
                // Names come after the shapes, so they are drawn over every outline.
                _names = Child("TS_MapAreaNames", clip);
                _names.anchorMin = Vector2.zero;
                _names.anchorMax = Vector2.one;
                _names.offsetMin = Vector2.zero;
                _names.offsetMax = Vector2.zero;
            }

            private static RectTransform Child(string name, RectTransform parent, params System.Type[] components)
            {
                var types = new System.Type[components.Length + 1];
                types[0] = typeof(RectTransform);
                components.CopyTo(types, 1);
                var go = new GameObject(name, types);
                go.layer = parent.gameObject.layer;
                var rect = (RectTransform)go.transform;
                rect.SetParent(parent, false);
                return rect;
            }

            /// <summary>Every area's mesh and name, reusing what is already there by territory.</summary>
            private void Show(Minimap map)
            {
                _shapes.sizeDelta = new Vector2(map.m_textureSize, map.m_textureSize);
                TMP_Text label = map.m_biomeNameSmall;
                var keep = new HashSet<int>();
                foreach (Area area in _areas)
                {
                    keep.Add(area.Id);
                    if (!_drawn.TryGetValue(area.Id, out Drawn d)) _drawn[area.Id] = d = new Drawn();
                    d.Area = area;

                    if (area.Triangles != null)
                    {
                        if (d.Mesh == null)
                        {
                            RectTransform rect = Child("TS_MapArea_" + area.Id, _shapes, typeof(MapAreaMesh));
                            rect.anchorMin = Vector2.zero;
                            rect.anchorMax = Vector2.zero;
                            rect.pivot = Vector2.zero;
                            rect.sizeDelta = _shapes.sizeDelta;
                            d.Mesh = rect.GetComponent<MapAreaMesh>();
                            // The drawing must not catch clicks meant for the map and its pins.
                            d.Mesh.raycastTarget = false;
                        }
                        d.Mesh.Show(area);
                    }
                    else if (d.Mesh != null)
                    {
                        Object.Destroy(d.Mesh.gameObject);
                        d.Mesh = null;
                    }

                    if (d.Name == null)
                    {
                        RectTransform rect = Child("TS_MapName_" + area.Id, _names, typeof(TextMeshProUGUI));
                        d.Name = rect.GetComponent<TextMeshProUGUI>();
                        d.Name.raycastTarget = false;
                        d.Name.alignment = TextAlignmentOptions.Center;
                        // The game's own map font, which a plain new text would not have.
                        if (label != null && label.font != null) d.Name.font = label.font;
                    }
                    d.Name.fontSize = _nameSize;
                    d.Name.text = area.Name;
                    d.Name.color = area.NameColor;
                    d.Name.rectTransform.sizeDelta = d.Name.GetPreferredValues(area.Name);
                    d.Name.rectTransform.pivot = area.NameAbove ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 0.5f);
                }

                // A later child is drawn over an earlier one, and _areas runs most specific first:
                // laid out from the end, a territory is drawn over those that hold it.
                for (int i = _areas.Count - 1; i >= 0; i--)
                {
                    MapAreaMesh mesh = _drawn[_areas[i].Id].Mesh;
                    if (mesh != null) mesh.rectTransform.SetAsLastSibling();
                }

                // Ids are collected first and removed afterwards, because removing from a
                // dictionary while enumerating it throws.
                _gone.Clear();
                foreach (KeyValuePair<int, Drawn> kv in _drawn) if (!keep.Contains(kv.Key)) _gone.Add(kv.Key);
                foreach (int id in _gone)
                {
                    Drawn d = _drawn[id];
                    if (d.Mesh != null) Object.Destroy(d.Mesh.gameObject);
                    if (d.Name != null) Object.Destroy(d.Name.gameObject);
                    _drawn.Remove(id);
                }
            }

            /// <summary>Lines the drawing up with the part of the map the image shows this frame.</summary>
            private void Place(Minimap map, Texture2D mask, Territory labelled)
            {
                Rect uv = _image.uvRect;
                // The mask's pixels are the map's, so it is shown through the same window.
                _gate.Set(mask, uv);
                // A window onto nothing shows nothing to line up with.
                if (!(uv.width > 0f) || !(uv.height > 0f)) return;
                Rect area = _gate.Rect.rect;
                int size = map.m_textureSize;
                _shapes.localScale = new Vector3(area.width / (uv.width * size), area.height / (uv.height * size), 1f);
                _shapes.anchoredPosition = new Vector2(-uv.x / uv.width * area.width, -uv.y / uv.height * area.height);

                foreach (Drawn d in _drawn.Values)
                {
                    if (d.Name == null) continue;
                    // Where the name's point falls in the window, 0 to 1 across the image.
                    float x = (d.Area.NameAt.x / size - uv.x) / uv.width;
                    float y = (d.Area.NameAt.y / size - uv.y) / uv.height;
                    bool on = x >= 0f && x <= 1f && y >= 0f && y <= 1f && (labelled == null || labelled.Id != d.Area.Id);
                    if (d.Name.gameObject.activeSelf != on) d.Name.gameObject.SetActive(on);
                    if (!on) continue;
                    RectTransform rect = d.Name.rectTransform;
                    rect.anchorMin = rect.anchorMax = new Vector2(x, y);
                    rect.anchoredPosition = Vector2.zero;
                }
            }
        }
    }

    /// <summary>
    /// One territory's outline and tint on one map, from the geometry MapAreas built. Its units are
    /// map pixels; the layer above it scales them to the map's window.
    /// </summary>
    internal sealed class MapAreaMesh : MaskableGraphic
    {
        private MapAreas.Area _area;

        internal void Show(MapAreas.Area area)
        {
            // Both maps share one Area per build, so an unchanged one needs no new mesh.
            if (ReferenceEquals(area, _area)) return;
            _area = area;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_area == null || _area.Points == null) return;
            UIVertex v = UIVertex.simpleVert;
            for (int i = 0; i < _area.Points.Length; i++)
            {
                v.position = _area.Points[i];
                v.color = _area.Colors[i];
                vh.AddVert(v);
            }
            int[] tris = _area.Triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3) vh.AddTriangle(tris[i], tris[i + 1], tris[i + 2]);
        }
    }
}
