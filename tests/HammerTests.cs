/*
 * Runs the mod on a host against Infinity Hammer. It checks the tools file the mod writes and
 * keeps, the default infinity_tools.yaml it writes when there is none, and the hammer buttons on
 * the panel. Start opens a world, then calls Hammer to install InfinityHammerStandIn and ensure
 * the tool file, then sets devcommands. Restart repeats the install for a restarted world.
 * PanelButton and Click press buttons through GUIStandIn, and Use fires the tool in hand and
 * returns the console lines it printed. Terminal.m_cheat is static, so Dispose turns it off after
 * every test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using InfinityHammer;
using UnityEngine;
using Xunit;

namespace TerroritySmellatory.Tests
{
    /// <summary>
    /// Infinity Hammer and the mod: the tools file the mod keeps for it, its default tools, and the
    /// panel's hammer buttons, clicked as the player clicks them, with the tool then used at a spot.
    /// On a host, with Infinity Hammer's stand-in installed before the plug-in loads unless said otherwise.
    /// </summary>
    public class HammerTests : IDisposable
    {
        /// <summary>
        /// While this is the file's first line, the mod keeps the file. Taking the line off hands
        /// the file over, and from then on it is left as it is.
        /// </summary>
        private const string Marker = "# Managed by TerroritySmellatory";
        private const string NotInstalled = "Infinity Hammer is not installed on this machine.";
        private static readonly string[] Tools = { "Territory", "Territory remove", "Territory edit", "Territory combine" };

        private static string ToolFile => InfinityHammerBridge.ToolFilePath;
        /// <summary>
        /// This is Infinity Hammer's own tools file in the config folder, which the mod writes when
        /// it is missing or empty.
        /// </summary>
        private static string DefaultFile => Path.Combine(Paths.ConfigPath, "infinity_tools.yaml");

        private static string NewData()
        {
            // A new folder for each call, named with a GUID, so config files written before a
            // start never leak between tests.
            string data = Path.Combine(Path.GetTempPath(), "ts-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "config"));
            return data;
        }

        /// <summary>
        /// The name may include a subfolder of config, provided that subfolder already exists.
        /// </summary>
        private static void WriteConfig(string data, string name, string text) =>
            File.WriteAllText(Path.Combine(data, "config", name), text);

        // Infinity Hammer's tools are cheats: devcommands on, unless said otherwise.
        private static TestWorld Start(bool hammer = true, string data = null, bool devcommands = true)
        {
            TestWorld world = TestWorld.Start(ZNet.StandInMode.Host, data: data);
            Hammer(hammer);
            // devcommands is set only after the world has started.
            Terminal.m_cheat = devcommands;
            return world;
        }

        private static TestWorld Restart(TestWorld world)
        {
            world = world.Restart();
            Hammer(true);
            return world;
        }

        // TestWorld.Start loads the plug-in with no way in before it, so the stand-in comes in just after
        // and the tool files are seen to as the plug-in's Start does when it finds Infinity Hammer.
        private static void Hammer(bool installed)
        {
            // With installed false nothing is set up, so neither the hammer nor any tool file
            // exists, which the not-installed test relies on.
            if (!installed) return;
            InfinityHammerStandIn.Install();
            InfinityHammerBridge.EnsureToolFile();
        }

        public void Dispose()
        {
            Terminal.m_cheat = false;
        }

        // A panel button clicked, as the player clicks it.
        private static void Click(string button)
        {
            GUIStandIn.ClickButton(button);
            // Two frames let the panel handle the click. LastInput then proves the button was
            // really clicked, so a renamed or missing button fails here.
            TestWorld.Frames(2);
            Assert.Equal("clicked '" + button + "'", GUIStandIn.LastInput);
        }

        // The panel opened on its Place tab, and one of its hammer buttons clicked.
        private static void PanelButton(TestWorld world, string button)
        {
            // The panel is opened only if it is not already open, and then switched to Place
            // before the hammer button is clicked.
            if (!TerritoryPanel.IsOpen) world.Run("terr");
            Click("Place");
            Click(button);
        }

        // The tool in hand used at a spot on the ground; what the console printed.
        private static string Use(float x, float z)
        {
            int before = Console.instance.m_lines.Count;
            // The assertion requires the tool in hand to fire, and one frame lets the command
            // finish before the new console lines are read.
            Assert.True(InfinityHammerStandIn.Use(new Vector3(x, 32f, z)));
            TestWorld.Frames(1);
            return string.Join("\n", Console.instance.m_lines.Skip(before));
        }

        private static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));

        [Fact]
        public void The_tool_file_is_written_kept_and_left_alone_once_its_first_line_is_taken_off()
        {
            using var world = Start();
            // The file as first written starts with the marker and defines all four tools.
            string written = File.ReadAllText(ToolFile);
            Assert.StartsWith(Marker, written);
            Assert.All(Tools, tool => Assert.True(InfinityHammerBridge.DefinesTool(written, tool), tool));

            // A hand edit under the marker line is undone on the next start.
            File.WriteAllText(ToolFile, written.Replace("icon: guard_stone", "icon: mine"));
            using var again = Restart(world);
            // The restart puts back exactly the text written the first time.
            Assert.Equal(written, File.ReadAllText(ToolFile));

            // Dropping the first line removes the marker, so this edit must survive the restart
            // untouched and the takeover must be logged.
            string taken = written.Substring(written.IndexOf('\n') + 1).Replace("icon: guard_stone", "icon: mine");
            File.WriteAllText(ToolFile, taken);
            using var third = Restart(again);
            Assert.Equal(taken, File.ReadAllText(ToolFile));
            Assert.True(Logged("has been taken over by hand"));
        }

        [Fact]
        public void The_tool_file_follows_InitialRadius_is_not_rewritten_unchanged_and_is_not_written_with_the_setting_off()
        {
            string data = NewData();
            // The mod's config sets InitialRadius to 35.5 in the Infinity Hammer section, and the
            // tool file carries it as initialSize.
            WriteConfig(data, "weldevex.terroritysmellatory.cfg", "[3 - Infinity Hammer]\nInitialRadius = 35.5\n");
            using var world = Start(data: data);
            Assert.Contains("  initialSize: 35.5\n", File.ReadAllText(ToolFile));

            // The log is cleared and the file ensured again with nothing changed, and no new write
            // may be logged, so an unchanged file is not rewritten.
            ManualLogSource.ClearLines();
            InfinityHammerBridge.EnsureToolFile();
            Assert.False(Logged("Wrote the Infinity Hammer territory tools"));

            // After a change of HammerInitialSize the file is written again, with 50 shown without
            // a decimal part.
            TSConfig.HammerInitialSize.Value = 50f;
            InfinityHammerBridge.EnsureToolFile();
            Assert.Contains("  initialSize: 50\n", File.ReadAllText(ToolFile));

            File.Delete(ToolFile);
            File.Delete(DefaultFile);
            // With WriteHammerTool off, neither file is written again once both are deleted.
            TSConfig.WriteHammerTool.Value = false;
            InfinityHammerBridge.EnsureToolFile();
            Assert.False(File.Exists(ToolFile));
            Assert.False(File.Exists(DefaultFile));
        }

        [Fact]
        public void The_default_tools_are_written_when_there_are_none()
        {
            using var world = Start();
            // With no tools file before the start, the default file is exactly
            // PlacementArgs.DefaultInfinityHammerToolsYaml, and the write is logged.
            Assert.Equal(PlacementArgs.DefaultInfinityHammerToolsYaml, File.ReadAllText(DefaultFile));
            Assert.True(Logged("Seeded default infinity_tools.yaml"));
        }

        [Fact]
        public void A_default_tools_file_already_there_is_kept_and_an_empty_one_is_filled()
        {
            string data = NewData();
            // A default file the user already has is left exactly as it was.
            WriteConfig(data, "infinity_tools.yaml", "hammer:\n- name: Mine\n  command: hammer\n");
            using (Start(data: data))
                Assert.Equal("hammer:\n- name: Mine\n  command: hammer\n", File.ReadAllText(DefaultFile));

            data = NewData();
            // A tools file in config/tools counts as tools being present, so no default file
            // appears in config.
            Directory.CreateDirectory(Path.Combine(data, "config", "tools"));
            WriteConfig(data, Path.Combine("tools", "infinity_tools.yaml"), "hammer:\n");
            using (Start(data: data))
                Assert.False(File.Exists(DefaultFile));

            data = NewData();
            // An empty file counts as no file and is filled with the default tools.
            WriteConfig(data, "infinity_tools.yaml", "");
            using var world = Start(data: data);
            Assert.Equal(PlacementArgs.DefaultInfinityHammerToolsYaml, File.ReadAllText(DefaultFile));
        }

        [Fact]
        public void Each_hammer_tool_is_picked_up_from_the_panel_and_used_at_a_spot()
        {
            string data = NewData();
            // InitialRadius 35 gives each new circle a radius of 35 m, which the message reports
            // as its 70 m diameter.
            WriteConfig(data, "weldevex.terroritysmellatory.cfg", "[3 - Infinity Hammer]\nInitialRadius = 35\n");
            using var world = Start(data: data);

            // Picking up the hammer closes the panel and puts the Territory tool in hand.
            PanelButton(world, "Pick up the hammer to mark a new territory");
            Assert.False(TerritoryPanel.IsOpen);
            Assert.Equal("Territory", InfinityHammerStandIn.Selected.Name);
            Assert.Contains("Created #1 'Territory 1' (70 m circle)", Use(100f, 0f));
            Assert.Contains("Created #2 'Territory 2' (70 m circle)", Use(250f, 0f));
            // The first circle lies at (100, 0) with a half-size of 35, and the second lies 150 m
            // east of it.
            Territory first = TerritoryIndex.Find(1);
            Assert.Equal((TerritoryShapeKind.Circle, 100f, 0f, 35f), (first.Kind, first.X, first.Z, first.HalfX));

            PanelButton(world, "Hammer: combine two territories");
            Assert.Equal("Territory combine", InfinityHammerStandIn.Selected.Name);
            // Combining takes two uses: the first marks the territory that stays, and the second
            // merges the other into it. That leaves #1 with two parts and #2 gone.
            Assert.Contains("'Territory 1' (#1) stays.", Use(100f, 0f));
            Use(250f, 0f);
            Assert.Equal(2, TerritoryIndex.Find(1).PartCount);
            Assert.Null(TerritoryIndex.Find(2));

            PanelButton(world, "Hammer: edit a territory");
            Assert.Equal("Territory edit", InfinityHammerStandIn.Selected.Name);
            // The edit tool is used on the merged part at (250, 0), and it opens the panel on #1
            // with both parts listed.
            Use(250f, 0f);
            Assert.True(TerritoryPanel.IsOpen);
            Assert.Contains(GUIStandIn.Controls, line => line.Contains("Editing #1 - 2 parts"));

            PanelButton(world, "Hammer: remove a territory");
            Assert.Equal("Territory remove", InfinityHammerStandIn.Selected.Name);
            // Removing asks for a second use inside the same territory, and after that second use
            // no territory is left.
            Assert.Contains("Place again inside 'Territory 1' (#1)", Use(100f, 0f));
            Use(100f, 0f);
            Assert.Empty(TerritoryIndex.All);
        }

        [Fact]
        public void Without_Infinity_Hammer_there_is_no_file_and_the_buttons_say_it_is_not_installed()
        {
            using var world = Start(hammer: false);
            Assert.False(File.Exists(ToolFile));
            Assert.False(File.Exists(DefaultFile));

            world.Run("terr");
            Click("Place");
            // The hammer buttons are still shown but turned off, with a label that gives the
            // reason.
            Assert.Contains("[button, off] Pick up the hammer to mark a new territory", GUIStandIn.Controls);
            Assert.Contains("[button, off] Hammer: remove a territory", GUIStandIn.Controls);
            Assert.Contains("[label] " + NotInstalled, GUIStandIn.Controls);

            // SelectPlace fails with the same text the label shows.
            Assert.False(InfinityHammerBridge.SelectPlace(out string why));
            Assert.Equal(NotInstalled, why);
        }

        [Fact]
        public void With_devcommands_off_the_tool_is_not_picked_up_and_the_panel_says_why()
        {
            using var world = Start(devcommands: false);
            // With devcommands off, the panel stays open showing the reason, and no tool is put in
            // hand.
            PanelButton(world, "Pick up the hammer to mark a new territory");
            Assert.True(TerritoryPanel.IsOpen);
            Assert.Contains(GUIStandIn.Controls, line => line.Contains("Infinity Hammer's tools need devcommands on"));
            Assert.Null(InfinityHammerStandIn.Selected);
            Assert.False(InfinityHammerBridge.SelectPlace(out string why));
            Assert.Contains("need devcommands on", why);
        }

        [Fact]
        public void A_tool_file_without_the_tool_gives_the_hammer_its_command_unnamed()
        {
            using var world = Start();
            string yaml = File.ReadAllText(ToolFile);
            // Cutting the marker line hands the file over, and renaming the Territory tool to Mine
            // leaves the file without a 'Territory' tool.
            File.WriteAllText(ToolFile, yaml.Substring(yaml.IndexOf('\n') + 1).Replace("- name: Territory\n", "- name: Mine\n"));

            // SelectPlace still succeeds by giving the hammer an unnamed tool that carries only
            // the place command.
            Assert.True(InfinityHammerBridge.SelectPlace(out string why), why);
            Assert.Equal("", InfinityHammerStandIn.Selected.Name);
            Assert.Equal(new[] { InfinityHammerBridge.PlaceCommand }, InfinityHammerStandIn.Selected.Commands);
            // A second selection must not log the missing-tool notice again, so it appears only
            // once.
            Assert.True(InfinityHammerBridge.SelectPlace(out why), why);
            Assert.Single(ManualLogSource.Lines, l => l.Contains("does not define 'Territory'"));
            Assert.Contains("Created #1", Use(0f, 0f));

            // Tools that are still defined in the file are selected by their names.
            Assert.True(InfinityHammerBridge.SelectRemove(out why), why);
            Assert.Equal("Territory remove", InfinityHammerStandIn.Selected.Name);
        }

        [Fact]
        public void The_Territory_tool_turned_rectangle_or_square_gives_its_half_width_and_depth_and_no_radius()
        {
            using var world = Start();
            Assert.True(InfinityHammerBridge.SelectPlace(out string why), why);
            // A rectangle 20 wide and 10 deep, turned 45 degrees, keeps those values as half-sizes
            // and yaw, and the message shows the full sizes of 40 x 20 m.
            InfinityHammerStandIn.Shape = "rectangle";
            InfinityHammerStandIn.Width = 20f;
            InfinityHammerStandIn.Depth = 10f;
            InfinityHammerStandIn.Angle = 45f;
            Assert.Contains("Created #1 'Territory 1' (40 x 20 m)", Use(100f, 0f));
            Territory box = TerritoryIndex.Find(1);
            Assert.Equal((TerritoryShapeKind.Rectangle, 20f, 10f, 45f), (box.Kind, box.HalfX, box.HalfZ, box.Yaw));

            // A square takes only the width, so a width of 15 makes a 30 m square.
            InfinityHammerStandIn.Shape = "square";
            InfinityHammerStandIn.Width = 15f;
            Assert.Contains("Created #2 'Territory 2' (30 m square)", Use(250f, 0f));
            Assert.Equal(TerritoryShapeKind.Square, TerritoryIndex.Find(2).Kind);
        }

        [Fact]
        public void The_placement_reads_a_valid_r_before_w_a_lone_w_as_a_square_and_else_the_default_radius()
        {
            // r is read first, so w and d are ignored when r is present. The third argument, 7,
            // becomes the territory's Y, and the fourth, 20, is the default radius.
            Assert.True(PlacementArgs.TryParse("terr_place x=1 z=2 r=30 w=5 d=8".Split(' '), 7f, 20f, out Territory t));
            Assert.Equal((TerritoryShapeKind.Circle, 30f, 7f), (t.Kind, t.HalfX, t.Y));
            // A lone w=5 gives a square with a half-size of 5 both ways.
            Assert.True(PlacementArgs.TryParse("terr_place x=1 z=2 w=5".Split(' '), 7f, 20f, out t));
            Assert.Equal((TerritoryShapeKind.Square, 5f, 5f), (t.Kind, t.HalfX, t.HalfZ));
            // With no size given, the default radius of 20 makes a circle.
            Assert.True(PlacementArgs.TryParse("terr_place x=1 z=2".Split(' '), 7f, 20f, out t));
            Assert.Equal((TerritoryShapeKind.Circle, 20f), (t.Kind, t.HalfX));
        }

        [Fact]
        public void A_tool_is_found_in_the_file_by_its_whole_name_spaces_and_all()
        {
            // The text uses CRLF line ends, a quoted name and a trailing comment. Matching ignores
            // case but needs the whole name, so 'Territory' matches neither 'Territory remove' nor
            // 'Territory edit'.
            const string yaml = "hammer:\r\n- name: Territory remove\r\n  name: 'Territory edit' # mine\r\n";
            Assert.True(InfinityHammerBridge.DefinesTool(yaml, "territory remove"));
            Assert.True(InfinityHammerBridge.DefinesTool(yaml, "Territory edit"));
            Assert.False(InfinityHammerBridge.DefinesTool(yaml, "Territory"));
            // Empty text defines no tool.
            Assert.False(InfinityHammerBridge.DefinesTool("", "Territory"));
        }
    }
}
