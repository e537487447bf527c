// Stand-in for Unity's colour value types (Color, Color32, ColorUtility): the conversions and the HTML colour
// parsing are real and follow Unity's rules, only the members this plug-in and the other stand-ins call.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>, IFormattable
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);

        /// <summary>
        /// Components are compared with ==, so a colour holding a NaN component is never equal to
        /// itself in this stub, while Unity's Color.Equals compares with float.Equals and counts
        /// two NaN components as equal.
        /// </summary>
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);

        public override string ToString() => ToString(null, null);
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F3";
            if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture.NumberFormat;
            return "RGBA(" + r.ToString(format, formatProvider) + ", " + g.ToString(format, formatProvider) + ", "
                 + b.ToString(format, formatProvider) + ", " + a.ToString(format, formatProvider) + ")";
        }
    }

    public struct Color32 : IFormattable
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        private static byte ToByte(float f) => (byte)Mathf.Round(Mathf.Clamp01(f) * 255f);

        public override string ToString() => ToString(null, null);
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture.NumberFormat;
            return "RGBA(" + r.ToString(format, formatProvider) + ", " + g.ToString(format, formatProvider) + ", "
                 + b.ToString(format, formatProvider) + ", " + a.ToString(format, formatProvider) + ")";
        }
    }

    public static class ColorUtility
    {
        // Accepts "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" (the alpha defaults to opaque) and, without the '#',
        // Unity's colour names. Anything else fails and leaves opaque black.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return TryNamed(htmlString, out color);

            string hex = htmlString.Substring(1);
            for (int i = 0; i < hex.Length; i++)
                if (!Uri.IsHexDigit(hex[i])) return false;
            byte[] c = new byte[] { 0, 0, 0, 255 };
            switch (hex.Length)
            {
                case 3:
                case 4:
                    for (int i = 0; i < hex.Length; i++) { int v = HexValue(hex[i]); c[i] = (byte)(v * 17); }
                    break;
                case 6:
                case 8:
                    for (int i = 0; i < hex.Length / 2; i++) c[i] = (byte)(HexValue(hex[2 * i]) * 16 + HexValue(hex[2 * i + 1]));
                    break;
                default:
                    return false;
            }
            color = new Color32(c[0], c[1], c[2], c[3]);
            return true;
        }

        private static int HexValue(char ch)
        {
            if (ch >= '0' && ch <= '9') return ch - '0';
            if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
            return ch - 'A' + 10;
        }

        private static bool TryNamed(string name, out Color color)
        {
            string hex;
            switch (name.ToLowerInvariant())
            {
                case "red": hex = "#FF0000"; break;
                case "cyan": case "aqua": hex = "#00FFFF"; break;
                case "blue": hex = "#0000FF"; break;
                case "darkblue": hex = "#0000A0"; break;
                case "lightblue": hex = "#ADD8E6"; break;
                case "purple": hex = "#800080"; break;
                case "yellow": hex = "#FFFF00"; break;
                case "lime": hex = "#00FF00"; break;
                case "fuchsia": case "magenta": hex = "#FF00FF"; break;
                case "white": hex = "#FFFFFF"; break;
                case "silver": hex = "#C0C0C0"; break;
                case "grey": case "gray": hex = "#808080"; break;
                case "black": hex = "#000000"; break;
                case "orange": hex = "#FFA500"; break;
                case "brown": hex = "#A52A2A"; break;
                case "maroon": hex = "#800000"; break;
                case "green": hex = "#008000"; break;
                case "olive": hex = "#808000"; break;
                case "navy": hex = "#000080"; break;
                case "teal": hex = "#008080"; break;
                default: color = new Color(0f, 0f, 0f, 1f); return false;
            }
            return TryParseHtmlString(hex, out color);
        }
    }
}
