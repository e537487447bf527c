// Stand-in for Infinity Hammer, another plug-in (not to be had here) whose hammer runs console commands as
// tools. Written from this mod's calls and the tool files it writes (src/InfinityHammerBridge.cs), nothing
// else: Install files its plug-in info under "infinity_hammer" and registers two cheat console commands,
// `tool <name>` (the rest of the line is the name, looked up in the infinity_tools*.yaml files of the config
// folder) and `tool_cmd <command>` (a tool from a bare command), both quiet unless they fail. Use is the
// player's hammer use at a spot: the selected tool's command runs through the game's console with its
// placeholders filled in, read as the mod reads them (PlacementArgs.TryParse, Commands): <x> <y> <z> the
// spot, <a> the yaw in degrees, <r> the radius of a circle (empty for a square or rectangle, so that w and d
// count), <w> <d> the half-width and half-depth (a circle's are its radius). A selected tool starts at its
// initialShape and initialSize.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace InfinityHammer
{
    public static class InfinityHammerStandIn
    {
        public const string Guid = "infinity_hammer";
        public const string Version = "1.84.0";
        // The size of a tool whose file entry has no initialSize, and of a bare command.
        public const float DefaultSize = 10f;

        public class Tool
        {
            public string Name = "";
            // `command:`, or the `commands:` items that need no key held.
            public readonly List<string> Commands = new List<string>();
            public string InitialShape;
            public float? InitialSize;
        }

        // The tool in hand (null: none), and the hammer's current area: the shape (circle, square or
        // rectangle), the half-width and half-depth, and the yaw.
        public static Tool Selected { get; private set; }
        public static string Shape = "circle";
        public static float Width = DefaultSize, Depth = DefaultSize, Angle;

        public static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

        // Before the plug-ins load, as the loader would find this one.
        public static void Install()
        {
            Chainloader.RegisterInfo(Guid, "Infinity Hammer", Version);
            new Terminal.ConsoleCommand("tool", "<name> - puts the named tool of the infinity_tools*.yaml files in the hammer.",
                SelectByName, isCheat: true);
            new Terminal.ConsoleCommand("tool_cmd", "<command> - puts a tool running this command in the hammer.",
                SelectCommand, isCheat: true);
            Selected = null;
        }

        // The words after the command's own, as typed.
        static string Rest(Terminal.ConsoleEventArgs args) =>
            args.Length < 2 ? "" : args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1).Trim();

        static void SelectByName(Terminal.ConsoleEventArgs args)
        {
            string name = Rest(args);
            if (name.Length == 0) { args.Context?.AddString("Usage: tool <name>"); return; }
            Tool found = null;
            foreach (Tool t in ReadTools())
                if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) found = t;
            if (found == null) { args.Context?.AddString("Tool '" + name + "' not found."); return; }
            Select(found);
        }

        static void SelectCommand(Terminal.ConsoleEventArgs args)
        {
            string command = Rest(args);
            if (command.Length == 0) { args.Context?.AddString("Usage: tool_cmd <command>"); return; }
            var tool = new Tool();
            tool.Commands.Add(command);
            Select(tool);
        }

        static void Select(Tool tool)
        {
            Selected = tool;
            Shape = string.IsNullOrEmpty(tool.InitialShape) ? "circle" : tool.InitialShape.ToLowerInvariant();
            Width = Depth = tool.InitialSize ?? DefaultSize;
            Angle = 0f;
        }

        // The hammer used at a spot with its current area. False when no tool is in hand or there is no console.
        public static bool Use(Vector3 spot)
        {
            if (Selected == null || global::Console.instance == null) return false;
            foreach (string command in Selected.Commands)
                global::Console.instance.TryRunCommand(Fill(command, spot));
            return true;
        }

        public static string Fill(string command, Vector3 spot)
        {
            bool circle = Shape == "circle";
            return command
                .Replace("<x>", N(spot.x)).Replace("<y>", N(spot.y)).Replace("<z>", N(spot.z))
                .Replace("<r>", circle ? N(Width) : "")
                .Replace("<w>", N(Width)).Replace("<d>", N(Shape == "rectangle" ? Depth : Width))
                .Replace("<a>", N(Angle));
        }

        static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // Every tool of every infinity_tools*.yaml in the config folder, the files in name order.
        public static List<Tool> ReadTools()
        {
            var tools = new List<Tool>();
            if (!Directory.Exists(Paths.ConfigPath)) return tools;
            string[] files = Directory.GetFiles(Paths.ConfigPath, "infinity_tools*.yaml");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files) tools.AddRange(ParseTools(File.ReadAllText(file)));
            return tools;
        }

        // The files' shape: a section key per hand-held tool ("hammer:"), under it a list of tools, each
        // "- key: value" and then "  key: value" lines; a "|-" value is the more indented lines that follow;
        // "commands:" is a list of "  - command: ..." items, each with an optional "    keys: ..." line.
        public static List<Tool> ParseTools(string yaml)
        {
            var tools = new List<Tool>();
            Tool tool = null;
            int blockIndent = -1;           // while >= 0, the lines of a "|-" text (a description) are skipped
            string lastCommand = null;      // the latest `commands:` item, until its keys are known

            void EndCommand()
            {
                if (lastCommand != null && tool != null) tool.Commands.Add(lastCommand);
                lastCommand = null;
            }

            foreach (string raw in yaml.Replace("\r", "").Split('\n'))
            {
                int indent = raw.Length - raw.TrimStart(' ').Length;
                string line = raw.Trim();
                if (blockIndent >= 0)
                {
                    if (line.Length == 0 || indent > blockIndent) continue;
                    blockIndent = -1;
                }
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;

                bool item = line.StartsWith("- ", StringComparison.Ordinal);
                if (item) line = line.Substring(2).TrimStart();
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim();
                string value = Unquote(line.Substring(colon + 1).Trim());

                if (indent == 0 && !item)
                {
                    // A section ("hammer:").
                    EndCommand();
                    tool = null;
                    continue;
                }
                if (indent == 0)
                {
                    EndCommand();
                    tool = new Tool();
                    tools.Add(tool);
                }
                else if (item)
                {
                    // A `commands:` item.
                    EndCommand();
                    if (key == "command") lastCommand = value;
                    continue;
                }
                else if (lastCommand != null && indent > 2)
                {
                    // A held key gates the command; no key is held in the stand-in, so "-<key>" (not held) passes.
                    if (key == "keys" && !value.StartsWith("-", StringComparison.Ordinal)) lastCommand = null;
                    continue;
                }
                if (tool == null) continue;
                EndCommand();

                if (value == "|-" || value == "|") { blockIndent = indent; continue; }
                switch (key)
                {
                    case "name": tool.Name = value; break;
                    case "command": tool.Commands.Add(value); break;
                    case "initialShape": tool.InitialShape = value; break;
                    case "initialSize":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float size)) tool.InitialSize = size;
                        break;
                }
            }
            EndCommand();
            return tools;
        }

        static string Unquote(string value)
        {
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }
    }
}
