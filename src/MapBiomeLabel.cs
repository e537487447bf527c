using System;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

namespace TerroritySmellatory
{
    // THE TERRITORY'S NAME ON THE MINIMAP.
    //
    // The small map's place name is `m_biomeNameSmall`, which the game writes from
    // `Minimap.UpdateBiome()` for the biome it keeps in `m_biome`. While the player is in a
    // territory that is shown on the map, the label is written over after every pass with the
    // territory's coloured name, and `m_biome` is steered so that the game writes its own text
    // again when the territory changes or when this lets go of the label.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateBiome))]
    internal static class MinimapUpdateBiomePatch
    {
        /// <summary>
        /// Another prefix may still skip the original after ours, so AfterUpdate is told whether it
        /// ran.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Minimap __instance, Player player, bool __runOriginal)
        {
            try { MapBiomeLabel.BeforeUpdate(__instance, player, __runOriginal); }
            catch (Exception ex) { Report(ex); }
        }
        [HarmonyPriority(Priority.High)]
        static void Postfix(Minimap __instance, bool __runOriginal)
        {
            try { MapBiomeLabel.AfterUpdate(__instance, __runOriginal); }
            catch (Exception ex) { Report(ex); }
        }
        static void Report(Exception ex)
        {
            // The first error always logs, since the last one is set far in the past.
            if (Time.realtimeSinceStartup - _lastError < 30f) return;
            _lastError = Time.realtimeSinceStartup;
            Plugin.Log.LogError($"Territory name on the minimap failed (cosmetic only, repeats suppressed for 30 s): {ex}");
        }
        static float _lastError = -1000f;
    }

    internal static class MapBiomeLabel
    {
        static Minimap   _owner;        // the instance already pulsed or held; a new one starts fresh
        static Territory _want;         // what to show this frame, or null
        static bool      _holding;      // the field holds an answer of ours
        static int       _pulsedFor;    // territory id already pulsed for while here - once each
        static bool      _pulseAsked;   // this pass nulled `m_biome` to make the game rewrite its label
        static int       _pulsedBefore; // what a skipped original pass puts back
        static Territory _textFor;
        static int       _textRevision;
        static string    _text;

        // The territory the map is showing, or null.
        internal static Territory Showing { get { return _want; } }

        internal static void BeforeUpdate(Minimap map, Player player, bool originalRuns)
        {
            // A new minimap carries none of our changes, so all state starts over.
            if (map != _owner) { _owner = map; _holding = false; _pulsedFor = 0; _textFor = null; _text = null; }
            // Cleared every pass, so Showing is null whenever nothing is wanted.
            _want       = null;
            _pulseAsked = false;

            var now = Wanted();
            if (now == null)
            {
                if (!_holding) return;          // we never touched it; the game's next pass writes its own
                // Forget the biome so the game writes its own name again.
                map.m_biome = null;
                _holding = false; _pulsedFor = 0;
                return;
            }

            _want    = now;
            _holding = true;

            // Once for each territory, null `m_biome` so the original pass treats the biome as
            // new and rewrites its label before ours goes over it.
            if (now.Id != _pulsedFor && originalRuns && map.m_mode == Minimap.MapMode.Small)
            {
                map.m_biome = null;
                // This is kept so a pass the original skips can be undone afterwards.
                _pulsedBefore = _pulsedFor;
                _pulseAsked   = true;
                _pulsedFor    = now.Id;
                return;
            }

            // Otherwise keep `m_biome` at the current biome so the original leaves the label be.
            if (player != null) map.m_biome = player.GetCurrentBiomeData();
        }

        internal static void AfterUpdate(Minimap map, bool originalRan)
        {
            // The pulse never reached the game, so the territory is pulsed again next pass.
            if (_pulseAsked && !originalRan) _pulsedFor = _pulsedBefore;
            _pulseAsked = false;

            var t = _want;
            if (t == null || map != _owner || map.m_mode != Minimap.MapMode.Small) return;
            var label = map.m_biomeNameSmall;
            if (label == null) return;

            var text = TextFor(t, label);
            // The text is written only when it differs, so a line of the game's own after a
            // newline is kept.
            if (!Shows(label.text, text)) label.text = text;
        }

        // Whether the label already shows the text, alone or followed by a line of its own.
        static bool Shows(string now, string text)
        {
            // For example, with text "X": "X\nY" counts as shown, but "XY" does not.
            return now != null && now.StartsWith(text, StringComparison.Ordinal) && (now.Length == text.Length || now[text.Length] == '\n');
        }

        // Leaving the world, and disabling the patch: there is nothing to put back but the
        // field, and only if it is still ours.
        internal static void Release()
        {
            if (!_holding) return;
            _holding = false; _pulsedFor = 0;
            var map = Minimap.instance;
            if (map != null) map.m_biome = null;
        }

        // The territory to show, or null when the option is off or the current one is not shown on the map.
        static Territory Wanted()
        {
            if (!TSConfig.MinimapName.Value) return null;
            var t = Presence.Current;
            if (t == null || !t.Has(TerritoryFlags.ShowOnMap)) return null;
            return t;
        }

        // A territory's colour halfway towards white, so its name reads on the map.
        internal static Color32 Readable(Color32 color)
        {
            var c = (Color)color;
            // For example, a colour of (0.2, 0.4, 0.8) becomes (0.6, 0.7, 0.9).
            return (Color32)new Color(Mathf.Lerp(c.r, 1f, 0.5f), Mathf.Lerp(c.g, 1f, 0.5f), Mathf.Lerp(c.b, 1f, 0.5f));
        }

        static string TextFor(Territory t, TMP_Text label)
        {
            // The text is rebuilt only when the territory object or its revision changes.
            if (!object.ReferenceEquals(t, _textFor) || t.Revision != _textRevision || _text == null)
            {
                _textFor = t; _textRevision = t.Revision;

                var bright = Readable(t.Color);

                // Fitted to the label's width through TMP's own measure.
                string fitted = NameFit.Fit(t.DisplayName, label.rectTransform.rect.width,
                                                   piece => label.GetPreferredValues(piece).x);
                // `nobr` keeps the fitted name on one line.
                _text = "<color=" + Territory.ColorToHex(bright) + "><nobr>" + fitted + "</nobr></color>";
            }
            return _text;
        }
    }
}
