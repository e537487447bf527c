// Doors: one built or found in the world, the player's use key on the nearest, and the state of every door's
// record (open or closed, and which machine owns it). A territory with "Doors close by themselves" closes them
// on the server AutoCloseDelay seconds after they were opened, once nobody stands within the clearance.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        // How far the use key reaches.
        const float DoorReach = 5f;

        /// <summary>
        /// Maps the kind word of :door to a prefab name; the word is lowercased first, so "Window"
        /// matches too.
        /// </summary>
        static readonly Dictionary<string, string> s_doorKinds = new Dictionary<string, string>
        {
            { "door", "wood_door" }, { "window", "wood_window" }, { "key", "key_door" }, { "oneway", "oneway_door" }
        };

        /// <summary>
        /// Any non-zero state of a door record reads as open, zero as closed.
        /// </summary>
        static string DoorState(int state) => state != 0 ? "open" : "closed";

        [Verb("door", ":door x z [door|window|key|oneway] - builds a wooden door (or window shutters) there; a key door or a one-way door is one the world put there")]
        static void DoorVerb(string[] args)
        {
            // x and z are read before the kind, so a missing coordinate is reported even when the
            // kind is also wrong.
            Vector3 at = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            string kind = args.Length > 2 ? args[2].ToLowerInvariant() : "door";
            // args[2] is safe here: only a word typed as the third argument can miss, since the
            // default "door" is always in the table.
            if (!s_doorKinds.TryGetValue(kind, out string name)) throw new ArgumentException("'" + args[2] + "' is not door, window, key or oneway");
            // Passing a one-element array reuses PrefabArg's "no prefab" error for a kind whose
            // prefab the scene lacks.
            GameObject prefab = PrefabArg(new[] { name }, 0);
            // A prefab without a Piece is instantiated directly, with no player involved; one with
            // a Piece goes through the player's placing below.
            if (prefab.GetComponent<Piece>() == null)
            {
                Object.Instantiate(prefab, at, Quaternion.identity);
                Out("A " + name + " stands at " + Spot(at) + ".");
                return;
            }
            Player p = Me();
            // A null result means the placing was refused; WindowNote adds a reason only when a
            // window holds the player's input.
            Out(p.StandInPlacePiece(prefab, at, Quaternion.identity) != null ? "Built " + name + " at " + Spot(at) + "." : "Nothing built" + WindowNote(p) + ".");
        }

        [Verb("open", ":open [key] - the use key on the nearest door within reach: opens or closes it; with 'key', uses its key on a locked one")]
        static void OpenDoor(string[] args)
        {
            Player p = Me();
            // The nearest active Door by horizontal distance; reach is also measured on x and z
            // only, so a height difference never puts a door out of reach.
            Door door = NearestOf<Door>(p.transform.position);
            if (door == null || Utils.DistanceXZ(door.transform.position, p.transform.position) > DoorReach) { Out("There is no door within reach."); return; }
            string name = ZNetView.GetPrefabName(door.gameObject) + " at " + Spot(door.transform.position);
            // The state before the use is kept to explain a refusal afterwards.
            int before = door.GetState();
            bool useKey = args.Length > 0 && args[0].Equals("key", StringComparison.OrdinalIgnoreCase);
            // With "key" the door's own key item data is offered through UseItem, or null when it
            // has no key item; otherwise the player interacts as with the use key.
            if (useKey ? door.UseItem(p, door.m_keyItem != null ? door.m_keyItem.m_itemData : null) : p.StandInInteract(door.gameObject))
            {
                Out("The " + name + " is " + DoorState(door.GetState()) + ".");
                return;
            }
            // The reason is picked in order: a closed door with a key item, used without "key", is
            // locked; an open door flagged m_canNotBeClosed does not close from this side; else
            // only the window note, which may be empty.
            string why = before == 0 && door.m_keyItem != null && !useKey ? ": it is locked (:open key)"
                : before != 0 && door.m_canNotBeClosed ? ": it does not close from this side" : WindowNote(p);
            Out("The " + name + " stays " + DoorState(before) + why + ".");
        }

        [Verb("doors", ":doors - every door in the world: open or closed, and which machine owns its record")]
        static void Doors(string[] args)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) throw new ArgumentException("there is no world");
            // Walks every ZDO record, not just the loaded objects; records whose prefab the scene
            // does not know are skipped by the null-conditional, and the list is ordered by uid so
            // repeated calls print in the same order.
            var doors = ZDOMan.instance.StandInAllZDOs()
                .Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Door>() != null)
                .OrderBy(z => z.m_uid.ID).ToList();
            if (doors.Count == 0) { Out("There are no doors."); return; }
            foreach (ZDO z in doors)
                Out("  " + ZNetScene.instance.GetPrefab(z.GetPrefab()).name + " at " + Spot(z.GetPosition()) + ": " + DoorState(z.GetInt(ZDOVars.s_state, 0))
                    + ", owned by " + (z.IsOwner() ? "this machine" : "session " + z.GetOwner()));
        }
    }
}
