/*
 * Checks each territory rule against the host's own player by driving the game's build, attack,
 * interact, spawn, raid and death paths, then reading health, return values and HUD messages.
 * Every test starts a host world, and Claim writes territories to the world file and reloads them
 * through the console before anything is tried. Territories sit on the x axis at 0, 200, 300 or
 * 400, each 30 m half-wide unless given a radius, so a point 100 m or more from a claim's centre
 * is outside it. Config switches are plain static values set within each test.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TerroritySmellatory.Tests
{
    /// <summary>
    /// A territory's protections and world rules, met by the host's player where the game meets them: each
    /// territory is written to the world file and read back with terr_reload, as an admin does; it is owned by
    /// another player, and admins do not bypass protections unless a test says so. Each territory has a name
    /// of its own, so that no earlier refusal's message holds back this test's.
    /// </summary>
    public class ProtectionTests
    {
        /// <summary>
        /// Owner of every claimed territory; it is not the host player's ID, so the player is an
        /// outsider unless added as a member.
        /// </summary>
        private const long Someone = 7;

        /// <summary>
        /// Gives a host world with one territory centred on the origin, spanning -30 to 30 on both
        /// axes, and with the admin bypass off, so the player is refused like any outsider.
        /// </summary>
        private static TestWorld Inside(string name, TerritoryFlags flags)
        {
            var world = TestWorld.Start(ZNet.StandInMode.Host);
            TSConfig.AdminsBypassProtection.Value = false;
            Claim(world, name, flags);
            return world;
        }

        /// <summary>
        /// Adds the territory, saves it and reloads the store through terr_reload; only territories
        /// reloaded this way are enforced. Each call saves and reloads the whole store, so earlier
        /// claims in the same test still hold. A failed save fails the test with the store's error
        /// text.
        /// </summary>
        private static Territory Claim(TestWorld world, string name, TerritoryFlags flags, float x = 0f, float radius = 30f,
            int parent = 0, long member = 0)
        {
            var t = TerritoryStore.Add(new Territory { Name = name, X = x, HalfX = radius, HalfZ = radius, Flags = flags, OwnerId = Someone, ParentId = parent });
            if (member != 0) t.Members.Add(new TerritoryMember(member, "Member"));
            Assert.True(TerritoryStore.Save(out string error), error);
            Assert.Contains("Reloaded", world.Run("terr_reload"));
            return t;
        }

        private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
        private static Vector3 At(float x, float z) => new Vector3(x, Physics.GroundHeight, z);
        private static ItemDrop.ItemData Tool(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;
        private static GameObject WorldPiece(string prefab, float x, float z) => Object.Instantiate(Prefab(prefab), At(x, z), Quaternion.identity);
        private static GameObject Build(Player p, string prefab, float x, float z) => p.StandInPlacePiece(Prefab(prefab), At(x, z), Quaternion.identity);
        /// <summary>
        /// Counts every HUD line so far that contains the text, so a count of 1 after several
        /// refusals shows that later refusals were not announced.
        /// </summary>
        private static int Shown(string text) => MessageHud.instance.StandInShown.Count(line => line.Contains(text));

        [Fact]
        public void An_outsider_may_not_build_remove_repair_or_dig_and_is_told_once_in_two_seconds()
        {
            using var world = Inside("Keep", TerritoryFlags.BuildProtect);
            Player me = world.Player;
            GameObject wall = WorldPiece("wood_wall", 5f, 0f);
            WearNTear wear = wall.GetComponent<WearNTear>();
            // BuildProtect alone does not stop hitting a piece: the club lands and takes the wall
            // from 100 to 60.
            Assert.True(me.StandInAttack(Tool("Club"), wall, wall.transform.position));
            Assert.Equal(60f, wear.GetHealth());

            Assert.Null(Build(me, "wood_wall", 3f, 3f));
            Assert.False(me.StandInRepair(wall.GetComponent<Piece>()));
            Assert.False(me.StandInRemovePiece(wall.GetComponent<Piece>()));
            // Digging with a hoe is refused as well, even with no target object.
            Assert.False(me.StandInAttack(Tool("Hoe"), null, At(4f, 4f)));
            TestWorld.Frames(1);
            Assert.True(wall != null);
            // Still 60 after a frame, so the refused repair restored nothing and the refused
            // removal destroyed nothing.
            Assert.Equal(60f, wear.GetHealth());
            // Four refusals in a row give one message.
            Assert.Equal(1, Shown("Keep: only members may build here"));

            // After these 20 frames, plus the one above, the message limit has lapsed, so the next
            // refusal is announced again.
            TestWorld.Frames(20);
            Assert.Null(Build(me, "wood_wall", 3f, 3f));
            Assert.Equal(2, Shown("Keep: only members may build here"));
        }

        [Fact]
        public void A_member_may_build_and_an_admin_may_while_admins_bypass_protection()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Player me = world.Player;
            TSConfig.AdminsBypassProtection.Value = false;
            Claim(world, "Hall", TerritoryFlags.BuildProtect, member: me.GetPlayerID());
            // Hall makes the player a member; Yard at 200 does not; Field at 400 has no rules, so
            // building there needs no membership.
            Claim(world, "Yard", TerritoryFlags.BuildProtect, x: 200f);
            Claim(world, "Field", TerritoryFlags.None, x: 400f);

            Assert.NotNull(Build(me, "wood_wall", 3f, 0f));
            Assert.Null(Build(me, "wood_wall", 203f, 0f));
            Assert.NotNull(Build(me, "wood_wall", 403f, 0f));

            TSConfig.AdminsBypassProtection.Value = true;
            // The reload makes the changed bypass setting take effect before the next attempt.
            world.Run("terr_reload");
            Assert.NotNull(Build(me, "wood_wall", 203f, 0f));
        }

        [Fact]
        public void A_ward_is_refused_where_its_area_reaches_into_a_protected_territory_unless_a_free_one_holds_it_whole()
        {
            using var world = Inside("Border", TerritoryFlags.BuildProtect);
            Player me = world.Player;
            // Town covers x 200 to 400 and is protected; Market, inside it, covers 260 to 340 and
            // has no rules.
            var town = Claim(world, "Town", TerritoryFlags.BuildProtect, x: 300f, radius: 100f);
            Claim(world, "Market", TerritoryFlags.None, x: 300f, radius: 40f, parent: town.Id);

            // The ward's own area is 32 m round it.
            Assert.Null(Build(me, "guard_stone", 50f, 0f));
            Assert.NotNull(Build(me, "guard_stone", 70f, 0f));
            Assert.NotNull(Build(me, "guard_stone", 300f, 0f));
            Assert.Null(Build(me, "guard_stone", 315f, 0f));
        }

        [Fact]
        public void An_outsider_may_not_open_a_chest_where_doors_and_chests_are_members_only()
        {
            using var world = Inside("Vault", TerritoryFlags.AccessProtect);
            Player me = world.Player;
            Claim(world, "Shed", TerritoryFlags.BuildProtect, x: 200f);

            // AccessProtect refuses opening the chest and names the territory in the message.
            Assert.False(me.StandInInteract(WorldPiece("piece_chest_wood", 3f, 0f)));
            Assert.Equal(1, Shown("Vault: only members may use this"));
            // Building being members-only does not shut the chests.
            Assert.True(me.StandInInteract(WorldPiece("piece_chest_wood", 203f, 0f)));
        }

        [Fact]
        public void An_outsider_may_not_pick_where_harvesting_is_members_only_and_a_held_key_is_not_told_again()
        {
            using var world = Inside("Garden", TerritoryFlags.HarvestProtect);
            Player me = world.Player;
            Claim(world, "Meadow", TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect, x: 200f);
            GameObject mushroom = WorldPiece("Pickable_Mushroom", 2f, 0f);

            // The refused pick leaves the mushroom unpicked.
            Assert.False(me.StandInInteract(mushroom));
            Assert.False(mushroom.GetComponent<Pickable>().m_picked);
            // These 25 frames are more than the 21 after which the build test saw a second
            // message; holding the key is still refused, yet no second message appears.
            TestWorld.Frames(25);
            Assert.False(me.StandInInteract(mushroom, hold: true));
            Assert.Equal(1, Shown("Garden: only members may harvest here"));

            // Meadow protects building and access but not harvesting, so picking there goes
            // through.
            Assert.True(me.StandInInteract(WorldPiece("Pickable_Mushroom", 202f, 0f)));
        }

        [Fact]
        public void A_hit_does_nothing_to_a_built_piece_while_a_pickaxe_or_an_axe_mines_one_no_player_built()
        {
            using var world = Inside("Fort", TerritoryFlags.StructureProtect);
            Player me = world.Player;
            Claim(world, "Camp", TerritoryFlags.None, x: 200f);
            Claim(world, "Quarry", TerritoryFlags.StructureProtect | TerritoryFlags.HarvestProtect, x: 400f);
            GameObject built = Build(me, "wood_wall", 3f, 0f);
            GameObject ruin = WorldPiece("wood_wall", 6f, 0f);
            // Hits the piece once with the named tool and returns its health afterwards; every hit
            // that lands takes 40.
            float Hit(GameObject piece, string tool)
            {
                me.StandInAttack(Tool(tool), piece, piece.transform.position);
                return piece.GetComponent<WearNTear>().GetHealth();
            }

            // The player-built wall takes no damage from club or pickaxe. The wall placed straight
            // into the world takes none from a club, but a pickaxe takes it to 60 and an axe to
            // 20.
            Assert.Equal(100f, Hit(built, "Club"));
            Assert.Equal(100f, Hit(built, "PickaxeAntler"));
            Assert.Equal(100f, Hit(ruin, "Club"));
            Assert.Equal(60f, Hit(ruin, "PickaxeAntler"));
            Assert.Equal(20f, Hit(ruin, "AxeStone"));
            // With mining of world pieces off, the pickaxe does nothing more, and health stays at
            // 20.
            TSConfig.MineWorldPieces.Value = false;
            Assert.Equal(20f, Hit(ruin, "PickaxeAntler"));
            TSConfig.MineWorldPieces.Value = true;

            // Where harvesting is members-only, only members mine; where the rule is off, the hit lands.
            Assert.Equal(100f, Hit(WorldPiece("wood_wall", 403f, 0f), "PickaxeAntler"));
            // Camp has no rules, so the club hit on a built wall lands, 100 to 60.
            Assert.Equal(60f, Hit(Build(me, "wood_wall", 203f, 0f), "Club"));
        }

        [Fact]
        public void No_monster_spawns_inside_from_the_world_a_spawn_point_or_a_nest_but_an_animal_does()
        {
            using var world = Inside("Pasture", TerritoryFlags.NoMonsterSpawns);
            // A bare spawn system, used to try world spawns at chosen points.
            var spawns = new GameObject("zone", typeof(SpawnSystem)).GetComponent<SpawnSystem>();
            SpawnSystem.SpawnData Data(string prefab) => new SpawnSystem.SpawnData { m_prefab = Prefab(prefab) };
            // Builds a nest at x 20, inside Pasture, that can spawn each of the given prefabs.
            SpawnArea Nest(params string[] prefabs)
            {
                var nest = new GameObject("nest", typeof(SpawnArea)).GetComponent<SpawnArea>();
                nest.transform.position = At(20f, 0f);
                foreach (string p in prefabs) nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Prefab(p) });
                return nest;
            }
            var point = new GameObject("spawner", typeof(CreatureSpawner)).GetComponent<CreatureSpawner>();
            point.transform.position = At(20f, 0f);
            point.m_creaturePrefab = Prefab("Greydwarf");

            // Greydwarf, a monster, is refused at x 20 inside, while Deer, an animal, spawns
            // there, and Greydwarf spawns at x 100, outside.
            Assert.Null(spawns.StandInSpawn(Data("Greydwarf"), At(20f, 0f)));
            Assert.NotNull(spawns.StandInSpawn(Data("Deer"), At(20f, 0f)));
            Assert.NotNull(spawns.StandInSpawn(Data("Greydwarf"), At(100f, 0f)));
            Assert.Null(point.Spawn());
            // A nest that holds any monster spawns nothing, while one holding only Deer spawns.
            Assert.False(Nest("Deer", "Greydwarf").SpawnOne());
            Assert.True(Nest("Deer").SpawnOne());
        }

        [Fact]
        public void A_raid_picks_no_player_standing_inside()
        {
            using var world = Inside("Village", TerritoryFlags.NoRaids);
            // Counts the characters the raid system may choose as event points.
            int Points() => RandEventSystem.instance.StandInEventPoints(new RandomEvent(), ZNet.instance.GetAllCharacterZDOS()).Count;

            Assert.Equal(0, Points());
            // At x 100 the player is outside Village; after one frame the player can be chosen
            // again.
            world.Player.transform.position = At(100f, 0f);
            TestWorld.Frames(1);
            Assert.Equal(1, Points());
        }

        [Fact]
        public void Dying_inside_keeps_the_skills()
        {
            using var world = Inside("Temple", TerritoryFlags.NoSkillLoss);
            Player me = world.Player;
            me.GetSkills().SetSkillLevel("Run", 20f);

            me.StandInKill();
            // Death inside keeps Run at 20 and announces it.
            Assert.Equal(20f, me.GetSkills().StandInLevels["Run"]);
            Assert.Equal(1, Shown("Temple spared your skills"));

            me.StandInRespawn();
            me.transform.position = At(100f, 0f);
            // The same death outside Village costs skill: Run falls from 20 to 15.
            me.StandInKill();
            Assert.Equal(15f, me.GetSkills().StandInLevels["Run"]);
        }

        [Fact]
        public void While_the_panel_is_open_and_one_frame_after_the_store_reads_visible_and_the_player_s_input_waits()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Player me = world.Player;
            // No store window is open at the start, so building is free.
            Assert.False(StoreGui.IsVisible());

            world.Run("terr");
            Assert.True(TerritoryPanel.IsOpen);
            Assert.True(StoreGui.IsVisible());
            // While the panel is open, StoreGui reports visible, and building is refused because
            // the player's input waits.
            Assert.Null(Build(me, "wood_wall", 3f, 0f));

            // Closed, with the panel key pressed at once: in the next frame the key does not open it again.
            Console.instance.TryRunCommand("terr");
            ZInput.StandInPress(KeyCode.Home);
            TestWorld.Frames(1);
            Assert.False(TerritoryPanel.IsOpen);
            // One frame later StoreGui still reads visible, so the key press is swallowed and
            // building still waits.
            Assert.True(StoreGui.IsVisible());
            Assert.Null(Build(me, "wood_wall", 3f, 0f));

            TestWorld.Frames(1);
            // A second frame clears it: building works again and the key now opens the panel.
            Assert.False(StoreGui.IsVisible());
            Assert.NotNull(Build(me, "wood_wall", 3f, 0f));
            ZInput.StandInPress(KeyCode.Home);
            TestWorld.Frames(1);
            Assert.True(TerritoryPanel.IsOpen);
            // The panel stays as it is across worlds; the next test finds it closed.
            TerritoryPanel.Close();
        }
    }
}
