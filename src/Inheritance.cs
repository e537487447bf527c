/*
 * Works out what nested territories actually get from their parents, and keeps stored copies,
 * checks and display order consistent with that nesting. Resolve clones each territory and, parent
 * first, copies onto the clone the rule bits in FollowFlags and the setting groups in Follow,
 * through TakeFlags and TakeGroups. Pull, Refresh and OwnFrom reuse those two helpers on single
 * territories. Canonicalize blanks followed values before storing, and Bake and ReleaseChildren
 * turn inherited values into a territory's own. Validate and CheckParent enforce MaxDepth on
 * parent links, which the tree walkers and ordering methods also read.
 */
using System;
using System.Collections.Generic;

namespace TerroritySmellatory
{
    // ============================================================
    // How nested territories share what they know.
    //
    // A territory may sit INSIDE another one. For every rule and every
    // group it follows, the parent's setting is what it gets; for the
    // rest it keeps its own. Following is resolved up the whole chain,
    // so a child of a child sees what its grandparent passes down.
    // ============================================================
    internal static class Inheritance
    {
        // 0 is a root; 8 levels down is the deepest allowed.
        internal const int MaxDepth = 8;

        // Guard for resolving a chain that is broken or loops.
        private const int MaxResolveDepth = 64;

        /// <summary>
        /// Every rule bit that can be followed. Pull and FollowWhatIsUnchanged mask with it, so no
        /// other TerritoryFlags bit is ever recorded as followed.
        /// </summary>
        private const TerritoryFlags AllRules =
            TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect
            | TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids
            | TerritoryFlags.NoSkillLoss | TerritoryFlags.Sanctuary | TerritoryFlags.Announce
            | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder | TerritoryFlags.RunicBarrier
            | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors
            | TerritoryFlags.MapNameOnly | TerritoryFlags.Guards;

        // ----------------------------------------------------------
        // The picture that is actually true
        // ----------------------------------------------------------
        // Returned in the order given (callers sort for display).

        internal static List<Territory> Resolve(IReadOnlyList<Territory> stored)
        {
            // If two territories share an id, the later one wins, and it is the one that children
            // resolve against.
            var byId = new Dictionary<int, Territory>(stored.Count);
            foreach (var t in stored) byId[t.Id] = t;

            // Memo of finished clones by id. Each territory is resolved once, and a parent shared
            // by many children is resolved only the first time it is reached.
            var done = new Dictionary<int, Territory>(stored.Count);

            // The territories being resolved right now; a parent already in
            // here closes a loop, and the territory is treated as a root.
            var path = new HashSet<int>();

            // One entry per input in input order; a repeated id gets the same memoized object
            // again.
            var result = new List<Territory>(stored.Count);
            foreach (var t in stored)
                result.Add(Effective(t, byId, done, path));
            return result;
        }

        /// <summary>
        /// Returns a clone of t carrying its parent's effective values for whatever it follows. The
        /// parent is resolved first, so values pass down the whole chain.
        /// </summary>
        private static Territory Effective(Territory t, Dictionary<int, Territory> byId,
            Dictionary<int, Territory> done, HashSet<int> path)
        {
            Territory known;
            if (done.TryGetValue(t.Id, out known)) return known;

            // The parent's values are written onto the clone e, not onto t.
            var e = t.Clone();
            if (t.ParentId > 0)
            {
                Territory parent;
                // A parent is used only if it is not t itself, the chain is under 64 deep, the
                // parent exists, and t is not already on the path. path.Add comes last so that it
                // only adds when the other checks pass, which keeps it paired with the Remove
                // below. For A inside B and B inside A, resolving A adds A and then reaches B, B
                // reaches A again, and that inner A fails Add. It is resolved as a root, and B
                // takes from it.
                if (t.ParentId != t.Id && path.Count < MaxResolveDepth
                    && byId.TryGetValue(t.ParentId, out parent) && path.Add(t.Id))
                {
                    var above = Effective(parent, byId, done, path);
                    // Only the current chain stays on the path, so a shared parent reached later
                    // by a sibling is not taken for a loop.
                    path.Remove(t.Id);
                    // FollowFlags and Follow are read from the clone, which carries t's own masks.
                    TakeFlags(e, above, e.FollowFlags);
                    TakeGroups(e, above, e.Follow);
                }
                else
                {
                    // No usable parent: stands on its own.
                    e.ParentId = 0;
                    // Both masks are cleared so that nothing reads this clone as following a
                    // parent that was not used.
                    e.FollowFlags = TerritoryFlags.None;
                    e.Follow = TerritoryFollow.None;
                    e.Flags = Territory.CleanFlags(e.Flags);
                }
            }
            // Root territories are memoized here too, so every later lookup returns this same
            // object.
            done[t.Id] = e;
            return e;
        }

