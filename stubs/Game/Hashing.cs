// Stand-in for the game's small utilities (the string hash extension, Utils, Localization): only what this
// plug-in calls.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class StableHashExtensions
{
    // A deterministic 32-bit FNV-1a over the string's UTF-16 code units: the same on every machine and run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            if (str != null)
                foreach (char c in str) { h = (h ^ (uint)(c & 0xFF)) * 16777619u; h = (h ^ (uint)(c >> 8)) * 16777619u; }
            return (int)h;
        }
    }
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

// Turns "$token" words into text; a token with no translation is left as it is.
public partial class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length;)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string key = text.Substring(i + 1, j - i - 1);
            sb.Append(key.Length > 0 && m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, j - i));
            i = j;
        }
        return sb.ToString();
    }
}
