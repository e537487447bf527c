using System;
using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory;

/// <summary>
/// The runic barrier: a wind that turns back whoever crosses a walled territory's edge when that territory's flags say they may not enter.
/// Hostile things, the untrusted and tame creatures can all be stopped. A character near the edge and pressing inward sees a flare.
/// A character found inside is held at its last spot outside, or moved out to the nearest place outside.
/// Its inward velocity is cancelled. Nothing lifts, explodes or damages.
/// </summary>
internal static class Barrier
{
    /// <summary>
    /// A snapshot taken at Rebuild. Flags and bounds change only when the index revision changes.
    /// </summary>
    private sealed class Zone
    {
        public Territory T;
        public TerritoryGround Ground;
        public TerritoryFlags Flags;
        public float MinX, MinZ, MaxX, MaxZ;
        public BarrierMath.Pocket[] Pockets;

        public bool Governs(Vector3 p)
        {
            return BarrierMath.Governs(Ground, Pockets, p);
        }
    }

    /// <summary>
    /// Per character, keyed by instance ID. Last is the most recent spot known to be outside every
    /// stopping zone.
    /// </summary>
    private sealed class Track
    {
        public Vector3 Last;
        public bool HaveLast;
        public float LastAt;
        public int Seen;
        public float NextFlare;
        public float Dwell;
        public bool Resolved;
        public bool Hostile;
    }

    internal static void Tick(float dt)
    {
        if (TerritoryIndex.LocalRevision != _revision) Rebuild();
        if (_zones.Count == 0) return;
        Player lp = Player.m_localPlayer;
        if (lp == null) return;
        _nearTimer -= dt;
        if (_nearTimer <= 0f)
        {
            _nearTimer = NearSeconds;
            RefreshNear(lp.transform.position);
        }
        if (_near.Count == 0)
        {
            // With no zone near, every track is dropped. Any remembered spot would be stale on
            // return.
            if (_tracks.Count > 0) _tracks.Clear();
            return;
        }
        _playerId = lp.GetPlayerID();
        _isAdmin = TerritoryClient.IsAdmin;
        _bypass = TerritoryClient.AdminsBypass;
        float now = Time.time;
        int frame = Time.frameCount;
        List<Character> chars = Character.GetAllCharacters();
        for (int i = 0; i < chars.Count; i++)
        {
            Character c = chars[i];
            // per-character, not around the pass: one character failing can never cost the rest of this frame their hold
            if (c == null) continue;
            try { Process(c, lp, dt, now, frame); }
            catch (Exception e) { Failed(e); }
        }
        // one sync for the whole pass, done late
        if (_moved)
        {
            _moved = false;
            // Positions were written directly, so one sync lets physics see them before the next
            // query.
            Physics.SyncTransforms();
        }
        _pruneTimer -= dt;
        if (_pruneTimer <= 0f)
        {
            _pruneTimer = PruneSeconds;
            Prune(frame);
        }
    }

    private static void Rebuild()
    {
        _revision = TerritoryIndex.LocalRevision;
        _zones.Clear();
        _near.Clear();
        _tracks.Clear();
        // Zero makes the next check in Tick refresh _near in this same tick, not up to 0.25 s
        // later.
        _nearTimer = 0f;
        var all = TerritoryIndex.All;
        for (int i = 0; i < all.Count; i++)
        {
            Territory t = all[i];
            if (!BarrierMath.Active(t.Flags)) continue;
            var z = new Zone { T = t, Ground = t.Ground, Flags = t.Flags };
            z.Ground.Bounds(out z.MinX, out z.MinZ, out z.MaxX, out z.MaxZ);
            z.Pockets = BarrierMath.PocketsFor(all, i, z.MinX, z.MinZ, z.MaxX, z.MaxZ);
            _zones.Add(z);
        }
        // The arrays only grow. _near is a subset of _zones, so a zone count's worth of slots
        // always fits every reaching or stopping zone.
        if (_reach.Length < _zones.Count)
        {
            _reach = new Zone[_zones.Count];
            _stop = new Zone[_zones.Count];
        }
    }

