using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    internal enum BorderMode { Off, PanelOnly, PanelOrBuilding, Always }

    /// <summary>
    /// Draws the zone border where the local player is -- the very outline a
    /// Ward uses (the game's ground projector), recoloured per territory.
    /// Client-only; the server neither knows nor cares.
    /// </summary>
    internal static class Borders
    {
        /// <summary>
        /// Keyed by territory id. A value can read as null once its GameObject is destroyed, so
        /// lookups below check for null as well as for a missing key.
        /// </summary>
        private static readonly Dictionary<int, BorderOutline> _outlines = new Dictionary<int, BorderOutline>();
        /// <summary>
        /// Holds each territory whose size was already logged, so the message appears once per
        /// territory rather than on every check.
        /// </summary>
        private static readonly HashSet<int> _toldTooLong = new HashSet<int>();
        private static GameObject _segmentPrefab;
        private static LayerMask _mask;
        /// <summary>
        /// Set after the first full search, even a failed one, so a missing prefab is not searched
        /// for again on every tick.
        /// </summary>
        private static bool _harvested;
        private static float _selectTimer;
        /// <summary>
        /// HideAll sets this back to -1, so the next tick that finds outlines wanted does not skip
        /// on an old revision match, unless the revision itself is -1.
        /// </summary>
        private static int _selectedRevision = -1;

        private const float MaxDrawnEdge = 100000f;

        internal static void Tick()
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.InInterior() || !Wanted(local) || !TerritoryIndex.Any) { HideAll(); return; }
            if (!Harvest()) return; // nothing to draw the border with -- colours and minimap still work

            // Territories are rechecked twice a second, or at once when they change.
            _selectTimer -= Time.deltaTime;
            // Skips only while the timer is still running and the revision is unchanged; a
            // revision change reselects at once.
            if (_selectTimer > 0f && _selectedRevision == TerritoryIndex.LocalRevision) return;
            _selectTimer = 0.5f;
            _selectedRevision = TerritoryIndex.LocalRevision;

            Vector3 pos = local.transform.position;
            float range = TSConfig.BorderRange.Value;
            HashSet<int> wanted = new HashSet<int>();
            bool adminEditing = TerritoryPanel.IsOpen && TerritoryClient.IsAdmin;
            foreach (Territory t in TerritoryIndex.All)
            {
                if (!(adminEditing || t.Has(TerritoryFlags.ShowBorder))) continue;
                TerritoryGround g = t.Ground;
                if (TooLong(g)) { NoteTooLong(t); continue; } // labelled, just without an outline
                // From inside, the outline is drawn only when the range circle crosses the edge.
                // With range 30 and the player 10 m inside, it is drawn; 40 m inside, it is not.
                // From outside, it is drawn within range of the edge.
                if (g.Contains(pos) ? !NearEdge(g, pos, range) : g.DistanceOutside(pos) > range) continue;
                wanted.Add(t.Id);
                // The null test catches an outline whose GameObject has been destroyed since it
                // was stored.
                if (!_outlines.TryGetValue(t.Id, out BorderOutline outline) || outline == null)
                {
                    GameObject host = new GameObject("TS_Border_" + t.Id);
                    Object.DontDestroyOnLoad(host);
                    outline = host.AddComponent<BorderOutline>();
                    outline.Init(_segmentPrefab, _mask);
                    _outlines[t.Id] = outline;
                }
                outline.Show(g);
            }

            // Gone, or walked out of range.
            List<int> gone = new List<int>();
            // Ids are collected first and removed afterwards, because removing from a dictionary
            // while enumerating it throws.
            foreach (KeyValuePair<int, BorderOutline> kv in _outlines)
                if (!wanted.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (int id in gone)
            {
                if (_outlines[id] != null) Object.Destroy(_outlines[id].gameObject);
                _outlines.Remove(id);
            }
        }

        /// <summary>A territory whose edges add up past the limit gets no
        /// outline; its label stays.</summary>
        private static bool TooLong(TerritoryGround ground)
        {
            float edges = 0f;
            // Perimeters of all parts are summed. Parts of 60 km and 50 km give 110 km, over the
            // 100 km limit.
            for (int i = 0; i < ground.Count; i++) edges += ground[i].Perimeter;
            return edges > MaxDrawnEdge;
        }

        private static void NoteTooLong(Territory t)
        {
            if (!_toldTooLong.Add(t.Id)) return;
            Plugin.Log.LogInfo($"'{t.DisplayName}' is too big to draw a border for (an edge over {MaxDrawnEdge / 1000f:0} km); its name still shows on the map.");
        }

        /// <summary>A player inside the ground is near its edge when a circle
        /// of the range around them is not wholly inside.</summary>
        private static bool NearEdge(TerritoryGround ground, Vector3 p, float range)
        {
            return !ground.ContainsCircle(p, range);
        }

        private static bool Wanted(Player player)
        {
            switch (TSConfig.Borders.Value)
            {
                case BorderMode.Off: return false;
                case BorderMode.PanelOnly: return TerritoryPanel.IsOpen;
                case BorderMode.PanelOrBuilding: return TerritoryPanel.IsOpen || player.InPlaceMode();
                // Any other mode value counts as always wanted.
                default: return true;
            }
        }

        private static void HideAll()
        {
            if (_outlines.Count == 0) return;
            foreach (BorderOutline o in _outlines.Values) if (o != null) Object.Destroy(o.gameObject);
            _outlines.Clear();
            _selectedRevision = -1;
        }

        /// <summary>Vanilla's own ground projector, off the crafting stations
        /// that ship it.  No asset of ours in the pack.  Missing it just means
        /// no borders; nothing else is affected.</summary>
        private static bool Harvest()
        {
            if (_harvested) return _segmentPrefab != null;
            // Returns before _harvested is set, so the search is retried on a later tick once the
            // scene exists.
            if (ZNetScene.instance == null) return false;
            try
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    CraftingStation station = prefab.GetComponent<CraftingStation>();
                    GameObject marker = station != null ? station.m_areaMarker : null;
                    CircleProjector projector = marker != null ? marker.GetComponent<CircleProjector>() : null;
                    if (projector == null || projector.m_prefab == null) continue;
                    _segmentPrefab = projector.m_prefab;
                    _mask = projector.m_mask;
                    Plugin.Debug("border segments taken from '" + prefab.name + "'");
                    // The first station carrying a usable projector wins.
                    break;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not find a vanilla ground-outline to copy (borders will not be drawn): " + ex.Message);
            }
            // Set even after an exception, so the search is not retried.
            _harvested = true;
            if (_segmentPrefab == null)
                Plugin.Log.LogWarning("No vanilla ground-outline found - territory borders will not be drawn. Everything else works.");
            return _segmentPrefab != null;
        }
    }
}
