/*
 * Holds the authoritative territory list on the server or listen host. It applies admin requests,
 * saves them and pushes the list to every connected player. Tick runs each frame: it republishes
 * locally when the store reports a load, advances any list being sent in pieces, and about once a
 * second (sooner when _syncNow is set) runs SyncPeers. SyncPeers compares each peer's recorded
 * revision and admin flag with the current ones and sends only where they differ. Requests pass
 * through Handle, which checks admin rights and writability and dispatches to an operation that
 * edits a clone, saves via Commit and rolls the store back if the save fails. A successful commit
 * bumps _revision and sets _syncNow, and that is what makes the next Tick send the change out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// The authoritative side: a server (which includes the host in single player) owns the territory list
    /// for its world. Clients send requests; the server validates them, saves them, and pushes the result
    /// (with a per-player permission flag) to everyone.
    /// </summary>
    internal static class TerritoryServer
    {
        /// <summary>
        /// What has been sent to one peer, kept in _peers under the peer's m_uid and created on the
        /// first sync that sees a ready peer.
        /// </summary>
        private sealed class PeerState
        {
            /// <summary>
            /// -1 never equals _revision, which starts at 0 and only grows, so a fresh entry or one
            /// set back to -1 gets the whole list at the next sync.
            /// </summary>
            public int SentRevision = -1;
            /// <summary>
            /// The admin flag the last snapshot was built with; a change of admin status alone
            /// causes a resend, because the snapshot carries that flag and, for admins, the online
            /// roster.
            /// </summary>
            public bool SentAdmin;
            /// <summary>
            /// The pieced transfer in progress for this peer, or null when none is pending; set by
            /// Send and advanced and cleared by PumpParts.
            /// </summary>
            public SnapshotParts.Sender Outgoing;
            /// <summary>
            /// Realtime at which the transfer began or last sent a piece; PumpParts measures the
            /// stall timeout from it.
            /// </summary>
            public float OutgoingAt;
        }

        /// <summary>
        /// Entries for peers that a sync no longer sees are removed at the end of SyncPeers, so a
        /// returning player starts with an unsent state.
        /// </summary>
        private static readonly Dictionary<long, PeerState> _peers = new Dictionary<long, PeerState>();
        private static int _revision;       // bumps on every change of the authoritative list
        /// <summary>
        /// Seconds gathered since the last sync; SyncPeers runs once this reaches 1.
        /// </summary>
        private static float _syncTimer;
        private static int _rosterStamp;    // who is online, as far as the last sync saw it
        /// <summary>
        /// Set by Changed, Refresh and a timed-out transfer to run SyncPeers on the very next Tick
        /// rather than waiting for the timer.
        /// </summary>
        private static bool _syncNow;
        /// <summary>
        /// Gives each pieced transfer a new id; Reset leaves it as it is.
        /// </summary>
        private static int _transferId;

        /// <summary>
        /// How long a list being sent in pieces may find no room in a connection before the transfer
        /// is given up on and the peer is sent the list again from scratch at the next sync.
        /// </summary>
        private const float PartsTimeoutSeconds = 30f;

        // Whether the operator has been told that the list is being sent in pieces. Said once per session.
        private static bool _partsTold;

        /// <summary>
        /// How many whole-list responses needed a transfer in several pieces - a list too large for
        /// Valheim to send in one message.
        /// </summary>
        internal static int PartedSends { get; private set; }

        /// <summary>How full a connection's send queue may be before the next piece waits.</summary>
        private static int QueueLimit => Math.Max(2 * Protocol.PartBytes, 16384);

        /// <summary>
        /// Every entry point checks this, so nothing here runs on a client connected to someone
        /// else's server.
        /// </summary>
        internal static bool Active =>
            ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Clears per-peer and timing state while keeping _revision, _transferId and _partsTold;
        /// because new entries start at SentRevision -1, every peer is still sent the list in full
        /// afterwards.
        /// </summary>
        internal static void Reset()
        {
            _peers.Clear();
            _syncTimer = 0f;
            // The next sync compares its computed stamp against 0, so unless that stamp happens to
            // be 0 it counts as a roster change and admins get the player list.
            _rosterStamp = 0;
            _syncNow = false;
            PartedSends = 0;
        }

        /// <summary>Called every frame while a server exists.</summary>
        internal static void Tick(float dt)
        {
            // Once this side is no longer the server, leftover peer state is dropped so that a
            // later session begins with nothing marked as sent.
            if (!Active)
            {
                if (_peers.Count > 0) _peers.Clear();
                return;
            }

            // A true result is treated as a fresh load: bumping the revision makes every peer's
            // SentRevision stale, and PublishLocal refreshes the host's own view right away.
            if (TerritoryStore.EnsureLoaded())
            {
                _revision++;
                PublishLocal();
            }

            // A peer being served a list in pieces - sent on every frame, not waiting for the next
            // sync, because that sync is a second away and the transfer should not look idle that long.
            PumpParts();

            // With no forced sync, this gates SyncPeers to roughly once a second; at 60 frames a
            // second, dt is about 0.0167, so about 60 ticks pass between syncs.
            _syncTimer += dt;
            if (!_syncNow && _syncTimer < 1f) return;
            _syncTimer = 0f;
            _syncNow = false;

            SyncPeers();
        }

        /// <summary>
        /// Walks the ready peers and sends a snapshot to each one whose revision, admin flag or
        /// (for admins) roster is out of date. The member list is built at most once per pass and
        /// shared.
        /// </summary>
        private static void SyncPeers()
        {
            var peers = ZNet.instance.GetPeers();
            int stamp = RosterStamp(peers);
            // True when someone joined, left or changed player id since the last sync; only admin
            // snapshots carry the roster, so only admins are resent because of it.
            bool roster = stamp != _rosterStamp;
            _rosterStamp = stamp;

            List<TerritoryMember> members = null;
            var seen = new HashSet<long>();
            foreach (ZNetPeer peer in peers)
            {
                // Peers without an RPC, not ready, or without a character are skipped and not
                // added to seen, so any state they had is removed below and they start fresh once
                // they qualify.
                if (peer == null || peer.m_rpc == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                seen.Add(peer.m_uid);

                bool admin = IsAdmin(peer);
                if (!_peers.TryGetValue(peer.m_uid, out PeerState state))
                {
                    state = new PeerState();
                    _peers[peer.m_uid] = state;
                }

                // For example, a non-admin already sent revision 5 is skipped while the revision
                // stays 5; an admin sent revision 5 is skipped too, unless the roster stamp
                // changed, in which case it gets the list again with the new members.
                if (state.SentRevision == _revision && state.SentAdmin == admin && !(admin && roster))
                    continue;

                // The member list is built only when the first admin needs it, then reused for the
                // other admins in this pass.
                if (admin && members == null) members = OnlinePlayers();
                Send(peer, state, admin, admin ? members : null);
                // Recorded as soon as Send returns, including when the list is still going out as
                // pieces; PumpParts sets it back to -1 if that transfer stalls out or throws.
                state.SentRevision = _revision;
                state.SentAdmin = admin;
            }

            // ToList takes the stale keys first, since the dictionary cannot be changed while its
            // keys are being enumerated.
            foreach (long uid in _peers.Keys.Where(k => !seen.Contains(k)).ToList()) _peers.Remove(uid);

            // In single player / on a listen server the host is also a player. Keep their own list fresh.
            if (roster && Player.m_localPlayer != null)
                TerritoryClient.SetOnlinePlayers(members ?? OnlinePlayers());
        }

        /// <summary>
        /// Serialises the whole snapshot (world id, revision, admin flag, bypass setting, list and,
        /// for admins only, the roster) and either sends it at once or hands it to a Sender for
        /// PumpParts.
        /// </summary>
        private static void Send(ZNetPeer peer, PeerState state, bool admin, List<TerritoryMember> roster)
        {
            try
            {
                IReadOnlyList<Territory> list = TerritoryStore.Territories;
                var whole = Protocol.WriteSnapshot(TerritoryStore.WorldUid, _revision,
                    admin, TSConfig.AdminsBypassProtection.Value, list, roster);

                byte[] bytes = whole.GetArray();
                // A snapshot of exactly PartBytes still goes as one message. In that case any
                // transfer still pending is dropped so stale pieces stop; in the other branch a
                // newer list replaces a running transfer, starting over under a new id.
                if (bytes.Length <= Protocol.PartBytes)
                {
                    // Small enough for a single message.
                    state.Outgoing = null;
                    peer.m_rpc.Invoke(Protocol.RpcSnapshot, whole);
                    Plugin.Debug($"sent {list.Count} territories (rev {_revision}, admin {admin}, {bytes.Length} bytes) to {peer.m_playerName}");
                }
                else
                {
                    // Sent one piece a frame by PumpParts.
                    state.Outgoing = new SnapshotParts.Sender(++_transferId, bytes);
                    // Starts the stall clock that PumpParts checks against PartsTimeoutSeconds.
                    state.OutgoingAt = Time.realtimeSinceStartup;
                    PartedSends++;
                    // Used only for the log lines below.
                    int pieces = SnapshotParts.PartCount(bytes.Length, Protocol.PartBytes);
                    if (!_partsTold)
                    {
                        _partsTold = true;
                        Plugin.Log.LogInfo($"The territory list is {Size(bytes.Length)}: it goes to each player in {pieces} pieces of at most {Size(Protocol.PartBytes)} " +
                            "(Steam refuses a message over 512 KiB), one piece a frame.");
                    }
                    Plugin.Debug($"sending {list.Count} territories (rev {_revision}, admin {admin}, {bytes.Length} bytes in {pieces} pieces) to {peer.m_playerName}");
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so one peer's error does not stop the sync
                // loop for the others.
                Plugin.Log.LogError($"Sending territories to {peer.m_playerName} failed: {e}");
            }
        }

        /// <summary>A size in bytes or KiB, for the log.</summary>
        private static string Size(int bytes) =>
            bytes < 1024 ? $"{bytes} bytes" : $"{bytes / 1024} KiB";

        /// <summary>
        /// Sends the next piece to every peer that is being sent a list in pieces, one a frame while its
        /// connection has room. A transfer that finds no room for <see cref="PartsTimeoutSeconds"/> is
        /// dropped and the list is sent again at the next sync.
        /// </summary>
        private static void PumpParts()
        {
            // A cheap scan of the per-peer table, so frames with no pending transfer return
            // without walking the network's peer list.
            bool any = false;
            foreach (PeerState st in _peers.Values)
                if (st.Outgoing != null) { any = true; break; }
            if (!any) return;

            float now = Time.realtimeSinceStartup;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Only peers that have an RPC and a pending transfer recorded in _peers are
                // served.
                if (peer?.m_rpc == null || !_peers.TryGetValue(peer.m_uid, out PeerState st)
                    || st.Outgoing == null) continue;
                try
                {
                    // A closed connection ends the transfer; the peer's entry stays until
                    // SyncPeers stops seeing it.
                    if (!peer.m_rpc.IsConnected()) { st.Outgoing = null; continue; }
                    // A piece waits while the socket already holds QueueLimit bytes or more, which
                    // is twice PartBytes or 16384, whichever is larger.
                    if (peer.m_rpc.GetSocket().GetSendQueueSize() >= QueueLimit)
                    {
                        // Not sendable this frame - but a transfer that can go nowhere must end, or the
                        // peer never gets the list again, since its revision is already marked as sent.
                        if (now - st.OutgoingAt > PartsTimeoutSeconds)
                        {
                            Plugin.Log.LogWarning($"The territory list found no room in {peer.m_playerName}'s connection for {PartsTimeoutSeconds:0} s; it is sent again at the next sync.");
                            st.Outgoing = null;
                            st.SentRevision = -1; // the next sync sends it from scratch
                            // Brings the resend forward to the next Tick instead of waiting up to
                            // a second.
                            _syncNow = true;
                        }
                        continue;
                    }

                    SnapshotParts.Sender send = st.Outgoing;
                    // Next yields a package of at most PartBytes bytes; each peer gets at most one
                    // piece per frame.
                    peer.m_rpc.Invoke(Protocol.RpcSnapshotPart, send.Next(Protocol.PartBytes));
                    // Each piece sent restarts the stall clock.
                    st.OutgoingAt = now;
                    if (send.Done)
                    {
                        st.Outgoing = null;
                        Plugin.Debug($"sent all {SnapshotParts.PartCount(send.Total, Protocol.PartBytes)} pieces of list {send.Id} to {peer.m_playerName}");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Sending a piece of the territory list to {peer.m_playerName} failed: {e}");
                    // The transfer is abandoned and SentRevision -1 makes the next regular sync
                    // send the whole list again; _syncNow is left as it is, so that waits for the
                    // timer.
                    st.Outgoing = null;
                    st.SentRevision = -1;
                }
            }
        }

        /// <summary>The host's own world check uses the authoritative list without going through the network.</summary>
        private static void PublishLocal()
        {
            // The index gets clones of the effective (after inheritance) list rather than the
            // store's own objects.
            TerritoryIndex.Set(TerritoryStore.Effective.Select(t => t.Clone()));
            // A dedicated server has no local player, so only the index is refreshed there; a
            // listen host also updates its own client view with the revision and the online
            // players.
            if (!IsDedicatedServer())
                TerritoryClient.ApplyLocalHost(_revision, OnlinePlayers());
        }

        /// <summary>
        /// The single step after every successful change. The revision goes up before PublishLocal
        /// so the host's view gets the new number, and the sync is forced so peers get it on the
        /// next Tick.
        /// </summary>
        private static void Changed()
        {
            _revision++;
            PublishLocal();
            _syncNow = true;
        }

        // --- requests ---------------------------------------------------

        /// <summary>A client sent us a request.</summary>
        internal static void OnRequest(ZNetPeer peer, ZPackage pkg)
        {
            // Handle treats a null peer as the host with full rights, so a network request without
            // a peer is dropped here instead.
            if (!Active || peer == null) return;
            Handle(peer, pkg);
        }

        /// <summary>The host making changes without a client RPC (e.g. from the /ts menu on a listen server).</summary>
        internal static void OnLocalRequest(ZPackage pkg)
        {
            if (!Active) return;
            // Handle reads from a new package built from the bytes, not from the caller's package.
            Handle(null, new ZPackage(pkg.GetArray()));
        }

        /// <summary>
        /// Parses, authorises, checks writability and dispatches; an exception from any operation
        /// is logged and reported back as a failed result.
        /// </summary>
        private static void Handle(ZNetPeer peer, ZPackage pkg)
        {
            Protocol.Request req;
            // An unreadable request gets no reply, since no request id could be read from it.
            try { req = Protocol.ReadRequest(pkg); }
            catch (Exception e) { Plugin.Log.LogWarning($"Unreadable territory request from {Who(peer)}: {e.Message}"); return; }
            if (req == null) return;

            // A null peer can only come from OnLocalRequest, so the host's own requests skip the
            // admin check.
            bool admin = peer == null || IsAdmin(peer); // local request = the host itself
            string who = Who(peer);

            if (!admin)
            {
                Plugin.Log.LogWarning($"Refused territory {req.Op} from {who}: not an admin.");
                Reply(peer, req.RequestId, false, "Only server admins can change territories.");
                return;
            }

            // Refresh and Reload still work on a read-only store; every other operation needs a
            // writable one.
            if (req.Op != RequestOp.Refresh && req.Op != RequestOp.Reload && !TerritoryStore.Writable)
            {
                Reply(peer, req.RequestId, false, TerritoryStore.ReadOnlyReason);
                return;
            }

            try
            {
                switch (req.Op)
                {
                    case RequestOp.Create: Create(peer, req, who); break;
                    case RequestOp.Update: Update(peer, req, who); break;
                    case RequestOp.Reshape: Reshape(peer, req, who); break;
                    case RequestOp.Delete: Delete(peer, req, who); break;
                    case RequestOp.Reload: Reload(peer, req, who); break;
                    case RequestOp.Refresh: Refresh(peer, req); break;
                    case RequestOp.Combine: Combine(peer, req, who); break;
                    case RequestOp.AddPart: AddPart(peer, req, who); break;
                    case RequestOp.RemovePart: RemovePart(peer, req, who); break;
                    case RequestOp.SplitPart: SplitPart(peer, req, who); break;
                    case RequestOp.DeleteTree: DeleteTree(peer, req, who); break;
                    default:
                        // An operation number this server does not know is answered with a failure
                        // that names the number.
                        Reply(peer, req.RequestId, false, $"Unknown request {(int)req.Op} - is the server running an older TerroritySmellatory?");
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Territory {req.Op} from {who} failed: {e}");
                // The exception message goes to the requester as part of a failed result.
                Reply(peer, req.RequestId, false, "The server hit an error: " + e.Message);
            }
        }

        /// <summary>
        /// Checks the territory count and part limits, lets PrepareNew validate the record, stamps
        /// its creator, adds it, and saves it, removing it again if the save fails.
        /// </summary>
        private static void Create(ZNetPeer peer, Protocol.Request req, string who)
        {
            Territory territory = req.Record;
            if (territory == null) { Reply(peer, req.RequestId, false, "The request carried no territory."); return; }

            // A client building its own request gives up that safety, so the limits are checked here too.
            if (TerritoryStore.Territories.Count >= TSConfig.MaxTerritories.Value)
            {
                Reply(peer, req.RequestId, false, $"This world already has the maximum of {TSConfig.MaxTerritories.Value} territories.");
                return;
            }
            // PartsAllowed sends its own refusal, so the caller only returns.
            if (territory.PartCount > 1 && !PartsAllowed(peer, req)) return;
            if (territory.PartCount > TSConfig.MaxParts.Value)
            {
                Reply(peer, req.RequestId, false, $"A territory may have at most {TSConfig.MaxParts.Value} parts (server setting MaxParts); this one has {territory.PartCount}.");
                return;
            }

            // PrepareNew sees both the stored list and the index's effective territories plus the
            // server half-extent limit, and returns an error message or null.
            string error = TerritoryEdits.PrepareNew(TerritoryStore.Territories, TerritoryIndex.All, territory, TSConfig.MaxHalfExtent.Value);
            if (error != null) { Reply(peer, req.RequestId, false, error); return; }

            // who comes from Who, for example "Name (host)" for the host itself.
            territory.CreatedBy = who;
            territory.CreatedTicks = DateTime.UtcNow.Ticks;
            // A new territory starts at revision 1, so a request's BaseRevision of 0 can only mean
            // "no check", never a real revision.
            territory.Revision = 1;

            TerritoryStore.Add(territory);
            // The default name is built after Add and uses the territory's Id, for example
            // "Territory 12".
            if (string.IsNullOrEmpty(territory.Name)) territory.Name = $"Territory {territory.Id}";

            if (!Commit(peer, req, out string saveError))
            {
                // The record added above is removed by id, so the store matches what is on disk.
                TerritoryStore.Remove(territory.Id);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            // Get may find no parent, in which case the ?. leaves the name empty inside the
            // quotes.
            string where = territory.ParentId > 0
                ? $", inside #{territory.ParentId} '{TerritoryStore.Get(territory.ParentId)?.DisplayName}'"
                : "";
            Plugin.Log.LogInfo($"{who} created territory #{territory.Id} '{territory.Name}' ({territory.Ground.Describe()}) at {Pos(territory)}{where}.");
            Reply(peer, req.RequestId, true, $"Created #{territory.Id} '{territory.Name}' ({territory.Ground.Describe()}){where}.", territory.Id);
        }

        /// <summary>
        /// Lets TerritoryEdits.Update produce the edited record from the stored one and the
        /// incoming one, stores it, and puts the earlier object back by id if the save fails.
        /// </summary>
        private static void Update(ZNetPeer peer, Protocol.Request req, string who)
        {
            Territory incoming = req.Record;
            Territory existing = TerritoryStore.Get(req.TargetId);
            if (incoming == null || existing == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }

            string error = TerritoryEdits.Update(TerritoryStore.Territories, existing, incoming,
                TSConfig.MaxHalfExtent.Value, out Territory updated);
            if (error != null) { Reply(peer, req.RequestId, false, error); return; }

            TerritoryStore.Replace(updated);
            if (!Commit(peer, req, out string saveError))
            {
                TerritoryStore.Replace(existing);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            Plugin.Log.LogInfo($"{who} updated territory #{updated.Id} '{updated.Name}'.");
            Reply(peer, req.RequestId, true, $"Saved #{updated.Id} '{updated.Name}'.", updated.Id);
        }

        /// <summary>
        /// Moves or resizes one part, chosen by req.Part (0-based), after checking that the client
        /// edited the current revision.
        /// </summary>
        private static void Reshape(ZNetPeer peer, Protocol.Request req, string who)
        {
            Territory incoming = req.Record;
            Territory existing = TerritoryStore.Get(req.TargetId);
            if (incoming == null || existing == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }
            if (!Current(peer, req, existing)) return;

            // The new part is checked against the server setting alone, while the whole territory
            // below is checked against KeepLimit, which may be larger.
            if (!Territory.SanitizePart(incoming.Shape, TSConfig.MaxHalfExtent.Value, out TerritoryShape shape))
            { Reply(peer, req.RequestId, false, "The new position or size was not a number."); return; }

            Territory updated = existing.Clone();
            string error = TerritoryEdits.ReshapePart(updated, req.Part, shape);
            if (error != null) { Reply(peer, req.RequestId, false, error); return; }

            // The territory's own height travels with its first part.
            if (req.Part == 0) updated.Y = incoming.Y;

            // KeepLimit example: with the setting at 50 and the territory's ground reaching a half
            // extent of 80, Sanitize is given 80, so an already-large territory is not held to the
            // smaller setting.
            if (!updated.Sanitize(KeepLimit(updated)))
            { Reply(peer, req.RequestId, false, "The new position or size was not a number."); return; }

            // The revision goes up by one so that later requests naming the old revision are
            // refused by Current.
            updated.Revision = existing.Revision + 1;

            TerritoryStore.Replace(updated);
            if (!Commit(peer, req, out string saveError))
            {
                TerritoryStore.Replace(existing);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            // A single part is described as the whole ground; otherwise only the moved part is
            // named, numbered from 1 for people, so part 0 is shown as "part 1".
            if (updated.PartCount == 1)
            {
                Plugin.Log.LogInfo($"{who} reshaped territory #{updated.Id} '{updated.Name}' to {updated.Ground.Describe()} at {Pos(updated)}.");
                Reply(peer, req.RequestId, true, $"Moved #{updated.Id} '{updated.Name}' ({updated.Ground.Describe()}).", updated.Id);
            }
            else
            {
                TerritoryShape moved = updated.GetPart(req.Part);
                Plugin.Log.LogInfo($"{who} reshaped part {req.Part + 1} of territory #{updated.Id} '{updated.Name}' to {moved.Describe()} at {Pos(moved)}.");
                Reply(peer, req.RequestId, true, $"Moved part {req.Part + 1} of #{updated.Id} '{updated.Name}' ({moved.Describe()}).", updated.Id);
            }
        }

        /// <summary>
        /// Whether the territory being edited is the one the client was editing: an edit that named the
        /// revision it was chosen against is refused once that has passed - see
        /// <see cref="Protocol.Request.BaseRevision"/>.
        /// </summary>
        private static bool Current(ZNetPeer peer, Protocol.Request req, Territory existing)
        {
            // A BaseRevision of 0 skips the check; otherwise it must match exactly. For example, a
            // client that picked a part at revision 4 is refused if another admin has already
            // saved revision 5.
            if (req.BaseRevision == 0 || req.BaseRevision == existing.Revision) return true;
            Reply(peer, req.RequestId, false,
                $"'{existing.DisplayName}' (#{existing.Id}) changed while this was on its way - look at its parts again and pick again.");
            return false;
        }

        /// <summary>
        /// Deletes one territory and moves its direct sub-territories up to its parent, restoring
        /// both the territory and those children if the save fails.
        /// </summary>
        private static void Delete(ZNetPeer peer, Protocol.Request req, string who)
        {
            Territory existing = TerritoryStore.Get(req.TargetId);
            if (existing == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }

            // Its sub-territories keep their rules and move up to where it sat.
            List<Territory> released = Inheritance.ReleaseChildren(
                TerritoryStore.Territories, TerritoryStore.Effective, existing.Id, existing.ParentId);

            // before holds what the store had for each released child, so a failed save can put
            // those records back.
            var before = new List<Territory>(released.Count);
            foreach (Territory child in released)
            {
                before.Add(TerritoryStore.Get(child.Id));
                // A child that fails Sanitize ends the delete before the store is touched.
                if (!child.Sanitize(KeepLimit(child)))
                { Reply(peer, req.RequestId, false, "'" + child.DisplayName + "' (inside it) did not validate."); return; }
            }

            // The index is taken before removal so Restore can return the territory to its old
            // place in the list.
            int at = TerritoryStore.IndexOf(existing.Id);
            TerritoryStore.Remove(existing.Id);
            foreach (Territory child in released) TerritoryStore.Replace(child);

            if (!Commit(peer, req, out string saveError))
            {
                TerritoryStore.Restore(existing, at);
                foreach (Territory child in before) TerritoryStore.Replace(child);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            string where = existing.ParentId > 0 ? "inside #" + existing.ParentId : "at the top level";
            // For example, deleting #3 with two children under #1 adds " Its 2 sub-territories
            // keep the rules they had and now sit inside #1."
            string what = released.Count == 0 ? ""
                : released.Count == 1
                    ? " Its sub-territory keeps the rules it had and now sits " + where + "."
                    : $" Its {released.Count} sub-territories keep the rules they had and now sit {where}.";
            Plugin.Log.LogInfo($"{who} deleted territory #{existing.Id} '{existing.Name}'.{what}");
            Reply(peer, req.RequestId, true, $"Deleted #{existing.Id} '{existing.Name}'.{what}", existing.Id);
        }

        /// <summary>
        /// Removes a territory and all of its descendants, remembering each one's place so a failed
        /// save can put them all back.
        /// </summary>
        private static void DeleteTree(ZNetPeer peer, Protocol.Request req, string who)
        {
            Territory root = TerritoryStore.Get(req.TargetId);
            if (root == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }

            // The root and everything under it; their places are remembered so a failed save can put them back.
            List<Territory> gone = new List<Territory> { root };
            gone.AddRange(Inheritance.Descendants(TerritoryStore.Territories, root.Id));

            // Indices are read before anything is removed, so each is a position in the full,
            // unchanged list.
            var where = new List<KeyValuePair<int, Territory>>(gone.Count);
            foreach (Territory t in gone) where.Add(new KeyValuePair<int, Territory>(TerritoryStore.IndexOf(t.Id), t));

            foreach (Territory t in gone) TerritoryStore.Remove(t.Id);

            // On failure the entries are sorted by index and restored in ascending order, so each
            // lands where it was; for example, a root at 2 with children at 5 and 3 is restored at
            // 2, then 3, then 5.
            if (!Commit(peer, req, out string saveError))
            {
                where.Sort((a, b) => a.Key.CompareTo(b.Key));
                foreach (var kv in where) TerritoryStore.Restore(kv.Value, kv.Key);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            // For example, a root with three descendants gives " and the 3 territories inside it".
            string what = gone.Count == 1 ? "" : " and the " + Count(gone.Count - 1, "territory", "territories") + " inside it";
            Plugin.Log.LogInfo($"{who} deleted territory #{root.Id} '{root.Name}'{what}.");
            Reply(peer, req.RequestId, true, $"Deleted #{root.Id} '{root.Name}'{what}.", root.Id);
        }

        /// <summary>
        /// Changed runs only when Reload reports something changed. The result counts as success
        /// exactly when the store is writable, and otherwise carries the read-only reason.
        /// </summary>
        private static void Reload(ZNetPeer peer, Protocol.Request req, string who)
        {
            if (TerritoryStore.Reload()) Changed();
            string msg = TerritoryStore.Writable
                ? $"Reloaded {TerritoryStore.Territories.Count} territories from disk."
                : TerritoryStore.ReadOnlyReason;
            Plugin.Log.LogInfo($"{who} reloaded territories: {msg}");
            Reply(peer, req.RequestId, TerritoryStore.Writable, msg);
        }

        /// <summary>
        /// Marks only the requester's list as unsent and forces a sync; other peers stay skipped in
        /// SyncPeers if they are up to date. For the host it republishes locally instead.
        /// </summary>
        private static void Refresh(ZNetPeer peer, Protocol.Request req)
        {
            if (peer != null && _peers.TryGetValue(peer.m_uid, out PeerState st)) st.SentRevision = -1;
            _syncNow = true;
            if (peer == null) PublishLocal();
            Reply(peer, req.RequestId, true, "Territory list refreshed.");
        }

        /// <summary>
        /// Merges <c>OtherId</c>'s stored parts into <c>TargetId</c> as one multi-part territory and
        /// deletes <c>OtherId</c>.
        /// </summary>
        private static void Combine(ZNetPeer peer, Protocol.Request req, string who)
        {
            // Merges another territory's stored parts into the target and deletes the other. The
            // result is checked part by part and then for nesting across the world as it would
            // stand, all before the store is changed.
            if (!PartsAllowed(peer, req)) return;

            Territory target = TerritoryStore.Get(req.TargetId);
            if (target == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }
            Territory other = TerritoryStore.Get(req.OtherId);
            if (other == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.OtherId}."); return; }

            // CombineRefusal returns a reason when the two territories' nesting forbids the merge,
            // or null.
            string nesting = TerritoryEdits.CombineRefusal(TerritoryStore.Territories, target, other);
            if (nesting != null) { Reply(peer, req.RequestId, false, nesting); return; }

            // The other one as it stands after inheritance.
            Territory carried = EffectiveOf(other.Id) ?? other;

            Territory edited = target.Clone();
            // CombineStored also gets the target as it stands after inheritance; added counts the
            // members the target gains from the other.
            string error = TerritoryEdits.CombineStored(edited, EffectiveOf(target.Id) ?? target, carried,
                TSConfig.MaxParts.Value, out int added);
            if (error != null) { Reply(peer, req.RequestId, false, error); return; }

            if (!edited.Sanitize(KeepLimit(edited)))
            { Reply(peer, req.RequestId, false, "The combined territory did not validate."); return; }

            // The revision is based on the stored target, not the effective copy.
            edited.Revision = target.Revision + 1;

            // What is inside the other one moves into the target.
            List<Territory> released = Inheritance.ReleaseChildren(
                TerritoryStore.Territories, TerritoryStore.Effective, other.Id, target.Id);
            // releasedBefore keeps the stored records of the other's children, so a failed save
            // can put them back.
            var releasedBefore = new List<Territory>(released.Count);
            foreach (Territory child in released)
            {
                releasedBefore.Add(TerritoryStore.Get(child.Id));
                if (!child.Sanitize(KeepLimit(child)))
                { Reply(peer, req.RequestId, false, "'" + child.DisplayName + "' (inside '" + other.DisplayName + "') did not validate."); return; }
            }

            // Checked against the world as it will stand, rather than against each piece on its own.
            var standAfter = new List<Territory>(TerritoryStore.Territories.Count);
            // Builds the list as it would be after the commit: the other is left out, the target
            // is the edited copy, released children are their new versions, and the rest are
            // unchanged. Inheritance.Validate then checks nesting on that whole list.
            foreach (Territory existing in TerritoryStore.Territories)
            {
                if (existing.Id == other.Id) continue;
                Territory v = existing.Id == edited.Id ? edited
                    : released.Find(c => c.Id == existing.Id);
                standAfter.Add(v ?? existing);
            }
            string depth = Inheritance.Validate(standAfter);
            if (depth != null)
            { Reply(peer, req.RequestId, false, "That would break the nesting: " + depth + "."); return; }

            // The other's position is read before removal so a failed save can restore it there.
            int otherAt = TerritoryStore.IndexOf(other.Id);
            TerritoryStore.Replace(edited);
            TerritoryStore.Remove(other.Id);
            foreach (Territory child in released) TerritoryStore.Replace(child);

            // Rollback reverses all three changes: the target's old record, the other at its old
            // index, and the children's old records.
            if (!Commit(peer, req, out string saveError))
            {
                TerritoryStore.Replace(target);
                TerritoryStore.Restore(other, otherAt);
                foreach (Territory child in releasedBefore) TerritoryStore.Replace(child);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            // For example, 0 gives "no new members" and 2 gives "2 new members".
            string members = Count(added, "new member", "new members");
            Plugin.Log.LogInfo($"{who} combined territory #{other.Id} '{other.Name}' into #{edited.Id} '{edited.Name}': {edited.Ground.Describe()}, {members}.");
            Reply(peer, req.RequestId, true,
                $"Combined '{other.Name}' (#{other.Id}) into '{edited.Name}' (#{edited.Id}): {edited.PartCount} parts, {members}.",
                edited.Id);
        }

        /// <summary>
        /// Adds one part to an existing territory, checked against the server half extent and
        /// MaxParts, and puts the old record back if the save fails.
        /// </summary>
        private static void AddPart(ZNetPeer peer, Protocol.Request req, string who)
        {
            if (!PartsAllowed(peer, req)) return;

            Territory existing = TerritoryStore.Get(req.TargetId);
            if (existing == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }
            if (req.Record == null) { Reply(peer, req.RequestId, false, "The request carried no part."); return; }

            // The new part is sanitised alone against the server setting before it joins the
            // territory.
            if (!Territory.SanitizePart(req.Record.Shape, TSConfig.MaxHalfExtent.Value, out TerritoryShape part))
            { Reply(peer, req.RequestId, false, "The new part's position or size was not a number."); return; }

            Territory edited = existing.Clone();
            string error = TerritoryEdits.AddPart(edited, part, TSConfig.MaxParts.Value);
            if (error != null) { Reply(peer, req.RequestId, false, error); return; }

            if (!edited.Sanitize(KeepLimit(edited)))
            { Reply(peer, req.RequestId, false, "The territory did not validate."); return; }

            edited.Revision = existing.Revision + 1;

            TerritoryStore.Replace(edited);
            if (!Commit(peer, req, out string saveError))
            {
                TerritoryStore.Replace(existing);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            // After the add, PartCount is the new part's number counted from 1.
            Plugin.Log.LogInfo($"{who} added part {edited.PartCount} ({part.Describe()}) at {Pos(part)} to territory #{edited.Id} '{edited.Name}'.");
            Reply(peer, req.RequestId, true, $"Added part {edited.PartCount} to #{edited.Id} '{edited.Name}' ({part.Describe()}).", edited.Id);
        }

        /// <summary>
        /// Removes one part by its 0-based index after the revision check, and puts the old record
        /// back if the save fails.
        /// </summary>
        private static void RemovePart(ZNetPeer peer, Protocol.Request req, string who)
        {
            Territory existing = TerritoryStore.Get(req.TargetId);
            if (existing == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }
            if (!Current(peer, req, existing)) return;

            Territory edited = existing.Clone();
            string error = TerritoryEdits.RemovePart(edited, req.Part);
            if (error != null) { Reply(peer, req.RequestId, false, error); return; }

            if (!edited.Sanitize(KeepLimit(edited)))
            { Reply(peer, req.RequestId, false, "The territory did not validate."); return; }

            edited.Revision = existing.Revision + 1;

            TerritoryStore.Replace(edited);
            if (!Commit(peer, req, out string saveError))
            {
                TerritoryStore.Replace(existing);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            // The removed part is read from existing, since the edited copy no longer has it.
            TerritoryShape removed = existing.GetPart(req.Part);
            string left = Count(edited.PartCount, "part", "parts");
            Plugin.Log.LogInfo($"{who} removed part {req.Part + 1} ({removed.Describe()}) at {Pos(removed)} from territory #{edited.Id} '{edited.Name}'; {left} left.");
            Reply(peer, req.RequestId, true, $"Removed part {req.Part + 1} of #{edited.Id} '{edited.Name}'; {left} left.", edited.Id);
        }

        /// <summary>
        /// Moves one part into a territory of its own.
        /// </summary>
        private static void SplitPart(ZNetPeer peer, Protocol.Request req, string who)
        {
            // Turns one part into a territory of its own: the source keeps its other parts and a
            // new record is added. The count limit is checked because this adds a territory.
            Territory existing = TerritoryStore.Get(req.TargetId);
            if (existing == null) { Reply(peer, req.RequestId, false, $"There is no territory #{req.TargetId}."); return; }
            if (!Current(peer, req, existing)) return;

            if (TerritoryStore.Territories.Count >= TSConfig.MaxTerritories.Value)
            {
                Reply(peer, req.RequestId, false, $"This world already has the maximum of {TSConfig.MaxTerritories.Value} territories.");
                return;
            }

            Territory edited = existing.Clone();
            // Split returns the new territory, or null with the reason in error.
            Territory broken = TerritoryEdits.Split(edited, req.Part, out string error);
            if (broken == null) { Reply(peer, req.RequestId, false, error); return; }

            if (!edited.Sanitize(KeepLimit(edited))
                || !broken.Sanitize(KeepLimit(broken)))
            { Reply(peer, req.RequestId, false, "The territory did not validate."); return; }

            broken.CreatedBy = who;
            broken.CreatedTicks = DateTime.UtcNow.Ticks;
            // The split-off territory starts at revision 1 like a created one, while the source
            // moves on by one.
            broken.Revision = 1;
            edited.Revision = existing.Revision + 1;

            TerritoryStore.Replace(edited);
            TerritoryStore.Add(broken);
            // As in Create, the default name uses the Id that is read after Add.
            if (string.IsNullOrEmpty(broken.Name)) broken.Name = $"Territory {broken.Id}";

            if (!Commit(peer, req, out string saveError))
            {
                // Rollback removes the new record first, then puts the source's old record back.
                TerritoryStore.Remove(broken.Id);
                TerritoryStore.Replace(existing);
                Reply(peer, req.RequestId, false, saveError);
                return;
            }
            Plugin.Log.LogInfo($"{who} split part {req.Part + 1} off territory #{edited.Id} '{edited.Name}' as #{broken.Id} '{broken.Name}' ({broken.Ground.Describe()}) at {Pos(broken)}.");
            // The reply carries the new territory's id.
            Reply(peer, req.RequestId, true, $"Split part {req.Part + 1} off #{edited.Id} '{edited.Name}' as #{broken.Id} '{broken.Name}'.", broken.Id);
        }

        /// <summary>
        /// The territory with id <c>id</c> as it stands after inheritance, or null.
        /// </summary>
        private static Territory EffectiveOf(int id)
        {
            // A linear search of the effective list; null when the id is not there, and callers
            // then use the stored record instead.
            foreach (Territory t in TerritoryStore.Effective) if (t.Id == id) return t;
            return null;
        }

        /// <summary>
        /// Refuses a multi-part request while <see cref="TSConfig.MaxParts"/> is 1.
        /// </summary>
        private static bool PartsAllowed(ZNetPeer peer, Protocol.Request req)
        {
            // PartsAllowed replies itself when it refuses, so callers only need to return.
            if (TSConfig.MaxParts.Value > 1) return true;
            Reply(peer, req.RequestId, false, "Territories of several parts are turned off on this server (MaxParts is 1).");
            return false;
        }

        /// <summary>The half extent an edited territory may keep: the server setting or its own, whichever is larger.</summary>
        private static float KeepLimit(Territory edited) =>
            Mathf.Max(TSConfig.MaxHalfExtent.Value, edited.Ground.MaxHalfExtent);

        /// <summary>
        /// Saves what is in <c>TerritoryStore.Territories</c> and, if that worked, publishes the change.
        /// </summary>
        private static bool Commit(ZNetPeer peer, Protocol.Request req, out string error)
        {
            // Changed runs only after a successful save. On failure the store is left as edited,
            // and each caller puts back what it changed.
            if (!TerritoryStore.Save(out error)) return false;
            Changed();
            return true;
        }

        private static void Reply(ZNetPeer peer, int requestId, bool ok, string message, int territoryId = 0)
        {
            // For the host, the result goes straight to its own client code instead of over the
            // network.
            if (peer == null)
            {
                // The host itself on a listen server: no RPC to send, and the snapshot from Changed() is
                // the thing the host's players will see either way.
                TerritoryClient.Deliver(ok, message, territoryId);
                return;
            }
            // A peer with no RPC gets nothing, and a failed send is only logged.
            try { peer.m_rpc?.Invoke(Protocol.RpcResult, Protocol.WriteResult(requestId, ok, message, territoryId)); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not reply to {peer.m_playerName}: {e.Message}"); }
        }

        // --- who is allowed ---------------------------------------------

        internal static bool IsAdmin(ZNetPeer peer)
        {
            // Looks up the socket's host name in ZNet's admin list. An empty host name, a null
            // peer or any exception gives false; Handle decides separately that a null peer is the
            // host.
            try
            {
                string host = peer?.m_socket?.GetHostName() ?? "";
                return !string.IsNullOrEmpty(host) && ZNet.instance.IsAdmin(host);
            }
            catch { return false; }
        }

        private static string Who(ZNetPeer peer)
        {
            if (peer == null)
            {
                // Uses the host's profile name with " (host)", or "the host" when no game or
                // profile exists.
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                return profile != null ? profile.GetName() + " (host)" : "the host";
            }
            string host = "";
            // A failed host lookup is ignored, leaving empty parentheses, for example "Name ()".
            try { host = peer.m_socket?.GetHostName() ?? ""; } catch { }
            return peer.m_playerName + " (" + host + ")";
        }

        /// <summary>
        /// Builds the list of online players with the local player first, then the peers. Each
        /// player id appears once, and the list is sorted by name without regard to case.
        /// </summary>
        internal static List<TerritoryMember> OnlinePlayers()
        {
            var list = new List<TerritoryMember>();
            if (ZNet.instance == null) return list;

            Player local = Player.m_localPlayer;
            if (local != null)
            {
                long id = local.GetPlayerID();
                // Entries with player id 0 or a name IsRealName rejects are left out.
                if (id != 0 && IsRealName(local.GetPlayerName()))
                    list.Add(new TerritoryMember(id, local.GetPlayerName()));
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                long id = peer.m_playerID;
                // When the peer carries no player id, it is read from the character's ZDO under
                // ZDOVars.s_playerID.
                if (id == 0 && ZDOMan.instance != null)
                {
                    ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (z != null) id = z.GetLong(ZDOVars.s_playerID, 0L);
                }
                // The Exists check keeps a player already added, such as the host, from appearing
                // twice.
                if (id != 0 && IsRealName(peer.m_playerName) && !list.Exists(m => m.Id == id))
                    list.Add(new TerritoryMember(id, peer.m_playerName));
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Rejects empty names and the two placeholder strings listed here.
        /// </summary>
        private static bool IsRealName(string name) =>
            !string.IsNullOrEmpty(name) && name != "Stranger" && name != "...";

        /// <summary>A cheap fingerprint of who is online, so the player list is only resent when someone joins or leaves / logs in and out.</summary>
        private static int RosterStamp(List<ZNetPeer> peers)
        {
            // Starts at 17, adds the local player's id hash, and mixes in each peer's uid and
            // player id with factor 31, wrapping on overflow. Peers without a character are left
            // out, so a player counts once their character exists.
            int hash = 17 + (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID().GetHashCode() : 0);
            foreach (ZNetPeer peer in peers)
            {
                if (peer == null || peer.m_characterID.IsNone()) continue;
                hash = hash * 31 + peer.m_uid.GetHashCode();
                hash = hash * 31 + peer.m_playerID.GetHashCode();
            }
            return hash;
        }

        private static bool IsDedicatedServer()
        {
            // If IsDedicated throws, the server is treated as a listen host.
            try { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
            catch { return false; }
        }

        /// <summary>
        /// Invariant-culture coordinates with at most one decimal, for example "(12, 7.5)".
        /// </summary>
        private static string Pos(Territory t) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#})", t.X, t.Z);
        private static string Pos(TerritoryShape s) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#})", s.CenterX, s.CenterZ);

        /// <summary>
        /// For example, 0 gives "no parts", 1 gives "1 part" and 3 gives "3 parts".
        /// </summary>
        private static string Count(int n, string one, string many) =>
            n == 1 ? "1 " + one : n == 0 ? "no " + many : n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + many;
    }
}
