using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// A territory's rules, one bit each in the low 16 bits: Sanitize and the follow masks keep
    /// those alone. The names are the world file's words for them.
    /// </summary>
    [Flags]
    public enum TerritoryFlags : int
    {
        None = 0,
        BuildProtect = 1 << 0,
        AccessProtect = 1 << 1,
        HarvestProtect = 1 << 2,
        StructureProtect = 1 << 3,
        NoMonsterSpawns = 1 << 4,
        NoRaids = 1 << 5,
        NoSkillLoss = 1 << 6,
        Sanctuary = 1 << 7,
        Announce = 1 << 8,
        ShowOnMap = 1 << 9,
        ShowBorder = 1 << 10,
        RunicBarrier = 1 << 11,
        BarrierKeepsOutVisitors = 1 << 12,
        AutoCloseDoors = 1 << 13,
        MapNameOnly = 1 << 14,
        Guards = 1 << 15,

        /// <summary>The panel's "Protection" section, and a top territory's rules when its file names none.</summary>
        Protection = BuildProtect | AccessProtect | HarvestProtect
    }

    /// <summary>The groups of settings a sub-territory can take from its parent.</summary>
    [Flags]
    public enum TerritoryFollow : int
    {
        None = 0,
        PvP = 1 << 0,
        Priority = 1 << 1,
        People = 1 << 2,
        SanctuaryValues = 1 << 3,
        EnterText = 1 << 4,
        LeaveText = 1 << 5,
        Color = 1 << 6,
        All = PvP | Priority | People | SanctuaryValues | EnterText | LeaveText | Color
    }

    /// <summary>Unchanged leaves PvP to each player's own choice.</summary>
    public enum PvPRule : int
    {
        Unchanged = 0,
        ForcedOff = 1,
        ForcedOn = 2
    }

    /// <summary>
    /// One claimed zone - a circle or a rectangle on the ground - with its members and its rules.
    /// </summary>
    public sealed class Territory
    {
        /// <summary>
        /// Write always stamps this version and Read branches on it. Fields added later go at the
        /// end of the record, behind a new version check.
        /// </summary>
        public const int RecordVersion = 3;

        /// <summary>
        /// Sanitize enforces these limits. Read accepts up to 4096 members, so a record just read
        /// can exceed MaxMembers until it is sanitized.
        /// </summary>
        public const int MaxNameLength = 48;
        public const int MaxMessageLength = 160;
        public const int MaxMembers = 128;

        /// <summary>Every flag a territory may carry.</summary>
        public const TerritoryFlags KnownFlags =
              TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect
            | TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids
            | TerritoryFlags.NoSkillLoss | TerritoryFlags.Sanctuary | TerritoryFlags.Announce
            | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder | TerritoryFlags.RunicBarrier
            | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors
            | TerritoryFlags.MapNameOnly | TerritoryFlags.Guards;

        /// <summary>
        /// What a new land claim starts with - protects what is built, announces entering and
        /// leaving, shows on the map.
        /// </summary>
        public const TerritoryFlags DefaultFlags =
              TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.StructureProtect
            | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.Announce
            | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder;

        /// <summary>The land-claim defaults plus the runic barrier.</summary>
        public const TerritoryFlags DraftFlags =
              TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.StructureProtect
            | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.Announce
            | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder | TerritoryFlags.RunicBarrier;

        /// <summary>
        /// Split hands back a territory with Id 0, and Combine does not treat two Id-0 territories
        /// as the same one.
        /// </summary>
        public int Id;
        public string Name = "";

        // ---- where it is ----

        /// <summary>Circle: radius HalfX. Rectangle: half extents HalfX and HalfZ.</summary>
        public TerritoryShapeKind Kind = TerritoryShapeKind.Circle;

        /// <summary>
        /// Y is only the height of Center. Shape, the parts and Ground use X and Z alone, and
        /// SetPart never changes Y.
        /// </summary>
        public float X, Y, Z;
        public float HalfX = 20f;
        public float HalfZ = 20f;
        /// <summary>Rotation in degrees; a circle keeps 0.</summary>
        public float Yaw;

        public Color32 Color = DefaultColor;

        // ---- who owns it and who may use it ----

        public long OwnerId;
        public string OwnerName = "";
        public List<TerritoryMember> Members = new List<TerritoryMember>();

        // ---- what it does ----

        public TerritoryFlags Flags = DefaultFlags;
        public PvPRule PvP;

        /// <summary>Priorities are absolute - higher wins - and overlaps are allowed.</summary>
        public int Priority = 0;

        public long CreatedTicks;
        public int Revision;

        /// <summary>
        /// 0 none, N the territory with this Id this one sits inside.
        /// </summary>
        public int ParentId;
        /// <summary>
        /// The AutoParent value -1 does not count as having a parent, and Follows is false for it
        /// whatever FollowFlags hold.
        /// </summary>
        public bool IsSub { get { return ParentId > 0; } }

        /// <summary>Which flags are taken from the parent.</summary>
        public TerritoryFlags FollowFlags;

        /// <summary>Which groups of settings are taken from the parent.</summary>
        public TerritoryFollow Follow = TerritoryFollow.None;

        /// <summary>ParentId value that asks for the parent to be detected when the territory is created.</summary>
        public const int AutoParent = -1;

        /// <summary>Whether this sub-territory takes the given flag or group from its parent.</summary>
        public bool Follows(TerritoryFlags flag) { return ParentId > 0 && (FollowFlags & flag) != 0; }
        public bool Follows(TerritoryFollow group) { return ParentId > 0 && (Follow & group) != 0; }

        /// <summary>The displayed part as one value, built from Kind, X, Z, HalfX, HalfZ and Yaw.</summary>
        public TerritoryShape Shape { get { return new TerritoryShape(Kind, X, Z, HalfX, HalfZ, Yaw); } }
        public TerritoryGround Ground { get { return new TerritoryGround(Shape, ExtraParts); } }
        /// <summary>
        /// The displayed shape counts as part 0, so this is at least 1 even when ExtraParts is
        /// null.
        /// </summary>
        public int PartCount { get { return 1 + (ExtraParts != null ? ExtraParts.Count : 0); } }

        /// <summary>
        /// Index 0 is the displayed shape and index i above 0 is ExtraParts[i - 1]. Example: with
        /// two extra parts, valid indices are 0 to 2.
        /// </summary>
        public TerritoryShape GetPart(int index)
        {
            return index == 0 ? Shape : ExtraParts[index - 1];
        }

        public void SetPart(int index, TerritoryShape part)
        {
            // Writes the displayed fields but leaves Y alone.
            if (index == 0) { Kind = part.Kind; X = part.CenterX; Z = part.CenterZ; HalfX = part.HalfX; HalfZ = part.HalfZ; Yaw = part.Yaw; }
            else ExtraParts[index - 1] = part;
        }

        public void RemovePartAt(int index)
        {
            // Removing part 0 promotes the first extra part into the displayed fields before
            // dropping it from ExtraParts. This needs at least one extra part; parts [A, B, C]
            // become [B, C].
            if (index == 0) { SetPart(0, ExtraParts[0]); ExtraParts.RemoveAt(0); }
            else ExtraParts.RemoveAt(index - 1);
        }
        /// <summary>Extra shapes the territory occupies besides the displayed one (which stays in
        /// X/Z/HalfX/HalfZ/Yaw). Their union with the displayed shape is the territory.
        /// Serialized after the earlier record fields.</summary>
        public List<TerritoryShape> ExtraParts = new List<TerritoryShape>();
        public Vector3 Center { get { return new Vector3(X, Y, Z); } }

        // ---- sanctuary numbers (only meaningful when Flags has Sanctuary) ----

        /// <summary>Regeneration multipliers: 1 leaves a stat alone.</summary>
        public float HealthRegen = 1f;
        public float StaminaRegen = 1f;
        public float EitrRegen = 1f;
        public float CarryBonus;
        public float ArmorBonus;

        /// <summary>Shown when a player walks in/out (needs Announce).</summary>
        public string EnterMessage = "";
        public string LeaveMessage = "";

        public string CreatedBy = "";

        public bool Has(TerritoryFlags flag) { return (Flags & flag) != 0; }
        public void Set(TerritoryFlags flag, bool on) { if (on) Flags |= flag; else Flags &= ~flag; }

        /// <summary>The owner, or anyone on the guest list.</summary>
        public bool IsMember(long playerId)
        {
            // Id 0 is never a member, even of a territory whose OwnerId is 0.
            if (playerId == 0) return false;
            if (playerId == OwnerId) return true;
            for (int i = 0; i < Members.Count; i++) if (Members[i].Id == playerId) return true;
            return false;
        }

        /// <summary>
        /// An empty name shows as "Territory 7" for Id 7.
        /// </summary>
        public string DisplayName { get { return string.IsNullOrEmpty(Name) ? "Territory " + Id : Name; } }

        /// <summary>A copy that shares no mutable state with the original.</summary>
        public Territory Clone()
        {
            Territory t = (Territory)MemberwiseClone();
            // Members and ExtraParts get new lists, and MemberwiseClone copies every other field.
            t.Members = new List<TerritoryMember>(Members.Count);
            foreach (TerritoryMember m in Members) t.Members.Add(new TerritoryMember(m.Id, m.Name));
            t.ExtraParts = ExtraParts != null ? new List<TerritoryShape>(ExtraParts) : new List<TerritoryShape>();
            return t;
        }

        /// <summary>Takes over every setting of <paramref name="other"/> except where it is and its record data (Id, shape and position, CreatedBy, CreatedTicks, Revision stay).</summary>
        public void CopySettingsFrom(Territory other)
        {
            Name = other.Name; Color = other.Color;
            OwnerId = other.OwnerId; OwnerName = other.OwnerName;
            // The member list is rebuilt rather than shared, so later edits to either territory's
            // members stay apart.
            Members = new List<TerritoryMember>(other.Members.Count);
            foreach (TerritoryMember m in other.Members) Members.Add(new TerritoryMember(m.Id, m.Name));
            Flags = other.Flags; PvP = other.PvP; Priority = other.Priority;
            HealthRegen = other.HealthRegen; StaminaRegen = other.StaminaRegen; EitrRegen = other.EitrRegen;
            CarryBonus = other.CarryBonus; ArmorBonus = other.ArmorBonus;
            EnterMessage = other.EnterMessage; LeaveMessage = other.LeaveMessage;
            ParentId = other.ParentId; FollowFlags = other.FollowFlags; Follow = other.Follow;
        }

        /// <summary>Takes where the territory is and what shape and direction it has.</summary>
        public void CopyGeometryFrom(Territory other)
        {
            Kind = other.Kind; X = other.X; Y = other.Y; Z = other.Z;
            HalfX = other.HalfX; HalfZ = other.HalfZ; Yaw = other.Yaw;
            ExtraParts = other.ExtraParts != null ? new List<TerritoryShape>(other.ExtraParts) : new List<TerritoryShape>();
        }

        /// <summary>Keeps a territory loadable whatever it arrived with: unknown flag bits go, numbers are clamped into range, free text is stripped of control characters. False when a position or size is not a number.</summary>
        public bool Sanitize(float maxHalfExtent)
        {
            // A non-finite value fails before anything is changed, and the steps after this rely
            // on finite input.
            if (!Finite(X) || !Finite(Y) || !Finite(Z) || !Finite(HalfX) || !Finite(HalfZ) || !Finite(Yaw)) return false;
            if (!Enum.IsDefined(typeof(TerritoryShapeKind), Kind)) Kind = TerritoryShapeKind.Circle;
            // A limit below 1 is raised to 1 so Clamp's minimum never exceeds its maximum.
            float ext = Mathf.Max(1f, maxHalfExtent);
            // Example with a limit of 50: HalfX 0.2 becomes 1 and HalfX 80 becomes 50.
            HalfX = Mathf.Clamp(HalfX, 1f, ext);
            HalfZ = Kind == TerritoryShapeKind.Rectangle ? Mathf.Clamp(HalfZ, 1f, ext) : HalfX;
            // Wraps into 0 to 360, so -90 becomes 270 and 370 becomes 10.
            Yaw = Kind == TerritoryShapeKind.Circle ? 0f : Mathf.Repeat(Yaw, 360f);

            // Extra shapes: every one gets the same finite/clamp treatment, and a malformed one
            // (NaN or infinity) drops the whole territory.
            List<TerritoryShape> clean = new List<TerritoryShape>(ExtraParts != null ? ExtraParts.Count : 0);
            foreach (TerritoryShape part in (ExtraParts ?? new List<TerritoryShape>()))
            {
                TerritoryShape c;
                // Returning false here leaves the displayed shape already clamped and ExtraParts
                // as it was.
                if (!SanitizePart(part, ext, out c)) return false;
                clean.Add(c);
            }
            ExtraParts = clean;

            Name = CleanName(Name, MaxNameLength);
            OwnerName = CleanName(OwnerName, 32);
            // A territory with no owner carries no owner name.
            if (OwnerId == 0) OwnerName = "";

            HashSet<long> seen = new HashSet<long>();
            List<TerritoryMember> m = new List<TerritoryMember>();
            foreach (TerritoryMember member in (Members ?? new List<TerritoryMember>()))
            {
                // Skips nulls, Id 0, the owner and repeats, and the first entry for an Id wins.
                if (member == null || member.Id == 0 || member.Id == OwnerId || !seen.Add(member.Id)) continue;
                m.Add(new TerritoryMember(member.Id, CleanName(member.Name, 32)));
                // Entries past MaxMembers are dropped without notice.
                if (m.Count >= MaxMembers) break;
            }
            Members = m;

            // This also clears AutoParent, so auto-detection has to be resolved before Sanitize
            // runs.
            if (ParentId < 0) ParentId = 0;
            // FollowFlags keeps only known flags, just as a stored Flags with unknown bits is
            // cleared below.
            FollowFlags &= TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect |
                TerritoryFlags.HarvestProtect | TerritoryFlags.StructureProtect |
                TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids |
                TerritoryFlags.NoSkillLoss | TerritoryFlags.Sanctuary |
                TerritoryFlags.Announce | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder |
                TerritoryFlags.RunicBarrier | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors |
                TerritoryFlags.MapNameOnly | TerritoryFlags.Guards;
            Follow &= TerritoryFollow.All;
            // This must come before the Flags step, so a territory without a parent always gets
            // its flags cleaned.
            if (ParentId == 0) { FollowFlags = TerritoryFlags.None; Follow = TerritoryFollow.None; }
            // While some flags follow the parent, Flags keeps its low 16 bits as they are and
            // skips the dependency cleanup of CleanFlags.
            Flags = FollowFlags == TerritoryFlags.None ? CleanFlags(Flags) : (Flags & KnownFlags);
            if (!Enum.IsDefined(typeof(PvPRule), PvP)) PvP = PvPRule.Unchanged;
            Priority = Mathf.Clamp(Priority, -1000, 1000);
            // A non-finite multiplier becomes 1, which leaves the stat alone, and 0 becomes 0.1.
            HealthRegen = ClampFinite(HealthRegen, 0.1f, 10f, 1f);
            StaminaRegen = ClampFinite(StaminaRegen, 0.1f, 10f, 1f);
            EitrRegen = ClampFinite(EitrRegen, 0.1f, 10f, 1f);
            CarryBonus = ClampFinite(CarryBonus, 0f, 2000f, 0f);
            ArmorBonus = ClampFinite(ArmorBonus, 0f, 500f, 0f);
            EnterMessage = CleanMessage(EnterMessage);
            LeaveMessage = CleanMessage(LeaveMessage);
            CreatedBy = CleanName(CreatedBy, 64);
            Color.a = 255; // the colour is always opaque
            return true;
        }

        /// <summary>Removes dependency flags that do not mean anything without their prerequisite.</summary>
        internal static TerritoryFlags CleanFlags(TerritoryFlags flags)
        {
            const TerritoryFlags known =
                  TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect
                | TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids
                | TerritoryFlags.NoSkillLoss | TerritoryFlags.Sanctuary | TerritoryFlags.Announce
                | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder | TerritoryFlags.RunicBarrier
                | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors
                | TerritoryFlags.MapNameOnly | TerritoryFlags.Guards;
            // This is the same set as KnownFlags and as the FollowFlags mask in Sanitize.
            flags &= known;
            // Order matters: dropping RunicBarrier first lets the next line also drop
            // BarrierKeepsOutVisitors, so losing NoMonsterSpawns removes both in one pass.
            if ((flags & TerritoryFlags.NoMonsterSpawns) == 0) flags &= ~TerritoryFlags.RunicBarrier;
            if ((flags & TerritoryFlags.RunicBarrier) == 0) flags &= ~TerritoryFlags.BarrierKeepsOutVisitors;
            if ((flags & TerritoryFlags.ShowOnMap) == 0) flags &= ~TerritoryFlags.MapNameOnly;
            return flags;
        }

        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

        /// <summary>Clamps one shape to the same limits as the displayed one: known kind, finite values, positive extents (a circle's Z extent is forced equal to X).</summary>
        internal static bool SanitizePart(TerritoryShape part, float maxHalfExtent, out TerritoryShape clean)
        {
            // On failure the caller receives the input unchanged.
            clean = part;
            if (!Finite(part.CenterX) || !Finite(part.CenterZ) || !Finite(part.HalfX) || !Finite(part.HalfZ) || !Finite(part.Yaw)) return false;
            float ext = Mathf.Max(1f, maxHalfExtent);
            TerritoryShapeKind kind = Enum.IsDefined(typeof(TerritoryShapeKind), part.Kind) ? part.Kind : TerritoryShapeKind.Circle;
            float x = Mathf.Clamp(part.HalfX, 1f, ext);
            float z = kind == TerritoryShapeKind.Rectangle ? Mathf.Clamp(part.HalfZ, 1f, ext) : x;
            // The direction is kept for both kinds.
            clean = new TerritoryShape(kind, part.CenterX, part.CenterZ, x, z, part.Yaw);
            return true;
        }

        static float ClampFinite(float v, float min, float max, float fallback)
        {
            return Finite(v) ? Mathf.Clamp(v, min, max) : fallback;
        }

        /// <summary>Keeps only characters that are safe to draw, up to <paramref name="max"/> of them.</summary>
        internal static string CleanName(string s, int max, bool trim = true)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // max counts the characters kept after filtering, and trimming happens after the cut,
            // so the result can be shorter than max. Example: "  <Bob>" gives "Bob".
            StringBuilder sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                // '<' '>' open rich-text tags and '$' is dropped too, so a name renders as typed.
                if (c == '<' || c == '>' || c == '$') continue;
                if (char.IsControl(c)) continue;
                sb.Append(c);
                if (sb.Length >= max) break;
            }
            return trim ? sb.ToString().Trim() : sb.ToString();
        }

        /// <summary>
        /// Unlike names, messages keep '&lt;', '&gt;' and '$'.
        /// </summary>
        static string CleanMessage(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(Math.Min(s.Length, MaxMessageLength));
            foreach (char c in s)
            {
                if (char.IsControl(c)) continue;
                sb.Append(c);
                if (sb.Length >= MaxMessageLength) break;
            }
            return sb.ToString().Trim();
        }

        /// <summary>Appends this territory to a ZNet package as an embedded package, so a later record version can grow it.</summary>
        public void Write(ZPackage pkg)
        {
            // Writing into a package of its own and embedding it lets a reader stop at the
            // record's end even when it knows fewer fields than were written.
            ZPackage pk = new ZPackage();
            pk.Write(RecordVersion);
            // The field order here must match Read exactly.
            pk.Write(Id); pk.Write(Name ?? "");
            pk.Write((int)Kind); pk.Write(X); pk.Write(Y); pk.Write(Z); pk.Write(HalfX); pk.Write(HalfZ); pk.Write(Yaw);
            pk.Write(PackColor(Color));
            pk.Write(OwnerId); pk.Write(OwnerName ?? "");
            // Members must not be null here. The count is written as it stands, and Read rejects
            // more than 4096.
            pk.Write(Members.Count);
            foreach (TerritoryMember m in Members) { pk.Write(m.Id); pk.Write(m.Name ?? ""); }
            pk.Write((int)Flags); pk.Write((int)PvP); pk.Write(Priority);
            pk.Write(HealthRegen); pk.Write(StaminaRegen); pk.Write(EitrRegen); pk.Write(CarryBonus); pk.Write(ArmorBonus);
            pk.Write(EnterMessage ?? ""); pk.Write(LeaveMessage ?? "");
            pk.Write(CreatedBy ?? ""); pk.Write(CreatedTicks); pk.Write(Revision);
            // Extra parts (record version 2).
            int extras = ExtraParts != null ? ExtraParts.Count : 0;
            pk.Write(extras);
            for (int i = 0; i < extras; i++)
            {
                TerritoryShape r = ExtraParts[i];
                pk.Write((int)r.Kind); pk.Write(r.CenterX); pk.Write(r.CenterZ);
                pk.Write(r.HalfX); pk.Write(r.HalfZ); pk.Write(r.Yaw);
            }
            // Nesting (record version 3).
            pk.Write(ParentId); pk.Write((int)FollowFlags); pk.Write((int)Follow);
            pkg.Write(pk);
        }

        public static Territory Read(ZPackage pkg)
        {
            ZPackage pk = pkg.ReadPackage();
            int ver = pk.ReadInt();
            // A version above RecordVersion is read for the fields known here, and the rest of the
            // embedded package is left unread.
            if (ver < 1) return null; // not a record this reader understands
            // Nothing is clamped while reading: Kind, Flags, PvP and the numbers arrive as stored,
            // and Sanitize is what puts them in range.
            Territory t = new Territory
            {
                Id = pk.ReadInt(), Name = pk.ReadString(),
                Kind = (TerritoryShapeKind)pk.ReadInt(),
                X = pk.ReadSingle(), Y = pk.ReadSingle(), Z = pk.ReadSingle(),
                HalfX = pk.ReadSingle(), HalfZ = pk.ReadSingle(), Yaw = pk.ReadSingle(),
                Color = UnpackColor(pk.ReadInt()),
                OwnerId = pk.ReadLong(), OwnerName = pk.ReadString()
            };
            int mc = pk.ReadInt();
            // Counts are checked before allocating, so a corrupt count cannot request a huge list.
            if (mc < 0 || mc > 4096) throw new FormatException("territory " + t.Id + " claims " + mc + " members");
            t.Members = new List<TerritoryMember>(mc);
            for (int i = 0; i < mc; i++) t.Members.Add(new TerritoryMember(pk.ReadLong(), pk.ReadString()));
            t.Flags = (TerritoryFlags)pk.ReadInt();
            t.PvP = (PvPRule)pk.ReadInt();
            t.Priority = pk.ReadInt();
            t.HealthRegen = pk.ReadSingle(); t.StaminaRegen = pk.ReadSingle(); t.EitrRegen = pk.ReadSingle();
            t.CarryBonus = pk.ReadSingle(); t.ArmorBonus = pk.ReadSingle();
            t.EnterMessage = pk.ReadString(); t.LeaveMessage = pk.ReadString();
            t.CreatedBy = pk.ReadString(); t.CreatedTicks = pk.ReadLong(); t.Revision = pk.ReadInt();
            // A version 1 record keeps the empty ExtraParts list from the field initialiser.
            if (ver >= 2)
            {
                int xc = pk.ReadInt();
                if (xc < 0 || xc > TerritoryJson.WireMaxExtraParts) throw new FormatException("territory " + t.Id + " claims " + xc + " parts");
                for (int i = 0; i < xc; i++)
                    t.ExtraParts.Add(new TerritoryShape((TerritoryShapeKind)pk.ReadInt(),
                        pk.ReadSingle(), pk.ReadSingle(), pk.ReadSingle(), pk.ReadSingle(), pk.ReadSingle()));
            }
            // Records older than version 3 come back with no parent and nothing followed.
            if (ver >= 3)
            {
                t.ParentId = pk.ReadInt(); t.FollowFlags = (TerritoryFlags)pk.ReadInt();
                t.Follow = (TerritoryFollow)pk.ReadInt();
            }
            return t;
        }

        /// <summary>
        /// Red goes in the top byte and alpha in the low byte. Example: DefaultColor (214, 170, 72,
        /// 255) packs to 0xD6AA48FF, which is a negative int.
        /// </summary>
        internal static int PackColor(Color32 c) { return (c.r << 24) | (c.g << 16) | (c.b << 8) | c.a; }
        /// <summary>
        /// The low byte is ignored and alpha is always 255. The masks undo the sign extension from
        /// shifting a negative int.
        /// </summary>
        internal static Color32 UnpackColor(int v) { return new Color32((byte)((v >> 24) & 0xff), (byte)((v >> 16) & 0xff), (byte)((v >> 8) & 0xff), 255); }

        /// <summary>
        /// Alpha is left out, so DefaultColor gives "#D6AA48".
        /// </summary>
        internal static string ColorToHex(Color32 c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b); }

        /// <summary>Parses "#RRGGBB" (the leading '#' is optional). False yields the default colour.</summary>
        internal static bool TryParseHex(string hex, out Color32 c)
        {
            c = DefaultColor;
            if (string.IsNullOrEmpty(hex)) return false;
            Color parsed;
            // Any form ColorUtility accepts after the '#' passes, including one with an alpha
            // part, which is then overridden.
            if (!ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out parsed)) return false;
            c = parsed; c.a = 255;
            return true;
        }

        /// <summary>Short list of what this territory does.</summary>
        public IEnumerable<string> FeatureLines(float autoCloseSeconds)
        {
            if (Has(TerritoryFlags.BuildProtect)) yield return "Building: members only";
            if (Has(TerritoryFlags.AccessProtect)) yield return "Doors, chests & stations: members only";
            if (Has(TerritoryFlags.HarvestProtect)) yield return "Harvesting: members only";
            if (Has(TerritoryFlags.StructureProtect)) yield return "Buildings cannot be damaged";
            if (Has(TerritoryFlags.NoMonsterSpawns)) yield return "No monster spawns";
            // BarrierKeepsOutVisitors is only reported together with RunicBarrier.
            if (Has(TerritoryFlags.RunicBarrier)) yield return Has(TerritoryFlags.BarrierKeepsOutVisitors) ? "Runic barrier: monsters and non-members cannot walk in" : "Runic barrier: monsters cannot walk in";
            if (Has(TerritoryFlags.NoRaids)) yield return "No raids";
            if (Has(TerritoryFlags.AutoCloseDoors)) yield return "Doors close by themselves after " + autoCloseSeconds.ToString("0.#") + " s";
            if (Has(TerritoryFlags.NoSkillLoss)) yield return "No skill loss on death";
            if (PvP == PvPRule.ForcedOff) yield return "PvP: forced off (safe zone)";
            if (PvP == PvPRule.ForcedOn) yield return "PvP: forced on (war zone)";
            if (Has(TerritoryFlags.Sanctuary))
            {
                foreach (string s in SanctuaryLines()) yield return s;
            }
        }

        public IEnumerable<string> SanctuaryLines()
        {
            // Multipliers at 1 and bonuses at or below 0 are left out, so a sanctuary with default
            // numbers lists nothing here.
            if (!Mathf.Approximately(HealthRegen, 1f)) yield return "Health regen x" + HealthRegen.ToString("0.##");
            if (!Mathf.Approximately(StaminaRegen, 1f)) yield return "Stamina regen x" + StaminaRegen.ToString("0.##");
            if (!Mathf.Approximately(EitrRegen, 1f)) yield return "Eitr regen x" + EitrRegen.ToString("0.##");
            if (CarryBonus > 0f) yield return "Carry weight +" + CarryBonus.ToString("0");
            if (ArmorBonus > 0f) yield return "Armor +" + ArmorBonus.ToString("0");
        }

        public string FillPlaceholders(string text)
        {
            // The replacements run in order, so an "{owner}" inside the display name is also
            // replaced.
            return (text ?? "").Replace("{name}", DisplayName).Replace("{owner}", string.IsNullOrEmpty(OwnerName) ? "nobody" : OwnerName);
        }

        internal static readonly Color32 DefaultColor = new Color32(214, 170, 72, 255);
    }
}
