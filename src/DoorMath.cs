using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// The pure decisions behind <see cref="DoorCloser"/>: which territory governs a door, whether
    /// any territory closes doors, whether a player is near, and how a configured name list parses.
    /// </summary>
    internal static class DoorMath
    {
        /// <summary>
        /// Opening pieces left open by default: drawbridges and windows.
        /// </summary>
        internal const string DefaultExcluded = "piece_drawbridge,piece_drawbridge_log,Morkhalla_Drawbridge,wood_window";

        /// <summary>
        /// Above this height a door is treated as indoors and never closed.
        /// </summary>
        internal const float InteriorHeight = 3000f;

        /// <summary>
        /// The territory whose <see cref="TerritoryFlags.AutoCloseDoors"/> answer counts, or null when
        /// this position is indoors or governed by nothing that closes doors.
        /// </summary>
        internal static Territory ClosingTerritory(Vector3 position)
        {
            // Strictly above: a door at exactly 3000 can still be closed.
            if (position.y > InteriorHeight)
            {
                return null;
            }

            Territory t = TerritoryIndex.GoverningAt(position);
            if (t == null || !t.Has(TerritoryFlags.AutoCloseDoors))
            {
                return null;
            }

            return t;
        }

        /// <summary>
        /// Whether any territory in the list closes doors at all, so a world with none of them can
        /// skip the sector scan outright.
        /// </summary>
        internal static bool AnyCloses(IReadOnlyList<Territory> all)
        {
            // A null list closes nothing.
            if (all == null)
            {
                return false;
            }

            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Has(TerritoryFlags.AutoCloseDoors))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether a player is within <paramref name="clearance"/> metres of the door - 3D, because a
        /// player above or below a door is no less standing in its swing.
        /// </summary>
        internal static bool AnyWithin(List<Vector3> players, Vector3 door, float clearance)
        {
            // A clearance of zero or below means no player ever counts as near, so due doors close
            // whatever the distance.
            if (clearance <= 0f || players == null)
            {
                return false;
            }

            // Squared distances are compared, inclusive of the edge, so no root is taken.
            float reach = clearance * clearance;
            for (int i = 0; i < players.Count; i++)
            {
                Vector3 p = players[i];
                float dx = p.x - door.x, dy = p.y - door.y, dz = p.z - door.z;
                if (dx * dx + dy * dy + dz * dz <= reach)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Comma-separated prefab names, trimmed, with blanks dropped and case-insensitive
        /// duplicates kept once - a config file edited by hand or by an export tool need not be
        /// tidy.
        /// </summary>
        internal static List<string> ParseNames(string configured)
        {
            var names = new List<string>();
            // Null and empty both give an empty list.
            if (string.IsNullOrEmpty(configured))
            {
                return names;
            }

            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string part in configured.Split(','))
            {
                string name = part.Trim();
                // Of names that differ only in case, the first spelling is kept.
                if (name.Length > 0 && seen.Add(name))
                {
                    names.Add(name);
                }
            }

            return names;
        }
    }
}
