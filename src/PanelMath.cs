using UnityEngine;

namespace TerroritySmellatory
{
    // Small pure calculations (no Unity object state, so no game needed) for the territory panel.
    // They are easy to test on their own: they take a little data in and give a little data out.
    internal static class PanelMath
    {
        // A separation of less than this many metres counts as "edge to edge". Round margins are not clean numbers.
        internal const float TouchSlack = 1f;

        // How a setting's source is marked: taken from the territory it is inside, or its own.
        internal const string MarkFollows = "follows";
        internal const string MarkOwn = "own";

        // A gap in words: touches, n m away, or overlaps. Words make it clear whether the
        // number is distance APART (positive) or overlap DEPTH (negative).
        internal static string Where(float gap)
        {
            // Values within one metre either side of zero count as touching: -0.5 and 0.6 both
            // give "touches", -1.5 gives "overlaps".
            if (gap < -TouchSlack) return "overlaps";
            if (gap <= TouchSlack) return "touches";
            // Invariant culture keeps the digits the same in every locale; "0" rounds to whole
            // metres, so 12.6 gives "13 m away".
            return gap.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m away";
        }

        internal static string PartSummary(TerritoryShape p) =>
            p.Describe() + " at (" + p.CenterX.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ", " +
            p.CenterZ.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ")";

        // The space between two territories' ground is the smallest gap between any part of one
        // and any part of the other.
        internal static float Gap(TerritoryGround a, TerritoryGround b)
        {
            // With no parts on either side nothing lowers this, and float.MaxValue is returned.
            float gap = float.MaxValue;
            for (int i = 0; i < a.Count; i++)
            {
                for (int j = 0; j < b.Count; j++)
                {
                    gap = Mathf.Min(gap, PartGap(a[i], b[j]));
                }
            }
            return gap;
        }

        // The space between two parts' ground: 0 or less where they overlap or touch (minus how far they
        // overlap), otherwise how far apart their nearest edges are.
        internal static float PartGap(TerritoryShape a, TerritoryShape b)
        {
            // An empty part gives float.MaxValue, so it never wins the minimum in Gap.
            if (a.IsEmpty || b.IsEmpty) return float.MaxValue;
            // HalfX is taken as the circle's radius: the other part's distance from the centre,
            // less the radius.
            if (a.Kind == TerritoryShapeKind.Circle) return Signed(b, a.CenterX, a.CenterZ) - a.HalfX; // exact when both are circles
            if (b.Kind == TerritoryShapeKind.Circle) return Signed(a, b.CenterX, b.CenterZ) - b.HalfX;
            return BoxGap(a, b); // both boxes: exact, never overestimating the separation
        }

        // How far beyond one part's ground a point is: 0 or less inside (minus the depth to the nearest edge),
        // the distance to the nearest edge outside. Anything that is not a circle is measured as a rotated box.
        private static float Signed(TerritoryShape s, float x, float z)
        {
            float dx = x - s.CenterX;
            float dz = z - s.CenterZ;
            if (s.Kind == TerritoryShapeKind.Circle) return Mathf.Sqrt(dx * dx + dz * dz) - s.HalfX;
            // Turned back by the box's own yaw so its sides line up with x and z.
            Vector3 local = Quaternion.Euler(0f, -s.Yaw, 0f) * new Vector3(dx, 0f, dz);
            float outX = Mathf.Abs(local.x) - s.HalfX;
            float outZ = Mathf.Abs(local.z) - s.HalfZ;
            // Both values are negative here, so the larger one is the shallower depth: outX -2 and
            // outZ -5 give -2.
            if (outX <= 0f && outZ <= 0f) return Mathf.Max(outX, outZ); // inside on both axes: depth to the nearer edge
            // Only the axes it is outside on count: outX 3 and outZ 4 give a corner distance of 5.
            float ox = Mathf.Max(outX, 0f); // outside: distance to the nearest edge or corner
            float oz = Mathf.Max(outZ, 0f);
            return Mathf.Sqrt(ox * ox + oz * oz);
        }

