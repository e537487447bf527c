/*
 * Checks what happens as the player walks across territory edges: the entry and leaving text on
 * the HUD, the stinger, PvP being forced and given back, the sanctuary status effect, the banner
 * cooldown, and a welcome held back while a window covers the screen. Claim creates a territory
 * through the same client request the panel sends and waits a frame for the server to index it.
 * WalkTo moves the player, runs three frames and returns only the HUD lines added in that time, so
 * each assertion sees just that crossing. The TSConfig settings each test sets decide the banner
 * style, the sound and the cooldown.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TerroritySmellatory.Tests
{
    public class PresenceTests
    {
        /// <summary>
        /// Every claimed circle has HalfX 20. At x = -60 the player stands 40 m outside a circle
        /// centred on 0, so the test starts outside every territory.
        /// </summary>
        private const float Away = -60f;
        /// <summary>
        /// These are the markup strings the banner appends for a forced PvP state, and the tests
        /// compare them as written.
        /// </summary>
        private const string PvPOn = "<color=#E23B3B>$msg_pvpon</color>";
        private const string PvPOff = "<color=#3FCF5A>$msg_pvpoff</color>";

        // A territory made the way the panel makes one: sent to the server, which keeps it and hands it to the index.
        private static Territory Claim(string name, TerritoryFlags flags, PvPRule pvp = PvPRule.Unchanged, float x = 0f)
        {
            // Send returning true only means the request was accepted for sending; the territory
            // appears after the frame that follows.
            Assert.True(TerritoryClient.Send(RequestOp.Create, new Territory { Name = name, X = x, Y = 32f, HalfX = 20f, HalfZ = 20f, Flags = flags, PvP = pvp }));
            TestWorld.Frames(1);
            // Single throws unless exactly one indexed territory has this name, so each test gives
            // its territories different names.
            return TerritoryIndex.All.Single(t => t.Name == name);
        }

        // The player steps to x and a few frames pass; what the HUD showed meanwhile.
        private static List<string> WalkTo(Player me, float x)
        {
            // The count is taken before the move so that older HUD lines are skipped.
            int before = MessageHud.instance.StandInShown.Count;
            me.transform.position = new Vector3(x, 32f, 0f);
            TestWorld.Frames(3);
            return MessageHud.instance.StandInShown.Skip(before).ToList();
        }

        /// <summary>
        /// The sanctuary is checked by its status effect hash on the player's SEMan.
        /// </summary>
        private static bool HasSanctuary(Player me) => me.GetSEMan().HaveStatusEffect(Sanctuary.Hash);

        [Fact]
        public void Walking_through_an_announcing_pvp_sanctuary_greets_once_forces_pvp_and_gives_the_effect_until_you_leave()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            var keep = Claim("Keep", TerritoryFlags.Announce | TerritoryFlags.Sanctuary, PvPRule.ForcedOn);
            Player me = world.Player;

            // One crossing gives exactly one title line: the name, the entry text, the forced PvP
            // state and the stinger mark.
            Assert.Equal(new[] { "[HUD title] Keep | Entering Keep | " + PvPOn + " (stinger)" }, WalkTo(me, 0f));
            Assert.Equal(keep.Id, Presence.Current.Id);
            Assert.True(me.IsPVPEnabled());
            // The status effect card carries the territory's name.
            var card = (SE_Stats)me.GetSEMan().GetStatusEffect(Sanctuary.Hash);
            Assert.Equal("Keep", card.m_name);
            Assert.Contains("standing in #" + keep.Id + " 'Keep'", world.Run("terr_whoami"));

            // The inventory's toggle shows the forced state and cannot be clicked.
            InventoryGui.StandInVisible = true;
            TestWorld.Frames(1);
            // While the inventory is open, a click on the PvP toggle is ignored under a forced
            // state. The toggle stays on and cannot be used.
            InventoryGui.instance.StandInClickPvP();
            TestWorld.Frames(1);
            InventoryGui.StandInVisible = false;
            Assert.True(InventoryGui.instance.m_pvp.isOn);
            Assert.False(InventoryGui.instance.m_pvp.interactable);
            Assert.True(me.IsPVPEnabled());

            // Leaving shows a single centre line, gives back the player's PvP off state from
            // before entering, and removes the sanctuary effect.
            Assert.Equal(new[] { "[HUD center] Leaving Keep" }, WalkTo(me, Away));
            Assert.Null(Presence.Current);
            Assert.False(me.IsPVPEnabled());
            Assert.False(HasSanctuary(me));
        }

        [Fact]
        public void A_return_within_the_cooldown_is_silent_both_ways_until_it_has_passed_and_zero_turns_it_off()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            // With a 5-second cooldown, a return soon after the last crossing is silent both in
            // and out.
            TSConfig.BannerCooldown.Value = 5f;
            Claim("Keep", TerritoryFlags.Announce);
            Player me = world.Player;

            Assert.Single(WalkTo(me, 0f));
            Assert.Single(WalkTo(me, Away));
            Assert.Empty(WalkTo(me, 0f));
            Assert.Empty(WalkTo(me, Away));
            // Fifty frames, plus the walks before them, carry the clock past the 5-second
            // cooldown, so the next entry is announced again.
            TestWorld.Frames(50);
            Assert.Single(WalkTo(me, 0f));

            // A cooldown of 0 announces every crossing, even two crossings in a row.
            TSConfig.BannerCooldown.Value = 0f;
            Assert.Single(WalkTo(me, Away));
            Assert.Single(WalkTo(me, 0f));
        }

        [Fact]
        public void Simple_is_one_centre_line_and_epic_waits_while_a_window_covers_the_screen()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            // The cooldown is 0, so every walk in this test announces.
            TSConfig.BannerCooldown.Value = 0f;
            TSConfig.EntryStinger.Value = StingerMode.EveryEntry;
            Claim("Keep", TerritoryFlags.Announce);
            Player me = world.Player;

            TSConfig.EntryBanner.Value = BannerStyle.Simple;
            // The Simple style gives one centre line with no "(stinger)" mark, although the
            // stinger is set to sound on every entry.
            Assert.Equal(new[] { "[HUD center] Entering Keep" }, WalkTo(me, 0f));
            WalkTo(me, Away);

            TSConfig.EntryBanner.Value = BannerStyle.Epic;
            InventoryGui.StandInVisible = true;
            // The Epic welcome is held while the inventory covers the screen, so nothing is shown
            // during the walk.
            List<string> covered = WalkTo(me, 0f);
            InventoryGui.StandInVisible = false;
            Assert.Empty(covered);
            TestWorld.Frames(1);
            // One frame after the window closes, the held title shows.
            Assert.Equal("[HUD title] Keep | Entering Keep (stinger)", MessageHud.instance.StandInShown.Last());

            // The welcome held back still says the PvP change its crossing made, frames before.
            Claim("Arena", TerritoryFlags.Announce, PvPRule.ForcedOn, x: 40f);
            // Arena at x=40 covers 20 to 60, so the player crosses from Keep into Arena and PvP is
            // forced on there.
            WalkTo(me, 40f);
            InventoryGui.StandInVisible = true;
            // Back in Keep, which leaves PvP alone, the player's own off state returns during the
            // crossing. The title held until the window closes still reports that change as
            // PvPOff.
            WalkTo(me, 0f);
            InventoryGui.StandInVisible = false;
            TestWorld.Frames(1);
            Assert.Equal("[HUD title] Keep | Entering Keep | " + PvPOff + " (stinger)", MessageHud.instance.StandInShown.Last());
        }

        [Fact]
        public void The_sound_plays_on_the_first_entry_only_on_every_entry_or_never_as_set()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            TSConfig.BannerCooldown.Value = 0f;
            Claim("Keep", TerritoryFlags.Announce);
            Player me = world.Player;

            var heard = new List<bool>();
            // FirstEntry is listed twice to show that its second entry is silent. EveryEntry is
            // listed twice to show that it sounds both times.
            foreach (StingerMode mode in new[] { StingerMode.FirstEntry, StingerMode.FirstEntry, StingerMode.EveryEntry, StingerMode.EveryEntry, StingerMode.Off })
            {
                TSConfig.EntryStinger.Value = mode;
                // Single requires exactly one HUD line for each entry; the stinger is recorded as
                // the "(stinger)" mark at its end.
                heard.Add(WalkTo(me, 0f).Single().EndsWith("(stinger)"));
                WalkTo(me, Away);
            }
            Assert.Equal(new[] { true, false, true, true, false }, heard);
        }

        [Fact]
        public void A_forced_state_is_held_across_forcing_territories_and_the_players_own_choice_comes_back_after()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            Claim("Arena", TerritoryFlags.Announce, PvPRule.ForcedOn);
            Claim("Temple", TerritoryFlags.Announce, PvPRule.ForcedOff, x: 40f);
            Player me = world.Player;

            // Arena covers -20 to 20 and Temple covers 20 to 60. The walk to 0 enters Arena from
            // outside.
            WalkTo(me, 0f);
            Assert.True(me.IsPVPEnabled());
            Assert.Equal(new[] { "[HUD title] Temple | Entering Temple | " + PvPOff + " (stinger)" }, WalkTo(me, 40f));
            Assert.False(me.IsPVPEnabled());
            // ForcedPvP is a nullable bool: false means forced off, and null means no territory is
            // forcing PvP.
            Assert.False(Presence.ForcedPvP);

            // The player had PvP off before the arena: off it stays, though the arena had forced it on.
            WalkTo(me, 100f);
            // At x=100 the player is outside both circles. The PvP state saved before the first
            // forcing territory comes back, not the state forced in between.
            Assert.Null(Presence.ForcedPvP);
            Assert.False(me.IsPVPEnabled());

            // With PvP on by choice, the temple turns it off, and leaving turns it back on.
            me.SetPVP(true);
            WalkTo(me, 40f);
            Assert.False(me.IsPVPEnabled());
            WalkTo(me, 100f);
            Assert.True(me.IsPVPEnabled());
        }

        [Fact]
        public void An_unchanged_territory_leaves_pvp_to_the_player_and_its_toggle_free()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            Claim("Market", TerritoryFlags.Announce);
            Player me = world.Player;
            me.SetPVP(true);

            Assert.Equal(new[] { "[HUD title] Market | Entering Market (stinger)" }, WalkTo(me, 0f));
            Assert.Null(Presence.ForcedPvP);
            InventoryGui.StandInVisible = true;
            TestWorld.Frames(1);
            InventoryGui.instance.StandInClickPvP();
            TestWorld.Frames(1);
            InventoryGui.StandInVisible = false;
            Assert.False(me.IsPVPEnabled());
            Assert.True(InventoryGui.instance.m_pvp.interactable);
        }

        [Fact]
        public void A_territory_deleted_under_the_player_says_its_own_farewell_and_lets_go()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            Assert.True(TerritoryClient.Send(RequestOp.Create, new Territory
            {
                Name = "Keep", Y = 32f, HalfX = 20f, HalfZ = 20f, OwnerId = 7, OwnerName = "Ada", LeaveMessage = "{name} of {owner} bids you farewell",
                Flags = TerritoryFlags.Announce | TerritoryFlags.Sanctuary, PvP = PvPRule.ForcedOn
            }));
            // The leave message uses {name} and {owner}, which are filled from the territory's
            // Name and OwnerName.
            TestWorld.Frames(1);
            Player me = world.Player;
            WalkTo(me, 0f);
            Assert.True(me.IsPVPEnabled());

            int before = MessageHud.instance.StandInShown.Count;
            // The territory is deleted by console command while the player stands in it, and
            // Presence.Current still gives its id.
            world.Run("terr_delete " + Presence.Current.Id);
            TestWorld.Frames(2);

            // Only centre lines are counted. The deleted territory's own farewell shows once with
            // its placeholders filled, and PvP and the sanctuary are released as on a normal exit.
            Assert.Equal(new[] { "[HUD center] Keep of Ada bids you farewell" },
                MessageHud.instance.StandInShown.Skip(before).Where(line => line.StartsWith("[HUD center]")));
            Assert.Null(Presence.Current);
            Assert.False(me.IsPVPEnabled());
            Assert.False(HasSanctuary(me));
        }

        [Fact]
        public void A_new_world_remembers_no_cooldown_and_no_first_entry_of_the_last()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: new Vector3(Away, 32f, 0f));
            Claim("Keep", TerritoryFlags.Announce);
            WalkTo(world.Player, 0f);

            // Reopening the world clears the presence and the memory of entries and cooldowns. The
            // next entry is then announced as a first entry, stinger included.
            world.Reopen();

            Assert.Null(Presence.Current);
            Assert.Equal(new[] { "[HUD title] Keep | Entering Keep (stinger)" }, WalkTo(world.Player, 0f));
        }
    }
}