    private static void RefreshNear(Vector3 at)
    {
        _near.Clear();
        for (int i = 0; i < _zones.Count; i++)
        {
            Zone z = _zones[i];
            // Zones are picked by the local player's position, not each character's. A creature
            // near a zone more than 220 m past this box is never checked.
            if (at.x < z.MinX - NearRange || at.x > z.MaxX + NearRange || at.z < z.MinZ - NearRange || at.z > z.MaxZ + NearRange) continue;
            _near.Add(z);
        }
    }

    private static void Prune(int frame)
    {
        _stale.Clear();
        foreach (KeyValuePair<int, Track> kv in _tracks)
            if (frame - kv.Value.Seen > StaleFrames) _stale.Add(kv.Key);
        for (int i = 0; i < _stale.Count; i++) _tracks.Remove(_stale[i]);
    }

    private static void Process(Character c, Player local, float dt, float now, int frame)
    {
        Vector3 p = c.transform.position;
        if (Character.InInterior(p) || c.IsDead()) return;
        int reaching = 0;
        for (int i = 0; i < _near.Count; i++)
        {
            Zone z = _near[i];
            float reachIn = BarrierMath.TrackMargin;
            // The cheap box test with a 14 m margin runs before the exact reach test.
            if (p.x < z.MinX - reachIn || p.x > z.MaxX + reachIn || p.z < z.MinZ - reachIn || p.z > z.MaxZ + reachIn) continue;
            if (BarrierMath.WithinReach(z.Ground, p, reachIn)) _reach[reaching++] = z;
        }
        // Returning before GetTrack leaves far characters untracked. Prune drops their old tracks
        // once they are 180 frames unseen.
        if (reaching == 0) return;
        bool isPlayer = c.IsPlayer();
        bool isLocal = isPlayer && c == local;
        Track t = GetTrack(c, frame);
        bool hostile = false;
        if (!isPlayer)
        {
            // If the view or scene is not ready, the creature is skipped and lookup is retried
            // next tick.
            if (!t.Resolved && !Resolve(c, t)) return;
            hostile = t.Hostile;
        }
        bool tame = !isPlayer && c.IsTamed();
        long pid = isPlayer ? ((Player)c).GetPlayerID() : 0L;
        int stopCount = 0;
        Zone hit = null;
        for (int i = 0; i < reaching; i++)
        {
            Zone z = _reach[i];
            bool member = isPlayer && z.T.IsMember(pid);
            // Admin rights and bypass count only for the local player.
            if (!BarrierMath.Stops(z.Flags, isPlayer, tame, hostile, member, isLocal && _isAdmin, isLocal && _bypass)) continue;
            _stop[stopCount++] = z;
            // the exact test names the governor: the first stopping zone that governs the spot
            if (hit == null && z.Governs(p)) hit = z;
        }
        if (stopCount == 0)
        {
            // With no zone stopping it, the old outside spot is forgotten, so a later hold cannot
            // drag the character back to it.
            t.HaveLast = false;
            t.Dwell = 0f;
            return;
        }
        if (hit == null)
        {
            t.Last = p;
            t.HaveLast = true;
            t.LastAt = now;
            Press(c, t, p, stopCount, isPlayer && !isLocal, dt, now);
            return;
        }
        // Dwell counts only time spent pressing from outside.
        t.Dwell = 0f;
        // Only the owner moves a character. Other clients just record and flare.
        bool mine = isLocal || (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner());
        if (!mine) return;
        // the local player is in a state where moving them is not safe: our memory must not drag them to a spot chosen during another state
        if (isLocal && !Holdable(local))
        {
            t.HaveLast = false;
            return;
        }
        Enforce(c, t, hit, stopCount, isPlayer, isLocal, p, now);
    }

    private static Track GetTrack(Character c, int frame)
    {
        int id = c.GetInstanceID();
        Track t;
        if (!_tracks.TryGetValue(id, out t))
        {
            t = new Track();
            _tracks[id] = t;
        }
        t.Seen = frame;
        return t;
    }

    // one prefab lookup per tracked creature, not per tick
    private static bool Resolve(Character c, Track t)
    {
        ZNetView nv = c.m_nview;
        ZNetScene scene = ZNetScene.instance;
        if (nv == null || !nv.IsValid() || scene == null) return false;
        t.Hostile = Hostility.IsHostile(scene.GetPrefab(nv.GetZDO().GetPrefab()));
        t.Resolved = true;
        return true;
    }