        // Between boxes: the separation along each of the two boxes' side directions is checked first;
        // if none of them separates the boxes they overlap or touch. Otherwise the gap is the smallest
        // distance from a corner of one box to the other box.
        private static float BoxGap(TerritoryShape a, TerritoryShape b)
        {
            float sep = Mathf.Max(Mathf.Max(AxisGap(a, b, a.Yaw), AxisGap(a, b, a.Yaw + 90f)),
                                Mathf.Max(AxisGap(a, b, b.Yaw), AxisGap(a, b, b.Yaw + 90f)));
            // No side direction separates them here, so sep is zero or the overlap depth along the
            // direction where they overlap least.
            if (sep <= 0f) return sep; // they overlap (or touch): a gap would say less than the truth
            float gap = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                // The nearest points of two separated boxes always include a corner of one of
                // them, so all eight corners are tried, each against the other box.
                gap = Mathf.Min(gap, Mathf.Min(b.DistanceOutside(a.Corner(i)), a.DistanceOutside(b.Corner(i))));
            }
            return gap;
        }

        // The gap between the two parts on the line along an angle: how far apart their centres are
        // along the line, minus how far each reaches along it.
        // It is negative when they overlap on that line, which is not yet the gap between them.
        private static float AxisGap(TerritoryShape a, TerritoryShape b, float yaw)
        {
            Vector3 axis = Quaternion.Euler(0f, yaw, 0f) * new Vector3(1f, 0f, 0f);
            // The centre distance is projected onto the axis, then both reaches are subtracted:
            // centres 10 apart with reaches 3 and 4 give 3.
            return Mathf.Abs((b.CenterX - a.CenterX) * axis.x + (b.CenterZ - a.CenterZ) * axis.z) -
                   Reach(a, axis) - Reach(b, axis);
        }

        // How far a part reaches along a unit direction from its middle: half each way, times how much of
        // the direction lies along each of its two sides.
        private static float Reach(TerritoryShape s, Vector3 n)
        {
            Quaternion q = Quaternion.Euler(0f, s.Yaw, 0f);
            Vector3 xAxis = q * new Vector3(1f, 0f, 0f);
            Vector3 zAxis = q * new Vector3(0f, 0f, 1f);
            // Each side's half-length is scaled by how much it lines up with n. With yaw 0, HalfX
            // 2 and HalfZ 1, n along x gives 2 and n along z gives 1.
            return s.HalfX * Mathf.Abs(xAxis.x * n.x + xAxis.z * n.z) + s.HalfZ * Mathf.Abs(zAxis.x * n.x + zAxis.z * n.z);
        }

        // The rows the "inside" picker offers, in tree order.
        internal struct PickRow
        {
            public Territory Territory;
            public int Depth;
            public string Refusal; // why it cannot be chosen, null when it can
            public string Tag;     // "itself", "inside it" or "too deep": why it cannot, null when it can
        }

        // A territory carries follow marks only when it has a parent, set or automatic.
        internal static bool HasMarks(Territory t) => t != null && t.ParentId != 0;

        /// <summary>
        /// Any shared bit counts, so a mask of several rules is true when just one of them is
        /// followed.
        /// </summary>
        internal static bool FollowsRule(Territory t, TerritoryFlags rule) => HasMarks(t) && (t.FollowFlags & rule) != 0;

        internal static bool FollowsGroup(Territory t, TerritoryFollow group) => HasMarks(t) && (t.Follow & group) != 0;

        // An automatic parent: where a followed value comes from is not known here.
        internal static bool UnknownRule(Territory t, TerritoryFlags rule) => t != null && t.ParentId < 0 && FollowsRule(t, rule);

        internal static bool UnknownGroup(Territory t, TerritoryFollow group) => t != null && t.ParentId < 0 && FollowsGroup(t, group);

        // It is inside another territory and marked to follow every rule and every group.
        internal static bool AllFollow(Territory t) =>
            HasMarks(t) &&
                (t.FollowFlags & (TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect |
                    TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids | TerritoryFlags.NoSkillLoss |
                    TerritoryFlags.Sanctuary | TerritoryFlags.Announce | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder |
                    TerritoryFlags.RunicBarrier | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors |
                    TerritoryFlags.MapNameOnly | TerritoryFlags.Guards)) ==
                (TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect |
                    TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids | TerritoryFlags.NoSkillLoss |
                    TerritoryFlags.Sanctuary | TerritoryFlags.Announce | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder |
                    TerritoryFlags.RunicBarrier | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors |
                    TerritoryFlags.MapNameOnly | TerritoryFlags.Guards) &&
                (t.Follow & TerritoryFollow.All) == TerritoryFollow.All;

