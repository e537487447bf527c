using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TerroritySmellatory
{
    [BepInPlugin(Guid, Name, "0.5.2")]
    [BepInDependency(InfinityHammerBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "weldevex.terroritysmellatory";
        public const string Name = "TerroritySmellatory";

        private Harmony _harmony;
        private static readonly Dictionary<string, float> _lastError = new Dictionary<string, float>();

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            TSConfig.Init(Config);
            _harmony = new Harmony(Guid);
            // One class that fails to bind (an IL change in a game update, say) must not
            // take the other patches with it, so each class is bound on its own.
            var failed = PatchIsolated();
            Commands.Register();
            Log.LogInfo(Name + " 0.5.2 loaded" +
                (failed > 0 ? string.Format(" - {0} patch class(es) failed to bind, see errors above.", failed) : "."));
        }

        private void Start()
        {
            InfinityHammerBridge.EnsureToolFile();
            BetterContinentsWatch.Report();
        }

        /// <summary>
        /// Returns the number of classes that failed, not the number bound. Every type in the
        /// assembly is looked at, and only those with patch attributes are bound.
        /// </summary>
        private int PatchIsolated()
        {
            var failed = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                // Harmony runs a static Prepare of any class it is given, so a helper's own Prepare
                // (UnionOutlineGeometry) would fail it; only classes marked as patches are bound.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try
                {
                    var done = _harmony.CreateClassProcessor(type).Patch();
                    if (done != null && done.Count > 0 && TSConfig.Verbose.Value)
                    {
                        Log.LogInfo("patched " + type.Name);
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogError(string.Format("Patch class {0} failed to bind; that feature is off this session. {1}", type.FullName, ex));
                }
            }
            return failed;
        }

        // Each tick is independent: one throwing must not stop the others from
        // running, and a repeated exception is logged once per 30 s rather than
        // every frame.
        private void Update()
        {
            var dt = Time.deltaTime;
            Guarded("server", delegate { TerritoryServer.Tick(dt); });
            Guarded("client", delegate { TerritoryClient.Tick(dt); });
            Guarded("presence", delegate { Presence.Tick(dt); });
            Guarded("barrier", delegate { BarrierTick(); });
            // These ticks take no time step, so they are passed as method groups.
            Guarded("borders", Borders.Tick);
            Guarded("doors", DoorCloser.Tick);
            Guarded("guards", Guards.Tick);
            Guarded("panel", TerritoryPanel.Tick);
        }

        // The maps are drawn after every Update, so the drawing follows the part of the map the
        // game's own Update moved into view this frame instead of trailing it by one.
        private void LateUpdate()
        {
            Guarded("map", MapAreas.Tick);
        }

        private static void BarrierTick()
        {
            Barrier.Tick(Time.deltaTime);
        }

        private void OnGUI()
        {
            Guarded("panel draw", TerritoryPanel.OnGUI);
        }

        private void OnDestroy()
        {
            MapBiomeLabel.Release();
            MapAreas.HideAll();
            // UnpatchAll given this Guid removes only the patches registered under it.
            _harmony?.UnpatchAll(Guid);
        }

        private static void Guarded(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                float last;
                // The window is kept per tick name and uses real time, so it runs on while the
                // game's time scale is paused or changed.
                if (!_lastError.TryGetValue(what, out last) || Time.realtimeSinceStartup - last > 30f)
                {
                    _lastError[what] = Time.realtimeSinceStartup;
                    Log.LogError(string.Format("{0} tick failed (non-fatal, repeats suppressed for 30 s): {1}", what, ex));
                }
            }
        }

        internal static void Debug(string message)
        {
            // The null check lets Debug be called before TSConfig.Init has bound the setting.
            if (TSConfig.Verbose != null && TSConfig.Verbose.Value)
            {
                Log.LogInfo(message);
            }
        }
    }
}