        private static void TakeFlags(Territory e, Territory above, TerritoryFlags rules)
        {
            // Takes rule bits from above and all other bits from e. Say rules is BuildProtect,
            // above has BuildProtect, and e has only NoRaids: the result is BuildProtect and
            // NoRaids.
            e.Flags = Territory.CleanFlags((above.Flags & rules) | (e.Flags & ~rules));
        }

        /// <summary>
        /// Copies the fields of each group set in groups from above onto e; fields of unset groups
        /// are left alone.
        /// </summary>
        private static void TakeGroups(Territory e, Territory above, TerritoryFollow groups)
        {
            if ((groups & TerritoryFollow.PvP) != 0) e.PvP = above.PvP;
            if ((groups & TerritoryFollow.Priority) != 0) e.Priority = above.Priority;
            if ((groups & TerritoryFollow.People) != 0)
            {
                e.OwnerId = above.OwnerId;
                e.OwnerName = above.OwnerName;
                // A new list with new member objects, so later edits to one territory's members do
                // not show in the other's.
                e.Members = new List<TerritoryMember>(above.Members.Count);
                foreach (var m in above.Members)
                    e.Members.Add(new TerritoryMember(m.Id, m.Name));
            }
            if ((groups & TerritoryFollow.SanctuaryValues) != 0)
            {
                e.HealthRegen = above.HealthRegen;
                e.StaminaRegen = above.StaminaRegen;
                e.EitrRegen = above.EitrRegen;
                e.CarryBonus = above.CarryBonus;
                e.ArmorBonus = above.ArmorBonus;
            }
            if ((groups & TerritoryFollow.EnterText) != 0) e.EnterMessage = above.EnterMessage;
            if ((groups & TerritoryFollow.LeaveText) != 0) e.LeaveMessage = above.LeaveMessage;
            if ((groups & TerritoryFollow.Color) != 0) e.Color = above.Color;
        }

        // ----------------------------------------------------------
        // What is stored
        // ----------------------------------------------------------

        // Clears what a stored territory follows, so the file holds only
        // its own settings.
        internal static void Canonicalize(Territory stored)
        {
            // A root follows nothing, so only its masks are cleared and all its values are kept.
            if (stored.ParentId <= 0)
            {
                stored.FollowFlags = TerritoryFlags.None;
                stored.Follow = TerritoryFollow.None;
                return;
            }
            // Followed rule bits are dropped before storing; Resolve puts the parent's bits back
            // in, because TakeFlags replaces those bits anyway.
            stored.Flags &= ~stored.FollowFlags;
            var follow = stored.Follow;
            // Each followed group is reset to a fixed value so the stored copy holds none of the
            // parent's data.
            if ((follow & TerritoryFollow.PvP) != 0) stored.PvP = PvPRule.Unchanged;
            if ((follow & TerritoryFollow.Priority) != 0) stored.Priority = 0;
            if ((follow & TerritoryFollow.People) != 0)
            {
                stored.OwnerId = 0L;
                stored.OwnerName = "";
                stored.Members = new List<TerritoryMember>();
            }
            if ((follow & TerritoryFollow.SanctuaryValues) != 0)
            {
                stored.HealthRegen = 1f;
                stored.StaminaRegen = 1f;
                stored.EitrRegen = 1f;
                stored.CarryBonus = 0f;
                stored.ArmorBonus = 0f;
            }
            if ((follow & TerritoryFollow.EnterText) != 0) stored.EnterMessage = "";
            if ((follow & TerritoryFollow.LeaveText) != 0) stored.LeaveMessage = "";
            if ((follow & TerritoryFollow.Color) != 0) stored.Color = Territory.DefaultColor;
        }

