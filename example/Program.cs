// The host's part: opens the stand-in world (a dedicated server, a host, or a client of a server over TCP),
// loads the plug-in as BepInEx does, runs frames at a fixed step and reads stdin line by line. A plain line
// is typed into the game's console; a line beginning with ':' is the player acting in the world (Actions).
// Everything the game would show - console lines, HUD messages, the log - goes to stdout.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

namespace TerroritySmellatory.Example
{
    internal static class Program
    {
        internal const float Step = 1f / 30f;
        // Frames let pass after the end of input, before quitting.
        const int EndFrames = 30;

        const string Usage =
            "usage: dotnet run --project example -- [--server | --host | --connect 127.0.0.1:PORT] [--port N] [--world NAME] [--name NAME] [--id N] [--data DIR] [--hammer] [--mod-version V]";

        static int Main(string[] args)
        {
            var mode = ZNet.StandInMode.Host;
            string connect = null, world = "StandInWorld", name = "Player", data = "example-data", modVersion = null;
            bool hammer = false, portGiven = false;
            int port = 2456;
            long id = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new System.ArgumentException(a + " needs a value");
                try
                {
                    switch (a)
                    {
                        case "--server": mode = ZNet.StandInMode.Dedicated; break;
                        case "--host": mode = ZNet.StandInMode.Host; break;
                        case "--connect": mode = ZNet.StandInMode.Client; connect = Next(); break;
                        case "--port": port = int.Parse(Next(), CultureInfo.InvariantCulture); portGiven = true; break;
                        case "--world": world = Next(); break;
                        case "--name": name = Next(); break;
                        case "--id": id = long.Parse(Next(), CultureInfo.InvariantCulture); break;
                        case "--data": data = Next(); break;
                        case "--hammer": hammer = true; break;
                        case "--mod-version": modVersion = Next(); break;
                        case "-h": case "--help": System.Console.WriteLine(Usage); return 0;
                        default: throw new System.ArgumentException("unknown argument " + a);
                    }
                }
                catch (System.Exception e) when (e is System.ArgumentException || e is System.FormatException || e is System.OverflowException)
                {
                    System.Console.Error.WriteLine(e.Message);
                    System.Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            // --connect HOST:PORT (without a port, --port's).
            string host = connect;
            int colon = connect != null ? connect.LastIndexOf(':') : -1;
            if (colon >= 0)
            {
                host = connect.Substring(0, colon);
                if (!int.TryParse(connect.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port))
                {
                    System.Console.Error.WriteLine("--connect " + connect + ": the port is not a number");
                    System.Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            Directory.CreateDirectory(data);
            Paths.SetDataFolder(data);
            ZNet.DataFolder = Paths.DataFolder;
            // Where there is a player something is drawn; a dedicated server draws nothing.
            SystemInfo.StandInDevice = mode == ZNet.StandInMode.Dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;

            // The game starts, BepInEx loads the plug-in, a frame passes at the main menu, then the world opens.
            GUIStandIn.Install();
            // --hammer: Infinity Hammer's stand-in is installed too, found by the loader before this plug-in.
            if (hammer) InfinityHammer.InfinityHammerStandIn.Install();
            Chainloader.Load<Plugin>();
            // --mod-version: this game reports another version of the plug-in to the server, as an older build would.
            if (modVersion != null) ServerSync.ConfigSync.Find(Plugin.Guid).CurrentVersion = modVersion;
            Engine.Frame(Step);
            Player player = StandInWorld.Open(new StandInWorld.Options { Mode = mode, WorldName = world, PlayerName = name, PlayerId = id });
            // The world loads (the server reads its territories) before the player can type. A server listens
            // (a host only when given a port); a client joins its server first.
            for (int i = 0; i < 3; i++) Engine.Frame(Step);
            string network = mode == ZNet.StandInMode.Client ? Actions.Join(host, port, player)
                : mode == ZNet.StandInMode.Dedicated || portGiven ? Actions.Listen(port)
                : "no other machine can join (--port listens)";
            if (network == null)
            {
                StandInWorld.Close();
                Chainloader.Reset();
                return 1;
            }
            System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "World '{0}' open as {1} (data {2}, {3}). {4}",
                ZNet.instance.GetWorldName(), mode == ZNet.StandInMode.Dedicated ? "a dedicated server" : mode == ZNet.StandInMode.Client ? "a client" : "host",
                Paths.DataFolder, network,
                player != null ? "You are " + player.GetPlayerName() + " (id " + player.GetPlayerID() + ")." : "No player."));
            System.Console.WriteLine("Type console commands (help lists them), or :help for what the player can do.");

            Actions.Collect();
            Run();

            StandInWorld.Close();
            Engine.Frame(Step);
            Chainloader.Reset();
            Engine.Frame(Step);
            System.Console.WriteLine("Bye.");
            return 0;
        }

        // The frame loop. Lines are read on their own thread and handled here, one a frame, none while an
        // action is still going. Typed at a terminal, the frames keep time with the clock; with input from a
        // pipe or file, time passes only with the frames the lines take (:wait, :walk), as fast as they run -
        // unless another machine is on the line (a server that listens, a client): then it keeps the clock too.
        static void Run()
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();

            bool piped = System.Console.IsInputRedirected, paced = !piped || Actions.Networked;
            int ending = -1;
            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (!Actions.Quit)
            {
                if (ending < 0 && !Actions.IsBusy)
                {
                    string line = null;
                    bool got = paced ? lines.TryTake(out line) : TakeOrEnd(lines, out line);
                    if (got) Actions.Line(line, echo: piped);
                    else if (lines.IsCompleted) ending = EndFrames;
                }
                Engine.Frame(Step);
                Actions.AfterFrame();
                if (ending > 0 && --ending == 0) break;
                frames++;
                if (paced)
                {
                    int ahead = (int)(frames * Step * 1000f - clock.ElapsedMilliseconds);
                    if (ahead > 0) Thread.Sleep(ahead);
                }
            }
        }

        // Waits for the next line; false at the end of the input.
        static bool TakeOrEnd(BlockingCollection<string> lines, out string line)
        {
            line = null;
            try { line = lines.Take(); return true; }
            catch (System.InvalidOperationException) { return false; }
        }
    }
}
