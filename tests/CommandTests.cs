using System.IO;
using System.Linq;
using Xunit;

namespace TerroritySmellatory.Tests
{
    /// <summary>The console commands, typed as a player types them, on a host unless said otherwise.</summary>
    public class CommandTests
    {
        [Fact]
        public void Here_and_place_mark_territories_that_list_and_whoami_show()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            Assert.Contains("Created #1 'Territory 1' (60 m circle)", world.Run("terr_here 30"));
            Assert.Contains("Created #2 'Territory 2' (10 x 16 m)", world.Run("terr_place x=200 z=0 w=5 d=8"));
            Assert.Contains("needs at least x= and z=", world.Run("terr_place z=5"));

            string list = world.Run("terr_list");
            Assert.Contains("#1 'Territory 1' - 60 m circle at (0, 0), 0 m away", list);
            Assert.Contains("#2 'Territory 2' - 10 x 16 m at (200, 0)", list);
            Assert.Contains("Building: members only", list);

            string me = world.Run("terr_whoami");
            Assert.Contains("player: Player (id " + world.Player.GetPlayerID() + ")", me);
            Assert.Contains("this machine IS the server", me);
            Assert.Contains("standing in #1 'Territory 1'", me);
        }

        [Fact]
        public void Parent_puts_one_inside_another_and_refuses_a_loop_an_unknown_id_and_missing_arguments()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_place x=0 z=0 r=30");
            world.Run("terr_place x=200 z=0 r=20");

