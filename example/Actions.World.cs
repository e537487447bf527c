// The player in the world, where a territory's protections and rules meet him: building (place, remove,
// repair, dig), a chest, a pickable, a hit on a piece, spawns (the world's, a spawn point's, a nest's), a raid,
// a death and the skills it costs, the inventory window. Each goes through the stand-in game the way the game
// runs it, so the plug-in's patches act where they act in the game.
// To meet them as someone who is not a member: the host is always an admin, and admins pass through while
// AdminsBypassProtection is on; set it to false in <data>/config/weldevex.terroritysmellatory.cfg, and start
// with --name/--id of a player whom the territory (made with terr_here, or written in the world file with its
// owner and members, then terr_reload) does not count as owner or member.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        /// <summary>
        /// Argument i must exist and name a prefab the scene knows; without a scene every name is
        /// reported as unknown.
        /// </summary>
        static GameObject PrefabArg(string[] args, int i)
        {
            if (args.Length <= i) throw new ArgumentException("needs a prefab name");
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[i]) : null;
            if (prefab == null) throw new ArgumentException("no prefab '" + args[i] + "'");
            return prefab;
        }

        // The nearest thing of a kind in the world (prefabs sit inactive and are left out).
        static T NearestOf<T>(Vector3 to) where T : Component =>
            Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.activeInHierarchy)
                .OrderBy(c => Utils.DistanceXZ(c.transform.position, to)).FirstOrDefault();

        /// <summary>
        /// Only x and z, one decimal each: (12.34, 5, -3) prints "(12.3, -3)".
        /// </summary>
        static string Spot(Vector3 p) => "(" + F(p.x) + ", " + F(p.z) + ")";

        /// <summary>
        /// Current and full health of a piece, empty when it has no WearNTear.
        /// </summary>
        static string HealthOf(WearNTear wear) => wear == null ? "" : " (health " + F(wear.GetHealth()) + "/" + F(wear.m_health) + ")";

        // Why the player's click did nothing when no rule of the game says so: a window has his input.
        static string WindowNote(Player p) => p.StandInTakesInput() ? "" : " - a window is open and takes your input";

        /// <summary>
        /// The item's data is taken from its prefab in ObjectDB, which must be loaded and hold that
        /// item.
        /// </summary>
        static ItemDrop.ItemData ToolData(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

        [Verb("place", ":place PREFAB x z - builds a piece (wood_wall, piece_chest_wood, ...) there")]
        static void Place(string[] args)
        {
            Player p = Me();
            GameObject prefab = PrefabArg(args, 0);
            Vector3 at = Ground(Num(args, 1, "x"), Num(args, 2, "z"));
            GameObject built = p.StandInPlacePiece(prefab, at, Quaternion.identity);
            Out(built != null ? "Built " + prefab.name + " at " + Spot(at) + "." : "Nothing built" + WindowNote(p) + ".");
        }

        [Verb("chest", ":chest x z - builds a chest there")]
        static void Chest(string[] args) => Place(new[] { "piece_chest_wood" }.Concat(args).ToArray());

        [Verb("remove", ":remove - removes the nearest piece with the hammer")]
        static void Remove(string[] args)
        {
            Player p = Me();
            // The nearest active Piece by horizontal distance, however far away.
            Piece piece = NearestOf<Piece>(p.transform.position);
            if (piece == null) { Out("There is no piece near you."); return; }
            // The name is taken before the removal, which may destroy the piece.
            string name = piece.name + " at " + Spot(piece.transform.position);
            Out(p.StandInRemovePiece(piece) ? "Removed " + name + "." : name + " stays" + WindowNote(p) + ".");
        }

        [Verb("repair", ":repair - repairs the nearest piece with the hammer")]
        static void Repair(string[] args)
        {
            Player p = Me();
            Piece piece = NearestOf<Piece>(p.transform.position);
            if (piece == null) { Out("There is no piece near you."); return; }
            bool done = p.StandInRepair(piece);
            // The health is read after the attempt, so it shows the result of a repair or the
            // unchanged health after a refusal.
            Out((done ? "Repaired " : "Not repaired" + WindowNote(p) + ": ") + piece.name + HealthOf(piece.GetComponent<WearNTear>()) + ".");
        }

        [Verb("dig", ":dig x z - swings the hoe at the ground there")]
        static void Dig(string[] args)
        {
            Player p = Me();
            Vector3 at = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            // The hoe swings at the ground point with no target object.
            Out(p.StandInAttack(ToolData("Hoe"), null, at) ? "The ground is dug at " + Spot(at) + "." : "The ground stays as it was" + WindowNote(p) + ".");
        }

        [Verb("openchest", ":openchest - opens the nearest chest")]
        static void OpenChest(string[] args)
        {
            Player p = Me();
            // The nearest active Container of any kind, not only chests, and at any distance.
            Container chest = NearestOf<Container>(p.transform.position);
            if (chest == null) { Out("There is no chest near you."); return; }
            Out(p.StandInInteract(chest.gameObject) ? "The chest at " + Spot(chest.transform.position) + " is open." : "The chest stays shut" + WindowNote(p) + ".");
        }

        [Verb("pick", ":pick x z - a mushroom grows there and you pick it")]
        static void Pick(string[] args)
        {
            Player p = Me();
            Vector3 at = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            // A fresh mushroom is made for every call, then picked by the player's interaction;
            // one that is not picked stays where it grew.
            GameObject mushroom = Object.Instantiate(PrefabArg(new[] { "Pickable_Mushroom" }, 0), at, Quaternion.identity);
            Out(p.StandInInteract(mushroom) ? "You picked the mushroom at " + Spot(at) + "." : "The mushroom at " + Spot(at) + " is not picked" + WindowNote(p) + ".");
        }

        [Verb("ruin", ":ruin PREFAB x z - a piece the world put there, that no player built")]
        static void Ruin(string[] args)
        {
            GameObject prefab = PrefabArg(args, 0);
            Vector3 at = Ground(Num(args, 1, "x"), Num(args, 2, "z"));
            // Instantiated straight into the world, not through the player, so no builder is
            // behind it.
            Object.Instantiate(prefab, at, Quaternion.identity);
            Out("A " + prefab.name + " no one built stands at " + Spot(at) + ".");
        }

        [Verb("hit", ":hit x z [pickaxe|chop|blunt] - hits the piece nearest to there (a club unless said)")]
        static void Hit(string[] args)
        {
            Player p = Me();
            Vector3 at = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            string kind = args.Length > 2 ? args[2].ToLowerInvariant() : "blunt";
            // The tool word picks an item (a club unless said); any other word is refused before a
            // piece is looked for.
            string tool = kind == "pickaxe" ? "PickaxeAntler" : kind == "chop" ? "AxeStone" : kind == "blunt" ? "Club"
                : throw new ArgumentException("'" + args[2] + "' is not pickaxe, chop or blunt");
            // The piece nearest the given point, not nearest the player.
            Piece piece = NearestOf<Piece>(at);
            if (piece == null) { Out("There is no piece there."); return; }
            WearNTear wear = piece.GetComponent<WearNTear>();
            string name = piece.name + " at " + Spot(piece.transform.position);
            // Without a WearNTear there is no health to compare: a landed swing is then reported
            // as breaking the piece.
            float before = wear != null ? wear.GetHealth() : 0f;
            if (!p.StandInAttack(ToolData(tool), piece.gameObject, piece.transform.position)) { Out("Your swing does not land on " + name + WindowNote(p) + "."); return; }
            // Health at or below zero reads as broken, lower than before as damaged, otherwise
            // untouched.
            if (wear == null || wear.GetHealth() <= 0f) Out("The " + ToolData(tool).m_shared.m_name + " breaks " + name + ".");
            else if (wear.GetHealth() < before) Out("The " + ToolData(tool).m_shared.m_name + " damages " + name + HealthOf(wear) + ".");
            else Out("The " + ToolData(tool).m_shared.m_name + " does nothing to " + name + HealthOf(wear) + ".");
        }

        [Verb("spawn", ":spawn PREFAB x z [world|point|nest] - a creature (Greydwarf, Deer) spawns there: a world spawn (the default), a spawn point's or a nest's")]
        static void Spawn(string[] args)
        {
            GameObject prefab = PrefabArg(args, 0);
            Vector3 at = Ground(Num(args, 1, "x"), Num(args, 2, "z"));
            // The way of spawning defaults to a world spawn; the word is lowercased, so "Nest"
            // works.
            string how = args.Length > 3 ? args[3].ToLowerInvariant() : "world";
            GameObject spawned;
            switch (how)
            {
                case "world":
                    // The world's spawning runs on each zone's SpawnSystem.
                    Vector2s zone = ZoneSystem.GetZone(at);
                    // Takes the first active SpawnSystem lying in the point's zone; when there is
                    // none, one is made at the zone's position and stays in the scene for later
                    // calls.
                    SpawnSystem spawns = Resources.FindObjectsOfTypeAll<SpawnSystem>()
                        .FirstOrDefault(s => s.gameObject.activeInHierarchy && ZoneSystem.GetZone(s.transform.position).Equals(zone));
                    if (spawns == null)
                    {
                        spawns = new GameObject("zone " + zone.x + "," + zone.y, typeof(SpawnSystem)).GetComponent<SpawnSystem>();
                        spawns.transform.position = ZoneSystem.GetZonePos(zone);
                    }
                    spawned = spawns.StandInSpawn(new SpawnSystem.SpawnData { m_prefab = prefab }, at);
                    break;
                case "point":
                    // A new spawner object is left at the point on every call; a null result from
                    // Spawn reports that nothing spawned.
                    CreatureSpawner point = new GameObject("spawner " + prefab.name, typeof(CreatureSpawner)).GetComponent<CreatureSpawner>();
                    point.transform.position = at;
                    point.m_creaturePrefab = prefab;
                    spawned = point.Spawn()?.gameObject;
                    break;
                case "nest":
                    SpawnArea nest = new GameObject("nest " + prefab.name, typeof(SpawnArea)).GetComponent<SpawnArea>();
                    nest.transform.position = at;
                    nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = prefab });
                    // SpawnOne reports success, and only then is the nest's last spawned object
                    // taken.
                    spawned = nest.SpawnOne() ? nest.StandInLastSpawned : null;
                    break;
                default: throw new ArgumentException("'" + args[3] + "' is not world, point or nest");
            }
            // The report gives where the creature actually stands, which may differ from the point
            // asked for.
            Out(spawned != null ? "A " + prefab.name + " spawns at " + Spot(spawned.transform.position) + " (" + how + ")."
                : "No " + prefab.name + " spawns at " + Spot(at) + " (" + how + ").");
        }

        [Verb("raid", ":raid - the raid roll: where a raid could start, at the players")]
        static void Raid(string[] args)
        {
            if (RandEventSystem.instance == null || ZNet.instance == null) throw new ArgumentException("there are no raids here");
            // An empty RandomEvent is checked against the records of all characters; an empty list
            // means no player stands where a raid may start.
            List<Vector3> points = RandEventSystem.instance.StandInEventPoints(new RandomEvent(), ZNet.instance.GetAllCharacterZDOS());
            Out(points.Count == 0 ? "No raid: no player stands where one may start."
                : "A raid may start at " + string.Join(", ", points.Select(Spot)) + ".");
        }

        [Verb("die", ":die - you die where you stand, and rise again")]
        static void Die(string[] args)
        {
            Player p = Me();
            // The skills are printed after the death and before the respawn, so the levels shown
            // are those left after the death.
            p.StandInKill();
            Out("You died at " + Spot(p.transform.position) + ". " + SkillLevels(p.GetSkills()));
            p.StandInRespawn();
        }

        [Verb("skills", ":skills [SKILL LEVEL] - prints your skills, or trains one to that level")]
        static void SkillsVerb(string[] args)
        {
            Skills skills = Me().GetSkills();
            // With a skill name the level becomes required; the name is passed on as typed.
            if (args.Length > 0) skills.SetSkillLevel(args[0], Num(args, 1, "a level"));
            Out(SkillLevels(skills));
        }

        /// <summary>
        /// Each skill as its name and a level with at most two decimals, in the order StandInLevels
        /// holds them.
        /// </summary>
        static string SkillLevels(Skills skills) => skills.StandInLevels.Count == 0 ? "No skills."
            : "Skills: " + string.Join(", ", skills.StandInLevels.Select(kv => kv.Key + " " + kv.Value.ToString("0.##", CultureInfo.InvariantCulture))) + ".";

        [Verb("inventory", ":inventory - opens or closes the inventory")]
        static void Inventory(string[] args)
        {
            // Called only so that a world without a player fails with its message before the
            // window is toggled.
            Me();
            InventoryGui.StandInVisible = !InventoryGui.StandInVisible;
            // The state printed is read back through IsVisible after the toggle, not taken from
            // the flag just set.
            Out(InventoryGui.IsVisible() ? "The inventory is open." : "The inventory is closed.");
        }
    }
}