    // states where moving a character is not the same as a push at a door: dead, teleporting, a cutscene, the intro, a bed, attached, riding or on a ship
    private static bool Holdable(Player p)
    {
        if (p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.InIntro() || p.InBed()) return false;
        if (p.IsAttached() || p.IsRiding() || p.IsAttachedToShip()) return false;
        return p.GetStandingOnShip() == null;
    }

    private static void Enforce(Character c, Track t, Zone hit, int stopCount, bool isPlayer, bool isLocal, Vector3 p, float now)
    {
        HoldKind kind = BarrierMath.Decide(hit.Ground, hit.Pockets, t.HaveLast, t.Last, now - t.LastAt, p, BarrierMath.ExitMargin, out Vector3 to);
        if (kind == HoldKind.Free) return;
        // a resting place that another stopping zone governs is moved outside every stopping zone at once (one zone at a time can hand it back and forth between two that overlap), and the move becomes an eviction
        for (int k = 0; k < stopCount; k++)
        {
            if (!_stop[k].Governs(to)) continue;
            to = BarrierMath.NearestOutside(StopGround(stopCount), p, BarrierMath.ExitMargin);
            kind = HoldKind.Evict;
            break;
        }
        // Only evictions need a new height. A hold returns to a spot that was recorded as outside.
        if (kind == HoldKind.Evict) to = Settle(to, c.IsFlying(), isPlayer);
        BarrierMath.EdgeCrossing(hit.Ground, to, p, out Vector3 edge, out Vector3 outward);
        Rigidbody body = c.m_body;
        // Velocity is read before it is overwritten. The flare's strength comes from the inward
        // speed before cancelling.
        Vector3 velocity = body != null ? body.linearVelocity : Vector3.zero;
        float inward = BarrierMath.InwardSpeed(velocity, outward);
        if (body != null)
        {
            body.position = to;
            body.linearVelocity = BarrierMath.CancelInward(velocity, outward);
        }
        c.transform.position = to;
        _moved = true;
        // The recorded air altitude restarts at the new spot, so the drop from where the character
        // stood is not counted as a fall.
        if (kind == HoldKind.Evict) c.m_maxAirAltitude = to.y;
        // a hold and an eviction both leave the spot they settled as the memory for the next hold
        t.Last = to;
        t.HaveLast = true;
        t.LastAt = now;
        if (kind == HoldKind.Evict && TSConfig.Verbose.Value)
            Plugin.Debug($"barrier of '{hit.T.DisplayName}' moved {c.name} out: {p} -> {to}");
        // The floor of 0.2 keeps a hold visible even when the character is standing still.
        float strength = kind == HoldKind.Hold ? Mathf.Max(BarrierMath.Strength(inward), 0.2f) : EvictStrength;
        if (BarrierMath.FlareDue(ref t.NextFlare, now)) Flare(c, edge, outward, strength);
        if (isLocal) Say(hit, kind == HoldKind.Evict, now);
    }

    // every stopping zone's footprint as one ground: a spot outside it is outside them all
    private static TerritoryGround StopGround(int stopCount)
    {
        var parts = new List<TerritoryShape>();
        for (int k = 0; k < stopCount; k++)
            for (int i = 0; i < _stop[k].Ground.Count; i++) parts.Add(_stop[k].Ground[i]);
        return new TerritoryGround(parts[0], parts.GetRange(1, parts.Count - 1));
    }

    private static Vector3 Settle(Vector3 to, bool flying, bool probeFloor)
    {
        // Example: to.y 10 and ground 12 give a probe at 13. A floor found at 12.5 puts the player
        // at 12.7.
        float ground = GroundHeight(to);
        if (flying)
        {
            to.y = Mathf.Max(to.y, ground + 0.3f);
            return to;
        }
        if (probeFloor && ZoneSystem.instance != null)
        {
            Vector3 above = to;
            above.y = Mathf.Max(to.y, ground) + 1f;
            if (ZoneSystem.instance.FindFloor(above, out float floor))
            {
                to.y = floor + 0.2f;
                return to;
            }
        }
        to.y = Mathf.Max(to.y, ground + 0.3f);
        return to;
    }

