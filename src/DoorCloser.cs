using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// Closes doors left open inside territories that ask for it. Runs on the server only.
    ///
    /// Only a door whose territory has <see cref="TerritoryFlags.AutoCloseDoors"/> is touched, and
    /// only one that is open, keyless and closable - shut by writing the same state field the door's
    /// interact button writes. A door is never closed while a player is within
    /// <see cref="TSConfig.AutoClosePlayerClearance"/> of it.
    /// </summary>
    internal static class DoorCloser
    {
        /// <summary>
        /// Scans run at most every 0.5 s of accumulated frame time.
        /// </summary>
        private const float ScanSeconds = 0.5f;
        /// <summary>
        /// How long OwnershipHold.Claim is given when this server is not the door's owner.
        /// </summary>
        private const float HandBackSeconds = 0.75f;
        private const float SummarySeconds = 300f;

        // The exclusion list is re-read when its text or the catalog changes.
        private static string _excludedRaw;
        private static int _generation;
        private static bool _catalogBuilt;
        private static ZNetScene _scene;
        // Whether the world's index holds any territory that closes doors, as of the revision last
        // checked. While none does, the scan is skipped.
        private static bool _anyCloses;
        private static float _scanTimer;
        private static float _summaryTimer;
        private static int _closed;
        // One record per door type, so the Door component is inspected once per prefab.
        private struct DoorType
        {
            public string Name;
            public bool Closable;
        }

        private static readonly Dictionary<int, DoorType> _types = new Dictionary<int, DoorType>();
        private static readonly Dictionary<string, int> _hashByName =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<int> _excluded = new HashSet<int>();
        private static int _excludedGeneration = -1;
        private static readonly DoorClock<ZDOID> _clock = new DoorClock<ZDOID>();
        private static readonly List<ZDO> _sector = new List<ZDO>();
        private static readonly HashSet<int> _zones = new HashSet<int>();
        private static readonly HashSet<ZDOID> _seenDoors = new HashSet<ZDOID>();
        private static readonly List<Vector3> _players = new List<Vector3>();

        // The index's revision the policy above was taken at.
        private static int _indexRevision = -1;

        internal static void Tick()
        {
            var net = ZNet.instance;
            var scene = ZNetScene.instance;
            if (net == null || scene == null || ZDOMan.instance == null || ZoneSystem.instance == null ||
                !net.IsServer())
            {
                // Reset clears _scene, so leaving the server state tears down only once.
                if (_scene != null)
                {
                    Reset();
                }

                return;
            }

            // The scene is compared by reference, so a new instance always starts over, even an
            // equal one.
            if (!ReferenceEquals(_scene, scene))
            {
                // A new scene: the catalog and the policy belong to the old one, so start over.
                Reset();
                _scene = scene;
            }

            float now = Time.time;
            // Updated every server tick, ahead of the scan throttle.
            OwnershipHold.Update(now);

            // The closed-door count resets on the clock even while idle, so the line always belongs
            // to the period it summarises.
            float step = Time.deltaTime;
            _summaryTimer += step;
            if (_summaryTimer >= SummarySeconds)
            {
                _summaryTimer = 0f;
                if (_closed > 0)
                {
                    Plugin.Log.LogMessage(string.Format(
                        "doors: {0} auto-closed in the last {1:0} min.", _closed, SummarySeconds / 60f));
                }

                _closed = 0;
            }

            _scanTimer += step;
            if (_scanTimer < ScanSeconds)
            {
                return;
            }

            // The timer is zeroed rather than reduced, so overshoot is dropped and scans stay at
            // least 0.5 s apart.
            _scanTimer = 0f;

            // Re-derived from the index only when its revision moves.
            if (TerritoryIndex.LocalRevision != _indexRevision)
            {
                _indexRevision = TerritoryIndex.LocalRevision;
                _anyCloses = DoorMath.AnyCloses(TerritoryIndex.All);
            }

            if (!_anyCloses)
            {
                // No door is being timed while nothing closes, so the clocks start fresh later.
                _clock.Clear();
                return;
            }

            // Built on the first scan that needs it, and then once per scene.
            if (!_catalogBuilt)
            {
                BuildCatalog(scene);
            }

            Scan(net, now);
        }

        private static void Reset()
        {
            _scene = null;
            OwnershipHold.Clear();
            _clock.Clear();
            _types.Clear();
            _hashByName.Clear();
            _excluded.Clear();
            _excludedRaw = null;
            _catalogBuilt = false;
            _scanTimer = 0f;
            _indexRevision = -1;
        }

        private static void Scan(ZNet net, float now)
        {
            _players.Clear();
            foreach (var character in net.GetAllCharacterZDOS())
            {
                if (character != null && character.IsValid())
                {
                    _players.Add(character.GetPosition());
                }
            }

            // With nobody online the clocks are cleared, so time with no player present never
            // counts toward a close.
            if (_players.Count == 0)
            {
                _clock.Clear();
                return;
            }

            RefreshExcluded();

            // Read live, so a changed setting applies from the next scan.
            float delay = TSConfig.AutoCloseDelay.Value;
            float clearance = TSConfig.AutoClosePlayerClearance.Value;

            _zones.Clear();
            _seenDoors.Clear();

            _clock.BeginScan();

            // The world's own simulation radius, read live and clamped to at most three zones.
            int range = Mathf.Clamp(net.GetSyncedSimulationDistance().NearSimulationDistance, 1, 3);
            var nearRange = new SimulationDistance(range, 0, true);
            var zdoMan = ZDOMan.instance;
            foreach (var player in _players)
            {
                Vector2s zone = ZoneSystem.GetZone(player);
                // Packs x into the high 16 bits and y into the low 16. The mask stops a negative y
                // from overwriting x's bits.
                if (!_zones.Add(zone.x << 16 | zone.y & 0xffff))
                {
                    continue;
                }

                _sector.Clear();
                zdoMan.FindSectorObjects(zone, nearRange, _sector);
                foreach (var zdo in _sector)
                {
                    if (zdo == null || !zdo.IsValid())
                    {
                        continue;
                    }

                    // Looked up by prefab hash in the catalog built from the scene's prefabs.
                    int hash = zdo.GetPrefab();
                    if (!_types.TryGetValue(hash, out DoorType type) || !type.Closable)
                    {
                        continue;
                    }

                    // Neighbouring players' areas overlap, so the same door can come up twice.
                    if (!_seenDoors.Add(zdo.m_uid))
                    {
                        continue;
                    }

                    // Doors held for a handback and door types the operator excluded are skipped.
                    if (!OwnershipHold.IsHeld(zdo.m_uid) &&
                        !_excluded.Contains(hash))
                    {
                        // Any non-zero state counts as open.
                        bool open = zdo.GetInt(ZDOVars.s_state, 0) != 0;
                        Vector3 position = zdo.GetPosition();
                        // Only the territory that governs the door's own point decides.
                        Territory governing = open ? DoorMath.ClosingTerritory(position) : null;
                        DoorStage stage = _clock.Observe(zdo.m_uid, open, governing != null, now, delay,
                            out float openFor);
                        // A due door is closed only when no player is near it.
                        bool playerNear = DoorMath.AnyWithin(_players, position, clearance);
                        if (stage == DoorStage.Due && !playerNear)
                        {
                            Close(zdo, now);
                            _clock.Closed(zdo.m_uid);
                            _closed++;
                            if (TSConfig.Verbose.Value)
                            {
                                Plugin.Debug(string.Format(
                                    "auto-closed {0} at ({1:0.#}, {2:0.#}, {3:0.#}) in '{4}' after {5:0}s open.",
                                    type.Name, position.x, position.y, position.z,
                                    governing.DisplayName, openFor));
                            }
                        }
                    }
                }
            }

            _clock.EndScan();
        }

        private static void Close(ZDO zdo, float now)
        {
            // ZDOs are owner-authoritative: a field set by anyone else is put back by that owner's
            // next sync. So when this tick is not the owner, hold the owner off for a moment and
            // write anyway.
            if (!zdo.IsOwner())
            {
                OwnershipHold.Claim(zdo, now, HandBackSeconds);
            }

            // The same field every door's interact button writes.
            zdo.Set(ZDOVars.s_state, 0);
        }

        private static void BuildCatalog(ZNetScene scene)
        {
            _types.Clear();
            _hashByName.Clear();
            // A new generation makes RefreshExcluded resolve names against this catalog again.
            _generation++;
            int closable = 0;
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                var door = prefab.GetComponent<Door>();
                if (door == null)
                {
                    continue;
                }

                // Key doors and doors that cannot be closed are never auto-closed.
                bool canClose = door.m_keyItem == null && !door.m_canNotBeClosed;
                // Must be the same name hash as the ZDO prefab hash looked up in Scan, or no door
                // would match.
                int hash = prefab.name.GetStableHashCode();
                // A later prefab with the same name replaces the earlier record.
                _types[hash] = new DoorType { Name = prefab.name, Closable = canClose };
                _hashByName[prefab.name] = hash;
                if (canClose)
                {
                    closable++;
                }
            }

            _catalogBuilt = true;
            Plugin.Log.LogInfo(string.Format(
                "door catalog: {0} door type(s), {1} closable (key doors and one-way doors are never closed).",
                _types.Count, closable));
        }

        private static void RefreshExcluded()
        {
            // A null setting is treated as an empty list.
            string raw = TSConfig.AutoCloseExcludedPrefabs.Value ?? "";
            // The list is parsed again only when its text or the catalog changes.
            if (_excludedGeneration == _generation && raw == _excludedRaw)
            {
                return;
            }

            _excludedGeneration = _generation;
            _excludedRaw = raw;
            _excluded.Clear();
            var known = new HashSet<string>(
                DoorMath.ParseNames(DoorMath.DefaultExcluded), System.StringComparer.OrdinalIgnoreCase);
            foreach (string name in DoorMath.ParseNames(raw))
            {
                if (_hashByName.TryGetValue(name, out int hash))
                {
                    _excluded.Add(hash);
                }
                else
                {
                    // Not in the catalog - kept as the hash of the exact name, and reported unless it
                    // is one of the defaults.
                    _excluded.Add(name.GetStableHashCode());
                    if (!known.Contains(name))
                    {
                        Plugin.Log.LogWarning(
                            "AutoCloseExcludedPrefabs: no door prefab named '" + name +
                            "' is known to this world - kept as an exact-name match only.");
                    }
                }
            }
        }
    }
}
