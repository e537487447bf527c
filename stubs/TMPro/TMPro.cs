// Stand-in for TextMesh Pro's text components (TMPro): TMP_Text and TextMeshProUGUI, with the font
// asset and alignment they carry. They hold their text and measure it plainly: a visible character is
// half a font size wide (rich-text tags take no room), a line 1.2 font sizes high.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>");

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = Tags.Replace(text ?? "", "").Split('\n');
            int longest = 0;
            foreach (string line in lines) if (line.Length > longest) longest = line.Length;
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
}
