using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace TerroritySmellatory.Tests
{
    /// <summary>
    /// The plug-in loaded as BepInEx loads it, into a stand-in world opened in a temporary data
    /// folder: the way the program joins the mod's parts, without the example's input loop.
    /// </summary>
    internal sealed class TestWorld : IDisposable
    {
        internal readonly string Data;
        internal readonly ZNet.StandInMode Mode;
        internal readonly string WorldName;
        internal readonly Vector3? PlayerAt;
        internal Player Player { get; private set; }
        /// <summary>The local player's name and id: a client's id is the host name its server knows it by.</summary>
        internal string PlayerName = "Player";
        internal long PlayerId;
        /// <summary>A client joins the server on 127.0.0.1 at this port as its world opens (0: it joins none).</summary>
        internal int ConnectPort;

        private TestWorld(ZNet.StandInMode mode, string worldName, string data, Vector3? playerAt)
        {
            Mode = mode;
            WorldName = worldName;
            Data = data;
            PlayerAt = playerAt;
        }

        /// <summary>A host or a client gets its local player at playerAt (the origin when null).</summary>
        internal static TestWorld Start(ZNet.StandInMode mode, string worldName = "TestWorld", string data = null, Vector3? playerAt = null,
            string playerName = "Player", long playerId = 0, int connectPort = 0)
        {
            StandInWorld.Close();
            Engine.Reset();
            Chainloader.Reset();
            ManualLogSource.Echo = false;
            ManualLogSource.ClearLines();
            data = data ?? Path.Combine(Path.GetTempPath(), "ts-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Paths.SetDataFolder(data);
            ZNet.DataFolder = data;
            Chainloader.Load<Plugin>();
            // A frame at the main menu: the plug-in's Start runs before any world.
            Frames(1);
            var world = new TestWorld(mode, worldName, data, playerAt) { PlayerName = playerName, PlayerId = playerId, ConnectPort = connectPort };
            world.Open();
            return world;
        }

        private void Open()
        {
            Player = StandInWorld.Open(new StandInWorld.Options { Mode = Mode, WorldName = WorldName, PlayerAt = PlayerAt, PlayerName = PlayerName, PlayerId = PlayerId });
            if (Mode == ZNet.StandInMode.Client && ConnectPort != 0)
                ZNet.instance.StandInConnect("127.0.0.1", ConnectPort, Player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture));
            Frames(2);
        }

        /// <summary>The world closed and opened again, as on the next start of the server.</summary>
        internal void Reopen()
        {
            StandInWorld.Close();
            Frames(1);
            Open();
        }

        /// <summary>The game started again: the plug-in loads afresh (its settings are read again) into the same data folder.</summary>
        internal TestWorld Restart()
        {
            Dispose(keepData: true);
            return Start(Mode, WorldName, Data, PlayerAt, PlayerName, PlayerId, ConnectPort);
        }

        internal static void Frames(int count, float dt = 0.1f)
        {
            for (int i = 0; i < count; i++) Engine.Frame(dt);
        }

        /// <summary>A line typed into the game's console, then a frame; what the console printed meanwhile.</summary>
        internal string Run(string line)
        {
            int before = Console.instance.m_lines.Count;
            Console.instance.TryRunCommand(line);
            Frames(1);
            return string.Join("\n", Console.instance.m_lines.Skip(before));
        }

        internal string WorldFile => Path.Combine(Paths.ConfigPath, "TerroritySmellatory", "worlds", WorldName + ".json");

        public void Dispose() => Dispose(keepData: false);

        private void Dispose(bool keepData)
        {
            StandInWorld.Close();
            Engine.Reset();
            Chainloader.Reset();
            if (!keepData)
                try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