        // What "inside" means on a line: automatic, top level, or the named parent.
        internal static string ParentLine(Territory t, Territory parent)
        {
            // A negative ParentId means an automatic parent and is checked before zero, which
            // means top level.
            if (t.ParentId < 0) return "Automatic: inside whatever it is marked in";
            if (t.ParentId == 0) return "Nothing (top level)";
            return parent == null ? "#" + t.ParentId + " (no longer exists)" : parent.DisplayName + " (#" + parent.Id + ")";
        }

        // The same facts as a clause, for a sentence that names the territory the settings are
        // marked in: "inside The Ashlands" rather than "with its parent set to ...".
        internal static string PlacedWhere(Territory t, Territory parent)
        {
            if (t.ParentId < 0) return "inside whatever it is marked in";
            if (t.ParentId == 0) return "at the top level";
            return parent == null ? "inside #" + t.ParentId : "inside " + parent.DisplayName;
        }

        // The name of the territory a "follows" setting is marked in: "The Ashlands" or "#14",
        // or spelled out when it does not say which one since the placement is some automatic choice.
        internal static string ParentName(Territory t, Territory parent)
        {
            if (t.ParentId < 0) return "the territory it is marked in";
            return parent == null ? "#" + t.ParentId : parent.DisplayName;
        }

        // The people caption above the owner and members boxes, and the line beneath them.
        internal static string PeopleCaption(Territory t, Territory parent, bool follows) =>
            follows ? t.ParentId < 0 ? "Following the people of the territory it is marked in" : "Following " + ParentName(t, parent) + "'s people"
                : "Its own owner and members";

        internal static string PeopleHint(Territory t, Territory parent, bool follows)
        {
            if (follows)
                return t.ParentId < 0
                    ? "Its owner and members are those of the territory it is marked in. Setting its own list stops that."
                    : "The owner and members below are " + ParentName(t, parent) + "'s, now and whenever they change. Setting its own list copies them here and stops following.";
            return t.ParentId < 0
                ? "These are this territory's own. Following drops them: the territory it is marked in supplies the people."
                : "These are this territory's own. Following " + ParentName(t, parent) + " drops them and takes " + ParentName(t, parent) + "'s people instead.";
        }

        // The line beneath the Values: which territory each 'follows' setting is taken from.
        internal static string MarksHint(Territory t, Territory parent) => t.ParentId < 0
            ? "A setting marked 'follows' takes the value of the territory it is marked in. Change one and it becomes 'own'; click 'own' to follow again."
            : "A setting marked 'follows' is " + ParentName(t, parent) + "'s, now and when it changes. Change one and it becomes 'own'; click 'own' to follow again.";

        // "Inside:" names the territory's chain of parents: "Ashpit > Cliffs". Empty when the
        // territory is top-level or its parent is automatic.
        internal static string InsideChain(System.Collections.Generic.IReadOnlyList<Territory> all, Territory t)
        {
            // Zero and negative parents both give an empty chain.
            if (t == null || t.ParentId <= 0) return "";
            var names = new System.Collections.Generic.List<string>();
            foreach (var a in Inheritance.Ancestors(all, t.Id)) names.Add(a.DisplayName);
            return string.Join(" > ", names);
        }