            Assert.Contains("Saved #2", world.Run("terr_parent 2 1"));
            Assert.Equal(1, TerritoryIndex.Find(2).ParentId);
            Assert.Contains("Refused: 'Territory 2' (#2) is inside 'Territory 1' (#1)", world.Run("terr_parent 1 2"));
            Assert.Contains("There is no territory #9.", world.Run("terr_parent 9 1"));
            Assert.Contains("Usage: terr_parent", world.Run("terr_parent 2"));
            Assert.Contains("#2 is already inside #1.", world.Run("terr_parent 2 1"));
        }

        [Fact]
        public void Combine_joins_the_second_into_the_first_and_delete_removes_with_or_without_its_tree()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_place x=0 z=0 r=30");
            world.Run("terr_place x=200 z=0 r=20");
            world.Run("terr_place x=0 z=0 r=10");      // #3, inside #1

            Assert.Contains("A territory cannot be combined with itself.", world.Run("terr_combine 2 2"));
            Assert.Contains("Usage: terr_combine", world.Run("terr_combine 2"));
            Assert.Contains("Combined 'Territory 2' (#2) into 'Territory 1' (#1)", world.Run("terr_combine 1 2"));
            Assert.Equal(2, TerritoryIndex.Find(1).PartCount);
            Assert.Null(TerritoryIndex.Find(2));

            Assert.Contains("Usage: terr_delete", world.Run("terr_delete"));
            Assert.Contains("Refused: There is no territory #42.", world.Run("terr_delete 42"));
            world.Run("terr_delete 1");
            Assert.Equal(new[] { 3 }, TerritoryIndex.All.Select(t => t.Id));
            Assert.Equal(0, TerritoryIndex.Find(3).ParentId);
            world.Run("terr_place x=0 z=0 r=5");       // #4, inside #3
            world.Run("terr_delete 3 tree");
            Assert.Empty(TerritoryIndex.All);
        }

        [Fact]
        public void The_two_step_tools_act_on_a_second_use_within_their_window_only()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_place x=0 z=0 r=30");
            world.Run("terr_place x=200 z=0 r=20");

            Assert.Contains("Needs x= and z=", world.Run("terr_remove_at x=200"));
            Assert.Contains("No territory at (500, 500).", world.Run("terr_remove_at x=500 z=500"));
            Assert.Contains("Place again inside 'Territory 2' (#2) within 6 s", world.Run("terr_remove_at x=200 z=0"));
            TestWorld.Frames(70);
            // Too late: the second use arms again instead of removing.
            Assert.Contains("Place again inside 'Territory 2'", world.Run("terr_remove_at x=200 z=0"));
            Assert.Contains("Deleted #2", world.Run("terr_remove_at x=200 z=0"));

            world.Run("terr_place x=400 z=0 r=20");
            Assert.Contains("'Territory 1' (#1) stays", world.Run("terr_combine_at x=0 z=0"));
            TestWorld.Frames(160);
            Assert.Contains("'Territory 3' (#3) stays", world.Run("terr_combine_at x=400 z=0"));
            Assert.Contains("Combined 'Territory 1' (#1) into 'Territory 3' (#3)", world.Run("terr_combine_at x=0 z=0"));

            Assert.False(TerritoryPanel.IsOpen);
            world.Run("terr_edit_at x=400 z=0");
            Assert.True(TerritoryPanel.IsOpen);
            world.Run("terr");
            Assert.False(TerritoryPanel.IsOpen);
        }

        [Fact]
        public void Terr_opens_and_closes_the_panel_where_there_is_a_player()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr");
            Assert.True(TerritoryPanel.IsOpen);
            Assert.NotEmpty(UnityEngine.GUIStandIn.Controls);
            world.Run("terr");
            Assert.False(TerritoryPanel.IsOpen);

            using var server = TestWorld.Start(ZNet.StandInMode.Dedicated);
            server.Run("terr");
            Assert.False(TerritoryPanel.IsOpen);
            Assert.Contains("You need to be in the world.", server.Run("terr_here 10"));
        }

        [Fact]
        public void The_world_file_is_written_with_its_bak_read_on_the_next_start_and_again_on_reload()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            world.Run("terr_place x=0 z=0 r=30");
            world.Run("terr_place x=200 z=0 r=20");
            Assert.True(File.Exists(world.WorldFile));
            Assert.True(File.Exists(world.WorldFile + ".bak"));

            using var again = world.Restart();
            Assert.Contains("#2 'Territory 2'", again.Run("terr_list"));

            File.WriteAllText(again.WorldFile, File.ReadAllText(again.WorldFile).Replace("Territory 2", "Renamed"));
            Assert.Contains("Reloaded 2 territories from disk.", again.Run("terr_reload"));
            Assert.Contains("#2 'Renamed'", again.Run("terr_list"));
        }

        [Fact]
        public void A_world_file_it_cannot_read_leaves_the_store_read_only_and_says_so()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Dedicated);
            world.Run("terr_place x=0 z=0 r=30");
            File.WriteAllText(world.WorldFile, "{ \"territories\": [ {");

            using var again = world.Restart();
            Assert.False(TerritoryStore.Writable);
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("could not be read"));
            Assert.Contains("Nothing will be saved until it is fixed", again.Run("terr_place x=100 z=0 r=10"));
            Assert.Contains("could not be read", again.Run("terr_reload"));
            Assert.Equal("{ \"territories\": [ {", File.ReadAllText(again.WorldFile));
        }

        [Fact]
        public void The_settings_file_holds_every_setting_at_its_default_and_a_changed_limit_holds_on_the_next_start()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            string cfg = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");
            string[] lines = File.ReadAllLines(cfg);
            string[] defaults = lines.Where(l => l.StartsWith("# Default value: ")).Select(l => l.Substring(17)).ToArray();
            string[] values = lines.Where(l => !l.StartsWith("#") && l.Contains(" = ")).Select(l => l.Substring(l.IndexOf(" = ") + 3)).ToArray();
            Assert.Equal(defaults, values);

            world.Run("terr_place x=0 z=0 r=30");
            File.WriteAllLines(cfg, lines.Select(l => l.StartsWith("MaxTerritories = ") ? "MaxTerritories = 1" : l));
            using var again = world.Restart();
            Assert.Equal(1, TSConfig.MaxTerritories.Value);
            Assert.Contains("This world already has the maximum of 1 territories.", again.Run("terr_here 10"));
        }
    }
}
