using System;

namespace TerroritySmellatory
{
    // Shortens a name to a label's width, for labels that keep to one line.
    internal static class NameFit
    {
        private const string Ellipsis = "…";

        // The whole name when it fits, otherwise the longest start of it that
        // fits with an ellipsis after it, and "" when not even the ellipsis
        // fits; measure gives a text's width in the units of width.
        internal static string Fit(string name, float width, Func<string, float> measure)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            // A label not laid out yet reports no width, and the caller keeps the text until the
            // territory changes, so an unknown width leaves the name whole rather than empty.
            if (!(width > 0f) || measure == null || measure(name) <= width) { return name; }

            // Longer starts measure wider, so the longest that fits is found by halving;
            // measuring through the text engine is too dear to try every length.
            int lo = 0, hi = name.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (measure(Cut(name, mid)) <= width) { lo = mid; } else { hi = mid - 1; }
            }
            string fitted = Cut(name, lo);
            // When no letter fits, the ellipsis alone still marks that a name is there.
            return fitted != Ellipsis || measure(Ellipsis) <= width ? fitted : "";
        }

        // The first length characters, less trailing spaces, and the ellipsis.
        private static string Cut(string name, int length)
        {
            // A character outside the basic plane is two chars; it is not split.
            if (length > 0 && char.IsHighSurrogate(name[length - 1])) { length--; }
            return name.Substring(0, length).TrimEnd() + Ellipsis;
        }
    }
}