        // Commits what the territory currently sees as its own settings.
        internal static void Bake(Territory stored, Territory effective)
        {
            // Whatever the territory currently sees becomes its own, and with both masks cleared
            // it no longer follows anything.
            stored.CopySettingsFrom(effective);
            stored.FollowFlags = TerritoryFlags.None;
            stored.Follow = TerritoryFollow.None;
        }

        /// <summary>
        /// The chosen groups are copied from the effective view and then no longer followed, so the
        /// values stay as they were but are now owned. Rule bits are not touched.
        /// </summary>
        internal static void OwnFrom(Territory stored, Territory effective, TerritoryFollow groups)
        {
            TakeGroups(stored, effective, groups);
            stored.Follow &= ~groups;
        }

        // The children of a territory that goes away keep what they saw and
        // move under the new parent.
        internal static List<Territory> ReleaseChildren(IReadOnlyList<Territory> stored,
            IReadOnlyList<Territory> effective, int goneId, int newParentId)
        {
            // Returns changed clones and leaves the stored list alone.
            var effectiveById = new Dictionary<int, Territory>(effective.Count);
            foreach (var t in effective) effectiveById[t.Id] = t;

            var released = new List<Territory>();
            foreach (var t in stored)
            {
                // Only direct children of goneId are taken; a territory that names itself as
                // parent is skipped.
                if (t.ParentId != goneId || t.Id == goneId) continue;
                var copy = t.Clone();
                Territory seen;
                // A child with no effective entry keeps its stored settings and masks and is only
                // moved.
                if (effectiveById.TryGetValue(t.Id, out seen)) Bake(copy, seen);
                copy.ParentId = newParentId;
                // The clone's revision is the stored one plus one.
                copy.Revision = t.Revision + 1;
                released.Add(copy);
            }
            return released;
        }

        // ----------------------------------------------------------
        // Following and owning
        // ----------------------------------------------------------

        internal static void Pull(Territory child, Territory parent, TerritoryFlags rule)
        {
            // A null child or parent is ignored.
            if (child == null || parent == null) return;
            // Only bits inside AllRules are added to the mask; the parent's values are then copied
            // straight away.
            child.FollowFlags |= rule & AllRules;
            TakeFlags(child, parent, rule);
        }

        internal static void Pull(Territory child, Territory parent, TerritoryFollow group)
        {
            if (child == null || parent == null) return;
            // Only bits inside TerritoryFollow.All are added to the mask before the group values
            // are copied.
            child.Follow |= group & TerritoryFollow.All;
            TakeGroups(child, parent, group);
        }

        internal static void PullAll(Territory child, Territory parent)
        {
            // After this the child follows, and so matches, every rule and every group of the
            // parent given.
            Pull(child, parent, AllRules);
            Pull(child, parent, TerritoryFollow.All);
        }

        /// <summary>
        /// Copies from the parent given for whatever the view follows now, without walking further
        /// up. For a deeper chain, parent needs to already carry its own inherited values. Roots
        /// and nulls are left as they are.
        /// </summary>
        internal static void Refresh(Territory view, Territory parent)
        {
            if (view == null || parent == null || view.ParentId <= 0) return;
            TakeFlags(view, parent, view.FollowFlags);
            TakeGroups(view, parent, view.Follow);
        }

