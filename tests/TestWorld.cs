using System;
using System.IO;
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

        private TestWorld(ZNet.StandInMode mode, string worldName, string data)
        {
            Mode = mode;
            WorldName = worldName;
            Data = data;
        }

        internal static TestWorld Start(ZNet.StandInMode mode, string worldName = "TestWorld", string data = null)
        {
            ZNet.StandInClose();
            Engine.Reset();
            Chainloader.Reset();
            ManualLogSource.Echo = false;
            ManualLogSource.ClearLines();
            data = data ?? Path.Combine(Path.GetTempPath(), "ts-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Paths.SetDataFolder(data);
            ZNet.DataFolder = data;
            Chainloader.Load<Plugin>();
            var world = new TestWorld(mode, worldName, data);
            world.Open();
            return world;
        }

        private void Open()
        {
            ZNet.StandInOpen(Mode, WorldName);
            Frames(2);
        }

        /// <summary>The world closed and opened again, as on the next start of the server.</summary>
        internal void Reopen()
        {
            ZNet.StandInClose();
            Frames(1);
            Open();
        }

        internal static void Frames(int count, float dt = 0.1f)
        {
            for (int i = 0; i < count; i++) Engine.Frame(dt);
        }

        internal string WorldFile => Path.Combine(Paths.ConfigPath, "TerroritySmellatory", "worlds", WorldName + ".json");

        public void Dispose()
        {
            ZNet.StandInClose();
            Engine.Reset();
            Chainloader.Reset();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
