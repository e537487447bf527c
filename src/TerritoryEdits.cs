using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// Edits on territories as plain functions over the stored territories: each returns null,
    /// or the reason the edit is refused.
    /// </summary>
    internal static class TerritoryEdits
    {
        /// <summary>
        /// Readies a new territory. ParentId -1 (auto-detect) becomes the first territory in
        /// force whose ground contains the new territory's centre, or 0 when there is none.
        /// </summary>
        internal static string PrepareNew(IReadOnlyList<Territory> stored, IReadOnlyList<Territory> inForce, Territory t, float maxHalfExtent)
        {
            // This is resolved before Sanitize, which would turn -1 into 0. Only the centre is
            // tested, and among overlapping territories the first one in inForce wins.
            if (t.ParentId == Territory.AutoParent)
            {
                t.ParentId = 0;
                Vector3 center = new Vector3(t.X, t.Y, t.Z);
                foreach (Territory candidate in inForce)
                {
                    if (candidate.Ground.Contains(center)) { t.ParentId = candidate.Id; break; }
                }
            }
            // The new territory has no Id yet, so 0 goes where Update passes the existing Id.
            string parentError = Inheritance.CheckParent(stored, 0, t.ParentId);
            if (parentError != null) return parentError;
            // Canonicalize then runs on sanitized values.
            if (!t.Sanitize(maxHalfExtent)) return "The territory's position or size was not a number.";
            Inheritance.Canonicalize(t);
            return null;
        }

        /// <summary>
        /// <paramref name="updated"/> is the territory the edit produced; the return is null or the reason it must not be applied.
        /// Id, position and shape stay those of <paramref name="existing"/>.
        /// <paramref name="incoming"/>.ParentId below 0 means "keep the parent it has now".
        /// </summary>
        internal static string Update(IReadOnlyList<Territory> stored, Territory existing, Territory incoming, float maxHalfExtent, out Territory updated)
        {
            // The edit works on a clone, so existing is never changed, also when the edit is
            // refused.
            updated = existing.Clone();
            updated.CopySettingsFrom(incoming);
            // CopySettingsFrom has just taken incoming's ParentId, so a negative value restores
            // the current parent here.
            if (incoming.ParentId < 0) updated.ParentId = existing.ParentId;
            string parentError = Inheritance.CheckParent(stored, existing.Id, updated.ParentId);
            if (parentError != null) return parentError;
            // The limit is never below updated.Ground.MaxHalfExtent, so changing settings does not
            // clamp the shape of a territory larger than maxHalfExtent.
            if (!updated.Sanitize(Mathf.Max(maxHalfExtent, updated.Ground.MaxHalfExtent))) return "The territory did not validate.";
            Inheritance.Canonicalize(updated);
            // A name emptied by cleaning is stored as "Territory N", the same text DisplayName
            // would show.
            if (string.IsNullOrEmpty(updated.Name)) updated.Name = "Territory " + updated.Id;
            // The count goes on from the stored revision, and incoming's Revision plays no part.
            updated.Revision = existing.Revision + 1;
            return null;
        }

        /// <summary>Two territories cannot be combined while one is inside the other.</summary>
        internal static string CombineRefusal(IReadOnlyList<Territory> stored, Territory into, Territory from)
        {
            // Both directions are checked, and which one matches decides the wording.
            if (Inheritance.IsInside(stored, into.Id, from.Id))
                return "'" + into.DisplayName + "' is inside '" + from.DisplayName + "', so they cannot be combined - take it out of '" + from.DisplayName + "' first (Inside, on the Rules tab).";
            if (Inheritance.IsInside(stored, from.Id, into.Id))
                return "'" + from.DisplayName + "' is inside '" + into.DisplayName + "', so they cannot be combined - take it out of '" + into.DisplayName + "' first (Inside, on the Rules tab).";
            return null;
        }

        /// <summary>Adds the parts of <paramref name="from"/> to <paramref name="into"/>, and its owner and
        /// members as members where they are not members already.</summary>
        internal static string Combine(Territory into, Territory from, int maxParts, out int membersJoined)
        {
            membersJoined = 0;
            if (into == null || from == null) return "Combining needs two territories.";
            // The same reference, or the same non-zero Id, counts as the same territory. Two
            // unsaved copies with Id 0 are not the same.
            if (into == from || (into.Id != 0 && into.Id == from.Id)) return "'" + into.DisplayName + "' cannot be combined with itself.";
            // Example: 3 parts plus 2 parts with MaxParts 4 is refused.
            int parts = into.PartCount + from.PartCount;
            if (parts > maxParts)
                return "Together they would be " + parts + " parts; a territory may have at most " + maxParts + " (server setting MaxParts).";

            List<TerritoryMember> candidates = new List<TerritoryMember>();
            // The owner of from joins as a member, and into keeps its own owner.
            if (from.OwnerId != 0) candidates.Add(new TerritoryMember(from.OwnerId, from.OwnerName));
            candidates.AddRange(from.Members);
            List<TerritoryMember> joining = new List<TerritoryMember>();
            foreach (TerritoryMember m in candidates)
            {
                // into's owner and members are skipped, and the Exists check drops repeats within
                // from.
                if (m == null || m.Id == 0 || into.IsMember(m.Id)) continue;
                long id = m.Id;
                if (joining.Exists(x => x.Id == id)) continue;
                joining.Add(new TerritoryMember(m.Id, m.Name));
            }
            // Every refusal comes before the first change, so a refused combine leaves into
            // untouched.
            if (into.Members.Count + joining.Count > Territory.MaxMembers)
                return "Together they would have " + (into.Members.Count + joining.Count) + " members; a territory holds at most " + Territory.MaxMembers + ".";

            // from's displayed shape is added first, then its extra parts. Its flags and other
            // settings are not taken.
            into.ExtraParts.Add(from.Shape);
            into.ExtraParts.AddRange(from.ExtraParts);
            into.Members.AddRange(joining);
            membersJoined = joining.Count;
            return null;
        }

        /// <summary>Combine for a stored territory that may take its people from its parent: it
        /// keeps doing so unless the combination brings in new members.</summary>
        internal static string CombineStored(Territory into, Territory intoEffective, Territory fromEffective, int maxParts, out int membersJoined)
        {
            membersJoined = 0;
            // Without people following the parent, or with a null argument, this is a plain
            // Combine.
            if (into == null || intoEffective == null || fromEffective == null || !into.Follows(TerritoryFollow.People))
                return Combine(into, fromEffective, maxParts, out membersJoined);

            // The trial runs on a clone, so into stays as it was when the combination is refused
            // or adds nobody.
            Territory trial = into.Clone();
            Inheritance.OwnFrom(trial, intoEffective, TerritoryFollow.People);
            int trialJoined;
            string error = Combine(trial, fromEffective, maxParts, out trialJoined);
            if (error != null) return error;
            // Only when someone new would join is OwnFrom applied to into itself before the real
            // combine.
            if (trialJoined > 0)
            {
                Inheritance.OwnFrom(into, intoEffective, TerritoryFollow.People);
                return Combine(into, fromEffective, maxParts, out membersJoined);
            }
            // Otherwise the shapes come without owner or members, so into keeps following its
            // parent's people.
            Territory shapesOnly = fromEffective.Clone();
            shapesOnly.OwnerId = 0;
            shapesOnly.OwnerName = "";
            shapesOnly.Members.Clear();
            return Combine(into, shapesOnly, maxParts, out membersJoined);
        }

        internal static string AddPart(Territory t, TerritoryShape part, int maxParts)
        {
            // Example: a territory with 4 parts and MaxParts 4 is refused.
            if (t.PartCount + 1 > maxParts)
                return "'" + t.DisplayName + "' already has " + t.PartCount + " parts; a territory may have at most " + maxParts + " (server setting MaxParts).";
            t.ExtraParts.Add(part);
            return null;
        }

        internal static string ReshapePart(Territory t, int index, TerritoryShape part)
        {
            if (index < 0 || index >= t.PartCount) return NoSuchPart(t, index);
            // Index 0 reshapes the displayed fields.
            t.SetPart(index, part);
            return null;
        }

        internal static string RemovePart(Territory t, int index)
        {
            if (index < 0 || index >= t.PartCount) return NoSuchPart(t, index);
            // At least one part always remains, which RemovePartAt needs for index 0.
            if (t.PartCount < 2) return "'" + t.DisplayName + "' has only the one part - delete the territory instead.";
            t.RemovePartAt(index);
            return null;
        }

        /// <summary>Takes one part out of <paramref name="t"/> as a new territory with the same settings.</summary>
        internal static Territory Split(Territory t, int index, out string error)
        {
            error = null;
            if (index < 0 || index >= t.PartCount) { error = NoSuchPart(t, index); return null; }
            if (t.PartCount < 2) { error = "'" + t.DisplayName + "' has only the one part - there is nothing to split off."; return null; }
            Territory split = t.Clone();
            // Id, creator, creation time and revision are reset, and every other setting and
            // member stays as in t.
            split.Id = 0;
            split.ExtraParts.Clear();
            // The part is read from t, which is still whole at this point.
            split.SetPart(0, t.GetPart(index));
            // The name is cut to MaxNameLength after the suffix is added, so a 45-character name
            // keeps only " (s".
            split.Name = Territory.CleanName(t.DisplayName + " (split)", Territory.MaxNameLength);
            split.CreatedBy = "";
            split.CreatedTicks = 0;
            split.Revision = 0;
            // This runs last, so on either error above t is left unchanged.
            t.RemovePartAt(index);
            return split;
        }

        static string NoSuchPart(Territory t, int index)
        {
            // Parts are shown counting from 1, so index 2 reads "part 3".
            return "'" + t.DisplayName + "' has no part " + (index + 1) + " (it has " + t.PartCount + ").";
        }
    }
}