        // Follows every rule and group the draft has not changed from the fresh copy.
        internal static void FollowWhatIsUnchanged(Territory draft, Territory fresh)
        {
            // XOR marks the rule bits that differ, and NOT keeps those that match. With draft
            // BuildProtect|NoRaids and fresh BuildProtect, every rule but NoRaids is followed.
            draft.FollowFlags = ~(draft.Flags ^ fresh.Flags) & AllRules;
            var follow = TerritoryFollow.None;
            if (draft.PvP == fresh.PvP) follow |= TerritoryFollow.PvP;
            if (draft.Priority == fresh.Priority) follow |= TerritoryFollow.Priority;
            if (SamePeople(draft, fresh)) follow |= TerritoryFollow.People;
            if (draft.HealthRegen == fresh.HealthRegen && draft.StaminaRegen == fresh.StaminaRegen
                && draft.EitrRegen == fresh.EitrRegen && draft.CarryBonus == fresh.CarryBonus
                && draft.ArmorBonus == fresh.ArmorBonus)
                follow |= TerritoryFollow.SanctuaryValues;
            if (draft.EnterMessage == fresh.EnterMessage) follow |= TerritoryFollow.EnterText;
            if (draft.LeaveMessage == fresh.LeaveMessage) follow |= TerritoryFollow.LeaveText;
            // Only r, g and b are compared; alpha is not.
            if (draft.Color.r == fresh.Color.r && draft.Color.g == fresh.Color.g && draft.Color.b == fresh.Color.b)
                follow |= TerritoryFollow.Color;
            draft.Follow = follow;
        }

        /// <summary>
        /// Same owner id and the same member ids in the same order; names are not compared, so a
        /// reordered member list counts as changed.
        /// </summary>
        private static bool SamePeople(Territory a, Territory b)
        {
            if (a.OwnerId != b.OwnerId || a.Members.Count != b.Members.Count) return false;
            for (int i = 0; i < a.Members.Count; i++)
                if (a.Members[i].Id != b.Members[i].Id) return false;
            return true;
        }

        internal static void Own(Territory child, TerritoryFlags rule)
        {
            // Following stops, but the value it holds now stays until something changes it.
            child.FollowFlags &= ~rule;
        }

        internal static void Own(Territory child, TerritoryFollow group)
        {
            child.Follow &= ~group;
        }

        // ----------------------------------------------------------
        // Checking the tree
        // ----------------------------------------------------------

        private static string Label(Territory t)
        {
            return string.Format("'{0}' (#{1})", t.DisplayName, t.Id);
        }

        // Null when the nesting is sound, otherwise what is wrong with it.
        internal static string Validate(IReadOnlyList<Territory> all)
        {
            // Two passes. The first checks each link on its own, and the second walks the chains.
            // Indexing byId directly in the second pass relies on the first having proved that
            // every parent exists.
            var byId = new Dictionary<int, Territory>(all.Count);
            foreach (var t in all) byId[t.Id] = t;

            foreach (var t in all)
            {
                if (t.ParentId == 0) continue;
                if (t.ParentId < 0)
                    return string.Format("{0} has a parent of {1}", Label(t), t.ParentId);
                if (t.ParentId == t.Id)
                    return Label(t) + " is inside itself";
                if (!byId.ContainsKey(t.ParentId))
                    return string.Format("{0} is inside territory #{1}, which does not exist", Label(t), t.ParentId);
            }

            foreach (var t in all)
            {
                // depth counts parent steps, so a root is 0 and a territory directly inside it is
                // 1.
                int depth = 0;
                var chain = new List<string>();
                var cur = t;
                while (cur.ParentId != 0)
                {
                    depth++;
                    chain.Add(Label(byId[cur.ParentId]));
                    // The chain has come back to t; chain already holds the labels walked, ending
                    // with t's own label.
                    if (cur.ParentId == t.Id)
                        return Label(t) + " is inside itself through its parents (" + Label(t) + " > " + string.Join(" > ", chain) + ")";
                    // A chain that runs into a loop not containing t never returns to t, so the
                    // step count stops it after more steps than there are territories.
                    if (depth > all.Count)
                        return Label(t) + " is inside a loop of territories";
                    cur = byId[cur.ParentId];
                }
                // With MaxDepth 8, a territory nine steps from its root is rejected.
                if (depth > MaxDepth)
                    return string.Format("{0} is {1} levels down; at most {2} are allowed", Label(t), depth, MaxDepth);
            }
            return null;
        }

