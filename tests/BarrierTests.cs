/*
 * Exercises the runic barrier on a host. Each test starts a TestWorld, claims territories with 20
 * m half extents through TerritoryClient.Send, then spawns creatures or moves the player a frame
 * at a time. It then checks where they end up, which HUD lines were shown, and the flare objects
 * and the sound count. The constructor resets the barrier's process-wide statics by reflection and
 * gives SystemInfo a Vulkan device for the flares; Dispose sets it back to Null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace TerroritySmellatory.Tests
{
    /// <summary>The runic barrier round a 20 m circle at the origin, on a host whose player has a screen.</summary>
    public class BarrierTests : IDisposable
    {
        /// <summary>
        /// Wall holds only creatures back; KeepOut adds BarrierKeepsOutVisitors, so players who are
        /// not members are turned back too, as the walk at x = 200 shows for Wall alone.
        /// </summary>
        private const TerritoryFlags Wall = TerritoryFlags.NoMonsterSpawns | TerritoryFlags.RunicBarrier;
        private const TerritoryFlags KeepOut = Wall | TerritoryFlags.BarrierKeepsOutVisitors;
        private const long Someone = 7;
        private static readonly Vector3 Outside = new Vector3(-60f, 32f, 0f);
        private static readonly Vector3 Centre = new Vector3(0f, 32f, 0f);
        /// <summary>
        /// The line shown for the territory Claim names 'Keep', which is the one it makes at x = 0.
        /// </summary>
        private const string Turned = "[HUD center] The runes of Keep turn you back";

        public BarrierTests()
        {
            // Each test is a new start of the game, whose clocks begin at zero again: what the mod keeps for
            // the process is as a new process has it. And there is a screen to flare on.
            Fresh(typeof(Barrier), "_lastSay", -1000f);
            Fresh(typeof(BarrierFlare), "_lastSound", -100f);
            Fresh(typeof(BarrierFlare), "_graphics", 0);
            SystemInfo.StandInDevice = GraphicsDeviceType.Vulkan;
        }

        /// <summary>
        /// Setting the device back to Null means test classes run later in the process find no
        /// graphics device.
        /// </summary>
        public void Dispose() => SystemInfo.StandInDevice = GraphicsDeviceType.Null;

        // A static the mod keeps for the whole process, set to what a new process has.
        internal static void Fresh(Type type, string field, object value) =>
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        /// <summary>
        /// Builds a territory centred at (x, 32, 0) named 'Keep' at x = 0 and 'Keep &lt;x&gt;'
        /// elsewhere, so x = 30 gives 'Keep 30' reaching from x = 10 to 50. One frame lets the
        /// create request be handled, and Single throws unless exactly one indexed territory has
        /// that name.
        /// </summary>
        private static Territory Claim(TerritoryFlags flags, float x = 0f, long owner = Someone, params long[] members)
        {
            var t = new Territory { Name = x == 0f ? "Keep" : "Keep " + x, X = x, Y = 32f, HalfX = 20f, HalfZ = 20f, Flags = flags, OwnerId = owner };
            t.Members.AddRange(members.Select(m => new TerritoryMember(m, "member")));
            Assert.True(TerritoryClient.Send(RequestOp.Create, t));
            TestWorld.Frames(1);
            return TerritoryIndex.All.Single(k => k.Name == t.Name);
        }

        private static Character Creature(string prefab, float x, Vector3? walkTo = null)
        {
            var c = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 32f, 0f), Quaternion.identity).GetComponent<Character>();
            c.GetBaseAI().StandInWalkTo = walkTo;
            return c;
        }

        // The player walks from 25 m east of x towards x as the example's :walk does, a step between frames; the HUD meanwhile.
        private static List<string> Walk(Player me, float x = 0f)
        {
            int before = MessageHud.instance.StandInShown.Count;
            me.transform.position = new Vector3(x + 25f, 32f, 0f);
            for (int i = 0; i < 60; i++)
            {
                Vector3 d = new Vector3(x, 32f, 0f) - me.transform.position;
                // Flattening keeps each step horizontal even after the barrier has lifted the
                // player a little above 32.
                d.y = 0f;
                me.StandInVelocity = d.normalized * me.m_walkSpeed;
                // Each frame is 0.1 s of walking, a step of m_walkSpeed x 0.1 m, so the 60 frames
                // give 6 s to cover the 25 m.
                me.transform.position += me.StandInVelocity * 0.1f;
                TestWorld.Frames(1);
            }
            me.StandInVelocity = Vector3.zero;
            return MessageHud.instance.StandInShown.Skip(before).ToList();
        }

        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, actual.ToString());

        private static GameObject[] Showing(string root)
        {
            // FindObjectsOfTypeAll also returns inactive objects, so only a root active in the
            // hierarchy counts; its children are kept only when active themselves, and with no
            // such root the array is empty.
            GameObject go = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o.name == root && o.activeInHierarchy);
            if (go == null) return new GameObject[0];
            return Enumerable.Range(0, go.transform.childCount).Select(i => go.transform.GetChild(i).gameObject).Where(g => g.activeSelf).ToArray();
        }

        [Fact]
        public void A_monster_walking_in_is_held_at_the_edge_and_one_found_inside_is_put_out()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Outside);
            Claim(Wall);
            Character walker = Creature("Greydwarf", 30f, Centre);
            TestWorld.Frames(100);
            // Started at x = 30 and walking to the centre, it stops within 0.2 m outside the east
            // edge at x = 20, with no x velocity left.
            Assert.InRange(walker.transform.position.x, 20f, 20.2f);
            Assert.InRange(walker.GetVelocity().x, -0.01f, 0.01f);

            Character inside = Creature("Greydwarf", 5f);
            TestWorld.Frames(1);
            // From x = 5 the east edge is 15 m away and the west one 25 m, so it goes out east:
            // 0.75 m past x = 20 and 0.3 m up.
            Near(new Vector3(20.75f, 32.3f, 0f), inside.transform.position);
        }

        [Fact]
        public void A_monster_found_where_two_walled_territories_overlap_is_put_out_of_both()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Outside);
            Territory west = Claim(Wall);
            Territory east = Claim(Wall, 30f);
            Character inside = Creature("Greydwarf", 12f);
            TestWorld.Frames(1);

            // West covers x -20 to 20 and east 10 to 50, so x = 12 lies in both, and leaving
            // either one by its near edge lands inside the other. The two circles cross at x = 15,
            // z = ±√175 ≈ ±13.2, about 13.6 m from (12, 0).
            Vector3 at = inside.transform.position;
            Assert.False(west.Ground.Contains(at) || east.Ground.Contains(at), at.ToString());
            // The nearest way out of the two is past where their edges cross, some 14 m off.
            Assert.InRange(Vector3.Distance(new Vector3(12f, 32f, 0f), at), 13f, 15f);
        }

        [Fact]
        public void Tamed_creatures_and_animals_pass_and_a_monster_another_machine_owns_is_left_to_it()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Outside);
            Claim(Wall);
            Character deer = Creature("Deer", 30f, Centre);
            Character tame = Creature("Greydwarf", 30f, Centre);
            tame.m_tamed = true;
            Character theirs = Creature("Greydwarf", 5f);
            // Raising the owner by one gives the record to another machine; the x that stays
            // exactly 5 shows this host left it there.
            ZDO record = theirs.m_nview.GetZDO();
            record.SetOwner(record.GetOwner() + 1);
            TestWorld.Frames(200);

            Assert.InRange(Vector3.Distance(Centre, deer.transform.position), 0f, 0.5f);
            Assert.InRange(Vector3.Distance(Centre, tame.transform.position), 0f, 0.5f);
            Assert.Equal(5f, theirs.transform.position.x);
        }

        [Fact]
        public void A_player_who_is_not_a_member_is_turned_back_with_the_runes_message()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(25f, 32f, 0f));
            // The host is an admin: without the bypass he is any other visitor.
            TSConfig.AdminsBypassProtection.Value = false;
            Claim(KeepOut);

            Assert.Contains(Turned, Walk(world.Player));
            Assert.InRange(world.Player.transform.position.x, 20f, 20.2f);
        }

        [Fact]
        public void Members_admins_with_the_bypass_and_anyone_where_only_monsters_are_kept_out_walk_in()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(25f, 32f, 0f));
            Player me = world.Player;
            Territory keep = Claim(KeepOut);
            Assert.DoesNotContain(Turned, Walk(me));
            Assert.True(keep.Ground.Contains(me.transform.position));

            TSConfig.AdminsBypassProtection.Value = false;
            // With the bypass off, the player's own id in members is what lets him in; each claim
            // sits 100 m from the last so their grounds never touch.
            Territory mine = Claim(KeepOut, 100f, Someone, me.GetPlayerID());
            Assert.DoesNotContain(Turned, Walk(me, 100f));
            Assert.True(mine.Ground.Contains(me.transform.position));

            // Without BarrierKeepsOutVisitors the wall stops only creatures, so even a non-member
            // with no bypass walks in.
            Territory open = Claim(Wall, 200f);
            Assert.DoesNotContain(Turned, Walk(me, 200f));
            Assert.True(open.Ground.Contains(me.transform.position));
        }

        [Fact]
        public void A_visitor_who_turns_up_inside_is_put_out_past_the_nearest_edge_onto_the_floor_not_taken_back()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(25f, 32f, 0f));
            TSConfig.AdminsBypassProtection.Value = false;
            Claim(KeepOut);
            Player me = world.Player;
            TestWorld.Frames(20);

            int before = MessageHud.instance.StandInShown.Count;
            // At z = -14 the south edge is 6 m off and the east and west edges 20 m, so he goes
            // out south to z = -20.75, 0.75 m past it and 0.2 m up. He is not sent back east,
            // where he came from.
            me.transform.position = new Vector3(0f, 32f, -14f);
            TestWorld.Frames(1);
            Near(new Vector3(0f, 32.2f, -20.75f), me.transform.position);
            Assert.Equal(new[] { Turned }, MessageHud.instance.StandInShown.Skip(before));
        }

        [Fact]
        public void Pushing_at_the_edge_flares_one_patch_with_the_lattice_runes_and_the_hit_sound()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Outside);
            Claim(Wall);
            int sounds = ZSFX.StandInPlayed;
            // Walking from x = 25 towards the centre, it presses on the east edge, where the one
            // active patch is expected at (20, 32, 0).
            Creature("Greydwarf", 25f, Centre);
            TestWorld.Frames(60);

            GameObject patch = Assert.Single(Showing("TS_BarrierFlares"));
            Near(new Vector3(20f, 32f, 0f), patch.transform.position);
            Assert.Equal("TS_BarrierLattice", patch.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name);
            Assert.True(patch.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            Assert.NotEmpty(Showing("TS_BarrierRunes"));
            Assert.All(Showing("TS_BarrierRunes"), r => Assert.StartsWith("TS_BarrierRune", r.GetComponent<SpriteRenderer>().sprite.name));
            Assert.True(ZSFX.StandInPlayed > sounds);
        }

        [Fact]
        public void With_the_effects_off_the_barrier_holds_without_a_flare_or_a_sound()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Outside);
            // Only the effects are off: the greydwarf is still held at the edge, but no patch is
            // active and the sound count does not move.
            TSConfig.BarrierEffects.Value = false;
            Claim(Wall);
            int sounds = ZSFX.StandInPlayed;
            Character walker = Creature("Greydwarf", 25f, Centre);
            TestWorld.Frames(60);

            Assert.InRange(walker.transform.position.x, 20f, 20.2f);
            Assert.Empty(Showing("TS_BarrierFlares"));
            Assert.Equal(sounds, ZSFX.StandInPlayed);
        }
    }
}
