using UnityEngine;

namespace TerroritySmellatory
{
    internal enum NotchMark { None, On, Off }

    /// <summary>
    /// The banner's PvP line and the title notch.
    /// </summary>
    internal static class BannerNotch
    {
        /// <summary>
        /// Red marks PvP on and Green marks PvP off. Rim is not used by the members here.
        /// </summary>
        internal static readonly Color32 Green = new Color32(63, 207, 90, 255);
        internal static readonly Color32 Red = new Color32(226, 59, 59, 255);
        internal static readonly Color32 Rim = new Color32(20, 14, 8, 255);

        internal static NotchMark For(PvPRule rule)
        {
            switch (rule)
            {
                case PvPRule.ForcedOn: return NotchMark.On;
                case PvPRule.ForcedOff: return NotchMark.Off;
                default: return NotchMark.None;
            }
        }

        internal static Color32 Colour(bool pvpOn)
        {
            return pvpOn ? Red : Green;
        }

        internal static string Hex(Color32 colour)
        {
            // Two uppercase hex digits per channel, alpha left out. For example, Red (226, 59, 59)
            // gives "#E23B3B".
            return "#" + colour.r.ToString("X2") + colour.g.ToString("X2") + colour.b.ToString("X2");
        }

        internal static string PvPLine(bool pvpOn)
        {
            // The on/off words stay as $ localisation tokens inside the colour tag.
            return "<color=" + Hex(Colour(pvpOn)) + ">" + (pvpOn ? "$msg_pvpon" : "$msg_pvpoff") + "</color>";
        }

        /// <remarks>
        /// The PvP line to say on entering a territory: the territory's own notch when it
        /// declares one, otherwise the PvP change passed in.
        /// </remarks>
        internal static bool? EntryLine(PvPRule rule, bool? pvpChangedTo)
        {
            var notch = For(rule);
            // ForcedOn or ForcedOff always decides. Any other rule defers to pvpChangedTo, which
            // may be null for no line.
            return notch != NotchMark.None ? notch == NotchMark.On : pvpChangedTo;
        }

        internal static string WithPvPLine(string text, bool? pvpOn)
        {
            // Null means no PvP line, and the text is returned unchanged.
            if (!pvpOn.HasValue)
            {
                return text;
            }
            return text + "\n" + PvPLine(pvpOn.Value);
        }
    }
}