        // Null when childId may be put inside newParentId, otherwise why not.
        internal static string CheckParent(IReadOnlyList<Territory> all, int childId, int newParentId)
        {
            // 0 means no parent, which is always allowed.
            if (newParentId == 0) return null;

            var byId = new Dictionary<int, Territory>(all.Count);
            foreach (var t in all) byId[t.Id] = t;

            Territory parent;
            if (!byId.TryGetValue(newParentId, out parent))
                return string.Format("There is no territory #{0} to put it inside.", newParentId);
            if (newParentId == childId)
                return Label(parent) + " cannot be inside itself.";

            Territory child;
            // child is null when childId is not in the list; the walk and the depth check below
            // allow for that.
            byId.TryGetValue(childId, out child);

            int depth = 0;
            // Walks up from the new parent. When TryGetValue fails it sets cur to null, which ends
            // the walk. depth ends as the level the child would sit on: under a root parent the
            // loop runs once, so depth is 1. The depth bound stops loops.
            for (var cur = parent; cur != null && depth <= all.Count; depth++)
            {
                // Meeting childId on the way up means the new parent lies inside the child.
                if (cur.Id == childId && childId != 0)
                    return Label(parent) + " is inside " + Label(child ?? cur) + "; a territory cannot be put inside one of its own sub-territories.";
                byId.TryGetValue(cur.ParentId, out cur);
            }

            // below is how many levels hang under the child. A parent at level 7 gives depth 8,
            // and a child with one level under it reaches 9, which is over 8 and rejected.
            int below = child == null ? 0 : Height(all, childId);
            if (depth + below > MaxDepth)
                return string.Format("That would put {0} {1} levels down; at most {2} are allowed.",
                    child != null ? Label(child) : "it", depth + below, MaxDepth);
            return null;
        }

        // ----------------------------------------------------------
        // Walking the tree
        // ----------------------------------------------------------

        internal static List<Territory> ChildrenOf(IReadOnlyList<Territory> all, int id)
        {
            var children = new List<Territory>();
            // Ids of 0 or below have no children, and a territory that names itself as parent is
            // not its own child.
            if (id <= 0) return children;
            foreach (var t in all)
                if (t.ParentId == id && t.Id != id) children.Add(t);
            return children;
        }

        // Breadth first: every child comes after its parent.
        internal static List<Territory> Descendants(IReadOnlyList<Territory> all, int id)
        {
            var found = new List<Territory>();
            if (id <= 0) return found;

            // Starting seen with id stops a loop from adding the start again, and also stops any
            // territory being listed twice.
            var seen = new HashSet<int> { id };
            var byParent = new Dictionary<int, List<Territory>>();
            foreach (var t in all)
            {
                if (t.ParentId <= 0) continue;
                List<Territory> list;
                if (!byParent.TryGetValue(t.ParentId, out list))
                    byParent[t.ParentId] = list = new List<Territory>();
                list.Add(t);
            }

            // i = -1 handles id itself. After that found doubles as the queue, and its Count is
            // read again on every pass, so children added meanwhile are visited too.
            for (int i = -1; i < found.Count; i++)
            {
                int current = i < 0 ? id : found[i].Id;
                List<Territory> children;
                if (!byParent.TryGetValue(current, out children)) continue;
                foreach (var c in children)
                    if (seen.Add(c.Id)) found.Add(c);
            }
            return found;
        }

        // How many levels lie below the territory.
        internal static int Height(IReadOnlyList<Territory> all, int id)
        {
            if (id <= 0) return 0;
            // Breadth first order puts a parent's level in the map before its children are
            // reached. For A holding B holding C, B is level 1 and C is level 2, so the height is
            // 2.
            var levels = new Dictionary<int, int> { { id, 0 } };
            int height = 0;
            foreach (var t in Descendants(all, id))
            {
                int parentLevel;
                int level = levels.TryGetValue(t.ParentId, out parentLevel) ? parentLevel + 1 : 1;
                levels[t.Id] = level;
                if (level > height) height = level;
            }
            return height;
        }

