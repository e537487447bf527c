/*
 * Keeps the current world's territories in memory and reads and writes them as one JSON file per
 * world under the BepInEx config folder. EnsureLoaded (server side) loads when the world name
 * changes, and Reload rereads the same file. Load validates the whole file before replacing
 * anything in memory. A failed self-check, an unreadable file or a file from a newer build turns
 * Writable off, and Save then refuses. Every change to the list calls Stale, so the inherited view
 * in Effective is rebuilt on its next read. Ids come from _nextId, and Load moves it past every id
 * in the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace TerroritySmellatory
{
    /// <summary>
    /// The in-memory territories plus the one JSON file that holds them.
    /// </summary>
    internal static class TerritoryStore
    {
        private static readonly List<Territory> _territories = new List<Territory>();
        private static string _worldName;
        private static long _worldUid;
        private static int _nextId = 1;
        /// <summary>
        /// Cache of Inheritance.Resolve over the list; null means it must be rebuilt on the next
        /// read of Effective.
        /// </summary>
        private static List<Territory> _effective;

        public static IReadOnlyList<Territory> Territories { get { return _territories; } }
        public static IReadOnlyList<Territory> Effective { get { return _effective ?? (_effective = Inheritance.Resolve(_territories)); } }
        public static long WorldUid { get { return _worldUid; } }
        /// <summary>
        /// Rests on the remembered world name, which Load sets even when the file then fails to
        /// read.
        /// </summary>
        public static bool IsLoaded { get { return !string.IsNullOrEmpty(_worldName); } }

        public static bool Writable { get; private set; } = true;
        public static string ReadOnlyReason { get; private set; } = "";
        public static string FilePath { get; private set; } = "";

        private static void Stale()
        {
            _effective = null;
        }

        /// <summary>
        /// Acts only on a server with a world. True means a load was tried for a new world name,
        /// not that it succeeded. The same name gives false, so the file is not reread on every
        /// call.
        /// </summary>
        public static bool EnsureLoaded()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null)
            {
                return false;
            }
            var name = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (name == _worldName)
            {
                return false;
            }
            Load(name, ZNet.instance.GetWorldUID());
            return true;
        }

        public static void Unload()
        {
            Stale();
            _territories.Clear();
            _worldName = null;
            _worldUid = 0;
            _nextId = 1;
            Writable = true;
            ReadOnlyReason = "";
        }

        /// <summary>
        /// Rereads the file with the remembered name and uid; false when no world was ever loaded.
        /// </summary>
        public static bool Reload()
        {
            if (string.IsNullOrEmpty(_worldName))
            {
                return false;
            }
            return Load(_worldName, _worldUid);
        }

        private static bool Load(string worldName, long worldUid)
        {
            // Switching worlds drops the previous world's territories before reading, so a bad
            // file for the new world leaves none enforced. A reload of the same world keeps memory
            // until the new file passes every check.
            if (worldName != _worldName)
            {
                Stale();
                _territories.Clear();
                _nextId = 1;
            }
            _worldName = worldName;
            _worldUid = worldUid;
            // Writable is reset on each load; the self-check, a read failure or a newer-build file
            // can each clear it again.
            Writable = true;
            ReadOnlyReason = "";
            var dir = Path.Combine(Paths.ConfigPath, "TerroritySmellatory", "worlds");
            FilePath = Path.Combine(dir, SafeFileName(worldName) + ".json");

            string problem;
            // A failed self-check does not stop loading: territories are still read and enforced,
            // and only saving is off.
            if (!FormatRoundTrips(out problem))
            {
                Writable = false;
                ReadOnlyReason = "The territory file format failed its self-check (" + problem
                    + "). Nothing will be saved; please report this.";
                Plugin.Log.LogError(ReadOnlyReason);
            }

            TerritoryJson.FileData file;
            var loaded = new List<Territory>();
            var maxId = 0;
            try
            {
                // The directory is created now so that a later Save has somewhere to write.
                Directory.CreateDirectory(dir);
                if (!File.Exists(FilePath))
                {
                    Stale();
                    _territories.Clear();
                    _nextId = 1;
                    Plugin.Log.LogInfo("No territories yet for world '" + worldName + "' - they will be saved to " + FilePath + ".");
                    return true;
                }
                file = TerritoryJson.Read(File.ReadAllText(FilePath, Encoding.UTF8));
                // A zero uid on either side skips the comparison.
                if (file.WorldUid != 0 && worldUid != 0 && file.WorldUid != worldUid)
                {
                    // Better Continents can rebuild a world and keep its name, so this
                    // number can legitimately change. Keep the territories and say so.
                    Plugin.Log.LogWarning(string.Format("{0} was written for world uid {1} and this world is {2}. ",
                        FilePath, file.WorldUid, worldUid)
                        + "Same name, so it is loaded anyway (a rebuilt Better Continents world keeps its name and map); "
                        + "delete the file if this is a different world.");
                }
                // Any bad entry throws a FormatException that the catch below turns into a failed
                // load, so nothing from this file is applied.
                foreach (var t in file.Territories)
                {
                    if (t.Id <= 0)
                    {
                        throw new FormatException("a territory has no id (name '" + t.Name + "') - every territory needs a unique positive id");
                    }
                    if (!t.Sanitize(100000f))
                    {
                        throw new FormatException(string.Format("territory {0} has a position or size that is not a number", t.Id));
                    }
                    if (loaded.Exists(delegate(Territory x) { return x.Id == t.Id; }))
                    {
                        throw new FormatException(string.Format("two territories share id {0}", t.Id));
                    }
                    if (string.IsNullOrEmpty(t.Name))
                    {
                        // For example, id 7 with no name becomes "Territory 7".
                        t.Name = string.Format("Territory {0}", t.Id);
                    }
                    loaded.Add(t);
                    maxId = Math.Max(maxId, t.Id);
                }
                // Validate is given the whole list, so it runs after every entry has passed its
                // own checks. Canonicalize only touches a file that passed.
                string inconsistency = Inheritance.Validate(loaded);
                if (inconsistency != null)
                {
                    throw new FormatException(inconsistency);
                }
                foreach (var t in loaded)
                {
                    Inheritance.Canonicalize(t);
                }
            }
            catch (Exception ex)
            {
                // Keep the territories already in memory and never save over the bad file.
                Writable = false;
                // With 3 territories in memory this reads " The 3 territories already loaded are
                // still enforced."; with none it is empty.
                var still = _territories.Count == 1
                    ? " The territory already loaded is still enforced."
                    : _territories.Count > 1
                        ? string.Format(" The {0} territories already loaded are still enforced.", _territories.Count)
                        : "";
                ReadOnlyReason = FilePath + " could not be read (" + ex.Message + ")" + NewtonsoftHint(ex)
                    + ". Nothing will be saved until it is fixed and 'terr_reload' succeeds." + still;
                Plugin.Log.LogError(ReadOnlyReason);
                return false;
            }

            // The file only replaces memory here, once every check has passed.
            Stale();
            _territories.Clear();
            _territories.AddRange(loaded);
            // NextId never falls back onto a used id. A file saying 5 with ids up to 9 gives 10; a
            // file saying 12 with ids up to 9 keeps 12.
            _nextId = Math.Max(file.NextId, maxId + 1);
            Plugin.Log.LogInfo(string.Format("Loaded {0} territor{1} for world '{2}'.",
                _territories.Count, _territories.Count == 1 ? "y" : "ies", worldName));
            var children = _territories.FindAll(delegate(Territory t) { return t.ParentId > 0; }).Count;
            if (children > 0)
            {
                Plugin.Log.LogInfo(string.Format("{0} of them {1} (inside another territory, following it for what they do not set).",
                    children, children == 1 ? "is a sub-territory" : "are sub-territories"));
            }
            // A file from a newer build is enforced but kept read-only. FileVersion is the version this
            // build writes.
            if (file.FromNewerBuild)
            {
                // The territories were already committed above, so they are enforced; only saving
                // is turned off.
                Writable = false;
                ReadOnlyReason = string.Format("{0} was written by a newer TerroritySmellatory (file version {1}; this one writes ", FilePath, file.Version)
                    + string.Format("{0}), so its territories are enforced but nothing will be saved over it - a save would drop ", TerritoryJson.FileVersion)
                    + string.Format("what the newer version added. To edit it with this version anyway, set its \"version\" to {0} ", TerritoryJson.FileVersion)
                    + "and run 'terr_reload'.";
                Plugin.Log.LogError(ReadOnlyReason);
            }
            return true;
        }

        private static string NewtonsoftHint(Exception ex)
        {
            // A hint is added only when a missing-file or type-load error names Newtonsoft.
            if ((ex is FileNotFoundException || ex is TypeLoadException)
                && (ex.Message ?? "").Contains("Newtonsoft"))
            {
                return " - Newtonsoft.Json is missing: install ValheimModding-JsonDotNET";
            }
            return "";
        }

        public static bool Save(out string error)
        {
            error = null;
            // Any read-only state set by Load, with its reason, is handed back as the error.
            if (!Writable)
            {
                error = ReadOnlyReason;
                return false;
            }
            if (string.IsNullOrEmpty(_worldName))
            {
                error = "No world is loaded.";
                return false;
            }
            try
            {
                // A copy of the list is written, so later changes to memory do not touch this
                // snapshot.
                var file = new TerritoryJson.FileData
                {
                    WorldName = _worldName,
                    WorldUid = _worldUid,
                    NextId = _nextId,
                    Territories = new List<Territory>(_territories)
                };
                var json = TerritoryJson.Write(file);
                var tmp = FilePath + ".tmp";
                // The JSON is written whole to a .tmp file first, in UTF-8 without a byte-order
                // mark, so the real file is never half-written.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Replace is tried only when the target exists. With no file, or when Replace
                // fails, the copy/delete/move path runs instead.
                if (!File.Exists(FilePath) || !TryReplace(tmp, FilePath))
                {
                    if (File.Exists(FilePath))
                    {
                        // The old file is copied to .bak before deletion, so it survives if the
                        // move fails. File.Move needs the target gone.
                        File.Copy(FilePath, FilePath + ".bak", true);
                        File.Delete(FilePath);
                    }
                    File.Move(tmp, FilePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Saving " + FilePath + " failed: " + ex.Message;
                Plugin.Log.LogError(error);
                return false;
            }
        }

        private static bool _replaceWarned;
        /// <summary>
        /// Warns once per session through _replaceWarned; false tells Save to fall back.
        /// </summary>
        private static bool TryReplace(string tmp, string path)
        {
            try
            {
                File.Replace(tmp, path, path + ".bak");
                return true;
            }
            catch (Exception ex)
            {
                if (!_replaceWarned)
                {
                    _replaceWarned = true;
                    Plugin.Log.LogWarning("File.Replace is not usable here (" + ex.GetType().Name + "); saving with copy/delete/move instead.");
                }
                return false;
            }
        }

        /// <summary>
        /// First territory with this id, or null; IndexOf below gives -1 instead.
        /// </summary>
        public static Territory Get(int id)
        {
            return _territories.Find(delegate(Territory t) { return t.Id == id; });
        }

        public static int IndexOf(int id)
        {
            return _territories.FindIndex(delegate(Territory t) { return t.Id == id; });
        }

        /// <summary>
        /// Any id already on t is overwritten with the next free one.
        /// </summary>
        public static Territory Add(Territory t)
        {
            Stale();
            t.Id = _nextId++;
            _territories.Add(t);
            return t;
        }

        /// <summary>
        /// Puts back a territory under its own id and leaves _nextId alone. An id already present
        /// means nothing is added. An index outside 0..Count appends, and Count itself inserts at
        /// the end.
        /// </summary>
        public static void Restore(Territory t, int index = -1)
        {
            Stale();
            if (Get(t.Id) != null)
            {
                return;
            }
            if (index >= 0 && index <= _territories.Count)
            {
                _territories.Insert(index, t);
            }
            else
            {
                _territories.Add(t);
            }
        }

        /// <summary>
        /// An unknown id is a no-op: nothing is added.
        /// </summary>
        public static void Replace(Territory t)
        {
            Stale();
            var i = _territories.FindIndex(delegate(Territory x) { return x.Id == t.Id; });
            if (i >= 0)
            {
                _territories[i] = t;
            }
        }

        /// <summary>
        /// True when at least one territory had this id.
        /// </summary>
        public static bool Remove(int id)
        {
            Stale();
            return _territories.RemoveAll(delegate(Territory t) { return t.Id == id; }) > 0;
        }

        /// <summary>
        /// Characters not allowed in file names, and both slashes, become '_', and the result is
        /// trimmed: "my/world " gives "my_world". A name that is left empty gives "world".
        /// </summary>
        private static string SafeFileName(string name)
        {
            var sb = new StringBuilder(name.Length);
            foreach (var c in name)
            {
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '/' || c == '\\' ? '_' : c);
            }
            var safe = sb.ToString().Trim();
            return safe.Length == 0 ? "world" : safe;
        }

        private static bool _selfChecked;
        private static bool _selfCheckOk;
        private static string _selfCheckProblem = "";

        /// <summary>
        /// Runs the round-trip test once per session and caches the result, failure included.
        /// </summary>
        private static bool FormatRoundTrips(out string problem)
        {
            if (_selfChecked)
            {
                problem = _selfCheckProblem;
                return _selfCheckOk;
            }
            _selfChecked = true;
            try
            {
                problem = TerritoryJson.RoundTripProblem() ?? "no answer";
            }
            catch (Exception ex)
            {
                problem = ex.GetType().Name + ": " + ex.Message + NewtonsoftHint(ex);
            }
            // The check passes only on a problem text of length zero. A null answer became "no
            // answer" above and so fails.
            _selfCheckOk = problem.Length == 0;
            _selfCheckProblem = problem;
            if (_selfCheckOk)
            {
                Plugin.Log.LogInfo("Territory file format self-check passed.");
            }
            return _selfCheckOk;
        }
    }
}
