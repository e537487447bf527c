using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// The text the Territories tool puts on disk and takes back off it: a nested tree of
    /// objects and lists, as ordinary JSON, so it can be read by eye, compared, and written by another
    /// program.  Pure; the file I/O is done elsewhere.
    ///
    /// <para>
    /// A territory's shape reads <c>"shape": "Circle"</c> rather than a number, and its extra shapes
    /// are listed under <c>"parts"</c>.
    /// </para>
    ///
    /// <para>
    /// Reading is handed back whole.  A file with something wrong fails outright with a
    /// <see cref="FormatException"/> that says where.
    /// </para>
    /// </summary>
    internal static class TerritoryJson
    {
        /// <summary>What this build writes, and the highest it reads.</summary>
        internal const int FileVersion = 6;

        /// <summary>
        /// The most extra shapes a territory in a file may have (its "parts").
        /// </summary>
        internal const int WireMaxExtraParts = 4096;

        /// <summary>
        /// FloatFormatHandling.DefaultValue writes a NaN or infinite float as 0, so such a value
        /// never reaches the file. MissingMemberHandling.Ignore drops keys this build does not
        /// know, such as a newer build's additions.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
            // A date would come back shifted by the reader's zone; every time in this file is a number.
            DateParseHandling = DateParseHandling.None,
        };

        // ------- The shapes the tool reads and writes -------

        /// <summary>
        /// What was read, and what is written.
        /// </summary>
        internal sealed class FileData
        {
            public int Version = FileVersion;
            public long WorldUid;                    // the save whose file this is
            public string WorldName = "";            // for the reader's eye only
            public int NextId = 1;                   // the first identifier not yet given
            public List<Territory> Territories = new List<Territory>();

            /// <summary>The file was written by a build newer than this one's.</summary>
            public bool FromNewerBuild => Version > FileVersion;
        }

        private sealed class FileDto
        {
            /// <summary>
            /// A file with no "version" reads as this build's version.
            /// </summary>
            [JsonProperty("version")] public int Version = FileVersion;
            [JsonProperty("worldUid")] public long WorldUid;
            [JsonProperty("worldName")] public string WorldName = "";
            [JsonProperty("nextId")] public int NextId = 1;
            [JsonProperty("territories")] public List<TerritoryDto> Territories = new List<TerritoryDto>();
        }

        private sealed class TerritoryDto
        {
            [JsonProperty("id")] public int Id;
            [JsonProperty("name")] public string Name = "";
            /// <summary>What it is built into: an id or a name, or nothing.</summary>
            [JsonProperty("parent", NullValueHandling = NullValueHandling.Ignore)] public JToken Parent;
            [JsonProperty("shape"), JsonConverter(typeof(StringEnumConverter))]
            public TerritoryShapeKind Shape;
            [JsonProperty("x")] public float X;
            [JsonProperty("y")] public float Y;
            [JsonProperty("z")] public float Z;
            /// <summary>
            /// 20 is what a file without "halfX" or "halfZ" reads as.
            /// </summary>
            [JsonProperty("halfX")] public float HalfX = 20f;
            [JsonProperty("halfZ")] public float HalfZ = 20f;
            [JsonProperty("yaw")] public float Yaw;
            [JsonProperty("parts", NullValueHandling = NullValueHandling.Ignore)] public List<PartDto> Parts;

            // Each of these is left out where the territory follows its parent in it.
            [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)] public string Color;
            [JsonProperty("ownerId", NullValueHandling = NullValueHandling.Ignore)] public long? OwnerId;
            [JsonProperty("ownerName", NullValueHandling = NullValueHandling.Ignore)] public string OwnerName;
            [JsonProperty("members", NullValueHandling = NullValueHandling.Ignore)] public List<MemberDto> Members;
            // Either a list of the rule names that are on, or an object of rule names and whether each is on.
            [JsonProperty("flags", NullValueHandling = NullValueHandling.Ignore)] public JToken Flags;
            [JsonProperty("pvp", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(StringEnumConverter))]
            public PvPRule? PvP;
            [JsonProperty("priority", NullValueHandling = NullValueHandling.Ignore)] public int? Priority;
            [JsonProperty("healthRegen", NullValueHandling = NullValueHandling.Ignore)] public float? HealthRegen;
            [JsonProperty("staminaRegen", NullValueHandling = NullValueHandling.Ignore)] public float? StaminaRegen;
            [JsonProperty("eitrRegen", NullValueHandling = NullValueHandling.Ignore)] public float? EitrRegen;
            [JsonProperty("carryBonus", NullValueHandling = NullValueHandling.Ignore)] public float? CarryBonus;
            [JsonProperty("armorBonus", NullValueHandling = NullValueHandling.Ignore)] public float? ArmorBonus;
            [JsonProperty("enterMessage", NullValueHandling = NullValueHandling.Ignore)] public string EnterMessage;
            [JsonProperty("leaveMessage", NullValueHandling = NullValueHandling.Ignore)] public string LeaveMessage;

            [JsonProperty("createdBy")] public string CreatedBy = "";
            [JsonProperty("createdTicks")] public long CreatedTicks;
            [JsonProperty("revision")] public int Revision;
        }

        private sealed class PartDto
        {
            [JsonProperty("shape"), JsonConverter(typeof(StringEnumConverter))]
            public TerritoryShapeKind Shape;
            [JsonProperty("x")] public float X;
            [JsonProperty("z")] public float Z;
            [JsonProperty("halfX")] public float HalfX = 20f;
            [JsonProperty("halfZ")] public float HalfZ = 20f;
            [JsonProperty("yaw")] public float Yaw;
        }

        private sealed class MemberDto
        {
            [JsonProperty("id")] public long Id;
            [JsonProperty("name")] public string Name = "";
        }

        // ------- Writing -------

        /// <summary>The file's text.</summary>
        internal static string Write(FileData f)
        {
            // Version is not copied from f, so every file written carries FileVersion, whatever
            // version it was read as.
            FileDto root = new FileDto
            {
                WorldName = f.WorldName ?? "",
                WorldUid = f.WorldUid,
                NextId = f.NextId,
            };
            foreach (Territory t in f.Territories)
            {
                root.Territories.Add(ToDto(t));
            }
            return JsonConvert.SerializeObject(root, Settings);
        }

        private static TerritoryDto ToDto(Territory t)
        {
            // Only a positive ParentId counts as a parent, the same test the reader's ParentOf
            // applies to numbers.
            bool under = t.ParentId > 0;   // built into another territory

            TerritoryDto d = new TerritoryDto
            {
                Id = t.Id,
                Name = t.Name ?? "",
                Parent = under ? new JValue(t.ParentId) : null,
                Shape = t.Kind,
                X = t.X,
                Y = t.Y,
                Z = t.Z,
                HalfX = t.HalfX,
                HalfZ = t.HalfZ,
                Yaw = t.Yaw,

                CreatedBy = t.CreatedBy ?? "",
                CreatedTicks = t.CreatedTicks,
                Revision = t.Revision,
            };

            // What it follows is not written, so the reader follows again; a block is written only where
            // the territory sets it itself.
            if (!t.Follows(TerritoryFollow.Color)) d.Color = Territory.ColorToHex(t.Color);
            if (!t.Follows(TerritoryFollow.People))
            {
                d.OwnerId = t.OwnerId;
                // Written as "" rather than null so the key is not dropped and the block comes
                // back as the territory's own.
                d.OwnerName = t.OwnerName ?? "";
                // An empty list is still written as [], so the reader sees the People block and
                // stops following. That holds even with owner 0 and no members.
                d.Members = new List<MemberDto>();
                foreach (TerritoryMember m in t.Members)
                {
                    d.Members.Add(new MemberDto { Id = m.Id, Name = m.Name ?? "" });
                }
            }
            // What it is when it does not follow: the value it forces, whether or not it is the default.
            if (!t.Follows(TerritoryFollow.PvP)) d.PvP = t.PvP;
            if (!t.Follows(TerritoryFollow.Priority)) d.Priority = t.Priority;
            if (!t.Follows(TerritoryFollow.SanctuaryValues))
            {
                d.HealthRegen = t.HealthRegen;
                d.StaminaRegen = t.StaminaRegen;
                d.EitrRegen = t.EitrRegen;
                d.CarryBonus = t.CarryBonus;
                d.ArmorBonus = t.ArmorBonus;
            }
            // A null message is written as "". A null would be omitted, and the reader would then
            // take the text as followed.
            if (!t.Follows(TerritoryFollow.EnterText)) d.EnterMessage = t.EnterMessage ?? "";
            if (!t.Follows(TerritoryFollow.LeaveText)) d.LeaveMessage = t.LeaveMessage ?? "";
            // A territory at the top, or a sub-territory that follows no rule, writes its rules as the list of the names it
            // is on. A sub-territory that follows some rules writes the map of the rules it sets, and leaves out the ones it
            // adopts from its parent.
            if (!under || t.FollowFlags == TerritoryFlags.None)
            {
                JArray names = new JArray();
                // Enum.GetValues yields every named member, Protection included. A combined name
                // is skipped: Has is true when any one of its bits is on, and reading ORs in all.
                foreach (TerritoryFlags flag in Enum.GetValues(typeof(TerritoryFlags)))
                {
                    if (IsOneRule(flag) && t.Has(flag))
                    {
                        names.Add(flag.ToString());
                    }
                }
                d.Flags = names;
            }
            else
            {
                // A sub-territory that follows some rules writes only the rules it does not
                // follow, as true or false. Writing false matters here: if an off rule were left
                // out, the reader would treat it as followed.
                JObject rules = new JObject();
                // A rule it follows is not written.
                foreach (TerritoryFlags flag in Enum.GetValues(typeof(TerritoryFlags)))
                {
                    if (IsOneRule(flag) && !t.Follows(flag))
                    {
                        rules[flag.ToString()] = t.Has(flag);
                    }
                }
                // A sub-territory that follows every rule writes no "flags" at all. On reading,
                // that absence leaves FollowFlags at the full set from FromDto and Flags at None.
                if (rules.Count > 0)
                {
                    d.Flags = rules;
                }
            }

            // No parts means no "parts" key, and the reader then adds none.
            if (t.ExtraParts != null && t.ExtraParts.Count > 0)
            {
                d.Parts = new List<PartDto>(t.ExtraParts.Count);
                foreach (TerritoryShape s in t.ExtraParts)
                {
                    d.Parts.Add(new PartDto
                    {
                        Shape = s.Kind,
                        X = s.CenterX,
                        Z = s.CenterZ,
                        HalfX = s.HalfX,
                        HalfZ = s.HalfZ,
                        Yaw = s.Yaw,
                    });
                }
            }
            return d;
        }

        // ------- Reading -------

        /// <summary>The file's text, read; a problem, described in words.</summary>
        /// <exception cref="FormatException">The text is no file this tool can use.</exception>
        internal static FileData Read(string json)
        {
            // A byte order mark at the front would otherwise stop the parse. Text that is not
            // JSON, or a value of the wrong type (such as an unknown shape name), throws
            // Json.NET's own exception here, before any check below.
            FileDto root = JsonConvert.DeserializeObject<FileDto>((json ?? "").TrimStart('\uFEFF'), Settings);
            // Empty or all-whitespace text, and the literal null, both deserialize to null.
            if (root == null)
            {
                throw new FormatException("the file is empty");
            }

            // Version is kept as the file gave it, so a caller can test FromNewerBuild. Nothing
            // here refuses a newer file.
            FileData f = new FileData
            {
                Version = root.Version,
                WorldName = root.WorldName ?? "",
                WorldUid = root.WorldUid,
                NextId = root.NextId,
            };

            int number = 0;
            // A territory points at another by the other's id, but a file written by hand can also name
            // it; so its parent is noted as either, and at the end the names are set against the ones
            // the list turned out to hold, so a territory does not have to come after the one it is
            // built into.
            List<KeyValuePair<int, string>> named = new List<KeyValuePair<int, string>>();
            // "territories": null in the file replaces the default list with null, which counts as
            // an empty list.
            foreach (TerritoryDto d in root.Territories ?? new List<TerritoryDto>())
            {
                // number is 1-based for the reader of the message, and the path index is 0-based:
                // the third entry reads "territory #3" and "territories[2]".
                number++;
                if (d == null)
                {
                    throw new FormatException($"territory #{number} in the list is empty (null)");
                }

                string parentName;
                f.Territories.Add(FromDto(d, $"territory #{number} (id {d.Id})", $"territories[{number - 1}]", out parentName));
                if (parentName != null)
                {
                    // The index of the territory just added is stored; n.Key + 1 later gives the
                    // same number used in the first pass.
                    named.Add(new KeyValuePair<int, string>(f.Territories.Count - 1, parentName));
                }
            }

            // Names are resolved only after the whole list is read, so a parent may stand before
            // or after its child. Both sides are compared trimmed and case-insensitively: "
            // Harbour " matches "harbour".
            foreach (KeyValuePair<int, string> n in named)
            {
                Territory child = f.Territories[n.Key];
                List<Territory> matching = new List<Territory>();
                foreach (Territory t in f.Territories)
                {
                    if (string.Equals((t.Name ?? "").Trim(), n.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        matching.Add(t);
                    }
                }

                // The same numbering as the first pass, so both kinds of message point at the same
                // entry.
                string where = $"territory #{n.Key + 1} (id {child.Id})";
                if (matching.Count == 0)
                {
                    throw new FormatException($"{where}: 'parent' \"{n.Value}\" is not the name of any territory in the file");
                }
                // Two territories with the same name make the reference ambiguous, so the reader
                // refuses to guess and lists their ids.
                if (matching.Count > 1)
                {
                    throw new FormatException($"{where}: 'parent' \"{n.Value}\" is the name of {matching.Count} territories (ids {string.Join(", ", matching.ConvertAll(m => m.Id.ToString(CultureInfo.InvariantCulture)).ToArray())}); use the id");
                }
                // From here the parent is held by id, so the next Write puts out the number rather
                // than the name the file gave.
                child.ParentId = matching[0].Id;
            }

            return f;
        }

        private static Territory FromDto(TerritoryDto d, string where, string path, out string parentName)
        {
            int parentId = ParentOf(d.Parent, where, path, out parentName);
            // A parent given by name still makes this a sub-territory, even though parentId stays
            // 0 until Read resolves the name.
            bool under = parentId > 0 || parentName != null;

            Territory t = new Territory
            {
                Id = d.Id,
                Name = d.Name ?? "",
                Kind = d.Shape,
                X = d.X,
                Y = d.Y,
                Z = d.Z,
                HalfX = d.HalfX,
                HalfZ = d.HalfZ,
                Yaw = d.Yaw,
                ParentId = parentId,
                CreatedBy = d.CreatedBy ?? "",
                CreatedTicks = d.CreatedTicks,
                Revision = d.Revision,
            };

            // A sub-territory starts out following what it is built into in everything; each block below,
            // and its flags, replace that where the file gives one.
            if (under)
            {
                // This set must name every rule a sub-territory can follow. The map form of
                // "flags" only removes rules from it, so a rule left out here is never followed by
                // a sub-territory read from a file.
                t.FollowFlags = TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect
                                | TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids
                                | TerritoryFlags.NoSkillLoss
                                | TerritoryFlags.Sanctuary
                                | TerritoryFlags.Announce | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder
                                | TerritoryFlags.RunicBarrier | TerritoryFlags.BarrierKeepsOutVisitors
                                | TerritoryFlags.AutoCloseDoors | TerritoryFlags.MapNameOnly
                                | TerritoryFlags.Guards;
                t.Follow = TerritoryFollow.All;
            }

            // An empty colour string counts as no colour, so a sub-territory keeps following its
            // parent's colour.
            if (!string.IsNullOrEmpty(d.Color))
            {
                Color32 colour;
                if (!Territory.TryParseHex(d.Color, out colour))
                {
                    throw new FormatException($"{where}: 'color' \"{d.Color}\" is not a colour like \"#D6AA48\"");
                }
                t.Color = colour;   // its own colour: it takes no part of its parent's
                t.Follow &= ~TerritoryFollow.Color;
            }
            if (d.PvP.HasValue)
            {
                t.PvP = d.PvP.Value;
                t.Follow &= ~TerritoryFollow.PvP;
            }
            if (d.Priority.HasValue)
            {
                t.Priority = d.Priority.Value;
                t.Follow &= ~TerritoryFollow.Priority;
            }
            // Any one of the three keys is enough to make the whole People block the territory's
            // own. A missing owner id becomes 0.
            if (d.OwnerId.HasValue || d.OwnerName != null || d.Members != null)
            {
                t.OwnerId = d.OwnerId ?? 0L;
                t.OwnerName = d.OwnerName ?? "";
                // An empty (null) entry in the list is skipped.
                foreach (MemberDto m in d.Members ?? new List<MemberDto>())
                {
                    if (m != null)
                    {
                        t.Members.Add(new TerritoryMember(m.Id, m.Name ?? ""));
                    }
                }
                t.Follow &= ~TerritoryFollow.People;
            }
            // Any one of the five numbers makes all five the territory's own. The writer always
            // writes the five together.
            if (d.HealthRegen.HasValue || d.StaminaRegen.HasValue || d.EitrRegen.HasValue || d.CarryBonus.HasValue || d.ArmorBonus.HasValue)
            {
                // A number the file does not give takes its default: 1 for a regeneration, 0 for a bonus.
                t.HealthRegen = d.HealthRegen ?? 1f;
                t.StaminaRegen = d.StaminaRegen ?? 1f;
                t.EitrRegen = d.EitrRegen ?? 1f;
                t.CarryBonus = d.CarryBonus ?? 0f;
                t.ArmorBonus = d.ArmorBonus ?? 0f;
                t.Follow &= ~TerritoryFollow.SanctuaryValues;
            }
            // An empty message from the file still counts as set and ends following. Only a
            // missing key, or a null, leaves it following.
            if (d.EnterMessage != null)
            {
                t.EnterMessage = d.EnterMessage;
                t.Follow &= ~TerritoryFollow.EnterText;
            }
            if (d.LeaveMessage != null)
            {
                t.LeaveMessage = d.LeaveMessage;
                t.Follow &= ~TerritoryFollow.LeaveText;
            }

            ReadFlags(t, d.Flags, under, where, path);

            // More extra shapes than a territory can be sent with are refused here.
            if (d.Parts != null && d.Parts.Count > WireMaxExtraParts)
            {
                throw new FormatException($"{where} has {d.Parts.Count} entries in \"parts\"; a territory can be sent to players with at most {WireMaxExtraParts}");
            }
            int part = 0;
            foreach (PartDto p in d.Parts ?? new List<PartDto>())
            {
                part++;
                string pwhere = $"{where} part #{part} in \"parts\"";
                if (p == null)
                {
                    throw new FormatException($"{pwhere} is empty (null)");
                }
                // A shape with a NaN or infinite number has no sensible ground, so it is refused.
                RequireFinite(p.X, pwhere, "x");
                RequireFinite(p.Z, pwhere, "z");
                RequireFinite(p.HalfX, pwhere, "halfX");
                RequireFinite(p.HalfZ, pwhere, "halfZ");
                RequireFinite(p.Yaw, pwhere, "yaw");
                t.ExtraParts.Add(new TerritoryShape(p.Shape, p.X, p.Z, p.HalfX, p.HalfZ, p.Yaw));
            }

            return t;
        }

        /// <summary>Whether the file says nothing (no member, or null).</summary>
        private static bool Absent(JToken token)
        {
            return token == null || token.Type == JTokenType.Null;
        }

        /// <summary>
        /// Which territory a sub-territory is built into, or 0 for none: a number is an identifier, and
        /// text is a name to be looked up once the list is read.
        /// </summary>
        private static int ParentOf(JToken token, string where, string path, out string name)
        {
            name = null;
            if (Absent(token))
            {
                return 0;
            }
            // Worked examples: 7 or 7.0 gives 7, 0 gives the top, and 7.5, -1 or 3e9 are refused.
            // The range test comes before the cast, so the cast cannot overflow.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                // Identifiers are whole numbers from 1 up: 0 is "at the top", a fraction or a negative is not
                // an identifier at all. A file written by hand, or by something else, can still say 7.0.
                double v = (double)token;
                if (v == 0.0)
                {
                    return 0;
                }
                if (v < 1.0 || v > int.MaxValue || Math.Floor(v) != v)
                {
                    throw new FormatException($"{where}: 'parent' ({path}.parent) is {token}; it must be a territory's id (a whole number of 1 or more) or its name");
                }
                return (int)v;
            }
            if (token.Type == JTokenType.String)
            {
                // A blank or all-space name means "at the top", the same as no parent.
                string n = ((string)token ?? "").Trim();
                if (n.Length == 0)
                {
                    return 0;
                }
                name = n;
                return 0;
            }
            throw new FormatException($"{where}: 'parent' ({path}.parent) must be a territory's id (a number) or its name (text), not {token.Type}");
        }

        /// <summary>
        /// A file's flags: a list of the names that are on (the ones the file does not list are off), or a map of the
        /// names and whether each is on.
        /// </summary>
        private static void ReadFlags(Territory t, JToken token, bool sub, string where, string path)
        {
            if (Absent(token))
            {
                // With no "flags", a sub-territory has no rules of its own and a territory at the
                // top gets Protection. The writer always writes a list for a top territory, so
                // this case arises only from a file written elsewhere.
                t.Flags = sub ? TerritoryFlags.None : TerritoryFlags.Protection;
                return;
            }
            if (token.Type == JTokenType.Array)
            {
                t.Flags = TerritoryFlags.None;
                foreach (JToken item in (JArray)token)
                {
                    if (item.Type == JTokenType.Null || item.Type == JTokenType.Undefined)
                    {
                        continue;
                    }
                    if (item.Type == JTokenType.Object || item.Type == JTokenType.Array)
                    {
                        throw new FormatException($"{where}: 'flags' ({path}.flags) lists rule names; {item.Type} found");
                    }
                    // A number or boolean in the list becomes text here. Enum.TryParse also
                    // accepts numeric text, so "3" sets the bits of the value 3.
                    string name = Convert.ToString(((JValue)item).Value, CultureInfo.InvariantCulture);
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    if (Enum.TryParse(name.Trim(), true, out TerritoryFlags flag))
                    {
                        t.Flags |= flag;
                    }
                    // An unknown name is skipped.
                }
                // The list sets every rule, so none follows a parent.
                t.FollowFlags = TerritoryFlags.None;
                return;
            }
            if (token.Type == JTokenType.Object)
            {
                t.Flags = TerritoryFlags.None;
                TerritoryFlags named = TerritoryFlags.None;
                foreach (KeyValuePair<string, JToken> item in (JObject)token)
                {
                    // A rule's on or off is set by true or false and nothing else.
                    if (item.Value == null || item.Value.Type != JTokenType.Boolean)
                    {
                        throw new FormatException($"{where}: flag \"{item.Key}\" ({path}.flags) must be true or false");
                    }
                    string key = item.Key ?? "";
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    if (!Enum.TryParse(key.Trim(), true, out TerritoryFlags flag))
                    {
                        continue;   // skipped, as in the array form above
                    }
                    // A rule the map names, the on or the off, follows no parent: the file set it.
                    named |= flag;
                    if ((bool)item.Value)
                    {
                        t.Flags |= flag;
                    }
                }
                // A sub-territory follows its parent in the rules the map does not name; a territory at the top follows
                // nothing.
                t.FollowFlags = sub ? t.FollowFlags & ~named : TerritoryFlags.None;
                return;
            }
            throw new FormatException($"{where}: 'flags' ({path}.flags) must be a list of rule names or an object of name: true/false, not {token.Type}");
        }

        /// <summary>A single rule: one bit, not None and not a combination such as Protection.</summary>
        internal static bool IsOneRule(TerritoryFlags flag)
        {
            int bits = (int)flag;
            return bits != 0 && (bits & (bits - 1)) == 0;
        }

        private static void RequireFinite(float value, string where, string key)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new FormatException($"{where}: '{key}' is {value.ToString(CultureInfo.InvariantCulture)}, not a usable number");
            }
        }

        /// <summary>
        /// A sample file written and read back with this build's writer and reader; the empty
        /// string where they agree at every point checked, or the place that did not agree, in words.
        /// </summary>
        internal static string RoundTripProblem()
        {
            // Uses this build's own Write and Read.
            return RoundTripProblem(Write, Read);
        }

        /// <summary>
        /// <see cref="RoundTripProblem()"/> with the writer and the reader chosen.
        /// </summary>
        internal static string RoundTripProblem(Func<FileData, string> write, Func<string, FileData> read)
        {
            // A territory at the top with every rule on and every value set.
            Territory territory = new Territory
            {
                Id = 7,
                Name = "Selbstprobe \"quoted\" \\ Ærø",
                Kind = TerritoryShapeKind.Rectangle,
                X = 1234.5f, Y = 31.25f, Z = -987.3f,
                HalfX = 40f, HalfZ = 12.5f, Yaw = 33.3f,
                Color = new Color32(60, 165, 160, 255),
                OwnerId = 7654321987654321L, OwnerName = "Owner",
                Flags = TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect
                    | TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids
                    | TerritoryFlags.NoSkillLoss
                    | TerritoryFlags.Sanctuary
                    | TerritoryFlags.Announce
                    | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder
                    | TerritoryFlags.RunicBarrier | TerritoryFlags.BarrierKeepsOutVisitors
                    | TerritoryFlags.AutoCloseDoors | TerritoryFlags.MapNameOnly
                    | TerritoryFlags.Guards,
                PvP = PvPRule.ForcedOn,
                Priority = -3,
                HealthRegen = 1.5f, StaminaRegen = 2f, EitrRegen = 0.75f, CarryBonus = 150f, ArmorBonus = 10f,
                EnterMessage = "Welcome to <color=#FFD700>{name}</color>",
                LeaveMessage = "Safe travels",
                CreatedBy = "Self-check", CreatedTicks = 638630000000000000L, Revision = 9,
            };
            territory.Members.Add(new TerritoryMember(1111111111111111111L, "Astrid"));
            territory.Members.Add(new TerritoryMember(-2222222222222L, "Bjorn"));
            // A rotated rectangle and a circle as extra shapes.
            territory.ExtraParts.Add(new TerritoryShape(TerritoryShapeKind.Rectangle, -1234.567f, 8765.432f, 7.3333335f, 31.1f, 271.7f));
            territory.ExtraParts.Add(new TerritoryShape(TerritoryShapeKind.Circle, 0.1f, -0.3f, 25.123f, 25.123f, 0f));

            // A sub-territory built into the territory above, following some things and setting others
            // itself.
            Territory built = new Territory
            {
                Id = 8,
                Name = "Unter",
                Kind = TerritoryShapeKind.Circle,
                X = 1240f, Y = 30f, Z = -980f,
                HalfX = 6.5f, HalfZ = 6.5f,
                ParentId = 7,
                FollowFlags = TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect | TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoSkillLoss | TerritoryFlags.Sanctuary | TerritoryFlags.Announce | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder | TerritoryFlags.RunicBarrier | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors | TerritoryFlags.MapNameOnly | TerritoryFlags.Guards,
                Follow = TerritoryFollow.People | TerritoryFollow.EnterText | TerritoryFollow.Color,
                Flags = TerritoryFlags.BuildProtect,
                PvP = PvPRule.ForcedOff, Priority = 4,
                HealthRegen = 2.5f, StaminaRegen = 0.5f, EitrRegen = 1.25f, CarryBonus = 75f, ArmorBonus = 3f,
                LeaveMessage = "Back to the wild",
                CreatedBy = "Self-check", CreatedTicks = 638630000000000001L, Revision = 2,
            };

            // A negative long, so the sign of the world id has to survive the text.
            FileData sent = new FileData { WorldName = "self-check", WorldUid = unchecked((long)0xC000000000000000UL), NextId = 9 };
            sent.Territories.Add(territory);
            sent.Territories.Add(built);
            // The sample goes out and comes back through the chosen writer and reader. The checks
            // below return the first field that differs, and "" means all agreed.
            FileData back = read(write(sent));

            // A wrong count leaves t null, but the header is checked first, so a header fault is
            // reported before a list fault.
            Territory t = back.Territories.Count == 2 ? back.Territories[0] : null;
            if (back.WorldUid != sent.WorldUid || back.NextId != 9 || back.WorldName != "self-check")
            {
                return "file header";
            }
            if (t == null)
            {
                return "territory list";
            }
            // Every value has to come back as it was written.
            if (t.Id != 7 || t.Name != territory.Name || t.Kind != territory.Kind)
            {
                return "id/name/shape";
            }
            if (t.X != territory.X || t.Y != territory.Y || t.Z != territory.Z || t.HalfX != territory.HalfX || t.HalfZ != territory.HalfZ || t.Yaw != territory.Yaw)
            {
                return "geometry";
            }
            if (t.ExtraParts == null || t.ExtraParts.Count != 2)
            {
                return "parts";
            }
            for (int i = 0; i < territory.ExtraParts.Count; i++)
            {
                if (!t.ExtraParts[i].SameAs(territory.ExtraParts[i]))
                {
                    return "parts";
                }
            }
            // Only r, g and b are compared.
            if (t.Color.r != territory.Color.r || t.Color.g != territory.Color.g || t.Color.b != territory.Color.b)
            {
                return "colour";
            }
            if (t.OwnerId != territory.OwnerId || t.OwnerName != territory.OwnerName)
            {
                return "owner";
            }
            if (t.Members.Count != 2 || t.Members[0].Id != 1111111111111111111L || t.Members[1].Id != -2222222222222L || t.Members[1].Name != "Bjorn")
            {
                return "members";
            }
            if (t.Flags != territory.Flags || t.PvP != territory.PvP || t.Priority != territory.Priority)
            {
                return "rules";
            }
            if (t.HealthRegen != 1.5f || t.StaminaRegen != 2f || t.EitrRegen != 0.75f || t.CarryBonus != 150f || t.ArmorBonus != 10f)
            {
                return "sanctuary values";
            }
            if (t.EnterMessage != territory.EnterMessage || t.LeaveMessage != territory.LeaveMessage)
            {
                return "messages";
            }
            if (t.CreatedTicks != territory.CreatedTicks || t.Revision != 9 || t.CreatedBy != territory.CreatedBy)
            {
                return "history";
            }
            // A territory at the top has to come back following nothing.
            if (t.ParentId != 0 || t.FollowFlags != TerritoryFlags.None || t.Follow != TerritoryFollow.None)
            {
                return "a top-level territory's parent";
            }

            Territory u = back.Territories[1];
            if (u.Id != 8 || u.Name != "Unter" || u.ParentId != 7)
            {
                return "sub-territory: id/name/parent";
            }
            // The sample follows every rule except BuildProtect and NoRaids, so its map carries at
            // least BuildProtect as true and NoRaids as false.
            if (u.FollowFlags != built.FollowFlags || u.Follow != built.Follow)
            {
                return "sub-territory: what it follows";
            }
            if (u.Flags != TerritoryFlags.BuildProtect || u.PvP != PvPRule.ForcedOff || u.Priority != 4)
            {
                return "sub-territory: its own rules";
            }
            if (u.HealthRegen != 2.5f || u.StaminaRegen != 0.5f || u.EitrRegen != 1.25f || u.CarryBonus != 75f || u.ArmorBonus != 3f)
            {
                return "sub-territory: its own Sanctuary numbers";
            }
            // EnterText is followed, so no enterMessage is written. The reader leaves the
            // Territory's initial value, which this check expects to be empty.
            if (u.LeaveMessage != "Back to the wild" || u.EnterMessage != "")
            {
                return "sub-territory: its own text";
            }
            // People and Color are followed, so none of them is written, and owner, members and
            // colour stay at the Territory's defaults.
            if (u.OwnerId != 0L || u.Members.Count != 0 || u.Color.r != Territory.DefaultColor.r)
            {
                return "sub-territory: what it follows stays at the defaults";
            }
            if (u.X != built.X || u.Z != built.Z || u.HalfX != built.HalfX || u.Revision != 2)
            {
                return "sub-territory: ground and history";
            }
            return "";
        }
    }
}