        // Name order, ignoring case; the id breaks a tie so the order is always the same.
        internal static int ByNameThenId(Territory a, Territory b)
        {
            int c = string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.OrdinalIgnoreCase);
            // The id only decides between equal names, so the same list always sorts the same way.
            return c != 0 ? c : a.Id.CompareTo(b.Id);
        }

        // The "inside" picker's rows in tree order, each with why it cannot be chosen.
        internal static System.Collections.Generic.List<PickRow> PickerRows(System.Collections.Generic.IReadOnlyList<Territory> all, int targetId)
        {
            var rows = new System.Collections.Generic.List<PickRow>(all.Count);
            foreach (var row in Inheritance.TreeOrder(all, ByNameThenId))
            {
                int id = row.Territory.Id;
                string refusal = Inheritance.CheckParent(all, targetId, id);
                string tag = null;
                // Checked in this order: the territory itself, then one inside it; every other
                // refusal is tagged "too deep". With targetId 0 every refused row is "too deep".
                if (refusal != null) tag = targetId != 0 && id == targetId ? "itself" : targetId != 0 && Inheritance.IsInside(all, id, targetId) ? "inside it" : "too deep";
                rows.Add(new PickRow { Territory = row.Territory, Depth = row.Depth, Refusal = refusal, Tag = tag });
            }
            return rows;
        }

        // The right count with the right form of a word: 1 stone, 3 stones. Used where a
        // count that is sometimes 1 would otherwise say "1 subterritories".
        internal static string Plural(int n, string one, string many) => n == 1 ? n + " " + one : n + " " + many;

        // The Delete button's label when the territory has sub-territories: they keep their rules.
        internal static string DeleteKeepsLabel(int inside) => inside == 1
            ? "Delete (its 1 sub-territory keeps its rules)"
            : "Delete (its " + inside + " sub-territories keep their rules)";

        // After a change to T's parent or own "follows" rules: the followed values are taken
        // again from the parent, or from the fresh copy when the parent is automatic.
        internal static void Resync(Territory t, System.Func<int, Territory> find, Territory fresh)
        {
            if (t == null) return;
            // A set parent supplies the values; with an automatic parent the fresh copy does, and
            // only when there is one. At top level nothing happens.
            if (t.ParentId > 0) Inheritance.Refresh(t, find(t.ParentId));
            else if (t.ParentId < 0 && fresh != null) { Inheritance.Pull(t, fresh, t.FollowFlags); Inheritance.Pull(t, fresh, t.Follow); }
        }

        // What "put inside" does: moving to the top level clears every follow mark; a draft that
        // leaves the top level follows whatever is unchanged; outside a draft, a move from one parent
        // to another clears the marks. The followed values are then resynced.
        internal static void PutInside(Territory t, int parentId, bool draft, Territory fresh, System.Func<int, Territory> find)
        {
            int before = t.ParentId;
            // Picking the parent it already has changes nothing, not even a resync.
            if (parentId == before) return;
            // Returns before Resync: with no parent there is nothing to take values from.
            if (parentId == 0) { t.ParentId = 0; t.FollowFlags = TerritoryFlags.None; t.Follow = TerritoryFollow.None; return; }
            t.ParentId = parentId;
            // Only a draft leaving the top level gains marks. A draft moving between parents keeps
            // its marks, and outside a draft a move from an automatic parent keeps them too; only
            // a move from a set parent clears them.
            if (draft) { if (before == 0) Inheritance.FollowWhatIsUnchanged(t, fresh); }
            else if (before > 0) { t.FollowFlags = TerritoryFlags.None; t.Follow = TerritoryFollow.None; }
            Resync(t, find, fresh);
        }

        // What a click on a rule does: the rule becomes T's own and is flipped, then the
        // followed values are resynced.
        internal static void ToggleRule(Territory t, TerritoryFlags rule, Territory fresh, System.Func<int, Territory> find)
        {
            // Read before Own so the flip starts from the value that was showing.
            bool wasSet = t.Has(rule);
            Inheritance.Own(t, rule);
            t.Set(rule, !wasSet);
            t.Flags = Territory.CleanFlags(t.Flags);
            Resync(t, find, fresh);
        }

        // Shares the available width among the groups: each gets an equal whole-number share up to the
        // preferred width; below the widest minimum, each gets its own minimum plus an equal share of
        // what is left, and never less than its minimum.
        internal static float[] FitWidths(float avail, float preferred, float[] mins)
        {
            int n = mins.Length;
            var widths = new float[n];
            // With no groups there is nothing to divide among.
            if (n == 0) return widths;
            float maxMin = 0f, sumMins = 0f;
            foreach (float m in mins) { maxMin = Mathf.Max(maxMin, m); sumMins += m; }
            // Raised to the widest minimum so that an equal share at or above it fits every group.
            preferred = Mathf.Max(preferred, maxMin);
            // An equal whole-number share for every group.
            float step = Mathf.Floor(avail / n);
            for (int i = 0; i < n; i++)
            {
                if (step >= preferred) widths[i] = preferred;
                else if (step >= maxMin) widths[i] = step;
                else if (avail >= sumMins) widths[i] = mins[i] + Mathf.Floor((avail - sumMins) / n);
                else widths[i] = mins[i];
            }
            return widths;
        }

        // Makes the server's territory OURS on top of a version of it we choose, for resending.
        // "mine" is the draft, "baseline" what it was cut from, "server" is theirs now. Everything
        // the draft changed is put back; everything it did not is theirs to keep, unchanged or since
        // changed: owner, members, "follows" rules and all. Returns a copy of the server's.
        internal static Territory Rebase(Territory mine, Territory baseline, Territory server)
        {
            var t = server.Clone();
            // The parent is only taken from the draft when the draft changed it.
            if (mine.ParentId != baseline.ParentId) t.ParentId = mine.ParentId;
            // "follows" rules, by bit between the draft and its baseline: a bit the draft changed
            // takes the draft's value, every other bit keeps the server's.
            var ruleChange = mine.FollowFlags ^ baseline.FollowFlags;
            var groupChange = mine.Follow ^ baseline.Follow;
            // & binds tighter than |, so this reads (server AND NOT changed) OR (draft AND
            // changed). Example in four bits: baseline 0110, draft 0011, changed 0101, server 1100
            // gives 1000 | 0001 = 1001.
            t.FollowFlags = server.FollowFlags & ~ruleChange | mine.FollowFlags & ruleChange;
            t.Follow = server.Follow & ~groupChange | mine.Follow & groupChange;
            // No parent left means there is nothing to follow.
            if (t.ParentId == 0) { t.FollowFlags = TerritoryFlags.None; t.Follow = TerritoryFollow.None; }
            if (mine.Name != baseline.Name) t.Name = mine.Name;
            if (!SameColour(mine.Color, baseline.Color)) t.Color = mine.Color;
            var flagChange = mine.Flags ^ baseline.Flags;
            // The merged bits come from two copies, so the result goes through CleanFlags, as in
            // ToggleRule.
            t.Flags = Territory.CleanFlags(server.Flags & ~flagChange | mine.Flags & flagChange);
            if (mine.PvP != baseline.PvP)                 t.PvP = mine.PvP;
            if (mine.Priority != baseline.Priority)       t.Priority = mine.Priority;
            if (mine.HealthRegen != baseline.HealthRegen) t.HealthRegen = mine.HealthRegen;
            if (mine.StaminaRegen != baseline.StaminaRegen) t.StaminaRegen = mine.StaminaRegen;
            if (mine.EitrRegen != baseline.EitrRegen)     t.EitrRegen = mine.EitrRegen;
            if (mine.CarryBonus != baseline.CarryBonus)   t.CarryBonus = mine.CarryBonus;
            if (mine.ArmorBonus != baseline.ArmorBonus)   t.ArmorBonus = mine.ArmorBonus;
            if (mine.EnterMessage != baseline.EnterMessage) t.EnterMessage = mine.EnterMessage;
            if (mine.LeaveMessage != baseline.LeaveMessage) t.LeaveMessage = mine.LeaveMessage;
            // Owner id and name move together, so a change to either takes both from the draft.
            if (mine.OwnerId != baseline.OwnerId || mine.OwnerName != baseline.OwnerName)
            { t.OwnerId = mine.OwnerId; t.OwnerName = mine.OwnerName; }
            // Members by add and remove, not by replacing the list: someone added or removed
            // since the draft was cut keeps the change it was made with, both sides of it.
            t.Members.RemoveAll(m => Listed(baseline, m.Id) && !Listed(mine, m.Id));
            foreach (var m in mine.Members)
                if (!Listed(baseline, m.Id) && !Listed(t, m.Id)) t.Members.Add(new TerritoryMember(m.Id, m.Name));
            // Done last, since the owner may have just come in from the draft or the new members.
            if (t.OwnerId != 0) t.Members.RemoveAll(m => m.Id == t.OwnerId); // whoever owns it is not also a member
            return t;
        }

        /// <summary>
        /// Members are matched by id alone; a changed name does not count as a different member.
        /// </summary>
        private static bool Listed(Territory t, long id) => t.Members.Exists(m => m.Id == id);

        // Colours are plain bytes: equal when the four channels are.
        private static bool SameColour(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
    }
}
