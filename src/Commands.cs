/*
 * Turns typed console commands and the Infinity Hammer tools' command lines into territory
 * requests for the server. Register builds every command and binds it to a handler. Handlers that
 * take a spot first pass through TryAim, which checks request permission and reads x= and z=, and
 * then TargetAt, which finds the governing territory. Remove and combine are two-step: static
 * fields remember the armed territory and the time it was armed, measured with
 * Time.realtimeSinceStartup. Some handlers check locally before calling TerritoryClient.Send;
 * terr_parent runs the server's parent rule before its request goes out.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TerroritySmellatory
{
    // The territory console commands: the panel toggle, the forms the hammer tools run (terr_place,
    // terr_remove_at, terr_edit_at, terr_combine_at), terr_here, and the list, delete, parent, combine,
    // reload and whoami commands.
    internal static class Commands
    {
        /// <summary>
        /// Seconds within which a second remove on the same territory deletes it.
        /// </summary>
        private const float ConfirmSeconds = 6f;
        /// <summary>
        /// Id of the territory armed for removal; 0 means none, and it goes back to 0 once the
        /// delete is sent.
        /// </summary>
        private static int _removeArmedFor;
        /// <summary>
        /// Starting far in the past keeps the elapsed time over the window until something is
        /// armed.
        /// </summary>
        private static float _removeArmedAt = -1000f;

        // combine puts TWO territories together: the first place marks one - it stays and keeps its name and its
        // rules - the second place joins the one aimed at into it.
        internal const float CombineSeconds = 15f;
        /// <summary>
        /// Id of the territory picked to stay; 0 means nothing is armed, and callers read it
        /// through CombineArmedFor so an expired pick counts as 0.
        /// </summary>
        private static int   _combineInto;
        private static float _combineArmedAt = -1000f;

        /// <summary>
        /// The handlers read their values from Args[1] onward, so Args[0] holds the command word
        /// itself.
        /// </summary>
        internal static void Register()
        {
            new Terminal.ConsoleCommand("terr", "Opens or closes the territory panel.",
                args => TerritoryPanel.Toggle());

            new Terminal.ConsoleCommand("terr_place", "x=<x> z=<z> [y=] [r= | w= d=] [a=] - what Infinity Hammer's Territory tool runs. Creates a territory with the panel's rules, or adds ground to or moves a part of the territory armed in the panel. Admins.",
                Place);

            new Terminal.ConsoleCommand("terr_remove_at", "x=<x> z=<z> - what the 'Territory remove' hammer tool runs: removes the territory governing that spot, every part of it, on the second use within a few seconds. Admins.",
                RemoveAt);

            new Terminal.ConsoleCommand("terr_edit_at", "x=<x> z=<z> - what the 'Territory edit' hammer tool runs: opens the panel on the territory governing that spot, marking the part it landed in. Admins.",
                EditAt);

            // The help text formats CombineSeconds, so the window it shows is the one
            // CombineArmedFor checks.
            new Terminal.ConsoleCommand("terr_combine_at", string.Format("x=<x> z=<z> - what the 'Territory combine' hammer tool runs: the first use picks the territory to keep, a use inside another within {0:0} s joins that one into it. Admins.", CombineSeconds),
                CombineAt);

            new Terminal.ConsoleCommand("terr_here", "[radius] - marks a circle around you with the panel's rules - or, when the panel has armed it, adds the circle to a territory or moves a part there. No hammer needed. Admins.",
                Here);

            new Terminal.ConsoleCommand("terr_list", "Lists this world's territories as a tree - each sub-territory under the one it sits in, with what it sets itself - with every part of a combined one and each one's rules.",
                List);

            new Terminal.ConsoleCommand("terr_delete", "<id> [tree] - deletes a territory, every part of it. The territories inside it keep the rules they had and move up one level; with 'tree' they are deleted too. Admins.",
                Delete);

            new Terminal.ConsoleCommand("terr_parent", "<id> <parent id | none> [follow] - puts a territory inside another, or back at the top level. It keeps the settings it has, unless you add 'follow': then it takes all of the parent's and follows it. Admins.",
                SetParent);

            new Terminal.ConsoleCommand("terr_combine", "<into id> <from id> - joins the second territory into the first: its ground, owner and members join; its own name and rules are dropped. Admins.",
                Combine);

            // Only the operation goes out, with no territory and zero ids; the server does the
            // re-reading.
            new Terminal.ConsoleCommand("terr_reload", "Makes the server re-read its territory file from disk. Admins.",
                args => TerritoryClient.Send(RequestOp.Reload, null, 0, 0, 0));

            new Terminal.ConsoleCommand("terr_whoami", "Shows your player id, what the server says about you, and what this game knows about territories.",
                WhoAmI);
        }

        /// <summary>
        /// Takes the aim height from the player's feet, or 0 with no local player, and lets
        /// PlacementArgs fill in the default size from the hammer config; whether this creates a
        /// territory or edits the armed one is left to TerritoryPanel.SubmitPlacement.
        /// </summary>
        private static void Place(Terminal.ConsoleEventArgs args)
        {
            float aimY = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position.y : 0f;
            Territory shape;
            if (PlacementArgs.TryParse(args.Args, aimY, TSConfig.HammerInitialSize.Value, out shape))
                TerritoryPanel.SubmitPlacement(shape);
            else
                TerritoryClient.Print("terr_place needs at least x= and z= (Infinity Hammer's Territory tool fills them in).");
        }

        // Infinity Hammer's 'Territory remove' tool runs this: take the spot, remove the territory under it.
        // Removal asks again once per territory within 6 s. A territory with other parts gets all of them,
        // and says so.
        private static void RemoveAt(Terminal.ConsoleEventArgs args)
        {
            Vector3 point;
            if (!TryAim(args, out point)) return;
            Territory target = TargetAt(point);
            if (target == null) return;

            // Example: a use on #7 at t=100 arms it; another on #7 at t=104 gives 4 <= 6 and sends
            // the delete, while one at t=107 gives 7 > 6 and only re-arms. A use on a different
            // territory always re-arms for that one.
            if (_removeArmedFor == target.Id && Time.realtimeSinceStartup - _removeArmedAt <= ConfirmSeconds)
            {
                // Cleared first, so a third use starts a new confirmation rather than sending a
                // second delete.
                _removeArmedFor = 0;
                TerritoryClient.Send(RequestOp.Delete, null, target.Id);
                return;
            }

            _removeArmedFor = target.Id;
            _removeArmedAt = Time.realtimeSinceStartup;
            string parts = target.PartCount > 1 ? string.Format(" - all {0} parts", target.PartCount) : "";
            // Children are counted from the local index; the message says they stay because a
            // plain Delete is what gets sent.
            int children = Inheritance.ChildrenOf(TerritoryIndex.All, target.Id).Count;
            string kids = children == 0 ? "" : children == 1 ? " (the sub-territory inside it stays)" : string.Format(" (the {0} sub-territories inside it stay)", children);
            string message = string.Format("Place again inside '{0}' (#{1}) within {2:0} s to REMOVE it{3}{4}",
                target.DisplayName, target.Id, ConfirmSeconds, parts, kids);
            // The same text goes to the screen centre and, with a full stop, to the console.
            Say(message);
            TerritoryClient.Print(message + ".");
        }

        private static void EditAt(Terminal.ConsoleEventArgs args)
        {
            Vector3 point;
            if (!TryAim(args, out point)) return;
            Territory target = TargetAt(point);
            if (target == null) return;
            // PartAt picks the part the spot fell in, so the panel opens with that part marked;
            // the point's y is 0, as TryAim built it.
            TerritoryPanel.OpenEditing(target, target.Ground.PartAt(point));
        }

        // The first place arms, the second (anywhere in another territory, in time) joins that one into the first.
        // Placing inside the armed one again cancels.
        // Zero after the window runs out.
        internal static int CombineArmedFor
        {
            // Example: armed at t=50, this returns the id through t=65 and 0 from then on; the
            // field itself is not cleared on expiry.
            get { return _combineInto != 0 && Time.realtimeSinceStartup - _combineArmedAt <= CombineSeconds ? _combineInto : 0; }
        }

        private static void CombineAt(Terminal.ConsoleEventArgs args)
        {
            Vector3 point;
            if (!TryAim(args, out point)) return;

            // If the armed territory is no longer in the index, pending is null and this use arms
            // afresh instead of combining.
            int pendingInto = CombineArmedFor;
            Territory pending = pendingInto != 0 ? TerritoryIndex.Find(pendingInto) : null;
            Territory target = TargetAt(point);
            // A spot in open country changes nothing: an armed pick stays armed and its window
            // keeps running.
            if (target == null)
            {
                if (pending != null)
                    TerritoryClient.Print(string.Format("Still armed: place inside another territory within {0:0} s of the first to join it into '{1}'.", CombineSeconds, pending.DisplayName));
                return;
            }

            if (pending == null)
            {
                _combineInto = target.Id;
                _combineArmedAt = Time.realtimeSinceStartup;
                Say("Now place inside the territory to join into '" + target.DisplayName + "'");
                TerritoryClient.Print(string.Format("'{0}' (#{1}) stays. Within {2:0} s, place inside another territory to join it into this one - or inside '{0}' again to cancel.",
                    target.DisplayName, target.Id, CombineSeconds));
                return;
            }

            // Cleared before either outcome, so both a join and a cancel end the armed state.
            _combineInto = 0;
            if (target.Id == pending.Id)
            {
                Say("Combine cancelled");
                TerritoryClient.Print("Combine cancelled: '" + pending.DisplayName + "' was picked twice.");
                return;
            }
            Say("Joining '" + target.DisplayName + "' into '" + pending.DisplayName + "'");
            // pending.Id stays and target.Id is joined into it, the same order as terr_combine
            // <into> <from>.
            TerritoryClient.Send(RequestOp.Combine, null, pending.Id, target.Id);
        }

        // args carries x= and z=; the point's y is 0.
        private static bool TryAim(Terminal.ConsoleEventArgs args, out Vector3 point)
        {
            // Set before any early return because it is an out parameter.
            point = Vector3.zero;
            string denied;
            // When requests are not allowed, only the refusal text is printed and the caller
            // stops.
            if (!TerritoryClient.MayRequest(out denied)) { TerritoryClient.Print(denied); return false; }

            var pairs = PlacementArgs.KeyValues(args.Args);
            float x, z;
            if (!PlacementArgs.TryFloat(pairs, "x", out x) || !PlacementArgs.TryFloat(pairs, "z", out z))
            { TerritoryClient.Print("Needs x= and z= (the hammer tool fills them in)."); return false; }
            // The tool arguments carry no height, so y is fixed at 0.
            point = new Vector3(x, 0f, z);
            return true;
        }

        private static Territory TargetAt(Vector3 point)
        {
            // Returns null after telling the player both on screen and in the console, so callers
            // only need to return.
            Territory target = TerritoryIndex.GoverningAt(point);
            if (target == null)
            {
                Say("No territory here");
                TerritoryClient.Print("No territory at (" + F(point.x) + ", " + F(point.z) + ").");
            }
            return target;
        }

        // `terr_here` - with no hammer: a circle around the player, of the given radius or the panel's,
        // submitted like a placement.
        private static void Here(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { TerritoryClient.Print("You need to be in the world."); return; }

            float radius;
            // Uses Args[1] parsed in invariant culture when it parses, otherwise the panel's
            // radius: "terr_here 12.5" gives 12.5, "terr_here abc" or no argument gives
            // HereRadius.
            radius = args.Args.Length > 1 && float.TryParse(args.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius) ? radius : TerritoryPanel.HereRadius;

            Vector3 feet = player.transform.position;
            // A circle centred on the player's feet, its half sizes both equal to the radius, sent
            // the same way a hammer placement is.
            TerritoryPanel.SubmitPlacement(new Territory { Kind = TerritoryShapeKind.Circle, X = feet.x, Y = feet.y, Z = feet.z, HalfX = radius, HalfZ = radius });
        }

        private static void Delete(Terminal.ConsoleEventArgs args)
        {
            int id;
            if (args.Args.Length < 2 || !TryId(args.Args[1], out id))
            {
                TerritoryClient.Print("Usage: terr_delete <id> [tree]   (terr_list shows the ids; 'tree' deletes the territories inside it as well)");
                return;
            }
            // A third word "tree", in any case, picks DeleteTree; anything else or nothing sends a
            // plain Delete.
            TerritoryClient.Send(args.Args.Length > 2 && string.Equals(args.Args[2], "tree", StringComparison.OrdinalIgnoreCase) ? RequestOp.DeleteTree : RequestOp.Delete, null, id);
        }

        private static void SetParent(Terminal.ConsoleEventArgs args)
        {
            const string usage = "Usage: terr_parent <id> <parent id | none> [follow]   (terr_list shows the ids)";
            // parent stays 0 for "none", and 0 means the top level.
            int id, parent = 0;
            if (args.Args.Length < 3 || !TryId(args.Args[1], out id))
            { TerritoryClient.Print(usage); return; }

            string third = args.Args[2];
            // The second argument must be "none" or a non-negative integer; "0" is accepted too
            // and means the top level just like "none".
            if (!string.Equals(third, "none", StringComparison.OrdinalIgnoreCase) && (!TryId(third, out parent) || parent < 0))
            { TerritoryClient.Print(usage); return; }

            Territory target = TerritoryIndex.Find(id);
            if (target == null) { TerritoryClient.Print(string.Format("There is no territory #{0}.", id)); return; }
            // Only a positive parent is looked up, and it must exist in the local index before
            // anything is sent.
            Territory inside = parent > 0 ? TerritoryIndex.Find(parent) : null;
            if (parent > 0 && inside == null) { TerritoryClient.Print(string.Format("There is no territory #{0} to put it inside.", parent)); return; }

            // The server's rule, checked here before the request goes out.
            string refusal = Inheritance.CheckParent(TerritoryIndex.All, id, Math.Max(parent, 0));
            if (refusal != null) { TerritoryClient.Print("Refused: " + refusal); return; }

            // `follow` is the one way a parent reaches INTO a setting a child has set for itself.
            bool pull = parent > 0 && args.Args.Length > 3 && string.Equals(args.Args[3], "follow", StringComparison.OrdinalIgnoreCase);
            // Nothing is sent when the parent would not change, unless follow is given, since
            // follow still has values to pull.
            if (target.ParentId == Math.Max(parent, 0) && !pull)
            { TerritoryClient.Print(parent > 0 ? string.Format("#{0} is already inside #{1}.", id, parent) : string.Format("#{0} is already at the top level.", id)); return; }

            // The change is built on a clone and sent whole as an Update for the same id.
            Territory updated = target.Clone();
            updated.ParentId = Math.Max(parent, 0);
            // Every reparent clears the follow marks; with follow, PullAll then fills the copy
            // from the parent, and without it the territory keeps its own values and follows
            // nothing.
            updated.FollowFlags = TerritoryFlags.None;
            updated.Follow = TerritoryFollow.None;
            if (pull) Inheritance.PullAll(updated, inside);
            TerritoryClient.Send(RequestOp.Update, updated, id);
        }

        private static void Combine(Terminal.ConsoleEventArgs args)
        {
            int into, from;
            if (args.Args.Length < 3 || !TryId(args.Args[1], out into) || !TryId(args.Args[2], out from))
            { TerritoryClient.Print("Usage: terr_combine <into id> <from id> - the second joins the first and keeps nothing of its own but its ground, owner and members (terr_list shows the ids)."); return; }
            // Only combining a territory with itself is refused here; whether both ids exist is
            // left to the server.
            if (into == from) { TerritoryClient.Print("A territory cannot be combined with itself."); return; }
            TerritoryClient.Send(RequestOp.Combine, null, into, from);
        }

        private static void List(Terminal.ConsoleEventArgs args)
        {
            // Works from the local snapshot, and an empty one is worded by whether any list has
            // arrived yet.
            var all = TerritoryIndex.All;
            if (all.Count == 0)
            { TerritoryClient.Print(TerritoryClient.HasSnapshot ? "This world has no territories." : "No territory list has arrived from the server yet."); return; }

            // The position is only used for the distance column, which is left out when there is
            // no local player.
            Vector3 where = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Down the tree, root territories first - a sub-territory sits under the one it is inside.
            var rows = Inheritance.TreeOrder(all, delegate(Territory a, Territory b)
            {
                int byName = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
                return byName != 0 ? byName : a.Id.CompareTo(b.Id);
            });
            foreach (Inheritance.TreeRow row in rows)
            {
                Territory t = row.Territory;
                // Two spaces per level of depth, so a territory two levels down is indented by
                // four.
                string indent = new string(' ', row.Depth * 2);

                var line = new StringBuilder();
                line.Append(indent).Append(string.Format("#{0} '{1}' - ", t.Id, t.DisplayName));
                // A one-part territory shows its shape summary here; a combined one shows only its
                // part count and lists each part below.
                line.Append(t.PartCount > 1 ? string.Format("{0} parts", t.PartCount) : PanelMath.PartSummary(t.Shape));
                if (Player.m_localPlayer != null)
                    line.Append(string.Format(", {0:0} m away", t.Ground.DistanceOutside(where)));
                line.Append(string.Format(", owner {0}, {1} member(s), priority {2}",
                    string.IsNullOrEmpty(t.OwnerName) ? "none" : t.OwnerName, t.Members.Count, t.Priority));
                TerritoryClient.Print(line.ToString());

                // For a sub-territory: what it sets itself, and where that leaves the rest.
                if (t.IsSub)
                {
                    // The parent may be missing from the local index, in which case its name shows
                    // as "?".
                    Territory parent = TerritoryIndex.Find(t.ParentId);
                    var mine = Inheritance.SetsItself(t);
                    string sets = mine.Count == 0 ? "follows it for everything" : "sets itself: " + string.Join(", ", mine.ToArray());
                    TerritoryClient.Print(indent + string.Format("    inside #{0} '{1}': ", t.ParentId, parent != null ? parent.DisplayName : "?") + sets);
                }

                if (t.PartCount > 1)
                    for (int i = 0; i < t.PartCount; i++)
                        TerritoryClient.Print(indent + string.Format("    part {0}: {1}", i + 1, PanelMath.PartSummary(t.GetPart(i))));

                // The feature lines are built with the configured auto-close delay, joined with
                // semicolons, and printed only when there are any.
                string features = string.Join("; ", t.FeatureLines(TSConfig.AutoCloseDelay.Value).ToArray());
                if (features.Length > 0) TerritoryClient.Print(indent + "    " + features);
            }
        }

        // When a hammer tool does nothing, this shows which end of the chain broke - usually whether the server
        // counts this player as an admin, and whether Infinity Hammer's tool file has this mod's commands in it.
        private static void WhoAmI(Terminal.ConsoleEventArgs args)
        {
            Player me = Player.m_localPlayer;
            // Printed before the world check, so it also answers when no world is loaded.
            TerritoryClient.Print("player: " + (me != null ? string.Format("{0} (id {1})", me.GetPlayerName(), me.GetPlayerID()) : "none"));
            if (ZNet.instance == null) { TerritoryClient.Print("not in a world"); return; }

            // On the server machine the admin line is stated outright; elsewhere it comes from the
            // snapshot, if one has arrived.
            if (ZNet.instance.IsServer())
                TerritoryClient.Print("this machine IS the server (host / single player): you are its admin");
            else
                TerritoryClient.Print(TerritoryClient.HasSnapshot
                    ? string.Format("server says: {0}, admins bypass protections: {1}", TerritoryClient.IsAdmin ? "ADMIN" : "not an admin", TerritoryClient.AdminsBypass)
                    : "the server has not sent a territory list yet (it does once your character is in the world)");

            TerritoryClient.Print(string.Format("territories known: {0}, server revision {1}", TerritoryIndex.All.Count, TerritoryClient.ServerRevision));
            Territory here = Presence.Current;
            // For a sub-territory the chain of ancestors from Inheritance.Ancestors is joined with
            // " > ".
            string inAnother = here != null && here.IsSub ? ", inside " + string.Join(" > ", Inheritance.Ancestors(TerritoryIndex.All, here.Id).Select(a => "'" + a.DisplayName + "'").ToArray()) : "";
            TerritoryClient.Print(here != null
                ? string.Format("standing in #{0} '{1}'{2} - you are {3}", here.Id, here.DisplayName, inAnother, me != null && here.IsMember(me.GetPlayerID()) ? "a member" : "not a member")
                : "standing in open country");
            TerritoryClient.Print("Infinity Hammer: " + (InfinityHammerBridge.Installed ? "installed" : "not installed") + ", tool file: " + InfinityHammerBridge.ToolFilePath);
            string armed = TerritoryPanel.ArmedAction;
            if (armed != null) TerritoryClient.Print("armed: the next placement " + armed);
            int pendingCombine = CombineArmedFor;
            // The remaining time is CombineSeconds minus the elapsed time: armed 4 s ago, it shows
            // 11 s more.
            if (pendingCombine != 0) TerritoryClient.Print(string.Format("combine tool: armed to join a territory into #{0}, for {1:0} s more", pendingCombine, CombineSeconds - (Time.realtimeSinceStartup - _combineArmedAt)));
        }

        private static void Say(string text)
        {
            // Skipped when there is no MessageHud, so callers still print their console line.
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null);
        }

        private static bool TryId(string s, out int id)
        {
            // Invariant culture and integer style, so a leading minus sign parses; SetParent
            // rejects negative parents itself.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }

        private static string F(float v)
        {
            // At most one decimal: 12.34 prints as "12.3" and 5 as "5".
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
