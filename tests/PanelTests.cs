/*
 * Drives the territory panel end to end and checks both what it draws and what reaches
 * TerritoryStore, TerritoryIndex and the HUD. Each test starts a TestWorld, sends keys or console
 * commands, and moves the player through TestWorld.Frames, then reads the recorded controls from
 * GUIStandIn. The private helpers at the bottom turn a button's face text, or a field's label,
 * into one input followed by a frame, so the next read sees the redrawn screen. The panel's static
 * state outlives a world, so Forget wipes it before and after every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using InfinityHammer;
using UnityEngine;
using Xunit;

namespace TerroritySmellatory.Tests
{
    /// <summary>
    /// The territory panel as a player uses it: the panel key, clicks on its buttons by their text
    /// and typing into its fields, through the IMGUI stand-in, on a host unless said otherwise.
    /// </summary>
    public class PanelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so Forget runs on
        /// both sides of every test. A test that fails halfway therefore leaves no draft or armed
        /// button for the next one.
        /// </summary>
        public PanelTests() => Forget();

        public void Dispose() => Forget();

        // ---- the jobs ----

        [Fact]
        public void Opens_and_closes_with_its_key_and_terr_Escape_closes_it_and_an_admin_has_every_tab()
        {
            // On a host the player counts as an admin, so the panel shows all five tabs. The same
            // Home key both opens and closes the panel.
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Press(KeyCode.Home);
            Assert.Equal(new[] { "Here", "All", "Rules", "Members", "Place" }, Tabs());
            Press(KeyCode.Home);
            Assert.False(Open);
            world.Run("terr");
            Assert.True(Open);
            Press(KeyCode.Escape);
            Assert.False(Open);

            // Another key, set in the settings file as a player sets it.
            string cfg = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");
            // The key is changed by rewriting the text of the saved settings file. This only works
            // while that file holds exactly "PanelKey = Home"; if it does not, Replace changes
            // nothing and the F7 assertion fails.
            System.IO.File.WriteAllText(cfg, System.IO.File.ReadAllText(cfg).Replace("PanelKey = Home", "PanelKey = F7"));
            // The settings are read again only when the world restarts. After the restart Home no
            // longer opens the panel, because the key is now F7.
            using var again = world.Restart();
            Press(KeyCode.Home);
            Assert.False(Open);
            Press(KeyCode.F7);
            Assert.True(Open);
        }

        [Fact]
        public void A_client_the_server_has_not_called_an_admin_sees_only_Here_and_All()
        {
            // Until the server has named this client an admin, only the two read-only tabs are
            // drawn. The label shows that the territory list has not arrived yet.
            using var world = TestWorld.Start(ZNet.StandInMode.Client);
            Press(KeyCode.Home);
            Assert.Equal(new[] { "Here", "All" }, Tabs());
            Assert.Contains("[label] Waiting for the server's territory list.", Screen);
        }

        [Fact]
        public void Here_shows_the_card_of_the_territory_you_stand_in_or_open_country_with_the_nearest()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            // The circle has a radius of 30 around the player. The card later reports it as a "60
            // m circle", so the card shows the diameter.
            world.Run("terr_here 30");
            Press(KeyCode.Home);
            Click("Here");
            Assert.Contains("[label] Territory 1", Screen);
            Assert.Contains("[label] Owner: none", Screen);
            Assert.Contains("[label] You are not a member - as an admin, its protections do not stop you.", Screen);
            Assert.Contains("[label] Building: members only", Screen);

            // At x=100 the player stands outside the radius-30 circle. The nearest edge is 100 -
            // 30 = 70 m away, which is the distance shown.
            Stand(world, 100f, 0f);
            Assert.Contains("[label] Open country", Screen);
            Assert.Contains("[label] Nearest: Territory 1, 70 m away.", Screen);

            Stand(world, 5f, 5f);
            Click("Edit 'Territory 1'");
            // Stepping back inside brings back the Edit button. The radius of 30 shows in the
            // editor as 60 m.
            Assert.Contains("[label] Editing #1 - 60 m circle", Screen);
        }

        [Fact]
        public void All_lists_every_territory_as_a_tree_with_distance_owner_and_members()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 60");
            world.Run("terr_place x=20 z=0 r=10");
            world.Run("terr_place x=300 z=0 r=20");
            Press(KeyCode.Home);
            Click("All");
            // Only labels that begin with "Territory " are kept, so the other labels do not break
            // the order check. The tree lists the territories by id, with the sub-territory #2
            // drawn inside #1.
            string[] names = GUIStandIn.Records.Where(c => c.Kind == "label" && c.Text.StartsWith("Territory ")).Select(c => c.Text).ToArray();
            Assert.Equal(new[] { "Territory 1", "Territory 2", "Territory 3" }, names);
            // #2, at x=20 with r=10, lies inside the r=60 circle, so its row names #1 as its
            // parent. The r=10 circle is shown as 20 m.
            Assert.Contains("[label] #2 - 20 m circle - inside Territory 1 - no owner - 0 member(s)", Screen);
            Assert.Contains("[label] you are here", Screen);
            // #3 is centred at x=300 with r=20, and the player stands at the origin. 300 - 20 =
            // 280 m to its edge. "you are here" belongs to #1, which holds the player.
            Assert.Contains("[label] 280 m", Screen);

            // The index counts Edit buttons from zero in the order drawn, so index 2 is the third
            // row, #3. Its r=20 shows as a 40 m circle.
            Click("Edit", 2);
            Assert.Contains("[label] Editing #3 - 40 m circle", Screen);
        }

        [Fact]
        public void Rules_edits_go_to_the_server_with_Save_changes()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 20");
            world.Run("terr_place x=300 z=0 r=20");
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Type("Name", "Fort");
            Click("", 5);                       // the sixth colour
            Click("+");                         // priority
            Toggle("Harvesting");
            // "Forced on" is a choice on the PvP row; the test expects it to set PvPRule.ForcedOn.
            Click("Forced on");
            Toggle("Sanctuary effect");
            Click("+", 1);                      // health regen
            Type("On entry", "Welcome to {name}");
            // Change opens the Inside picker. Choosing "Territory 2 (#2)" there sets the parent
            // that is saved as ParentId 2.
            Click("Change");
            Click("Territory 2 (#2)");
            // None of the edits above reach the store until Save changes sends the whole draft.
            // Every field is then checked against TerritoryStore.
            Click("Save changes");

            Territory saved = TerritoryStore.Get(1);
            Assert.Equal("Fort", saved.Name);
            Assert.Equal(new Color32(75, 120, 210, 255), saved.Color);
            Assert.Equal(1, saved.Priority);
            Assert.True(saved.Has(TerritoryFlags.HarvestProtect));
            Assert.Equal(PvPRule.ForcedOn, saved.PvP);
            Assert.True(saved.Has(TerritoryFlags.Sanctuary));
            Assert.Equal(1.25f, saved.HealthRegen);
            Assert.Equal("Welcome to {name}", saved.EnterMessage);
            Assert.Equal(2, saved.ParentId);
            // The status line ends with the server's reply, which names both the id and the new
            // name.
            Assert.Equal("Saved #1 'Fort'.", Status);
        }

        [Fact]
        public void The_rules_for_the_next_territory_are_reset_or_marked_with_the_hammer()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            // The hammer hook is installed and cheats are on, so the hammer buttons can act in
            // this test.
            InfinityHammerStandIn.Install();
            Terminal.m_cheat = true;
            Press(KeyCode.Home);
            Click("Rules");
            Type("Name", "Camp");
            Toggle("No raids");
            Click("Reset these rules");
            // The screen is split into lines so that the match has to be exact. The line with a
            // trailing space and nothing after it is the emptied Name field, and "[field Name]
            // Camp" would not match it.
            Assert.Contains("[field Name] ", Screen.Split('\n'));
            Assert.Contains("[button] follows", Screen);

            Type("Name", "Camp");
            // Marking with the hammer closes the panel. The next hammer use then creates the
            // territory from the drafted rules.
            Click("Mark it with the hammer");
            Assert.False(Open);
            InfinityHammerStandIn.Shape = "circle";
            InfinityHammerStandIn.Width = InfinityHammerStandIn.Depth = 15f;
            // A circle with width and depth 15 gives HalfX 15, so the hammer's width is stored as
            // the half size.
            InfinityHammerStandIn.Use(new Vector3(50f, 0f, 0f));
            TestWorld.Frames(1);
            Assert.Equal("Camp", TerritoryIndex.Find(1).Name);
            Assert.Equal(15f, TerritoryIndex.Find(1).HalfX);
        }

        [Fact]
        public void Delete_and_Delete_with_everything_inside_each_act_on_the_second_click()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 60");
            world.Run("terr_place x=20 z=0 r=10");
            world.Run("terr_place x=300 z=0 r=20");
            Press(KeyCode.Home);
            Click("All");
            Click("Edit", 2);
            // The first click only arms the button and changes its face to "Click again to
            // delete"; territory #3 still exists until the second click.
            Click("Delete");
            Assert.NotNull(TerritoryStore.Get(3));
            Click("Click again to delete");
            Assert.Null(TerritoryStore.Get(3));

            Click("All");
            Click("Edit", 0);
            // The "(1)" counts what lies inside #1: only #2, because #3 was deleted above and
            // never lay inside #1. After arming, the face counts #1 as well, "all 2". Confirming
            // empties the store.
            Click("Delete with everything inside (1)");
            Assert.NotNull(TerritoryStore.Get(1));
            Click("Click again to delete all 2");
            Assert.Empty(TerritoryStore.Territories);
        }

        [Fact]
        public void Members_takes_an_online_owner_an_offline_member_by_id_and_drops_them_again()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 30");
            long me = world.Player.GetPlayerID();
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Click("Members");
            // Make owner takes the local player as the owner. The next two fields add an offline
            // member by number and name.
            Click("Make owner");
            Type("Player id", "12345");
            Type("Name", "Astrid");
            Click("Add by id");
            Click("Save changes");
            Territory saved = TerritoryStore.Get(1);
            Assert.Equal(me, saved.OwnerId);
            Assert.Equal("Astrid", saved.Members.Single(m => m.Id == 12345L).Name);

            // Remove takes the first Remove button, the only member, 12345. Add with no id then
            // adds the local player.
            Click("Remove");
            Click("Clear owner");
            Click("Add");
            Click("Save changes");
            saved = TerritoryStore.Get(1);
            // An OwnerId of 0 is what a cleared owner is saved as.
            Assert.Equal(0L, saved.OwnerId);
            Assert.Equal(new[] { me }, saved.Members.Select(m => m.Id));
        }

        [Fact]
        public void Members_of_a_sub_territory_follow_its_parent_until_it_sets_its_own_list()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 60");
            world.Run("terr_place x=20 z=0 r=10");
            Press(KeyCode.Home);
            Click("All");
            Click("Edit", 1);
            Click("Members");
            // A sub-territory that follows its parent shows the parent's people. Its own Add
            // button is drawn disabled, which TryClick reports instead of a click.
            Assert.Contains("[label] Following Territory 1's people", Screen);
            Assert.Equal("button 'Add' is disabled", TryClick("Add"));

            // Set its own list stops following, and Add becomes usable. The saved list holds one
            // member, the player added.
            Click("Set its own list");
            Click("Add");
            Click("Save changes");
            Assert.False(TerritoryStore.Get(2).Follows(TerritoryFollow.People));
            Assert.Single(TerritoryStore.Get(2).Members);

            Click("Follow Territory 1");
            // Going back to following needs a second click because it drops the territory's own
            // list.
            Click("Click again to follow - this list is dropped");
            Click("Save changes");
            Assert.True(TerritoryStore.Get(2).Follows(TerritoryFollow.People));
        }

        [Fact]
        public void Place_marks_a_circle_where_you_stand_with_the_radius_set()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Stand(world, 40f, 10f);
            Press(KeyCode.Home);
            Click("Place");
            // HereRadius starts at 20 because Forget sets it, and one "+" raises it to 25. That is
            // the HalfX of the circle made at the player's x=40, z=10.
            Click("+");
            Click("Mark a circle here");
            Territory made = TerritoryStore.Get(1);
            Assert.Equal(25f, made.HalfX);
            Assert.Equal((40f, 10f), (made.X, made.Z));
        }

        [Fact]
        public void Place_adds_splits_off_and_removes_parts_and_joins_the_nearest_into_the_one_edited()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 25");
            world.Run("terr_place x=60 z=0 r=25");
            world.Run("terr_place x=400 z=0 r=25");
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Click("Place");
            Stand(world, 0f, 30f);
            Click("Add a circle here");
            Stand(world, 0f, -30f);
            Click("Add a circle here");
            // The two circles at z=±30 join the r=25 circle at the origin as parts, which makes
            // three parts.
            Assert.Equal(3, TerritoryStore.Get(1).PartCount);

            // Index 1 picks the second "Split off" button. The part it names becomes a new
            // territory, #4, named after the one being edited.
            Click("Split off", 1);
            Click("Click again");
            Assert.Equal("Territory 1 (split)", TerritoryStore.Get(4).Name);
            Click("Remove", 1);
            Click("Click again");
            Assert.Equal(1, TerritoryStore.Get(1).PartCount);

            // #2 at x=60 and #1 at the origin both have r=25, so 60 - 25 - 25 = 10 m between their
            // edges.
            Assert.Contains("[label] 10 m away", Screen);
            Click("Join into this", 1);             // Territory 2: the split-off part overlaps and comes first
            Click("Click again");
            // Joining moves #2's ground into #1 as a part and removes #2 from the store.
            Assert.Null(TerritoryStore.Get(2));
            Assert.Equal(2, TerritoryStore.Get(1).PartCount);
        }

        [Fact]
        public void Place_arms_the_hammer_to_add_ground_until_Cancel_and_to_move_a_part()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            InfinityHammerStandIn.Install();
            Terminal.m_cheat = true;
            world.Run("terr_here 25");
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Click("Place");
            // Arming the hammer closes the panel. Each hammer use after that adds a part to #1
            // until the arming is cancelled.
            Click("Add ground with the hammer");
            Assert.False(Open);
            Hammer(0f, 70f);
            Hammer(0f, -70f);
            Assert.Equal(3, TerritoryStore.Get(1).PartCount);

            // The terr command reopens the panel on the Place tab, which still shows that the
            // hammer is armed.
            world.Run("terr");
            Assert.Contains("[label] Armed", Screen);
            Click("Cancel");
            Assert.Contains("[label] Not armed", Screen);
            // Move on the third part arms the hammer for that part only. The first use moves it to
            // (200, 200), and the later use at (300, 300) leaves it there.
            Click("Move", 2);
            Hammer(200f, 200f);
            Hammer(300f, 300f);
            Assert.Equal((200f, 200f), (TerritoryStore.Get(1).GetPart(2).CenterX, TerritoryStore.Get(1).GetPart(2).CenterZ));
            Assert.Equal(2, TerritoryStore.Territories.Count);
        }

        [Fact]
        public void The_status_line_shows_the_panels_note_and_then_the_servers_result_a_refusal_as_refused()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 30");
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Click("Members");
            // A name in the id field cannot be parsed. The panel answers with a note of its own
            // and sends nothing.
            Type("Player id", "Astrid");
            Click("Add by id");
            // The territory is deleted behind the panel's back. The editor notices it is gone from
            // the server on the next frame.
            world.Run("terr_delete 1");
            Assert.Contains("[label] This territory no longer exists on the server.", Screen);
            Click("Save changes");
            // The panel's note outranks the server's reply at first, because Save changes redraws
            // the still-fresh note.
            Assert.Equal("A player id is a whole number - they can read theirs with terr_whoami.", Status);
            TestWorld.Frames(120);
            // After 120 frames the note has faded and the server's refusal shows instead, prefixed
            // with "Refused:".
            Assert.Equal("Refused: There is no territory #1.", Status);
        }

        // ---- the rules they rest on ----

        [Fact]
        public void A_delete_not_confirmed_within_four_seconds_is_disarmed()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 30");
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Click("Delete");
            // The test relies on forty frames of the TestWorld clock running past the four-second
            // confirm window. After that the armed face is gone.
            TestWorld.Frames(40);
            Assert.Equal("no button 'Click again to delete'", TryClick("Click again to delete"));
        }

        [Fact]
        public void The_panel_key_is_left_to_a_field_that_has_the_keyboard_and_Escape_still_closes()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Press(KeyCode.Home);
            Click("Rules");
            // Typing "Home" gives the Name field the keyboard. The Home press that follows goes to
            // the field, and the panel stays open.
            Type("Name", "Home");
            Press(KeyCode.Home);
            Assert.True(Open);
            Press(KeyCode.Escape);
            Assert.False(Open);
        }

        [Fact]
        public void The_inventory_keeps_the_panel_key_from_opening_it_but_not_from_closing_it()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            // While the inventory is visible, the key cannot open the panel but the console
            // command can. The flag is static, so the finally block clears it even when an
            // assertion throws.
            InventoryGui.StandInVisible = true;
            try
            {
                Press(KeyCode.Home);
                Assert.False(Open);
                world.Run("terr");
                Assert.True(Open);
                Press(KeyCode.Home);
                Assert.False(Open);
            }
            finally { InventoryGui.StandInVisible = false; }
        }

        [Fact]
        public void Typing_a_name_in_and_out_of_an_empty_name_field_draws_without_a_fault()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Press(KeyCode.Home);
            Click("Rules");
            Type("Name", "Fort");
            // Clearing the field and typing again covers the empty-name draw.
            Type("Name", "");
            Type("Name", "Keep");
            Assert.Contains("[field Name] Keep", Screen.Split('\n'));
            // A draw fault would be written to the log with "panel draw" in its line, so the test
            // checks that no such line exists.
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("panel draw"));
        }

        [Fact]
        public void An_edit_in_progress_keeps_what_was_typed_when_the_server_changes_the_territory()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 20");
            world.Run("terr_place x=300 z=0 r=20");
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Type("Name", "Fort");
            // The server changes the parent while the name is still only in the draft. The saved
            // result keeps both: the typed name and the server's new parent.
            world.Run("terr_parent 1 2");
            Click("Save changes");
            Territory saved = TerritoryStore.Get(1);
            Assert.Equal(("Fort", 2), (saved.Name, saved.ParentId));
        }

        [Fact]
        public void The_Inside_picker_refuses_a_territory_inside_the_one_edited_and_says_why()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_here 60");
            world.Run("terr_place x=20 z=0 r=10");
            Press(KeyCode.Home);
            Click("Here");
            Click("Edit 'Territory 1'");
            Click("Change");
            // The button is looked up by its prefix because the picker adds a reason to the face
            // of a choice it refuses.
            string face = GUIStandIn.Records.Single(c => c.Kind == "button" && c.Text.StartsWith("Territory 2 (#2)")).Text;
            Click(face);
            // #2 sits inside #1, so choosing it as #1's parent would form a loop. The picker
            // explains the refusal and keeps "Nothing (top level)" selected.
            Assert.Equal("Territory 2 (#2) - inside it", face);
            Assert.Contains("a territory cannot be put inside one of its own sub-territories.", Screen);
            Assert.Contains("[label] Nothing (top level)", Screen);
        }

        // ---- the player's hands ----

        private static bool Open => GUIStandIn.Records.Any(c => c.Kind == "window" && c.Text == "Territories");

        /// <summary>
        /// GUIStandIn.Controls are the drawn controls as text such as "[label] Territory 1".
        /// Contains on the joined string therefore matches a substring anywhere on the screen.
        /// </summary>
        private static string Screen => string.Join("\n", GUIStandIn.Controls);

        // The tab buttons, in order.
        private static string[] Tabs() => GUIStandIn.Records.SkipWhile(c => c.Kind != "button")
            .TakeWhile(c => c.Kind == "button").Select(c => c.Text).ToArray();

        // The line above the footer.
        private static string Status
        {
            // The last label is the footer, so the status is the one before it. With fewer than
            // two labels the index is out of range and the test fails there.
            get
            {
                List<GUIControl> labels = GUIStandIn.Records.Where(c => c.Kind == "label").ToList();
                return labels[labels.Count - 2].Text;
            }
        }

        /// <summary>
        /// One frame lets the panel read the key and redraw before anything is asserted.
        /// </summary>
        private static void Press(KeyCode key)
        {
            ZInput.StandInPress(key);
            TestWorld.Frames(1);
        }

        /// <summary>
        /// The return value is GUIStandIn's account of the input, such as "clicked 'Add'", "no
        /// button '…'" or "button '…' is disabled". Tests that expect a refusal compare against it.
        /// </summary>
        private static string TryClick(string text, int nth = 0)
        {
            GUIStandIn.ClickButton(text, nth);
            TestWorld.Frames(1);
            return GUIStandIn.LastInput;
        }

        /// <summary>
        /// nth counts buttons with the same face in the order drawn. For example, Click("Edit", 2)
        /// is the third Edit button.
        /// </summary>
        private static void Click(string text, int nth = 0) => Assert.Equal($"clicked '{text}'", TryClick(text, nth));

        // The switch at the start of a rule's row.
        private static void Toggle(string row)
        {
            // The switch is the nearest button before the row's label. Its face can be shared by
            // many rows, such as an empty or "follows" face.
            IReadOnlyList<GUIControl> shown = GUIStandIn.Records;
            int at = Enumerable.Range(0, shown.Count).First(i => shown[i].Kind == "label" && shown[i].Text == row);
            int button = Enumerable.Range(0, at).Last(i => shown[i].Kind == "button");
            // The number of earlier buttons with the same face is this button's nth, so Click
            // reaches exactly this switch and not the first one with that text.
            Click(shown[button].Text, Enumerable.Range(0, button).Count(i => shown[i].Kind == "button" && shown[i].Text == shown[button].Text));
        }

        private static void Type(string label, string text)
        {
            GUIStandIn.TypeInto(label, text);
            TestWorld.Frames(1);
            // Only the start of the reply is checked, so a long label or text does not change the
            // match.
            Assert.StartsWith("typed into '" + label, GUIStandIn.LastInput);
        }

        private static void Stand(TestWorld world, float x, float z)
        {
            // Only x and z change and the height is kept. Two frames pass so that both the
            // presence and the panel have caught up with the move.
            world.Player.transform.position = new Vector3(x, world.Player.transform.position.y, z);
            TestWorld.Frames(2);
        }

        private static void Hammer(float x, float z)
        {
            InfinityHammerStandIn.Shape = "circle";
            // Every use of this helper is a 10 by 10 circle at ground level at (x, z), followed by
            // one frame for the result to arrive.
            InfinityHammerStandIn.Width = InfinityHammerStandIn.Depth = 10f;
            InfinityHammerStandIn.Use(new Vector3(x, 0f, z));
            TestWorld.Frames(1);
        }

        // The panel keeps its draft, circle radius, note and half-confirmed button from one world to
        // the next, as in the game; the stand-in clock starts again with each test's world, so each
        // test starts them afresh, with no input queued and no hammer.
        private static void Forget()
        {
            // Clearing the recorded input, turning cheats off and resetting the panel's hidden
            // statics gives each test the same starting screen.
            GUIStandIn.Reset();
            Terminal.m_cheat = false;
            // These members are private statics, so reflection reaches them. If one is renamed,
            // GetMethod, GetProperty or GetField returns null and the call throws before the test
            // starts.
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            System.Type panel = typeof(TerritoryPanel);
            panel.GetMethod("ResetDraft", hidden).Invoke(null, null);
            panel.GetProperty("HereRadius", hidden).SetValue(null, 20f);
            // Moving the note's time far into the past makes any earlier note count as expired, so
            // the status line shows only new results.
            panel.GetField("_localNoteAt", hidden).SetValue(null, -1000f);
            // An empty confirm key means no button is waiting for its second click.
            panel.GetField("_confirmKey", hidden).SetValue(null, "");
        }
    }
}
