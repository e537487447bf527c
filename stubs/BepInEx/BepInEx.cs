// Stand-in for the plug-in loader (BepInEx): the plug-in attributes, BaseUnityPlugin, Paths, PluginInfo,
// the Chainloader that loads a plug-in class onto a manager object, and ManualLogSource, which prints.
// Written from how src/ uses these types; see shared/DESIGN.md, "The stand-ins".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = ParseVersion(Version);
        }

        internal static Version ParseVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (Version.TryParse(text, out Version v)) return v;
            // "1.2.3-beta": keep the numeric part.
            string head = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.');
            if (head.Length > 0 && !head.Contains('.')) head += ".0";
            return Version.TryParse(head, out v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        static string _dataFolder;

        // The folder that stands in for the game's data folder (config/ lives in it). Defaults to the
        // current directory; the host (the example or a test) sets it before loading a plug-in.
        public static string DataFolder
        {
            get => _dataFolder ?? Directory.GetCurrentDirectory();
            set => _dataFolder = value == null ? null : Path.GetFullPath(value);
        }

        public static void SetDataFolder(string folder) => DataFolder = folder;

        public static string ConfigPath => Path.Combine(DataFolder, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = Chainloader.MetadataOf(GetType());
            if (meta == null)
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            if (Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) && (info.Instance == null || info.Instance == this))
                info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static UnityEngine.GameObject ManagerObject { get; private set; }

        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        internal static BepInPlugin MetadataOf(Type type) => type.GetCustomAttribute<BepInPlugin>(false);
        internal static BepInDependency[] DependenciesOf(Type type) =>
            type.GetCustomAttributes<BepInDependency>(true).ToArray();

        public static T Load<T>() where T : BaseUnityPlugin => (T)Load(typeof(T));

        // Loads a plug-in class as the loader does: reads its attributes, checks its hard dependencies,
        // files its PluginInfo under its GUID, and adds it to the manager object (its Awake runs there).
        // Loading an already loaded plug-in returns the loaded instance.
        public static BaseUnityPlugin Load(Type type)
        {
            if (type == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Not a plug-in class: " + type);
            BepInPlugin meta = MetadataOf(type) ?? throw new ArgumentException(type.FullName + " has no [BepInPlugin] attribute.");
            if (PluginInfos.TryGetValue(meta.GUID, out PluginInfo loaded) && loaded.Instance != null)
                return loaded.Instance;

            BepInDependency[] deps = DependenciesOf(type);
            string[] missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                                               && !PluginInfos.ContainsKey(d.DependencyGUID))
                                   .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0)
            {
                Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return null;
            }

            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            if (ManagerObject == null)
            {
                ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            try
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                info.Instance = plugin;
                return plugin;
            }
            catch
            {
                PluginInfos.Remove(meta.GUID);
                throw;
            }
        }

        // Files the info of a plug-in that is present but not loaded from code (a stand-in of another mod).
        public static PluginInfo RegisterInfo(string guid, string name, string version)
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
            PluginInfos[guid] = info;
            return info;
        }

        // Back to the state before any plug-in was loaded (for tests): the manager object goes, infos are cleared.
        public static void Reset()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32
    }

    public class ManualLogSource
    {
        static readonly object Gate = new object();

        // Every line written by any source, in order, so tests can read the log.
        public static List<string> Lines { get; } = new List<string>();
        public static event Action<string> Written;
        // Set false to keep log lines off stdout (they still reach Lines and Written).
        public static bool Echo { get; set; } = true;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{LevelName(level),-7}:{SourceName}] {data}";
            Action<string> written;
            lock (Gate)
            {
                Lines.Add(line);
                if (Echo) System.Console.Out.WriteLine(line);
                written = Written;
            }
            written?.Invoke(line);
        }

        static string LevelName(LogLevel level)
        {
            foreach (LogLevel l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
                if ((level & l) != 0) return l.ToString();
            return level.ToString();
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public static void ClearLines() { lock (Gate) Lines.Clear(); }
    }
}
