/*
 * Runs a host world through its territory guards end to end. Each test writes the world file
 * through Territories, which has the server reload it and lets frames pass, and then reads the
 * guards from TerritoryGuard.Live. AtPost picks a guard by its post number and Spawn places
 * creatures. Say sends chat and returns only the HUD lines that came after it. Static hooks such
 * as WorldGenerator.StandInHeight and SystemInfo.StandInDevice are shared by all tests, so they
 * are cleared in finally blocks. NoCallYet must run before a test's first chat call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace TerroritySmellatory.Tests
{
    /// <summary>
    /// The territory guards on a host: posted by the server in territories whose world file gives them the
    /// Guards rule, called in chat against a creature, and met by the player.
    /// </summary>
    public class GuardTests
    {
        // A circle of 60 m round the origin with guards: its two posts stand 12 m out on the diagonal, at
        // (8.49, 8.49) and (-8.49, -8.49).
        private const string Hearthold =
            "{ \"id\": 1, \"name\": \"Hearthold\", \"shape\": \"Circle\", \"x\": 0, \"z\": 0, \"halfX\": 60, \"halfZ\": 60, \"flags\": [ \"Guards\" ] }";

        // Inside Hearthold, 45 m east of its middle: farther from the posts than a creature sees.
        private static readonly Vector3 East = new Vector3(45f, 32f, 0f);

        /// <summary>The world file holds these territories, and the server is told to read it again.</summary>
        private static void Territories(TestWorld world, params string[] territories)
        {
            // The file is replaced whole on each call, so a territory left out of the list is gone
            // from the world file when the server reloads it.
            File.WriteAllText(world.WorldFile, "{ \"version\": 6, \"worldName\": \"" + world.WorldName + "\", \"nextId\": 9, \"territories\": [ "
                + string.Join(", ", territories) + " ] }");
            // terr_reload makes the server read the file again, and the three frames after it let
            // guards be posted or removed before a test counts them.
            world.Run("terr_reload");
            TestWorld.Frames(3);
        }

        /// <summary>
        /// Copied to a list so that a test's counts and filters all see one snapshot rather than a
        /// collection that may change as guards come and go.
        /// </summary>
        private static List<TerritoryGuard> Live() => TerritoryGuard.Live.ToList();

        /// <summary>
        /// Matches on the TS_GuardPost value in the guard's network data. A guard without that key
        /// reads -1 and matches no post used here, and Single throws unless exactly one guard holds
        /// the post.
        /// </summary>
        private static TerritoryGuard AtPost(int post) =>
            Live().Single(g => g.GetComponent<ZNetView>().GetZDO().GetInt("TS_GuardPost", -1) == post);

        /// <summary>
        /// Places the prefab at height 32, the same height the tests give the player, and returns
        /// its Character so a test can check its death or compare it with a guard's target.
        /// </summary>
        private static Character Spawn(string prefab, float x, float z) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 32f, z), Quaternion.identity).GetComponent<Character>();

        /// <summary>The player says a line in chat; what the HUD showed meanwhile.</summary>
        private static string Say(string text)
        {
            // The count is taken before sending, so a test that calls Say twice gets each call's
            // own answer and not the earlier lines.
            int before = MessageHud.instance.StandInShown.Count;
            Chat.instance.SendText(Talker.Type.Normal, text);
            return string.Join("\n", MessageHud.instance.StandInShown.Skip(before));
        }

        /// <summary>
        /// The player's last call is kept from world to world, against a clock that the stand-in restarts with
        /// each test's world: it is set back to "never" so that each test's first call is a first call.
        /// </summary>
        private static void NoCallYet() =>
            typeof(Guards).GetField("_lastLocalCall", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1000f);

        /// <summary>
        /// Three parts of radius 20 with guards at 0.4 of the radius, so 8 m from each centre.
        /// </summary>
        [Fact]
        public void Each_part_gets_its_guards_up_to_the_cap_each_armed_with_the_atgeir()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            // The cap is set before the reload so the posting reads it: two guards in each of
            // three parts would make 6, and a cap of 5 leaves the last part one guard.
            TSConfig.MaxGuardsPerTerritory.Value = 5;
            Territories(world, "{ \"id\": 1, \"name\": \"Three\", \"shape\": \"Circle\", \"x\": 0, \"z\": 0, \"halfX\": 20, \"halfZ\": 20, "
                + "\"parts\": [ { \"shape\": \"Circle\", \"x\": 100, \"z\": 0, \"halfX\": 20, \"halfZ\": 20 }, "
                + "{ \"shape\": \"Circle\", \"x\": 0, \"z\": 100, \"halfX\": 20, \"halfZ\": 20 } ], \"flags\": [ \"Guards\" ] }");

            // Two a part (GuardsPerPart), 8 m out (0.4 of 20), until the cap of five leaves the last part one.
            var guards = Live();
            Assert.Equal(5, guards.Count);
            // Round measures in the horizontal plane by giving the centre the guard's own height,
            // then counts guards within 0.01 of 8 m from that centre.
            int Round(float x, float z) => guards.Count(g => Mathf.Abs(Vector3.Distance(g.transform.position, new Vector3(x, g.transform.position.y, z)) - 8f) < 0.01f);
            Assert.Equal(new[] { 2, 2, 1 }, new[] { Round(0f, 0f), Round(100f, 0f), Round(0f, 100f) });
            // Every guard must hold the atgeir in its right hand, checked by the item's shared
            // display name.
            Assert.All(guards, g => Assert.Equal("Iron atgeir", g.GetComponent<Humanoid>().m_rightItem.m_shared.m_name));
        }

        [Fact]
        public void A_post_under_water_stands_on_dry_ground_instead_and_a_drowned_territory_gets_none()
        {
            // West of x = 0 the ground lies under the water (at 30).
            WorldGenerator.StandInHeight = (x, z) => x < 0f ? 20f : 32f;
            // The height hook is static, so the finally block clears it even when an assertion
            // fails, and later tests get the default ground back.
            try
            {
                using var world = TestWorld.Start(ZNet.StandInMode.Host);
                Territories(world, Hearthold,
                    "{ \"id\": 2, \"name\": \"Deeps\", \"shape\": \"Circle\", \"x\": -100, \"z\": 0, \"halfX\": 20, \"halfZ\": 20, \"flags\": [ \"Guards\" ] }");

                // Deeps spans x from -120 to -80, all of it below the water, so it gets no guards
                // and only Hearthold's two remain.
                Assert.Equal(2, Live().Count);
                // Post 1 would stand at (-8.49, -8.49), which is under water, so it must end on
                // ground at x >= 0 and at least 2 m from post 0 so the two guards do not share a
                // spot.
                Assert.True(AtPost(1).transform.position.x >= 0f);
                Assert.True(Vector3.Distance(AtPost(0).transform.position, AtPost(1).transform.position) >= 2f);
                // The assertion only needs this line somewhere among everything logged, and it
                // names the territory and the post number.
                Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("'Deeps' post 1 would stand under water"));
            }
            finally { WorldGenerator.StandInHeight = null; }
        }

        [Fact]
        public void Taking_the_rule_off_or_deleting_the_territory_takes_its_guards_away()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Territories(world, Hearthold);
            Assert.Equal(2, Live().Count);

            // Swapping the Guards flag for another flag keeps the territory but takes away every
            // guard at the next reload.
            Territories(world, Hearthold.Replace("\"Guards\"", "\"BuildProtect\""));
            Assert.Empty(Live());

            // Putting the flag back posts both guards again, so the delete below starts from a
            // guarded territory.
            Territories(world, Hearthold);
            Assert.Equal(2, Live().Count);
            // This time the territory is removed with a console command rather than through the
            // file, and its guards must still be gone within three frames.
            world.Run("terr_delete 1");
            TestWorld.Frames(3);
            Assert.Empty(Live());
        }

        [Fact]
        public void A_call_sends_the_nearest_posted_guard_against_the_creature_and_a_second_call_must_wait()
        {
            // The player stands at East. The greydwarf at (50, 0) is about 42 m from post 0 at
            // (8.49, 8.49) and about 58 m from post 1, so post 0 is the nearer post.
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: East);
            NoCallYet();
            Territories(world, Hearthold);
            Character greydwarf = Spawn("Greydwarf", 50f, 0f);
            TestWorld.Frames(3);

            // The HUD must show the answer line after the chat text is sent.
            Assert.Contains("A guard answers your call.", Say("guards, help!"));
            // One frame lets the chosen guard take its target.
            TestWorld.Frames(1);
            Assert.Same(greydwarf, AtPost(0).GetComponent<MonsterAI>().m_targetCreature);
            Assert.Null(AtPost(1).GetComponent<MonsterAI>().m_targetCreature);
            // A second call inside the wait is refused. It is written in capitals, so the call is
            // recognised whatever the case of its letters.
            Assert.Contains("The guards are still catching their breath.", Say("GUARDS"));

            // The 80 frames give the guard time to reach the creature and kill it. A destroyed
            // Unity object compares equal to null, so a removed creature passes as well as a dead
            // one.
            TestWorld.Frames(80);
            Assert.True(greydwarf == null || greydwarf.IsDead());
        }

        [Fact]
        public void With_no_guard_in_reach_one_comes_beside_the_caller_and_goes_after_the_fight()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: East);
            NoCallYet();
            // With a call radius of 10 m, both posts are out of reach of a player standing 45 m
            // out, so a guard must come to the caller. A linger of 5 s limits how long it stays
            // after the fight.
            TSConfig.GuardCallRadius.Value = 10f;
            TSConfig.GuardLingerSeconds.Value = 5f;
            Territories(world, Hearthold);
            Character greydwarf = Spawn("Greydwarf", 50f, 0f);
            TestWorld.Frames(3);

            Assert.Contains("The guards come.", Say("Guards!"));
            TestWorld.Frames(1);
            // The called guard is told apart from the posted ones because it holds no post.
            TerritoryGuard called = Live().Single(g => !g.HoldsPost);
            // It appears 3 m from the player in the horizontal plane, checked to one decimal
            // place.
            Assert.Equal(3f, Utils.DistanceXZ(called.transform.position, world.Player.transform.position), 1);

            TestWorld.Frames(30);
            // After 30 frames the fight must be over while the called guard still stands.
            Assert.True(greydwarf == null || greydwarf.IsDead());
            Assert.True(called != null);
            // After 40 more frames the linger time has run out and the guard object is destroyed,
            // which Unity's null comparison shows.
            TestWorld.Frames(40);
            Assert.True(called == null);
            // The two posted guards are not touched by the called guard leaving.
            Assert.Equal(2, Live().Count);
        }

        [Fact]
        public void A_call_outside_guarded_ground_or_with_no_monster_after_the_caller_brings_nobody()
        {
            // At x = 200 the player is outside Hearthold's 60 m circle.
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(200f, 32f, 0f));
            NoCallYet();
            Territories(world, Hearthold);
            Assert.Contains("No guards watch this place.", Say("guards"));

            // An animal is no threat, nor is a monster that has not seen the caller (30 m off).
            world.Player.transform.position = East;
            // The deer stands 3 m from the player, and the greydwarf stands 30 m north of the
            // player.
            Spawn("Deer", 48f, 0f);
            Spawn("Greydwarf", 45f, 30f);
            TestWorld.Frames(3);
            // Neither creature counts as a threat, and no guard takes a target.
            Assert.Contains("The guards see no threat.", Say("guards"));
            Assert.All(Live(), g => Assert.Null(g.GetComponent<MonsterAI>().m_targetCreature));
        }

        [Fact]
        public void A_guard_takes_no_damage()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Territories(world, Hearthold);
            Character guard = AtPost(0).GetComponent<Character>();
            var hit = new HitData();
            // The hit is 500 slash damage credited to the player, and the guard's health must be
            // the same after Damage as before.
            hit.m_damage.m_slash = 500f;
            hit.SetAttacker(world.Player);
            float health = guard.GetHealth();

            guard.Damage(hit);

            Assert.Equal(health, guard.GetHealth());
            Assert.False(guard.IsDead());
        }

        [Fact]
        public void Hovering_a_guard_shows_its_name_and_territory()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Territories(world, Hearthold);
            Character guard = AtPost(0).GetComponent<Character>();

            // The hover name joins the guard's own name with its territory's name.
            Assert.Equal("Ingolf, guard of Hearthold", guard.GetHoverName());
            // The hover text adds a second line prompting the Use key in the game's rich-text
            // markup, with $KEY_Use left as a key placeholder.
            Assert.Equal("Ingolf, guard of Hearthold\n[<color=yellow><b>$KEY_Use</b></color>] Talk", guard.GetHoverText());
        }

        [Fact]
        public void A_guard_pushed_off_its_post_walks_back_and_faces_out()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Territories(world, Hearthold);
            TerritoryGuard guard = AtPost(0);
            Vector3 post = guard.transform.position;
            // The guard is pushed 5 m off its post, 4 m east and 3 m south.
            guard.transform.position = post + new Vector3(4f, 0f, -3f);

            TestWorld.Frames(60);

            // Within 60 frames it must walk back to within 0.6 m of the post in the horizontal
            // plane.
            Assert.True(Utils.DistanceXZ(post, guard.transform.position) <= 0.6f);
            // A yaw of 45 degrees turns forward from +z toward +x, so post 0 at (8.49, 8.49) faces
            // away from the origin and out of the territory.
            Assert.Equal(45f, guard.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void Using_a_guard_makes_it_talk_once_a_press()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Territories(world, Hearthold);
            Interactable guard = AtPost(0);
            int before = Chat.instance.StandInNpcTexts.Count;

            // A press makes the guard speak, and Interact returns false. The call with hold set to
            // true adds no line, so holding the key does not repeat it.
            Assert.False(guard.Interact(world.Player, false, false));
            Assert.False(guard.Interact(world.Player, true, false));

            // Exactly one NPC line must have been added since the count was taken.
            Assert.Single(Chat.instance.StandInNpcTexts.Skip(before));
            // The NPC line starts with the speaking object's name, here the clone of the guard
            // prefab.
            Assert.StartsWith("[npc TS_TerritoryGuard(Clone)] ", Chat.instance.StandInNpcTexts.Last());
        }

        [Fact]
        public void Where_something_is_drawn_each_guard_wears_the_body_and_carries_the_halberd()
        {
            // Setting a Vulkan device makes the world one where things are drawn, so guards get
            // bodies. The finally block puts the Null device back for later tests.
            SystemInfo.StandInDevice = GraphicsDeviceType.Vulkan;
            try
            {
                using var world = TestWorld.Start(ZNet.StandInMode.Host);
                Territories(world, Hearthold);
                // Five frames give the bodies and the halberds time to be attached.
                TestWorld.Frames(5);

                Assert.Equal(2, Live().Count);
                foreach (TerritoryGuard guard in Live())
                {
                    Transform body = guard.transform.Find(GuardBodies.ChildName);
                    Assert.NotNull(body.GetComponent<GuardBody>());
                    // The RightHand bone is searched for among all children of the body, inactive
                    // ones too, and Single requires that exactly one has that name.
                    Transform hand = body.GetComponentsInChildren<Transform>(true).Single(t => t.name == "RightHand");
                    Assert.NotNull(hand.Find(GuardHalberd.ChildName));
                }
            }
            finally { SystemInfo.StandInDevice = GraphicsDeviceType.Null; }
        }

        [Fact]
        public void Guards_built_before_the_item_database_is_filled_are_armed_once_it_is()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            // The atgeir prefab is taken from the first world's item database before that world
            // closes.
            GameObject atgeir = ObjectDB.instance.GetItemPrefab("AtgeirIron");
            // The scene wakes again with no item database: the guards it builds have no atgeir to take up.
            foreach (string name in new[] { Guards.PostedPrefab, Guards.CalledPrefab })
                Object.DestroyImmediate(ZNetScene.instance.GetPrefab(name));
            // The world is reopened as a host under the same name after the guard prefabs were
            // destroyed, so they are built again.
            StandInWorld.Close();
            ZNet.StandInOpen(new ZNet.StandInOptions { Mode = ZNet.StandInMode.Host, WorldName = world.WorldName });
            GameObject guard = ZNetScene.instance.GetPrefab(Guards.PostedPrefab);
            // Built with nothing to arm them, the posted guard prefab has no default items.
            Assert.Empty(guard.GetComponent<Humanoid>().m_defaultItems);

            // A database wakes empty, then is filled from the one holding the items.
            ObjectDB filled = new GameObject("filled").AddComponent<ObjectDB>();
            filled.m_items.Add(atgeir);
            // Adding an empty item database on its own does not arm the guards. Only copying from
            // the filled database does.
            ObjectDB db = new GameObject("db").AddComponent<ObjectDB>();
            Assert.Empty(guard.GetComponent<Humanoid>().m_defaultItems);
            db.CopyOtherDB(filled);

            // After the copy, both the posted prefab and the called prefab carry exactly the
            // atgeir.
            Assert.Equal(new[] { atgeir }, guard.GetComponent<Humanoid>().m_defaultItems);
            Assert.Equal(new[] { atgeir }, ZNetScene.instance.GetPrefab(Guards.CalledPrefab).GetComponent<Humanoid>().m_defaultItems);
        }
    }
}