        // From the nearest parent outwards; the territory itself is not included.
        internal static List<Territory> Ancestors(IReadOnlyList<Territory> all, int id)
        {
            var byId = new Dictionary<int, Territory>(all.Count);
            foreach (var t in all) byId[t.Id] = t;

            var chain = new List<Territory>();
            Territory cur;
            if (!byId.TryGetValue(id, out cur)) return chain;
            // The out argument moves cur to the parent. The walk ends at a root or a missing
            // parent, and the count bound ends a loop, whose members may then be listed more than
            // once.
            while (cur.ParentId > 0 && chain.Count <= all.Count && byId.TryGetValue(cur.ParentId, out cur))
                chain.Add(cur);
            return chain;
        }

        internal static bool IsInside(IReadOnlyList<Territory> all, int id, int ancestorId)
        {
            // A territory is never inside itself, and no territory is inside an id of 0 or below.
            if (ancestorId <= 0 || id == ancestorId) return false;
            foreach (var t in Ancestors(all, id))
                if (t.Id == ancestorId) return true;
            return false;
        }

        // ----------------------------------------------------------
        // Labels
        // ----------------------------------------------------------

        internal static string RuleLabel(TerritoryFlags rule)
        {
            switch (rule)
            {
                case TerritoryFlags.BuildProtect: return "Building";
                case TerritoryFlags.AccessProtect: return "Doors, chests & stations";
                case TerritoryFlags.HarvestProtect: return "Harvesting";
                case TerritoryFlags.StructureProtect: return "Buildings cannot be damaged";
                case TerritoryFlags.NoMonsterSpawns: return "No monster spawns";
                case TerritoryFlags.NoRaids: return "No raids";
                case TerritoryFlags.NoSkillLoss: return "No skill loss";
                case TerritoryFlags.Sanctuary: return "Sanctuary effect";
                case TerritoryFlags.Announce: return "Entry / exit banner";
                case TerritoryFlags.ShowOnMap: return "Show on the map";
                case TerritoryFlags.ShowBorder: return "Border on the ground";
                case TerritoryFlags.RunicBarrier: return "Runic barrier";
                case TerritoryFlags.BarrierKeepsOutVisitors: return "Keep non-members out";
                case TerritoryFlags.AutoCloseDoors: return "Doors close by themselves";
                case TerritoryFlags.MapNameOnly: return "Name only on the map";
                case TerritoryFlags.Guards: return "Guards";
                // Any other value, such as several bits at once, is shown by its enum name.
                default: return rule.ToString();
            }
        }

        internal static string GroupLabel(TerritoryFollow group)
        {
            switch (group)
            {
                case TerritoryFollow.PvP: return "PvP";
                case TerritoryFollow.Priority: return "Priority";
                case TerritoryFollow.People: return "Owner and members";
                case TerritoryFollow.SanctuaryValues: return "Sanctuary numbers";
                case TerritoryFollow.EnterText: return "Entry text";
                case TerritoryFollow.LeaveText: return "Exit text";
                case TerritoryFollow.Color: return "Colour";
                default: return group.ToString();
            }
        }

        // What a nested territory sets for itself instead of following its parent.
        internal static List<string> SetsItself(Territory t)
        {
            var own = new List<string>();
            // Null and root territories set nothing for themselves, so the list is empty.
            if (t == null || t.ParentId <= 0) return own;

            // Goes through every named TerritoryFlags value, keeps those TerritoryJson.IsOneRule
            // accepts, and lists those not followed.
            foreach (TerritoryFlags rule in Enum.GetValues(typeof(TerritoryFlags)))
                if (TerritoryJson.IsOneRule(rule) && !t.Follows(rule))
                    own.Add(RuleLabel(rule));

            // The order here is the order the labels are listed in.
            var groups = new[]
            {
                TerritoryFollow.PvP, TerritoryFollow.Priority, TerritoryFollow.People,
                TerritoryFollow.SanctuaryValues, TerritoryFollow.EnterText,
                TerritoryFollow.LeaveText, TerritoryFollow.Color
            };
            foreach (var g in groups)
                if (!t.Follows(g)) own.Add(GroupLabel(g));
            return own;
        }

