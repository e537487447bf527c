// Stand-in for the game's console and chat: Terminal (the command registry and runner), Console (the F5
// console; its lines go to stdout), Chat and Talker. Only what this plug-in calls, written from its calls;
// members named StandIn* are the host's handles, not the game's. Console is in the global namespace so it
// wins over System.Console where `using System;` is in force.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Context = context;
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyServer;
        private readonly ConsoleEvent action;
        private readonly ConsoleEventFailable actionFailable;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool onlyServer = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            commands[Command] = this;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool onlyServer = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            actionFailable = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            commands[Command] = this;
        }

        // A cheat needs devcommands on (m_cheat), unless the caller skips that check.
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (skipAllowedCheck) return true;
            if (IsCheat && !m_cheat) return false;
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) return false;
            return true;
        }

        // A failable action's string result is the error to show.
        public void RunAction(ConsoleEventArgs args)
        {
            if (action != null) { action(args); return; }
            if (actionFailable == null) return;
            object result = actionFailable(args);
            if (result is string error && args.Context != null) args.Context.AddString("Error executing command: " + error);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // devcommands: cheats allowed.
    public static bool m_cheat;

    public readonly List<string> m_lines = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("help", "lists the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names) args.Context?.AddString(n + " - " + commands[n].Description);
        });
    }

    public virtual void AddString(string text)
    {
        m_lines.Add(text);
        if (m_lines.Count > 500) m_lines.RemoveAt(0);
    }

    public void Print(string text) => AddString(text);

    // Runs a typed line: its first word names the command, case-insensitively.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        string name = args.Args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + name);
            return;
        }
        if (!cmd.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + name + "' is not allowed (devcommands off, or not the server)");
            return;
        }
        try { cmd.RunAction(args); }
        catch (Exception e) { AddString("Command '" + name + "' failed: " + e); }
    }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool StandInVisible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && StandInVisible;

    public override void AddString(string text)
    {
        base.AddString(text);
        System.Console.Out.WriteLine(text);
    }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal }
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool StandInFocus;
    public readonly List<string> StandInNpcTexts = new List<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => StandInFocus;

    // A line over an NPC's head.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only records and prints the line, ignoring offset, cullDistance, ttl and large; the game
        // instead shows the text floating over the talker.
        string who = talker != null ? talker.name : "?";
        string line = "[npc " + who + "] " + (string.IsNullOrEmpty(topic) ? "" : topic + ": ") + text;
        StandInNpcTexts.Add(line);
        System.Console.Out.WriteLine(line);
    }

    // The local player says a line.
    public void SendText(Talker.Type type, string text)
    {
        // Only adds the line here and prints it; the game's Chat.SendText sends the message over
        // the network for other players to see.
        Player p = Player.m_localPlayer;
        string line = "[chat " + type.ToString().ToLowerInvariant() + "] " + (p != null ? p.GetPlayerName() : "?") + ": " + text;
        AddString(line);
        System.Console.Out.WriteLine(line);
    }
}