    private static float GroundHeight(Vector3 p)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs != null && zs.GetGroundHeight(p, out float h)) return h;
        WorldGenerator wg = WorldGenerator.instance;
        // If neither height source exists, the spot's own height is kept.
        return wg == null ? p.y : wg.GetHeight(p.x, p.z);
    }

    private static void Press(Character c, Track t, Vector3 p, int stopCount, bool remotePlayer, float dt, float now)
    {
        Vector3 best = p, bestOut = Vector3.zero;
        float bestDist = float.MaxValue;
        for (int i = 0; i < stopCount; i++)
        {
            if (!BarrierMath.ClosestEdge(_stop[i].Ground, p, out Vector3 edge, out Vector3 outward, out float dist)) continue;
            if (dist >= bestDist) continue;
            best = edge;
            bestOut = outward;
            bestDist = dist;
        }
        // If no stopping zone yields an edge, there is nothing to flare at.
        if (bestDist == float.MaxValue) return;
        float inward = BarrierMath.InwardSpeed(c.GetVelocity(), bestOut);
        bool pressing = BarrierMath.Pressing(bestDist, BarrierMath.ReachFor(c.GetRadius()), inward);
        t.Dwell = BarrierMath.AdvanceDwell(t.Dwell, pressing, dt);
        if (!pressing) return;
        // A remote player must press for 0.35 s of built-up dwell before it flares.
        if (remotePlayer && t.Dwell < BarrierMath.RemotePlayerDwell) return;
        if (BarrierMath.FlareDue(ref t.NextFlare, now)) Flare(c, best, bestOut, BarrierMath.Strength(inward));
    }

    private static void Flare(Character c, Vector3 edge, Vector3 outward, float strength)
    {
        if (!TSConfig.BarrierEffects.Value) return;
        try
        {
            float ground = GroundHeight(edge);
            float height = c.GetHeight();
            // a flying thing's band reaches up to it from the ground, capped
            if (c.IsFlying()) height = Mathf.Min(height + Mathf.Max(0f, c.transform.position.y - ground), 40f);
            BarrierFlare.Flare(new Vector3(edge.x, ground, edge.z), outward, height, Mathf.Clamp01(strength));
        }
        catch (Exception e) { CosmeticFailed(e); }
    }

    private static void Say(Zone zone, bool always, float now)
    {
        // An eviction always shows the message and restarts the 6 s wait that holds must respect.
        if (!always && now - _lastSay < HoldMessageSeconds) return;
        _lastSay = now;
        try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "The runes of " + zone.T.DisplayName + " turn you back", 0, null, false, true); }
        catch (Exception e) { CosmeticFailed(e); }
    }

    // the flare is cosmetic: its failures are logged at most once every 30 s
    private static void CosmeticFailed(Exception ex)
    {
        if (Time.realtimeSinceStartup - _lastCosmeticError < 30f) return;
        _lastCosmeticError = Time.realtimeSinceStartup;
        Plugin.Log.LogError($"Runic barrier flare failed (cosmetic only, the barrier still holds; repeats suppressed for 30 s): {ex}");
    }

    // one broken iteration costs that character its hold for the tick, never the tick; logged at most once every 30 s
    private static void Failed(Exception ex)
    {
        if (Time.realtimeSinceStartup - _lastError < 30f) return;
        _lastError = Time.realtimeSinceStartup;
        Plugin.Log.LogError($"Runic barrier failed on one character (the rest are still held; repeats suppressed for 30 s): {ex}");
    }

    private const float NearRange = 220f;
    private const float NearSeconds = 0.25f;
    private const float PruneSeconds = 2f;
    private const int StaleFrames = 180;
    private const float HoldMessageSeconds = 6f;
    private const float EvictStrength = 0.6f;

    private static readonly List<Zone> _zones = new List<Zone>();
    private static readonly List<Zone> _near = new List<Zone>();
    private static Zone[] _reach = new Zone[4];
    private static Zone[] _stop = new Zone[4];
    private static readonly Dictionary<int, Track> _tracks = new Dictionary<int, Track>();
    private static readonly List<int> _stale = new List<int>();
    private static int _revision = -1;
    private static float _nearTimer, _pruneTimer, _lastSay = -1000f, _lastCosmeticError = -1000f, _lastError = -1000f;
    private static bool _moved;
    private static long _playerId;
    private static bool _isAdmin, _bypass;
}
