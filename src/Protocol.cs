using System;
using System.Collections.Generic;

namespace TerroritySmellatory
{
    /// <summary>Request kinds. They go on the wire as int, so each keeps its number.</summary>
    internal enum RequestOp
    {
        Create = 1,
        Update = 2,
        Reshape = 3,
        Delete = 4,
        DeleteTree = 5,
        Reload = 6,
        Refresh = 7,
        Combine = 8,
        AddPart = 9,
        RemovePart = 10,
        SplitPart = 11
    }

    /// <summary>
    /// The wire format, and nothing else - package building over ZPackage.
    /// </summary>
    internal static class Protocol
    {
        /// <summary>
        /// Package format version. Readers refuse a package whose version is below 1.
        /// v2 - a request carries two more ids (the other territory and a slide's part) and the
        /// client's revision of the entry it edits.
        /// </summary>
        internal const int Version = 2;

        /// <summary>Bytes of record data per snapshot package.</summary>
        internal static int PartBytes = 64 * 1024;

        /// <summary>
        /// Both ends register and send by these exact strings, so a peer using different names
        /// never receives the message.
        /// </summary>
        internal const string RpcSnapshot = "TerroritySmellatory_Snapshot";
        internal const string RpcSnapshotPart = "TerroritySmellatory_SnapshotPart";
        internal const string RpcRequest = "TerroritySmellatory_Request";
        internal const string RpcResult = "TerroritySmellatory_Result";

        // --- Guards ---
        /// <summary>
        /// Server -> client: a guard notice for this peer.
        /// </summary>
        internal const string RpcGuardNotice = "TerroritySmellatory_GuardNotice";
        /// <summary>
        /// Client -> server: a player called the Guards at `target`.
        /// </summary>
        internal const string RpcGuardCall = "TerroritySmellatory_GuardCall";

        /// <summary>
        /// Build a snapshot package: the registry, plus what THIS player may do about it
        /// and the logged-in player list.
        /// </summary>
        internal static ZPackage WriteSnapshot(long worldUid, int revision, bool youAreAdmin,
                                               bool adminsBypass, IReadOnlyList<Territory> territories,
                                               IReadOnlyList<TerritoryMember> onlinePlayers)
        {
            // ZPackage has no field tags, so ReadSnapshot must read these fields in exactly this
            // order.
            ZPackage pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(worldUid);
            pkg.Write(revision);

            SnapshotFlags flags = SnapshotFlags.None;
            if (youAreAdmin) flags |= SnapshotFlags.YouAreAdmin;
            if (adminsBypass) flags |= SnapshotFlags.AdminsBypass;
            // Both flags are packed into one int: YouAreAdmin is bit 1 and AdminsBypass is bit 2.
            pkg.Write((int)flags);

            pkg.Write(territories.Count);
            foreach (Territory record in territories)
            {
                record.Write(pkg);
            }

            // A null player list is written as a count of 0.
            int onlineCount = onlinePlayers != null ? onlinePlayers.Count : 0;
            pkg.Write(onlineCount);
            for (int i = 0; i < onlineCount; i++)
            {
                pkg.Write(onlinePlayers[i].Id);
                // A null name is written as "", so the reader always gets a string.
                pkg.Write(onlinePlayers[i].Name ?? "");
            }

            return pkg;
        }

        internal sealed class Snapshot
        {
            public int Protocol;
            public long WorldUid;
            public int Revision;
            public bool YouAreAdmin;
            public bool AdminsBypass;
            public List<Territory> Territories = new List<Territory>();
            public List<TerritoryMember> OnlinePlayers = new List<TerritoryMember>();
        }

        /// <summary>
        /// These values go on the wire as ints, so renumbering them changes the meaning of packages
        /// already being sent.
        /// </summary>
        [Flags]
        private enum SnapshotFlags
        {
            None = 0,
            YouAreAdmin = 1,
            AdminsBypass = 2
        }

