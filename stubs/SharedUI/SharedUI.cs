// Stand-in for the shared UI library other mods use (namespace SharedUI): the gilt-framed theme
// (its styles, palette, scale and drawing helpers) and the text-focus registry. Drawing goes to
// the IMGUI stand-in, which records it: a window by its title, a dot, fill or outline by colour.
using System;
using UnityEngine;

namespace SharedUI
{
    public static class GiltFrameTheme
    {
        public sealed class Palette
        {
            public readonly Color Bright, Muted, Text, Face, Lit;
            public Palette(Color bright, Color muted, Color text, Color face, Color lit)
            {
                Bright = bright; Muted = muted; Text = text; Face = face; Lit = lit;
            }
        }

        public static readonly Palette Gold = new Palette(
            new Color(1f, 0.85f, 0.45f, 1f), new Color(0.55f, 0.52f, 0.46f, 1f), new Color(0.92f, 0.88f, 0.78f, 1f),
            new Color(0.16f, 0.13f, 0.10f, 0.95f), new Color(0.36f, 0.28f, 0.14f, 0.95f));

        private static Palette s_palette;
        private static float s_scale = 1f;

        public static GUIStyle Footer { get; private set; }
        public static GUIStyle SubTitle { get; private set; }
        public static GUIStyle Button { get; private set; }
        public static GUIStyle Primary { get; private set; }
        public static GUIStyle Field { get; private set; }
        public static GUIStyle Value { get; private set; }
        public static GUIStyle Key { get; private set; }
        public static GUIStyle Header { get; private set; }
        public static GUIStyle Note { get; private set; }
        public static GUIStyle Row { get; private set; }
        public static Color GoldBright => (s_palette ?? Gold).Bright;
        public static Color Muted => (s_palette ?? Gold).Muted;

        // Builds the styles for a palette and scale; the same instances are handed out until a
        // different palette or scale (or a lost background texture) makes it build new ones.
        public static void EnsureBuilt(Palette palette, float scale)
        {
            palette = palette ?? Gold;
            scale = scale > 0f ? scale : 1f;
            if (Button != null && palette == s_palette && scale == s_scale && Button.active.background != null) return;
            s_palette = palette; s_scale = scale;
            Texture2D face = Fill(palette.Face), lit = Fill(palette.Lit);
            GUIStyle Make(int size, Color text, int padX, int padY, TextAnchor align, bool wrap = false)
            {
                var st = new GUIStyle
                {
                    fontSize = Mathf.RoundToInt(size * scale), alignment = align, wordWrap = wrap,
                    padding = new RectOffset(Px(padX), Px(padX), Px(padY), Px(padY)),
                    margin = new RectOffset(Px(2), Px(2), Px(2), Px(2)),
                };
                st.normal.textColor = text; st.hover.textColor = palette.Bright;
                st.active.textColor = palette.Bright; st.focused.textColor = palette.Bright;
                return st;
            }
            Button = Make(14, palette.Text, 8, 4, TextAnchor.MiddleCenter);
            Button.border = new RectOffset(Px(4), Px(4), Px(4), Px(4));
            Button.normal.background = face; Button.hover.background = lit; Button.active.background = lit;
            Primary = new GUIStyle(Button) { fontSize = Mathf.RoundToInt(15 * scale) };
            Primary.normal.textColor = palette.Bright;
            Field = Make(14, palette.Text, 6, 4, TextAnchor.MiddleLeft);
            Field.normal.background = face; Field.focused.background = lit;
            Value = Make(14, palette.Text, 2, 2, TextAnchor.MiddleLeft);
            Key = Make(14, palette.Muted, 2, 2, TextAnchor.MiddleLeft);
            Header = Make(16, palette.Bright, 2, 2, TextAnchor.MiddleLeft);
            Note = Make(12, palette.Muted, 2, 1, TextAnchor.UpperLeft, true);
            Footer = Make(12, palette.Muted, 2, 1, TextAnchor.MiddleCenter);
            SubTitle = Make(17, palette.Bright, 2, 4, TextAnchor.LowerLeft);
            Row = Make(14, palette.Text, 0, 0, TextAnchor.MiddleLeft);
            Row.border = new RectOffset(Px(3), Px(3), Px(3), Px(3));
            Row.active.background = lit;
        }

        private static int Px(float v) => Mathf.RoundToInt(v * s_scale);

        private static Texture2D Fill(Color c)
        {
            var t = new Texture2D(4, 4) { name = "GiltFrameTheme fill" };
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = Rgba(c);
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        public static float S(float pixels) => pixels * s_scale;

        public static void DrawWindow(Rect rect, string title) => GUIStandIn.Record("window", title, rect);

        // The window's inside, below the title bar and above the footer line.
        public static Rect Body(Rect window) =>
            new Rect(window.x + S(18f), window.y + S(44f), window.width - S(36f), window.height - S(44f) - S(40f));

        public static Rect FooterLine(Rect window) =>
            new Rect(window.x + S(18f), window.y + window.height - S(32f), window.width - S(36f), S(22f));

        public static void DrawDot(Rect rect, Color32 color) => GUIStandIn.Record("dot", Hex(color), rect);
        public static void DrawFill(Rect rect, Color32 color) => GUIStandIn.Record("fill", Hex(color), rect);
        public static void DrawOutline(Rect rect, Color color, float thickness) => GUIStandIn.Record("outline", Hex(Rgba(color)), rect);

        private static Color32 Rgba(Color c) =>
            new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        private static byte Byte(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
        private static string Hex(Color32 c) => "#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
    }

    // Which UIs hold the keyboard for typing, so that other mods leave the keys alone.
    public static class UIFocus
    {
        public static void SetHasTextFocus(string id, bool hasFocus) { }
    }
}
