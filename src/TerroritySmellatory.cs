/*
 * Declares the mod's settings, binds each one to the BepInEx config file, and shares the
 * server-side ones with clients through ServerSync. TSConfig.Init must run once with the plugin's
 * ConfigFile before any entry is read, because every ConfigEntry field stays null until it is
 * bound there. Each entry in section "1 - Server" is registered with Sync, and LockConfiguration
 * is registered as the switch that locks them. The client, Infinity Hammer and debug entries are
 * bound but never registered, so the server never overrides them. BetterContinentsWatch only logs
 * whether Better Continents is loaded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// Read through EntryBanner. Epic is the first member, so it is default(BannerStyle). The
    /// config file stores the member's name, so renaming a member changes the text that is written
    /// and parsed.
    /// </summary>
    internal enum BannerStyle { Epic, Simple }

    /// <summary>
    /// FirstEntry is the first member and also EntrySound's bound default. Only EntryStinger uses
    /// this type here.
    /// </summary>
    internal enum StingerMode { FirstEntry, EveryEntry, Off }

    // =====================================================================
    // Configuration.
    //
    // Two halves: the server's half is synced to every client and can be
    // locked to the server's values; the client's half is each player's own.
    // =====================================================================
    internal static class TSConfig
    {
        // ----- server half -----

        // RequireClientMod sets the sync's ModRequired, read once at start.
        internal static ConfigEntry<bool> LockConfiguration, RequireClientMod;
        /// <summary>
        /// From here to GuardLingerSeconds, Init registers each entry with Sync, so a connected
        /// client holds the server's value in place of its own file value while locking is on.
        /// </summary>
        internal static ConfigEntry<bool> AdminsBypassProtection;
        internal static ConfigEntry<bool> MineWorldPieces;
        /// <summary>
        /// Bound under the key "MaxRadius", not under the field's name. Its range is 5 to 100000,
        /// so BepInEx clamps a typed 200000 down to 100000.
        /// </summary>
        internal static ConfigEntry<float> MaxHalfExtent;
        internal static ConfigEntry<int> MaxTerritories;
        /// <summary>
        /// Range 1 to 64. At 1, a territory can have only one part.
        /// </summary>
        internal static ConfigEntry<int> MaxParts;
        internal static ConfigEntry<float> AutoCloseDelay;
        /// <summary>
        /// Range 0 to 30 metres. The bound description makes 0 the off value.
        /// </summary>
        internal static ConfigEntry<float> AutoClosePlayerClearance;
        /// <summary>
        /// A single comma-separated string, not a list, so whatever reads it must split it.
        /// </summary>
        internal static ConfigEntry<string> AutoCloseExcludedPrefabs;
        internal static ConfigEntry<int> GuardsPerPart;
        /// <summary>
        /// With the defaults, 2 guards per part against a cap of 8 means a territory with more than
        /// four parts reaches the cap.
        /// </summary>
        internal static ConfigEntry<int> MaxGuardsPerTerritory;
        internal static ConfigEntry<float> GuardCallRadius;
        internal static ConfigEntry<float> GuardCallCooldown;
        internal static ConfigEntry<float> GuardLingerSeconds;

        // ----- client half -----

        internal static ConfigEntry<KeyboardShortcut> PanelKey;
        /// <summary>
        /// Defaults to BorderMode.Always.
        /// </summary>
        internal static ConfigEntry<BorderMode> Borders;
        internal static ConfigEntry<float> BorderRange;
        /// <summary>
        /// Bound under the key "ShowOnMap".
        /// </summary>
        internal static ConfigEntry<bool> MapAreas;
        // Off: territories drawn over the whole map, fog and all.
        internal static ConfigEntry<bool> MapHideUnexplored;
        /// <summary>
        /// Bound under the key "EnterLeaveBanners".
        /// </summary>
        internal static ConfigEntry<bool> Banners;
        // The world's own banner (biome discovery), with the territory's
        // Entry text under it; and the sound that goes with it: once per
        // session, every entry, or none.
        internal static ConfigEntry<BannerStyle> EntryBanner;
        /// <summary>
        /// Bound under the key "EntrySound". The bound description ties it to Epic entry banners
        /// only.
        /// </summary>
        internal static ConfigEntry<StingerMode> EntryStinger;
        /// <summary>
        /// Bound under "BannerCooldownSeconds" with a range of 0 to 3600. The bound description
        /// makes 0 the off value.
        /// </summary>
        internal static ConfigEntry<float> BannerCooldown;
        /// <summary>
        /// Two entries on one declaration. Init binds them separately, as "MinimapTerritoryName"
        /// and "BarrierEffects", and both default to true.
        /// </summary>
        internal static ConfigEntry<bool> MinimapName, BarrierEffects;
        /// <summary>
        /// Clamped by BepInEx to the range 0.7 to 2.
        /// </summary>
        internal static ConfigEntry<float> PanelScale;
        /// <summary>
        /// Defaults to the single word "guards". An empty value calls nobody.
        /// </summary>
        internal static ConfigEntry<string> GuardCallWords;

        // Whether to write the Infinity Hammer tools file when Infinity Hammer
        // is installed.
        internal static ConfigEntry<bool> WriteHammerTool;
        // The radius the tool starts at, once it exists, and whether to be
        // chatty while things are being debugged.
        internal static ConfigEntry<float> HammerInitialSize;
        /// <summary>
        /// Bound under "VerboseLogging" in section "9 - Debug". It defaults to false and stays
        /// local to each machine.
        /// </summary>
        internal static ConfigEntry<bool> Verbose;

        /// <summary>
        /// Keyed by Plugin.Guid. ModRequired = true here holds only until Init runs, because Init
        /// overwrites it from RequireClientMod. The two version strings are what ServerSync
        /// compares between server and client.
        /// </summary>
        internal static readonly ConfigSync Sync = new ConfigSync(Plugin.Guid)
        {
            DisplayName = Plugin.Name,
            CurrentVersion = "0.5.2",
            MinimumRequiredVersion = "0.5.0",
            ModRequired = true
        };

        /// <summary>
        /// Binds in a fixed order, then copies RequireClientMod into Sync last, so that copy sees
        /// the value loaded from the file. The numeric prefixes on section names make BepInEx's
        /// alphabetical section order in the saved file match this order.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            // Sits in its own section, "0 - Server Sync". It goes through AddLockingConfigEntry,
            // not AddConfigEntry, so it acts as the lock switch rather than a shared value.
            LockConfiguration = cfg.Bind("0 - Server Sync", "LockConfiguration", true,
                "If true (default), every [1 - Server] setting is locked to the server's value for everyone who is not an admin. Territories themselves are always server-authoritative whatever this says - they are never taken from a client.");
            Sync.AddLockingConfigEntry(LockConfiguration);

            // Registered like the other server entries. Its value reaches Sync only through the
            // single copy at the end of Init, so editing it while the game runs changes nothing
            // until the next start.
            RequireClientMod = cfg.Bind("1 - Server", "RequireClientMod", true,
                "Kick players who join without TerroritySmellatory. Territory protections are applied " +
                "by each player's own game, so a player without the mod is simply not bound by them. Only " +
                "turn this off for a mixed server where that is acceptable. Read at startup.");
            Sync.AddConfigEntry(RequireClientMod);

            AdminsBypassProtection = cfg.Bind("1 - Server", "AdminsBypassProtection", true,
                "Server admins (adminlist.txt, as the SERVER decides it) are never stopped by a territory's " +
                "protections. Admin status is told to each client by the server; a client never decides it for itself.");
            Sync.AddConfigEntry(AdminsBypassProtection);

            MineWorldPieces = cfg.Bind("1 - Server", "MineWorldPieces", true,
                "Inside a territory where 'Buildings cannot be damaged', pieces no player built - dvergr black marble, " +
                "Ashlands grausten, ruins, anything baked into the world - can still be mined or chopped with a pickaxe or an " +
                "axe, by the people the territory's Harvesting rule allows: everyone when it is off, the owner and members when " +
                "it is on. Anything a player built stays protected whatever this says, and so does every hit from a creature, " +
                "fire or another weapon. Turn it off where buildings are baked into the world (towns placed by world generation " +
                "have no builder and count as world pieces). Ore veins and rocks (copper, tin, OreMines' nodes...) are never " +
                "protected by the rule and need no setting.");
            Sync.AddConfigEntry(MineWorldPieces);

            // The file key is "MaxRadius" while the field is MaxHalfExtent. Renaming the key would
            // leave existing files' values unread, and the default of 600 would apply.
            MaxHalfExtent = cfg.Bind("1 - Server", "MaxRadius", 600f, new ConfigDescription(
                "Largest radius (or half-width) a territory may have, in metres. The server " +
                "clamps every placement to it. Raise it for a continent or a region marked in the " +
                "game (up to 100 km); a territory read from the world's file is held to 100 km whatever this says, and is never shrunk by lowering it.",
                new AcceptableValueRange<float>(5f, 100000f)));
            Sync.AddConfigEntry(MaxHalfExtent);

            // Range 1 to 5000 territories, default 500.
            MaxTerritories = cfg.Bind("1 - Server", "MaxTerritories", 500, new ConfigDescription(
                "How many territories one world may hold.", new AcceptableValueRange<int>(1, 5000)));
            Sync.AddConfigEntry(MaxTerritories);

            // "1 turns combining off" in the description matches the range's lower bound of 1.
            MaxParts = cfg.Bind("1 - Server", "MaxParts", 16, new ConfigDescription(
                "How many pieces of ground one territory may be made of, by combining territories or adding parts. "
                + "Each part is a circle, square or rectangle; together they are one territory with one set of rules. "
                + "1 turns combining off.", new AcceptableValueRange<int>(1, 64)));
            Sync.AddConfigEntry(MaxParts);

            // Range 1 to 600 seconds, default 10.
            AutoCloseDelay = cfg.Bind("1 - Server", "AutoCloseDelay", 10f, new ConfigDescription(
                "Seconds a door or gate may stay open before a territory with "
                + "'Doors close by themselves' closes it.",
                new AcceptableValueRange<float>(1f, 600f)));
            Sync.AddConfigEntry(AutoCloseDelay);

            AutoClosePlayerClearance = cfg.Bind("1 - Server", "AutoClosePlayerClearance", 3f, new ConfigDescription(
                "A door is not closed while any player is within this many metres of it, so nobody gets a door shut in "
                + "their face. The delay keeps counting, and the door closes as soon as they step away. 0 turns the check off.",
                new AcceptableValueRange<float>(0f, 30f)));
            Sync.AddConfigEntry(AutoClosePlayerClearance);

            // The default comes from DoorMath.DefaultExcluded, so the stock exclusions are kept
            // beside the door code. A plain string description is passed, so no value range
            // applies.
            AutoCloseExcludedPrefabs = cfg.Bind("1 - Server", "AutoCloseExcludedPrefabs",
                DoorMath.DefaultExcluded,
                "Comma-separated door prefab names that are never closed by themselves. Drawbridges are left out by default "
                + "because raising one under a player halfway across is worse than leaving it down, and window shutters "
                + "because nobody wants their light shut off. Case-insensitive. Key doors and one-way dungeon doors are "
                + "always left alone.");
            Sync.AddConfigEntry(AutoCloseExcludedPrefabs);

            // Range 1 to 8, so a territory with guards always posts at least one per part, up to
            // the territory cap.
            GuardsPerPart = cfg.Bind("1 - Server", "GuardsPerPart", 2, new ConfigDescription(
                "How many guards stand posted in each part of a territory with 'Guards', in a ring round the part's middle, facing out.",
                new AcceptableValueRange<int>(1, 8)));
            Sync.AddConfigEntry(GuardsPerPart);

            MaxGuardsPerTerritory = cfg.Bind("1 - Server", "MaxGuardsPerTerritory", 8, new ConfigDescription(
                "The most guards posted in one territory, however many parts it has. The first parts are served first.",
                new AcceptableValueRange<int>(1, 32)));
            Sync.AddConfigEntry(MaxGuardsPerTerritory);

            // Range 10 to 400 metres, default 80.
            GuardCallRadius = cfg.Bind("1 - Server", "GuardCallRadius", 80f, new ConfigDescription(
                "When a player calls the guards, a posted guard of their territory this many metres from them answers. "
                + "When none is that close, a guard appears beside the caller and goes when the fight is over.",
                new AcceptableValueRange<float>(10f, 400f)));
            Sync.AddConfigEntry(GuardCallRadius);

            // Range 1 to 300 seconds. The description says the server also enforces it.
            GuardCallCooldown = cfg.Bind("1 - Server", "GuardCallCooldown", 10f, new ConfigDescription(
                "Seconds before the same player can call the guards again. The server keeps it too.",
                new AcceptableValueRange<float>(1f, 300f)));
            Sync.AddConfigEntry(GuardCallCooldown);

            GuardLingerSeconds = cfg.Bind("1 - Server", "GuardLingerSeconds", 40f, new ConfigDescription(
                "A guard who appeared for a call stays this many seconds after the fight is over, then goes.",
                new AcceptableValueRange<float>(5f, 300f)));
            Sync.AddConfigEntry(GuardLingerSeconds);

            // The client half starts here. None of these entries is passed to Sync, so each
            // player's own file value is the one they keep.
            PanelKey = cfg.Bind("2 - Client", "PanelKey",
                new KeyboardShortcut(KeyCode.Home),
                "Opens and closes the territory panel. The console command 'terr' does the same.");
            // The default is BorderMode.Always.
            Borders = cfg.Bind("2 - Client", "ShowBorders", BorderMode.Always,
                "When to draw territory borders on the ground: Off, PanelOnly, PanelOrBuilding " +
                "(panel open or a build tool out), Always (whenever you are near a territory's edge). A territory's " +
                "admin can also hide its border for everyone.");
            // Range 10 to 500 metres. The bound description uses it both as the distance that
            // triggers borders and as the length of border drawn.
            BorderRange = cfg.Bind("2 - Client", "BorderRange", 60f, new ConfigDescription(
                "Borders show once you are this close to a territory's edge, and only the stretch of border " +
                "within this range is drawn.", new AcceptableValueRange<float>(10f, 500f)));
            MapAreas = cfg.Bind("2 - Client", "ShowOnMap", true,
                "Draw territories (those whose admin allowed it) on the large map and the minimap, with their names.");
            // Bound under the key "HideUnexploredTerritories", default true.
            MapHideUnexplored = cfg.Bind("2 - Client", "HideUnexploredTerritories", true,
                "Draw a territory on the map, and its name, only over ground you have uncovered - by walking it, "
                + "or from another player's shared map. Off draws territories over the whole map, fog included.");
            Banners = cfg.Bind("2 - Client", "EnterLeaveBanners", true,
                "Show a banner when you walk into or out of a territory that announces itself.");
            EntryBanner = cfg.Bind("2 - Client", "EntryBannerStyle", BannerStyle.Epic,
                "How entering a territory is announced: Epic (the big title the game shows for a newly discovered " +
                "biome, with the territory's entry text beneath it) or Simple (one line in the centre of the screen). " +
                "Leaving is always one centre line.");
            EntryStinger = cfg.Bind("2 - Client", "EntrySound", StingerMode.FirstEntry,
                "The biome-discovery sound with an Epic entry banner: FirstEntry (the first time you enter each territory in a session), EveryEntry, or Off.");
            // Range 0 to 3600 seconds, default 90.
            BannerCooldown = cfg.Bind("2 - Client", "BannerCooldownSeconds", 90f, new ConfigDescription(
                "After a territory's entry banner, walking back into it within this many seconds shows no new banner, "
                + "so a path along a border cannot spam them. 0 turns the cooldown off.",
                new AcceptableValueRange<float>(0f, 3600f)));
            MinimapName = cfg.Bind("2 - Client", "MinimapTerritoryName", true,
                "While you are inside a territory that is shown on the map, the minimap shows its name where the biome name usually is.");
            BarrierEffects = cfg.Bind("2 - Client", "BarrierEffects", true,
                "Show a runic barrier's blue flare, with its sound, where something pushes against it. The barrier keeps monsters out either way.");
            PanelScale = cfg.Bind("2 - Client", "PanelScale", 1f, new ConfigDescription(
                "Size of the territory panel's text and layout.", new AcceptableValueRange<float>(0.7f, 2f)));
            // The bound description sets whole-word, case-insensitive matching, so "Guards!"
            // matches and "safeguards" does not.
            GuardCallWords = cfg.Bind("2 - Client", "GuardCallWords", "guards",
                "Words that call the guards when you type them in chat inside a territory with guards, comma separated, "
                + "matched as whole words in any case (\"Guards!\" works, \"safeguards\" does not). Empty: you never call them.");

            // Bound in its own section, "3 - Infinity Hammer", and not synced. Each machine
            // decides for itself whether to write the tools file.
            WriteHammerTool = cfg.Bind("3 - Infinity Hammer", "WriteHammerTool", true,
                "When Infinity Hammer is installed, keep 'infinity_tools_terroritysmellatory.yaml' in the config folder "
                + "so the Territory tool appears in the hammer's tool menu. "
                + "Delete the file's first line to take it over and stop the mod rewriting it.");
            HammerInitialSize = cfg.Bind("3 - Infinity Hammer", "InitialRadius", 20f, new ConfigDescription(
                "The radius the Territory hammer tool starts at. Scroll to resize it as with any Infinity Hammer tool.",
                new AcceptableValueRange<float>(2f, 500f)));

            // Not synced, so the server's setting does not switch on client logging.
            Verbose = cfg.Bind("9 - Debug", "VerboseLogging", false,
                "Log every snapshot sent and received, and every territory decision that refused something.");

            // Runs after every Bind, so it picks up the file's RequireClientMod, which is true
            // unless someone changed it. The initializer's true is only the value before Init
            // runs.
            Sync.ModRequired = RequireClientMod.Value;
        }
    }

    // Better Continents detection. Logged at startup, so a server log shows
    // whether it was installed.
    internal static class BetterContinentsWatch
    {
        /// <summary>
        /// Used as the key into Chainloader.PluginInfos, so it must equal the GUID that Better
        /// Continents registers under.
        /// </summary>
        internal const string Guid = "BetterContinents";

        /// <summary>
        /// Has no effect beyond the log line. It does not change any setting or behaviour in the
        /// shown code.
        /// </summary>
        internal static void Report()
        {
            // TryGetValue means a missing plugin takes the else branch instead of throwing. The
            // logged version comes from the found plugin's own metadata.
            if (Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info))
                Plugin.Log.LogInfo($"Better Continents {info.Metadata.Version} detected.");
            else
                Plugin.Log.LogInfo("Better Continents not loaded.");
        }
    }
}