        /// <summary>
        /// Returns null when the package's version is below 1. Territory and player counts are
        /// bounded (100,000 and 10,000); a larger claim throws.
        /// </summary>
        internal static Snapshot ReadSnapshot(ZPackage pkg)
        {
            Snapshot snapshot = new Snapshot();
            snapshot.Protocol = pkg.ReadInt();
            // Only versions below 1 are refused. A higher version is still read with this layout.
            if (snapshot.Protocol < 1) return null;

            snapshot.WorldUid = pkg.ReadLong();
            snapshot.Revision = pkg.ReadInt();

            SnapshotFlags flags = (SnapshotFlags)pkg.ReadInt();
            snapshot.YouAreAdmin = (flags & SnapshotFlags.YouAreAdmin) != 0;
            snapshot.AdminsBypass = (flags & SnapshotFlags.AdminsBypass) != 0;

            int total = pkg.ReadInt();
            // The count is checked before the loop, so a corrupt count cannot drive a huge loop.
            // The FormatException reaches the caller.
            if (total < 0 || total > 100000)
            {
                throw new FormatException($"snapshot claims {total} territories");
            }

            for (int i = 0; i < total; i++)
            {
                Territory record = Territory.Read(pkg);
                // A null from Territory.Read is dropped, so Territories.Count can be smaller than
                // total.
                if (record != null) snapshot.Territories.Add(record);
            }

            int onlineCount = pkg.ReadInt();
            if (onlineCount < 0 || onlineCount > 10000)
            {
                throw new FormatException($"snapshot claims {onlineCount} players");
            }

            for (int i = 0; i < onlineCount; i++)
            {
                // Each player is read as a long and then a string, matching the order
                // WriteSnapshot uses.
                snapshot.OnlinePlayers.Add(new TerritoryMember(pkg.ReadLong(), pkg.ReadString()));
            }

            return snapshot;
        }

        internal sealed class Request
        {
            public int Protocol;
            public int RequestId;
            public RequestOp Op;
            public Territory Record;
            public int TargetId;

            /// <summary>
            /// The OTHER territory an op names - terr_combine_at's second territory. 0 on a v1 peer.
            /// </summary>
            public int OtherId;

            /// <summary>
            /// A slide's part: which ground a slide moves. 0 on a v1 peer.
            /// </summary>
            public int Part;

            /// <summary>
            /// The client's revision of the entry an op edits; 0 = not known yet (a new
            /// territory).
            /// </summary>
            public int BaseRevision;
        }

        /// <summary>
        /// The defaults of 0 mean "none" for otherId and part, and "not known yet" for
        /// baseRevision.
        /// </summary>
        internal static ZPackage WriteRequest(int requestId, RequestOp op, Territory record,
                                              int targetId, int otherId = 0, int part = 0,
                                              int baseRevision = 0)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(requestId);
            pkg.Write((int)op);
            pkg.Write(targetId);
            // The record is written only after a presence flag, which ReadRequest checks before
            // reading it.
            pkg.Write(record != null);
            record?.Write(pkg);
            // The v2 fields go last, so everything a v1 reader expects keeps its position.
            pkg.Write(otherId);
            pkg.Write(part);
            pkg.Write(baseRevision);
            return pkg;
        }

        /// <summary>Returns null for a package whose version is below 1.</summary>
        internal static Request ReadRequest(ZPackage pkg)
        {
            Request request = new Request();
            request.Protocol = pkg.ReadInt();

            if (request.Protocol < 1) return null;

            request.RequestId = pkg.ReadInt();
            request.Op = (RequestOp)pkg.ReadInt();
            request.TargetId = pkg.ReadInt();
            if (pkg.ReadBool())
            {
                request.Record = Territory.Read(pkg);
            }

            // v2 and later only: a v1 package ends here and its trailing fields read back 0.
            if (request.Protocol >= 2)
            {
                request.OtherId = pkg.ReadInt();
                request.Part = pkg.ReadInt();
                request.BaseRevision = pkg.ReadInt();
            }

            return request;
        }

        internal static ZPackage WriteResult(int requestId, bool ok, string message, int territoryId)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(requestId);
            pkg.Write(ok);
            // A null message is written as "".
            pkg.Write(message ?? "");
            pkg.Write(territoryId);
            return pkg;
        }

        /// <summary>A result is the request's own answer: `requestId` lets the client tell a
        /// retried request's reply from an older one's. Returns false for a package whose version
        /// is below 1, leaving the out-values zeroed.</summary>
        internal static bool ReadResult(ZPackage pkg, out int requestId, out bool ok,
                                        out string message, out int territoryId)
        {
            // The out-values are zeroed before the version is read, so a false return still leaves
            // them defined.
            requestId = 0;
            ok = false;
            message = "";
            territoryId = 0;
            int protocol = pkg.ReadInt();
            if (protocol < 1) return false;

            requestId = pkg.ReadInt();
            ok = pkg.ReadBool();
            message = pkg.ReadString();
            territoryId = pkg.ReadInt();
            return true;
        }
    }
}