        // ----------------------------------------------------------
        // Display order
        // ----------------------------------------------------------

        // Each territory followed by its children, depth first. Territories
        // caught in a loop are added at the end as roots.
        internal static List<TreeRow> TreeOrder(IReadOnlyList<Territory> all, Comparison<Territory> siblings = null)
        {
            // Without a comparison, siblings are ordered by id.
            var order = siblings ?? ((a, b) => a.Id.CompareTo(b.Id));

            var ids = new HashSet<int>();
            foreach (var t in all) ids.Add(t.Id);

            var under = new Dictionary<int, List<Territory>>();
            foreach (var t in all)
            {
                // A territory whose parent is missing, is itself, or is 0 or below is filed under
                // 0 with the roots.
                int parentId = t.ParentId > 0 && t.ParentId != t.Id && ids.Contains(t.ParentId) ? t.ParentId : 0;
                List<Territory> list;
                if (!under.TryGetValue(parentId, out list))
                    under[parentId] = list = new List<Territory>();
                list.Add(t);
            }
            foreach (var list in under.Values) list.Sort(order);

            var rows = new List<TreeRow>(all.Count);
            var seen = new HashSet<int>();

            // Depth first. seen stops any territory being added twice, so a loop is cut where it
            // first repeats.
            void Walk(Territory t, int depth)
            {
                if (!seen.Add(t.Id)) return;
                rows.Add(new TreeRow { Territory = t, Depth = depth });
                List<Territory> children;
                if (under.TryGetValue(t.Id, out children))
                    foreach (var c in children) Walk(c, depth + 1);
            }

            List<Territory> roots;
            if (under.TryGetValue(0, out roots))
                foreach (var r in roots) Walk(r, 0);

            // Territories in a loop are never reached from a root. Each one left is walked as a
            // root at depth 0, in sibling order, and pulls the rest of its loop in under it.
            var left = new List<Territory>();
            foreach (var t in all)
                if (!seen.Contains(t.Id)) left.Add(t);
            left.Sort(order);
            foreach (var t in left) Walk(t, 0);

            return rows;
        }

        // Keeps the given order but moves each child ahead of its ancestors.
        internal static List<Territory> ChildrenFirst(List<Territory> sorted)
        {
            int count = sorted.Count;
            bool nested = false;
            for (int i = 0; i < count && !nested; i++)
                nested = sorted[i].ParentId > 0;
            // With nothing nested, the same list instance is returned unchanged.
            if (!nested) return sorted;

            var byId = new Dictionary<int, Territory>(count);
            foreach (var t in sorted) byId[t.Id] = t;

            var result = new List<Territory>(count);
            foreach (var t in sorted)
            {
                // The insert point starts at the end and moves in front of the earliest ancestor
                // already placed. Say A is a root and B is inside A, given as [A, B]: A goes to 0,
                // and B finds A at index 0, so the list becomes [B, A].
                int at = result.Count;
                var cur = t;
                int steps = 0;
                while (true)
                {
                    Territory parent;
                    // The walk stops after ten parents, at a root or missing parent, or when the
                    // chain comes back to t itself.
                    if (steps > 9 || cur.ParentId <= 0 || !byId.TryGetValue(cur.ParentId, out parent)
                        || ReferenceEquals(parent, t))
                        break;
                    int index = result.IndexOf(parent);
                    if (index >= 0 && index < at) at = index;
                    cur = parent;
                    steps++;
                }
                result.Insert(at, t);
            }
            return result;
        }

        /// <summary>
        /// One display row: the territory and how far it sits under its root, 0 for roots and for
        /// territories placed at the end.
        /// </summary>
        internal struct TreeRow
        {
            public Territory Territory;
            public int Depth;
        }
    }
}
