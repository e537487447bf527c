/*
 * Connects the Territory panel's hammer buttons to Infinity Hammer, and does nothing when that
 * plugin is not loaded. EnsureToolFile first makes sure Infinity Hammer's default
 * infinity_tools.yaml exists and is not empty. It tries Infinity Hammer's own CreateFile through
 * reflection, and writes a literal copy of the defaults when that does not work. It then writes
 * this mod's tools YAML, which starts with a marker line, and rewrites it only while that marker
 * is present and the text has changed. The Select methods read that file back through
 * PlacementArgs.DefinesTool and run either "tool NAME" or "tool_cmd COMMAND" on the local console.
 * PlacementArgs turns terr_place's key=value arguments into circle, square or rectangle geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// Territory placement through Infinity Hammer - soft dependency: when it is not installed
    /// everything here says so with a reason, and nothing else changes.
    ///
    /// The panel's hammer buttons go through here: this writes a tools file, and Infinity Hammer's
    /// own 'tool' command runs the commands quietly, for the one player who asked.
    ///
    /// The tools file is this mod's alone and is written only when its content changes.
    /// </summary>
    internal static class InfinityHammerBridge
    {
        /// <summary>
        /// BepInEx plugin GUID that Installed looks up in Chainloader.PluginInfos. If it does not
        /// match the GUID Infinity Hammer registers, every entry point here reports "not installed"
        /// and nothing is written or run.
        /// </summary>
        internal const string Guid = "infinity_hammer";

        /// <summary>
        /// Combined with Paths.ConfigPath in ToolFilePath, so the file sits in the root of the
        /// BepInEx config folder, next to the root copy of infinity_tools.yaml that
        /// EnsureInfinityHammerDefaultTools checks.
        /// </summary>
        internal const string FileName = "infinity_tools_terroritysmellatory.yaml";

        /// <summary>
        /// These names must match the "- name:" lines BuildYaml emits. Select asks DefinesTool for
        /// exactly these strings (case-insensitive), and a mismatch silently drops every button to
        /// the unnamed tool_cmd path.
        /// </summary>
        internal const string PlaceTool = "Territory";
        internal const string RemoveTool = "Territory remove";
        internal const string EditTool = "Territory edit";
        internal const string CombineTool = "Territory combine";

        /// <summary>What each hammer does.</summary>
        internal const string PlaceCommand = "terr_place x=<x> z=<z> y=<y> r=<r> w=<w> d=<d> a=<a>";
        /// <summary>
        /// Each template is used twice: it is embedded in the YAML's command line and handed
        /// verbatim to tool_cmd when the file lacks the tool. Both routes therefore run the same
        /// text.
        /// </summary>
        internal const string RemoveCommand = "terr_remove_at x=<x> z=<z>";
        internal const string EditCommand = "terr_edit_at x=<x> z=<z>";
        internal const string CombineCommand = "terr_combine_at x=<x> z=<z>";

        /// <summary>
        /// Must stay the exact start of BuildYaml's first line, because EnsureToolFile tests it
        /// with an ordinal StartsWith. If this text is edited, every existing file counts as taken
        /// over by hand and is never rewritten.
        /// </summary>
        private const string ManagedMarker = "# Managed by TerroritySmellatory";

        /// <summary>
        /// Tool names already reported as missing from the tool file. HashSet.Add returns false for
        /// a name already present, so the info message is logged once per tool name for as long as
        /// the class is loaded. It is never cleared here.
        /// </summary>
        private static readonly HashSet<string> _toldUnnamed = new HashSet<string>();
        /// <summary>
        /// Infinity Hammer installed. PluginInfos is keyed by the GUID string.
        /// </summary>
        internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

        /// <summary>
        /// Recomputed on each access from Paths.ConfigPath. Both EnsureToolFile and ToolFileDefines
        /// read through this property, so they always agree on the location.
        /// </summary>
        internal static string ToolFilePath => Path.Combine(Paths.ConfigPath, FileName);

        /// <summary>Write the tool file if missing or out of date. Harmless when Infinity Hammer
        /// is not installed (nothing is written).</summary>
        internal static void EnsureToolFile()
        {
            // Both gates return before any disk access. With the plugin missing or WriteHammerTool
            // off, neither the defaults nor this mod's file are created, and ToolFileDefines later
            // returns false for a missing file.
            if (!Installed || !TSConfig.WriteHammerTool.Value)
            {
                return;
            }

            // Any read or write failure is only logged. The buttons keep working because Select
            // falls back to tool_cmd whenever the file cannot be read or lacks the tool.
            try
            {
                // Runs before this mod's file is written. It catches its own exceptions, so a
                // failure there never stops the write below.
                EnsureInfinityHammerDefaultTools();

                // Built fresh on each call from current config. A changed HammerInitialSize or
                // CombineSeconds makes the text differ and triggers one rewrite.
                string wanted = BuildYaml();
                string path = ToolFilePath;
                // A missing file skips both checks and is written at once.
                if (File.Exists(path))
                {
                    string existing = File.ReadAllText(path);

                    // The marker is the first line: a file without it was taken over by hand
                    // and is left alone.
                    if (!existing.StartsWith(ManagedMarker, StringComparison.Ordinal))
                    {
                        Plugin.Log.LogInfo(FileName + " has been taken over by hand (no '"
                                           + ManagedMarker + "' first line) - leaving it alone.");
                        return;
                    }

                    // Unchanged content is not rewritten.
                    if (existing == wanted)
                    {
                        return;
                    }
                }

                // Replaces the whole file. Hand edits below the marker line are lost when the
                // generated text differs.
                File.WriteAllText(path, wanted);
                Plugin.Log.LogInfo("Wrote the Infinity Hammer territory tools to " + path + ".");
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, not the stack.
                Plugin.Log.LogWarning("Could not write the Infinity Hammer tool file "
                                      + "(the panel's hammer buttons still work): " + ex.Message);
            }
        }

        /// <summary>
        /// Makes sure Infinity Hammer's default infinity_tools.yaml exists and is not empty before
        /// our own tools file is used. Infinity Hammer's own ToolManager.CreateFile() is tried
        /// first; when that is not found or writes nothing, the defaults are written here.
        /// </summary>
        private static void EnsureInfinityHammerDefaultTools()
        {
            try
            {
                // Two candidate locations are checked: the config root and a tools subfolder.
                // Either one being non-empty is enough.
                string baseline = Path.Combine(Paths.ConfigPath, "infinity_tools.yaml");
                string configToolsBaseline = Path.Combine(Paths.ConfigPath, "tools", "infinity_tools.yaml");

                // A zero-length file counts as absent, so an empty infinity_tools.yaml is reseeded
                // rather than trusted.
                if ((File.Exists(baseline) && new FileInfo(baseline).Length > 0)
                    || (File.Exists(configToolsBaseline) && new FileInfo(configToolsBaseline).Length > 0))
                {
                    return;
                }

                // Stays false when the type or method cannot be found, or when CreateFile ran but
                // left neither path non-empty. In each of those cases the literal defaults are
                // written below.
                bool createdByCreateFile = false;
                Type toolManager = null;
                // Scans every loaded assembly for the type under either namespace, and the first
                // assembly that has one wins.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    toolManager = assembly.GetType("InfinityTools.ToolManager")
                               ?? assembly.GetType("InfinityHammer.ToolManager");
                    if (toolManager != null) break;
                }
                // Assembly-qualified lookup against an assembly named InfinityHammer. It is
                // reached only when the scan above found nothing.
                if (toolManager == null)
                {
                    toolManager = Type.GetType("InfinityTools.ToolManager, InfinityHammer")
                               ?? Type.GetType("InfinityHammer.ToolManager, InfinityHammer");
                }

                if (toolManager != null)
                {
                    // Looks for static methods, public or not. A CreateFile with overloads or
                    // parameters would throw here or at Invoke, and that exception lands in the
                    // outer catch, which skips the fallback write.
                    MethodInfo createFileMethod = toolManager.GetMethod("CreateFile",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (createFileMethod != null)
                    {
                        // Invoked with no instance and no arguments.
                        createFileMethod.Invoke(null, null);

                        // Success is judged by the files on disk, not by the call returning, using
                        // the same two-path non-empty test as the early return.
                        createdByCreateFile = (File.Exists(baseline) && new FileInfo(baseline).Length > 0)
                            || (File.Exists(configToolsBaseline) && new FileInfo(configToolsBaseline).Length > 0);

                        if (createdByCreateFile)
                        {
                            Plugin.Log.LogInfo("Invoked Infinity Hammer's ToolManager.CreateFile() to seed default infinity_tools.yaml.");
                        }
                    }
                }

                // The fallback writes only to the root path, never to the tools subfolder.
                // CreateDirectory does nothing when the folder already exists.
                if (!createdByCreateFile)
                {
                    Directory.CreateDirectory(Paths.ConfigPath);
                    // A fixed YAML text with hammer and hoe sections. It is written as one string,
                    // so a partially written file is possible only if WriteAllText itself fails.
                    File.WriteAllText(baseline,
                        "hammer:\n" +
                        "- name: Pipette\n" +
                        "  description: |-\n" +
                        "    Press <mod1> to pick up.\n" +
                        "    Press <mod2> to freeze.\n" +
                        "  icon: hammer\n" +
                        "  command: hammer pick=<mod1> freeze=<mod2>\n" +
                        "  index: 1\n" +
                        "- name: Building pipette\n" +
                        "  description: |-\n" +
                        "    Select entire buildings.\n" +
                        "    Press <mod1> to pick up.\n" +
                        "    Press <mod2> to freeze.\n" +
                        "  icon: hammer\n" +
                        "  command: hammer connect pick=<mod1> freeze=<mod2>\n" +
                        "- name: Area pipette\n" +
                        "  description: |-\n" +
                        "    Select multiple objects.\n" +
                        "    Press <mod1> to pick up.\n" +
                        "    Press <mod2> to freeze.\n" +
                        "  icon: hammer\n" +
                        "  command: hammer pick=<mod1> freeze=<mod2> height=<h> <area>\n" +
                        "  initialHeight: 0\n" +
                        "  highlight: true\n" +
                        "hoe:\n" +
                        "- name: Level\n" +
                        "  description: |-\n" +
                        "    Flattens terrain.\n" +
                        "    Hold <mod1> to smooth.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "    Hold <alt> for player height.\n" +
                        "  icon: mud_road\n" +
                        "  command: terrain level smooth=<mod1>?.5:0 <area>\n" +
                        "  index: 10\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  playerHeight: <alt>\n" +
                        "- name: Raise\n" +
                        "  description: |-\n" +
                        "    Raises terrain.\n" +
                        "    Hold <mod1> to smooth.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: raise\n" +
                        "  command: terrain raise=<h> smooth=<mod1>?.5:0 <area>\n" +
                        "  initialHeight: 0.2\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: Pave\n" +
                        "  description: |-\n" +
                        "    Paves terrain.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: paved_road\n" +
                        "  command: terrain paint=paved <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: Grass\n" +
                        "  description: |-\n" +
                        "    Grass.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: replant\n" +
                        "  command: terrain paint=grass <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: Dirt\n" +
                        "  description: |-\n" +
                        "    Dirt.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: Hoe\n" +
                        "  command: terrain paint=dirt <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: Cultivate\n" +
                        "  description: |-\n" +
                        "    Cultivates terrain.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: cultivate\n" +
                        "  command: terrain paint=cultivated <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: DarkGrass\n" +
                        "  description: |-\n" +
                        "    Dark Grass.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: trophyabomination\n" +
                        "  command: terrain paint=grass_dark <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: PatchyGrass\n" +
                        "  description: |-\n" +
                        "    Patchy Grass.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: iron_wall_2x2\n" +
                        "  command: terrain paint=patches <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: MossyPaving\n" +
                        "  description: |-\n" +
                        "    Paving with moss.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: trophygreydwarfshaman\n" +
                        "  command: terrain paint=paved_moss <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: DarkPaving\n" +
                        "  description: |-\n" +
                        "    Dark Paving.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: tar\n" +
                        "  command: terrain paint=paved_dark <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: Reset\n" +
                        "  description: |-\n" +
                        "    Resets terrain.\n" +
                        "    Hold <mod1> for single use.\n" +
                        "    Hold <mod2> for free mode.\n" +
                        "  icon: Hoe\n" +
                        "  command: terrain reset <area>\n" +
                        "  continuous: -<mod1>\n" +
                        "  terrainGrid: -<mod2>\n" +
                        "  snapGround : true\n" +
                        "- name: Slope\n" +
                        "  description: Slope between you and aim point.\n" +
                        "  icon: wood_wall_roof_45\n" +
                        "  command: terrain slope <to>\n" +
                        "  targetEdge: true\n" +
                        "  initialShape: rectangle\n" +
                        "- name: Remove\n" +
                        "  description: |-\n" +
                        "    Removes objects.\n" +
                        "    Hold <mod1> to also reset the terrain.\n" +
                        "  icon: softdeath\n" +
                        "  commands:\n" +
                        "  - command: object remove id=* <area>\n" +
                        "  - command: terrain reset <area>\n" +
                        "    keys: <mod1>\n" +
                        "  highlight: true\n" +
                        "- name: Tame\n" +
                        "  description: |-\n" +
                        "    Tames creatures.\n" +
                        "    Hold <mod1> to untame\n" +
                        "  icon: Carrot\n" +
                        "  commands:\n" +
                        "  - command: object tame <area>\n" +
                        "    keys: -<mod1>\n" +
                        "  - command: object wild <area>\n" +
                        "    keys: <mod1>\n");

                    // Logged only on the fallback path; the CreateFile path logs its own message
                    // above.
                    Plugin.Log.LogInfo("Seeded default infinity_tools.yaml to prevent Infinity Hammer tool suppression.");
                }
            }
            catch (Exception ex)
            {
                // A failure here only warns. EnsureToolFile then goes on to build and write this
                // mod's file regardless.
                Plugin.Log.LogWarning("Could not verify/seed default infinity_tools.yaml: " + ex.Message);
            }
        }

        /// <summary>
        /// Produces the whole managed file. Its first line starts with ManagedMarker and its name
        /// and command lines come from the constants above, so DefinesTool finds every tool this
        /// text declares.
        /// </summary>
        private static string BuildYaml()
        {
            // Invariant culture keeps a dot as the decimal separator on any locale. "0.##" drops
            // trailing zeros and rounds to two places: 10 becomes "10", 12.5 stays "12.5", and
            // 3.14159 becomes "3.14".
            string size = TSConfig.HammerInitialSize.Value.ToString("0.##", CultureInfo.InvariantCulture);
            // Printed with no decimal places and inserted into the combine tool's description
            // text; it does not change the command itself.
            string secs = Commands.CombineSeconds
                .ToString("0", CultureInfo.InvariantCulture);

            // The description lines rely on YAML block scalars ("|-"). The four-space indent under
            // each description must be kept when editing, or the file no longer parses as the same
            // entries.
            return
                ManagedMarker + " - delete this line to take the file over.\n" +
                "# Territory tools. Rules for new territories are set in the Territory panel (the Home key, or 'terr').\n" +
                "hammer:\n" +
                "- name: Territory\n" +
                "  description: |-\n" +
                "    Marks a territory with the rules from the Territory panel, or adds\n" +
                "    ground to (or moves a part of) a territory armed for it in the panel.\n" +
                "    Scroll to resize; the hammer's shape key cycles circle, square and rectangle.\n" +
                "  icon: guard_stone\n" +
                "  command: " + PlaceCommand + "\n" +
                "  initialShape: circle\n" +
                "  initialSize: " + size + "\n" +
                "  snapGround: true\n" +
                "- name: Territory remove\n" +
                "  description: |-\n" +
                "    Removes the territory you place this inside.\n" +
                "    Place it twice on the same territory to confirm.\n" +
                "  icon: softdeath\n" +
                "  command: " + RemoveCommand + "\n" +
                "- name: Territory edit\n" +
                "  description: |-\n" +
                "    Opens the Territory panel on the territory you place this inside,\n" +
                "    to change its rules or members, or move and reshape it.\n" +
                "  icon: sign\n" +
                "  command: " + EditCommand + "\n" +
                "- name: Territory combine\n" +
                "  description: |-\n" +
                "    Place inside the territory to keep, then inside another within " + secs + " s.\n" +
                "    The second joins the first: its ground, owner and members.\n" +
                "  icon: Chain\n" +
                "  command: " + CombineCommand + "\n";
        }

        // --- placing through the hammer ---

        internal static bool SelectPlace(out string why) => Select(PlaceTool, PlaceCommand, out why);

        /// <summary>
        /// Each Select method pairs a tool name with its own command, so the named and unnamed
        /// routes place the same thing.
        /// </summary>
        internal static bool SelectRemove(out string why) => Select(RemoveTool, RemoveCommand, out why);

        internal static bool SelectEdit(out string why) => Select(EditTool, EditCommand, out why);

        internal static bool SelectCombine(out string why) => Select(CombineTool, CombineCommand, out why);

        /// <summary>Select a named hammer, quietly. When the tool file defines the tool,
        /// `tool NAME` gets the file's own rules. When it does not, the hammer is handed an
        /// UNNAMED command instead - same placement, without the name or icon - and the log says
        /// exactly that, once.</summary>
        private static bool Select(string tool, string command, out string why)
        {
            // Stays empty when the method returns true; each false return sets a message meant to
            // be shown to the player.
            why = "";
            if (!Installed)
            {
                why = "Infinity Hammer is not installed on this machine.";
                return false;
            }
            // Checked before Terminal.commands is consulted, since the command has to be run
            // through this console instance.
            if (Console.instance == null)
            {
                why = "The console is not ready yet.";
                return false;
            }

            // Reads the file from disk on every button press. Hand edits take effect on the next
            // press without a restart.
            bool named = ToolFileDefines(tool);
            // Named tools go through "tool" with the tool's name, and missing ones through
            // "tool_cmd" with the raw command. Only the command actually chosen is checked for
            // existence below.
            string quiet = named ? "tool" : "tool_cmd";

            // A missing console command returns false and nothing is run.
            if (!Terminal.commands.TryGetValue(quiet, out Terminal.ConsoleCommand toolCommand))
            {
                why = "Infinity Hammer's '" + quiet + "' command is missing - is Infinity Hammer 1.84 or newer loaded?";
                return false;
            }
            // Uses the console command's own validity check for this console. When it refuses,
            // nothing is run and the caller gets the devcommands message.
            if (!toolCommand.IsValid(Console.instance, false))
            {
                why = "Infinity Hammer's tools need devcommands on - enable them first (Server Devcommands).";
                return false;
            }

            // For example, SelectRemove runs "tool Territory remove" when the file names that
            // tool, and "tool_cmd terr_remove_at x=<x> z=<z>" when it does not. The method returns
            // true once the text is handed to the console; the command's own outcome is not
            // checked.
            Console.instance.TryRunCommand(named ? "tool " + tool : "tool_cmd " + command,
                false, false);
            return true;
        }

        /// <summary>
        /// Returns false in three cases: the file is missing, unreadable, or lacks the name. Only
        /// the last case is logged once per tool name.
        /// </summary>
        private static bool ToolFileDefines(string tool)
        {
            string path = ToolFilePath;
            try
            {
                // A missing file returns false with no log at all, for example while
                // WriteHammerTool is off and the file was never written.
                if (!File.Exists(path)) return false;
                if (DefinesTool(File.ReadAllText(path), tool)) return true;
            }
            catch (Exception ex)
            {
                // Unlike the missing-name message, this warning repeats on every press while the
                // file stays unreadable.
                Plugin.Log.LogWarning("Could not read " + FileName + " (" + ex.Message
                                      + "); using an unnamed hammer command for '" + tool + "'.");
                return false;
            }

            // Reached only when the file was read successfully but has no matching name entry.
            if (_toldUnnamed.Add(tool))
            {
                Plugin.Log.LogInfo(FileName + " does not define '" + tool + "' (taken over by hand?)"
                                   + " - the hammer gets it as an unnamed command, without its"
                                   + " icon. Put the marker line back, or copy the tool in, to"
                                   + " name it.");
            }
            return false;
        }

        /// <summary>True when the hammer YAML has a named tool entry.</summary>
        internal static bool DefinesTool(string yaml, string tool)
        {
            // Delegates to the one parser in PlacementArgs, so both callers share its leniency
            // rules.
            return PlacementArgs.DefinesTool(yaml, tool);
        }
    }

    /// <summary>
    /// The hammer tool's argument parsing.
    /// </summary>
    internal static class PlacementArgs
    {
        /// <summary>Infinity Hammer's default infinity_tools.yaml, for when no default tool file
        /// exists yet.
        /// </summary>
        internal const string DefaultInfinityHammerToolsYaml =
            "hammer:\n" +
            "- name: Pipette\n" +
            "  description: |-\n" +
            "    Press <mod1> to pick up.\n" +
            "    Press <mod2> to freeze.\n" +
            "  icon: hammer\n" +
            "  command: hammer pick=<mod1> freeze=<mod2>\n" +
            "  index: 1\n" +
            "- name: Building pipette\n" +
            "  description: |-\n" +
            "    Select entire buildings.\n" +
            "    Press <mod1> to pick up.\n" +
            "    Press <mod2> to freeze.\n" +
            "  icon: hammer\n" +
            "  command: hammer connect pick=<mod1> freeze=<mod2>\n" +
            "- name: Area pipette\n" +
            "  description: |-\n" +
            "    Select multiple objects.\n" +
            "    Press <mod1> to pick up.\n" +
            "    Press <mod2> to freeze.\n" +
            "  icon: hammer\n" +
            "  command: hammer pick=<mod1> freeze=<mod2> height=<h> <area>\n" +
            "  initialHeight: 0\n" +
            "  highlight: true\n" +
            "hoe:\n" +
            "- name: Level\n" +
            "  description: |-\n" +
            "    Flattens terrain.\n" +
            "    Hold <mod1> to smooth.\n" +
            "    Hold <mod2> for free mode.\n" +
            "    Hold <alt> for player height.\n" +
            "  icon: mud_road\n" +
            "  command: terrain level smooth=<mod1>?.5:0 <area>\n" +
            "  index: 10\n" +
            "  terrainGrid: -<mod2>\n" +
            "  playerHeight: <alt>\n" +
            "- name: Raise\n" +
            "  description: |-\n" +
            "    Raises terrain.\n" +
            "    Hold <mod1> to smooth.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: raise\n" +
            "  command: terrain raise=<h> smooth=<mod1>?.5:0 <area>\n" +
            "  initialHeight: 0.2\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Pave\n" +
            "  description: |-\n" +
            "    Paves terrain.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: paved_road\n" +
            "  command: terrain paint=paved <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Grass\n" +
            "  description: |-\n" +
            "    Grass.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: replant\n" +
            "  command: terrain paint=grass <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Dirt\n" +
            "  description: |-\n" +
            "    Dirt.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: Hoe\n" +
            "  command: terrain paint=dirt <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Cultivate\n" +
            "  description: |-\n" +
            "    Cultivates terrain.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: cultivate\n" +
            "  command: terrain paint=cultivated <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: DarkGrass\n" +
            "  description: |-\n" +
            "    Dark Grass.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: trophyabomination\n" +
            "  command: terrain paint=grass_dark <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: PatchyGrass\n" +
            "  description: |-\n" +
            "    Patchy Grass.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: iron_wall_2x2\n" +
            "  command: terrain paint=patches <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: MossyPaving\n" +
            "  description: |-\n" +
            "    Paving with moss.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: trophygreydwarfshaman\n" +
            "  command: terrain paint=paved_moss <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: DarkPaving\n" +
            "  description: |-\n" +
            "    Dark Paving.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: tar\n" +
            "  command: terrain paint=paved_dark <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Reset\n" +
            "  description: |-\n" +
            "    Resets terrain.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: Hoe\n" +
            "  command: terrain reset <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Slope\n" +
            "  description: Slope between you and aim point.\n" +
            "  icon: wood_wall_roof_45\n" +
            "  command: terrain slope <to>\n" +
            "  targetEdge: true\n" +
            "  initialShape: rectangle\n" +
            "- name: Remove\n" +
            "  description: |-\n" +
            "    Removes objects.\n" +
            "    Hold <mod1> to also reset the terrain.\n" +
            "  icon: softdeath\n" +
            "  commands:\n" +
            "  - command: object remove id=* <area>\n" +
            "  - command: terrain reset <area>\n" +
            "    keys: <mod1>\n" +
            "  highlight: true\n" +
            "- name: Tame\n" +
            "  description: |-\n" +
            "    Tames creatures.\n" +
            "    Hold <mod1> to untame\n" +
            "  icon: Carrot\n" +
            "  commands:\n" +
            "  - command: object tame <area>\n" +
            "    keys: -<mod1>\n" +
            "  - command: object wild <area>\n" +
            "    keys: <mod1>\n";

        /// <summary>
        /// Skips args[0], the command word itself, and splits each remaining token at its first
        /// '='. "x=1=2" gives key "x" and value "1=2". Tokens with no '=' or starting with '=' are
        /// ignored, a later duplicate key overwrites an earlier one, and keys match
        /// case-insensitively, so "X=5" sets "x".
        /// </summary>
        internal static Dictionary<string, string> KeyValues(string[] args)
        {
            Dictionary<string, string> kv =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                if (eq > 0)
                {
                    kv[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
                }
            }

            return kv;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, which accepts a sign, a
        /// decimal point and an exponent ("1e2" is 100) but not thousands separators. NaN and
        /// infinity are rejected, so the out value should be used only when this returns true.
        /// </summary>
        internal static bool TryFloat(Dictionary<string, string> kv, string key, out float value)
        {
            value = 0f;
            return kv.TryGetValue(key, out string text)
                   && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Hammer placements are a circle or rectangle, yawed.
        ///   terr_place x=0 z=0 y=12 r=30            -> circle, radius 30, at height 12
        ///   terr_place x=0 z=0 y=12 w=20 d=10 a=45  -> rectangle 40 x 20 (w and d are half-extents), yawed 45 degrees
        /// A missing or invalid radius and width falls back to a circle of the default radius.
        /// </summary>
        internal static bool TryParse(string[] args, float fallbackY, float defaultRadius,
                                      out Territory geometry)
        {
            // Left null on failure, so callers must check the return value before touching
            // geometry.
            geometry = null;
            Dictionary<string, string> kv = KeyValues(args);

            // x and z are required and nothing is built without both; every other key is optional.
            if (!TryFloat(kv, "x", out float x) || !TryFloat(kv, "z", out float z))
            {
                return false;
            }

            // A missing or unparsable y takes fallbackY, and a missing angle means no yaw. For
            // example, "terr_place x=1 z=2" lands at fallbackY with yaw 0.
            geometry = new Territory
            {
                X = x,
                Z = z,
                Y = TryFloat(kv, "y", out float y) ? y : fallbackY,
                Yaw = TryFloat(kv, "a", out float a) ? a : 0f
            };

            // r is checked first, so "r=5 w=10" gives a circle of radius 5. A zero or negative
            // radius is not rejected here.
            if (TryFloat(kv, "r", out float radius))
            {
                geometry.Kind = TerritoryShapeKind.Circle;
                geometry.HalfX = geometry.HalfZ = radius;
            }
            else if (TryFloat(kv, "w", out float width))
            {
                // Depth defaults to width. "w=10" gives half-extents 10 and 10 and counts as a
                // Square, while "w=20 d=10" gives a Rectangle with HalfX 20 and HalfZ 10.
                // Mathf.Approximately treats a tiny float difference as equal.
                float depth = TryFloat(kv, "d", out float d) ? d : width;
                geometry.Kind = Mathf.Approximately(width, depth)
                    ? TerritoryShapeKind.Square
                    : TerritoryShapeKind.Rectangle;
                geometry.HalfX = width;
                geometry.HalfZ = depth;
            }
            else
            {
                // Reached when r and w are both absent or unparsable, for example "r=abc" or a
                // lone "d=5". Either one yields a circle of defaultRadius.
                geometry.Kind = TerritoryShapeKind.Circle;
                geometry.HalfX = geometry.HalfZ = defaultRadius;
            }

            return true;
        }

        /// <summary>
        /// Whether Infinity Hammer's YAML defines a tool by this name. Lenient on purpose:
        /// this reads plain `- name: X` lines and nothing cleverer.
        /// </summary>
        internal static bool DefinesTool(string yaml, string tool)
        {
            // Null or empty input on either side returns false rather than throwing.
            if (string.IsNullOrEmpty(yaml) || string.IsNullOrEmpty(tool))
            {
                return false;
            }

            // Splits on '\n' only. Trim then strips a trailing '\r', so files with CRLF line
            // endings match too.
            foreach (string raw in yaml.Split('\n'))
            {
                string line = raw.Trim();
                // One leading dash is removed, so both "- name: X" and a bare "name: X" line
                // count. Indentation and section are not checked, so a matching name under hoe is
                // also reported as defined.
                if (line.StartsWith("-", StringComparison.Ordinal))
                {
                    line = line.Substring(1).TrimStart();
                }
                if (!line.StartsWith("name:", StringComparison.Ordinal))
                {
                    continue;
                }

                // An inline comment is cut only when a space precedes the '#'. "Territory # note"
                // reads as "Territory", while "Territory#x" is kept whole.
                string name = line.Substring("name:".Length).Trim();
                int hash = name.IndexOf(" #", StringComparison.Ordinal);
                if (hash >= 0) name = name.Substring(0, hash).TrimEnd();
                // Matching outer quotes are removed: a name written in double or single quotes
                // compares as the plain text. A quote with no matching close is kept, and escapes
                // inside quotes are not processed.
                if (name.Length >= 2 && (name[0] == '"' || name[0] == '\''))
                {
                    if (name[name.Length - 1] == name[0])
                    {
                        name = name.Substring(1, name.Length - 2);
                    }
                }
                // Case-insensitive, so "territory EDIT" matches EditTool.
                if (string.Equals(name, tool, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
