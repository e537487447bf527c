// The example's verbs for the maps: what the plug-in drew under the large map's and the minimap's images
// (each territory's outline mesh and name, the explored mask over them) and the minimap's place name.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        // How many map pixels either side of the player :map prints of the explored mask.
        const int MaskReach = 12;

        /// <summary>
        /// Up to three decimals in the invariant culture: 0.12345 prints "0.123" and 2 prints "2".
        /// </summary>
        static string P(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// On a dedicated server there is no map; the InvalidOperationException makes Line print
        /// the message without usage text.
        /// </summary>
        static Minimap TheMap()
        {
            Minimap map = Minimap.instance;
            if (map == null) throw new InvalidOperationException("There is no map here (a dedicated server).");
            return map;
        }

        [Verb("map", ":map - what is drawn on the minimap and the large map, and the explored mask around you")]
        static void MapVerb(string[] args)
        {
            Minimap map = TheMap();
            // The header gives the map texture's size in pixels, the metres per pixel and which of
            // the two maps is showing; then each image is described and the explored mask printed
            // around the player.
            Out("map: " + map.m_textureSize + "x" + map.m_textureSize + " pixels of " + P(map.m_pixelSize) + " m, showing the "
                + (map.m_mode == Minimap.MapMode.Large ? "large map" : "minimap"));
            DescribeMap("minimap", map, map.m_mapImageSmall);
            DescribeMap("large map", map, map.m_mapImageLarge);
            DescribeMask(map);
        }

        static void DescribeMap(string which, Minimap map, RawImage image)
        {
            // uvRect is the part of the map texture the image shows, in 0..1 of the texture.
            Rect uv = image.uvRect;
            Transform gate = image.transform.Find("TS_ExploredGate");
            RawImage mask = gate != null ? gate.GetComponent<RawImage>() : null;
            Out(which + ": window from (" + P(uv.x) + ", " + P(uv.y) + "), " + P(uv.width) + " x " + P(uv.height) + " of the map; "
                + (mask == null ? "nothing drawn" : mask.enabled ? "under the explored mask '" + mask.texture.name + "'" : "not masked"));
            // Without the explored gate nothing of the plug-in hangs under this image, so the list
            // of names is skipped.
            if (gate == null) return;

            // Listed in the order they are drawn: each outline over those before it, a name alone last.
            Graphic[] graphics = image.GetComponentsInChildren<Graphic>(true);
            // Names and outlines are paired by their suffix: TS_MapName_7 goes with TS_MapArea_7.
            Graphic OutlineOf(TextMeshProUGUI n) => graphics.FirstOrDefault(g => g.name == "TS_MapArea_" + n.name.Substring("TS_MapName_".Length));
            foreach (TextMeshProUGUI name in image.GetComponentsInChildren<TextMeshProUGUI>(true)
                .OrderBy(n => OutlineOf(n) is Graphic g ? Array.IndexOf(graphics, g) : int.MaxValue))
            {
                string id = name.name.Substring("TS_MapName_".Length);
                RectTransform at = name.rectTransform;
                string place = name.gameObject.activeSelf
                    ? "shown at (" + P(at.anchorMin.x) + ", " + P(at.anchorMin.y) + ") of the window" + (at.pivot.y == 0f ? ", over its outline" : ", centred")
                    : "not shown";
                Graphic outline = OutlineOf(name);
                string drawn = "no outline (name only)";
                if (outline != null)
                {
                    Mesh mesh = outline.StandInMesh();
                    // Vertices whose colour alpha is at least 200 are counted as the line's; the
                    // triangle count is the index array's length divided by three.
                    int line = mesh.colors32.Count(c => c.a >= 200);
                    drawn = "one outline of " + mesh.vertexCount + " vertices (" + line + " on the line) and " + mesh.triangles.Length / 3 + " triangles";
                }
                Color32 c = name.color;
                // The name's colour prints as a hex RGB string such as #FF8000, alpha left out.
                Out("  #" + id + " '" + name.text + "' in " + string.Format("#{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b) + ": " + drawn + "; name " + place);
            }
        }

        // The mask's pixels around the player: # explored, . not, @ where the player stands.
        static void DescribeMask(Minimap map)
        {
            // The mask is looked up under the minimap image only; a missing gate, a texture that
            // is not a Texture2D or a disabled image all print "not in use".
            Transform gate = map.m_mapImageSmall.transform.Find("TS_ExploredGate");
            var mask = gate != null ? gate.GetComponent<RawImage>().texture as Texture2D : null;
            if (mask == null || !gate.GetComponent<RawImage>().enabled) { Out("explored mask: not in use"); return; }
            Player me = Me();
            // The player's map pixel is the centre of the printed grid.
            map.WorldToPixel(me.transform.position, out int px, out int py);
            int total = 0;
            // Counts the non-zero bytes of the raw texture data against the data's length.
            byte[] cells = mask.GetRawTextureData();
            foreach (byte b in cells) if (b > 0) total++;
            Out("explored mask: " + total + " of " + cells.Length + " pixels explored; around you (pixel " + px + ", " + py
                + "), north up, # explored . unexplored @ you:");
            // Rows run from py + MaskReach down to py - MaskReach, so north is at the top: a 25 by
            // 25 grid around the player, whose cell prints @ instead of the mask.
            for (int y = py + MaskReach; y >= py - MaskReach; y--)
            {
                var row = new StringBuilder("  ");
                for (int x = px - MaskReach; x <= px + MaskReach; x++)
                    row.Append(x == px && y == py ? '@' : mask.GetPixel(x, y).a > 0.5f ? '#' : '.');
                Out(row.ToString());
            }
        }

        [Verb("minimap", ":minimap - the minimap's place name")]
        static void MinimapVerb(string[] args)
        {
            Minimap map = TheMap();
            Player me = Me();
            BiomeData biome = me.GetCurrentBiomeData();
            // Prints the minimap's label beside the biome the player stands in, so the two can be
            // compared; a missing label prints as empty quotes.
            Out("minimap label: \"" + (map.m_biomeNameSmall != null ? map.m_biomeNameSmall.text : "") + "\" (biome here: "
                + (biome != null ? biome.m_name : "none") + ", at (" + F(me.transform.position.x) + ", " + F(me.transform.position.z) + "))");
        }
    }
}
