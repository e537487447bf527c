using HarmonyLib;
using UnityEngine;

namespace TerroritySmellatory
{
    // Territory guards: Dvergr posted by the server at the posts of territories that have guards, on
    // dry ground. The posts are checked every few seconds, and at once when the territory index or the
    // guard settings change. A player calls the guards with a phrase in chat: a guard within the call
    // radius is sent against the threat, otherwise a temporary guard is made beside the caller.
    //
    // Posted guards are ZDOs authored on the server into the save itself. A post that would stand
    // under water and has no dry ground free in its part gets no guard.
    internal static class Guards
    {
        internal const string PostedPrefab = "TS_TerritoryGuard";
        internal const string CalledPrefab = "TS_TerritoryGuardCalled";
        internal static readonly int PostedHash = PostedPrefab.GetStableHashCode();
        internal static readonly int CalledHash = CalledPrefab.GetStableHashCode();
        private const string DonorPrefab = "Dverger";

        private static GameObject _box;
        private const float ReconcileSeconds = 5f;

        internal static bool IsGuardPrefab(string name) =>
            name == PostedPrefab || name == CalledPrefab;
        internal static bool IsGuardPrefab(int hash) =>
            hash == PostedHash || hash == CalledHash;

        private static readonly System.Collections.Generic.Dictionary<string, GameObject> _built =
            new System.Collections.Generic.Dictionary<string, GameObject>();

        // ---------- prefabs ----------

        // On each machine (the prefab is this machine's own construction). ZNetScene.Awake runs again for
        // every scene, so registration must be repeatable.
        private static void Register(ZNetScene zns)
        {
            // An empty prefab list means the scene is not filled yet, so registration waits for a
            // later Awake.
            if (zns == null || zns.m_prefabs == null || zns.m_prefabs.Count == 0) return;

            if (_box == null)
            {
                _box = new GameObject("TS_GuardPrefabs");
                // Children of an inactive object do not wake. The built copies stay dormant
                // templates, and surviving scene loads lets them be reused.
                _box.SetActive(false);
                Object.DontDestroyOnLoad(_box);
            }

            foreach (string name in new[] { PostedPrefab, CalledPrefab })
            {
                // Also rebuilds when the stored prefab has been destroyed.
                if (!_built.TryGetValue(name, out GameObject prefab) || prefab == null)
                {
                    prefab = BuildPrefab(zns, name, persistent: name == PostedPrefab);
                    if (prefab == null) continue;   // no donor this machine; try again on the next Awake
                    _built[name] = prefab;
                }

                // Awake runs again per scene, so the prefab is added to the list only once. The
                // hash key must match PostedHash and CalledHash.
                if (!zns.m_prefabs.Contains(prefab)) zns.m_prefabs.Add(prefab);
                zns.m_namedPrefabs[name.GetStableHashCode()] = prefab;
            }
        }

        internal static void ArmPrefabs()
        {
            foreach (GameObject prefab in _built.Values)
            {
                // Skips prefabs whose objects were destroyed.
                if (prefab != null) GuardWeapon.Arm(prefab.GetComponent<Humanoid>());
            }
        }

        // `Awake` is `private` in ZNetScene, so Harmony is given the method by name.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class RegisterPatch
        {
            private static void Postfix(ZNetScene __instance)
            {
                try { Register(__instance); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError(
                        $"[guards] could not register the guard prefabs, so there are no guards this session: {e}");
                }
            }
        }

        private static GameObject BuildPrefab(ZNetScene zns, string name, bool persistent)
        {
            GameObject donor = zns.GetPrefab(DonorPrefab);
            if (donor == null)
            {
                Plugin.Log.LogWarning($"[guards] {name}: the Dvergr is not in this game, so there are no guards");
                return null;
            }

            // Built under the inactive box so the copy's components never start.
            GameObject dvergr = Object.Instantiate(donor, _box.transform, worldPositionStays: false);
            dvergr.name = name;

            Strip<CharacterDrop>(dvergr);   // no loot
            Strip<NpcTalk>(dvergr);         // no talking
            // Includes components on inactive children.
            foreach (LevelEffects le in dvergr.GetComponentsInChildren<LevelEffects>(true))
                Object.DestroyImmediate(le);

            Humanoid humanoid = dvergr.GetComponent<Humanoid>();
            humanoid.m_name = "Territory guard";
            humanoid.m_group = "TS_Guard";
            humanoid.m_faction = Character.Faction.Dverger;
            humanoid.m_hideHud = true;
            humanoid.m_boss = false;

            GuardWeapon.Arm(humanoid);

            MonsterAI ai = dvergr.GetComponent<MonsterAI>();
            ai.m_aggravatable = false;
            ai.m_attackPlayerObjects = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_enableHuntPlayer = false;                      // she answers, she does not hunt
            ai.m_randomMoveRange = 2f;
            ai.m_randomMoveInterval = 8f;
            ai.m_maxChaseDistance = 60f;                        // she does not leave her territory to run someone down

            // The ZDO is authored on the server; persistence marks the kind that belongs in the save.
            ZNetView nview = dvergr.GetComponent<ZNetView>();
            // Only the posted kind is persistent.
            nview.m_persistent = persistent;
            nview.m_distant = false;
            nview.m_type = ZDO.ObjectType.Default;
            nview.m_syncInitialScale = false;

            dvergr.AddComponent<TerritoryGuard>();
            return dvergr;
        }

        private static void Strip<T>(GameObject go) where T : Component
        {
            T c = go.GetComponent<T>();
            if (c != null) Object.DestroyImmediate(c);
        }

        // ---------- the posted rank ----------

        // On the server: make the posts that ought to have guards have them, and take guards from posts
        // that are no longer wanted. Existing guards on a wanted post are kept where they stand.
        private static ZNetScene _scene;
        private static int _scanIndex;
        private static bool _scanning;
        private static float _nextReconcile;
        private static readonly System.Collections.Generic.List<ZDO> _scan = new System.Collections.Generic.List<ZDO>();
        private static int _indexRevision = -1;
        private static int _configStamp;

        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            ZNetScene zns = ZNetScene.instance;
            if (net == null || zns == null || ZDOMan.instance == null || !net.IsServer())
            {
                // Leaving the server role drops all per-world state.
                if (_scene != null) Reset();
                return;
            }

            // The scene is rebuilt whenever somebody leaves a world.
            if (!ReferenceEquals(zns, _scene)) { Reset(); _scene = zns; }

            // Nothing can be posted before the saved territories are here: an empty index would sweep away
            // every guard whose territory was simply not loaded yet.
            if (!zns.HasPrefab(PostedHash) || !TerritoryStore.IsLoaded) return;

            // A scan starts every few seconds, when the territory index changes, or when the guard
            // settings change.
            int stamp = TSConfig.GuardsPerPart.Value * 1000 + TSConfig.MaxGuardsPerTerritory.Value;
            // A change during a running scan is picked up only after that scan ends, because the
            // revision and stamp are compared again then.
            if (!_scanning && (Time.time >= _nextReconcile ||
                               TerritoryIndex.LocalRevision != _indexRevision ||
                               stamp != _configStamp))
            {
                _indexRevision = TerritoryIndex.LocalRevision;
                _configStamp = stamp;
                _scanning = true;
                _scanIndex = 0;
                _scan.Clear();
            }
            if (!_scanning) return;

            // The iterative search spreads the walk over several frames.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PostedPrefab, _scan, ref _scanIndex)) return;

            _scanning = false;
            // The five seconds count from the end of a scan, not its start.
            _nextReconcile = Time.time + ReconcileSeconds;
            Reconcile(_scan);
            _scan.Clear();
        }

        private static void Reset()
        {
            _scene = null;
            _scan.Clear();
            _scanning = false;
            _nextReconcile = 0f;
            _indexRevision = -1;
            // These caches belong to one world and must not carry into the next.
            _waterWarned.Clear();
            _dry.Clear();
            _movedLogged.Clear();
            _lastCall.Clear();
        }

        /// <summary>
        /// Territory id in the high bits, post index in the low 16. Territory 3, post 2 gives
        /// 0x30002 (196610). A post of -1 masks to 0xFFFF, so temporary guards and guards with no
        /// post key never match a ring post. Post indices must stay below 65536 to keep keys
        /// distinct.
        /// </summary>
        private static long PostKey(int territory, int post) => ((long)territory << 16) | (uint)(post & 0xFFFF);

        private static void Reconcile(System.Collections.Generic.List<ZDO> existing)
        {
            // Desired: the posts of every territory with guards, each moved to dry ground where it can be.
            int perPart = TSConfig.GuardsPerPart.Value;
            int cap = TSConfig.MaxGuardsPerTerritory.Value;

            var wanted = new System.Collections.Generic.Dictionary<long, GuardPost>();
            var owner = new System.Collections.Generic.Dictionary<long, Territory>();
            var seenTerritory = new System.Collections.Generic.HashSet<int>();
            foreach (Territory t in TerritoryIndex.All)
            {
                // Id 0 is what a guard without a territory key reads, and ids of 0 or below are
                // never wanted, so such guards are always removed. A territory listed twice is
                // laid out only once.
                if (t.Id <= 0 || !seenTerritory.Add(t.Id) || !t.Has(TerritoryFlags.Guards)) continue;
                // Posts are placed in order, and each dry spot is chosen away from those placed
                // before it. Reordering the posts changes both the spots and the cache keys.
                var taken = new System.Collections.Generic.List<GuardPost>();
                foreach (GuardPost p in GuardMath.Posts(t, perPart, cap))
                {
                    long key = PostKey(t.Id, p.Index);
                    GuardPost ground = OnDryGround(t, p, key, taken);
                    taken.Add(ground);
                    wanted[key] = ground;
                    owner[key] = t;
                }
            }

            bool writable = TerritoryStore.Writable;
            var have = new System.Collections.Generic.HashSet<long>();
            int removed = 0;
            int added = 0;

            // A guard already standing on a wanted post keeps that post. One on a post nobody needs any more
            // is taken away - but only while the store is writable.
            foreach (ZDO z in existing)
            {
                if (z == null || !z.IsValid()) continue;
                int t = z.GetInt(TerritoryGuard.TerritoryKey, 0);
                int post = z.GetInt(TerritoryGuard.PostKey, -1);
                long key = PostKey(t, post);
                // Guards without a recorded spot are judged by where they stand now.
                Vector3 at = z.GetVec3(TerritoryGuard.AtKey, z.GetPosition());

                // have.Add lets only the first guard claim a post. A second ZDO on the same key is
                // removed as a duplicate. A guard whose recorded spot no longer matches the post's
                // current position is also removed, and a new one is posted.
                if (wanted.TryGetValue(key, out GuardPost ring) && GuardMath.SamePost(ring, at.x, at.z) &&
                    have.Add(key))
                {
                    continue;   // keep this one where it stands
                }

                // While the store is read-only, every existing guard stays. Marking its key keeps
                // the next loop from posting a second guard beside it.
                if (!writable) { have.Add(key); continue; }
                Remove(z); removed++;
            }

            foreach (var kv in wanted)
            {
                if (have.Contains(kv.Key)) continue;
                // An underwater post yields null and is not counted. It is tried again on every
                // scan, but warned about only once.
                if (CreatePosted(owner[kv.Key], kv.Value) != null) added++;
            }

            if (added > 0 || removed > 0)
            {
                Plugin.Log.LogInfo($"[guards] posts: {added} guard(s) posted, {removed} taken away; " +
                                   $"{wanted.Count} post(s) in {System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(owner.Values))} territory(ies) with guards");
            }
        }

        private static void Remove(ZDO z)
        {
            // The server makes itself owner before destroying, so the destroy is issued by the
            // ZDO's owner.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // The position a post's guard stands at: the ring post itself when it is dry, else dry ground
        // found in its part away from the posts already taken. Cached per post, keyed on the ring post
        // plus the posts already claimed ahead of this one.
        private static readonly System.Collections.Generic.Dictionary<long, System.ValueTuple<float, float, int, GuardPost>> _dry
            = new System.Collections.Generic.Dictionary<long, System.ValueTuple<float, float, int, GuardPost>>();
        private static readonly System.Collections.Generic.HashSet<long> _movedLogged =
            new System.Collections.Generic.HashSet<long>();

        private static GuardPost OnDryGround(Territory t, GuardPost ring, long key, System.Collections.Generic.List<GuardPost> taken)
        {
            // The cache holds only while the ring position and the earlier posts are unchanged.
            // The hash depends on order, so the same spots in another order count as a change.
            int takenHash = TakenHash(taken);
            if (_dry.TryGetValue(key, out System.ValueTuple<float, float, int, GuardPost> cached) &&
                cached.Item1 == ring.X && cached.Item2 == ring.Z && cached.Item3 == takenHash)
            {
                return cached.Item4;
            }

            GuardPost dry = ring;
            // When no dry spot is found, the ring post itself is kept and cached. CreatePosted
            // then refuses it, so the search is not repeated every scan.
            if (GuardMath.TryDry(t.GetPart(ring.Part), ring, IsDry, taken, out GuardPost found))
            {
                dry = found;
                if (found.X != ring.X || found.Z != ring.Z)
                {
                    // Logged once per post until the scene is reset.
                    if (_movedLogged.Add(key))
                    {
                        Plugin.Log.LogInfo($"[guards] '{t.DisplayName}' post {ring.Index + 1} would stand under water at " +
                                           $"({ring.X:0}, {ring.Z:0}): it stands on dry ground at ({found.X:0}, {found.Z:0}) " +
                                           $"instead, {Vector2.Distance(new Vector2(ring.X, ring.Z), new Vector2(found.X, found.Z)):0} m off");
                    }
                }
            }

            _dry[key] = (ring.X, ring.Z, takenHash, dry);
            return dry;
        }

        private static int TakenHash(System.Collections.Generic.List<GuardPost> taken)
        {
            unchecked
            {
                // Overflow wraps inside unchecked. An empty list gives 17.
                int h = 17;
                foreach (GuardPost p in taken) h = (h * 31 + p.X.GetHashCode()) * 31 + p.Z.GetHashCode();
                return h;
            }
        }

        // Above the water, with a little margin.
        private static bool IsDry(float x, float z) => GroundY(x, z) >= WaterLevel - 0.3f;
        private static float WaterLevel =>
            ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        // The ground height: read from a loaded zone, else taken from the world generator.
        private static float GroundY(float x, float z)
        {
            var at = new Vector3(x, 0f, z);
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(at))
                return ZoneSystem.instance.GetGroundHeight(at);

            // With no height source, the ground reads as the water level, and so counts as dry.
            if (WorldGenerator.instance == null) return WaterLevel;
            return WorldGenerator.instance.GetHeight(x, z);
        }

        // A post that would stand under water is logged once and left empty.
        private static readonly System.Collections.Generic.HashSet<long> _waterWarned =
            new System.Collections.Generic.HashSet<long>();

        private static ZDO CreatePosted(Territory t, GuardPost p)
        {
            float y = GroundY(p.X, p.Z);
            // Uses the same 0.3 m margin as IsDry, so a spot TryDry accepted is never refused
            // here.
            if (y < WaterLevel - 0.3f)
            {
                if (_waterWarned.Add(PostKey(t.Id, p.Index)))
                {
                    Plugin.Log.LogWarning(
                        $"[guards] '{t.DisplayName}' post {p.Index + 1} would stand under water at ({p.X:0}, {p.Z:0}) " +
                        "and its part has no dry ground free to move it to: no guard there");
                }
                return null;
            }

            // Set 0.4 m above the ground.
            var pos = new Vector3(p.X, y + 0.4f, p.Z);
            GuardMath.LookFor(t.Id, p.Index, out bool female, out string name);
            return Author(PostedPrefab, pos, p.Yaw, persistent: true, z =>
            {
                z.Set(TerritoryGuard.TerritoryKey, t.Id);
                z.Set(TerritoryGuard.PostKey, p.Index);
                z.Set(TerritoryGuard.AtKey, pos);
                z.Set(TerritoryGuard.YawKey, p.Yaw);
                z.Set(TerritoryGuard.NameKey, name);
                z.Set(TerritoryGuard.FemaleKey, female);
                // Where she was set down.
                z.Set(ZDOVars.s_spawnPoint, pos);
            });
        }

        private static ZDO Author(string prefab, Vector3 pos, float yaw, bool persistent, System.Action<ZDO> keys)
        {
            int h = prefab.GetStableHashCode();
            ZDO z = ZDOMan.instance.CreateNewZDO(pos, h);
            z.SetPrefab(h);
            z.SetPosition(pos);
            z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            // Only posted guards are persistent and kept in the save. Called guards are not.
            z.Persistent = persistent;
            z.Distant = false;
            z.Type = ZDO.ObjectType.Default;
            // Keys are written before the sector is marked dirty, so the first sync already
            // carries them.
            keys(z);
            ZDOMan.instance.SetDirtySector(z);
            return z;
        }

        // ---------- answering ----------

        private const float ThreatRange = 40f;   // how far from the caller a threat is looked for
        /// <summary>
        /// The server accepts up to 70 m while the caller searches 40 m, leaving room for the
        /// threat or the caller to move before the server checks.
        /// </summary>
        private const float ThreatReach = 70f;   // how far from the caller the server still accepts a threat

        internal static void Call()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null) return;

            Territory t = TerritoryIndex.GoverningAt(me.transform.position);
            if (t == null || !t.Has(TerritoryFlags.Guards)) { Show("No guards watch this place."); return; }
            if (Time.time - _lastLocalCall < TSConfig.GuardCallCooldown.Value)
            { Show("The guards are still catching their breath."); return; }
            // The cooldown is spent before the threat search, so a call that finds nothing still
            // has to wait. Starting at -1000 lets the first call through.
            _lastLocalCall = Time.time;

            Character threat = FindThreat(me, ThreatRange);
            if (threat == null) { Show("The guards see no threat."); return; }

            ZDOID id = threat.GetZDOID();
            // A threat with no network object gets no answer, and the cooldown is already spent.
            if (id == ZDOID.None) return;

            // The host answers itself directly, with its own session id as the cooldown key, which
            // it shares with the peers' keys.
            if (ZNet.instance.IsServer()) { Show(OnCall(ZDOMan.GetSessionID(), me.transform.position, id)); return; }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null || peer.m_rpc == null) return;
            peer.m_rpc.Invoke(Protocol.RpcGuardCall, id);
        }

        // The nearest alert enemy of a monster faction - an idle creature is not a threat.
        private static Character FindThreat(Player me, float range)
        {
            Character best = null;
            // Only threats inside the range count. On equal distance the first one found stays.
            float bestD = range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead() || c.IsTamed()) continue;
                if (c is Player || TerritoryGuard.IsGuard(c)) continue;

                float d = Vector3.Distance(c.transform.position, me.transform.position);
                if (d > bestD) continue;

                BaseAI ai = c.GetBaseAI();
                if (ai == null || !ai.IsAlerted()) continue;
                if (!IsMonsterFaction(c.GetFaction())) continue;
                if (!BaseAI.IsEnemy(me, c)) continue;

                best = c; bestD = d;
            }
            return best;
        }

        private static bool IsMonsterFaction(Character.Faction f) =>
            f != Character.Faction.AnimalsVeg && f != Character.Faction.Players &&
            f != Character.Faction.Dverger && f != Character.Faction.Boss &&
            f != Character.Faction.PlayerSpawned;

        private static void Show(string text)
        {
            if (string.IsNullOrEmpty(text) || MessageHud.instance == null) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }

        internal static void OnNotice(ZRpc rpc, string text)
        {
            if (Player.m_localPlayer != null) Show(text);
        }

        // ---------- a guard call, server side ----------

        internal static void OnPeerCall(ZNetPeer peer, ZDOID target)
        {
            try
            {
                if (peer == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;

                // The caller's character position when it is known, else the peer's reference position.
                ZDO caller = !peer.m_characterID.IsNone() && ZDOMan.instance != null
                    ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                Vector3 at = caller != null ? caller.GetPosition() : peer.GetRefPos();
                string notice = OnCall(peer.m_uid, at, target);
                if (!string.IsNullOrEmpty(notice) && peer.m_rpc != null)
                    peer.m_rpc.Invoke(Protocol.RpcGuardNotice, notice);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[guards] a guard call from peer {peer?.m_uid}: {e}");
            }
        }

        private static float _lastLocalCall = -1000f;
        private static readonly System.Collections.Generic.Dictionary<long, float> _lastCall =
            new System.Collections.Generic.Dictionary<long, float>();

        // The caller names what it is fighting; the server checks the threat and the ground, and answers
        // with the notice the caller is shown.
        internal static string OnCall(long caller, Vector3 at, ZDOID target)
        {
            // Without the called prefab (no donor on this machine), no call is answered, even when
            // a posted guard is near.
            if (ZDOMan.instance == null || ZNetScene.instance == null || !ZNetScene.instance.HasPrefab(CalledHash))
                return "No guard answers.";

            float now = Time.time;
            if (_lastCall.TryGetValue(caller, out float last) && now - last < TSConfig.GuardCallCooldown.Value)
                return "The guards are still catching their breath.";
            // Stamped before the territory and threat checks, so a refused call still uses the
            // cooldown.
            _lastCall[caller] = now;

            Territory t = TerritoryIndex.GoverningAt(at);
            if (t == null || !t.Has(TerritoryFlags.Guards)) return "No guards watch this place.";

            ZDO tz = ZDOMan.instance.GetZDO(target);
            if (!ValidThreat(tz, at)) return "The guards see no threat.";
            Vector3 aim = tz.GetPosition();

            // A guard of this territory within the radius is sent against the threat. Otherwise a
            // temporary guard is made beside the caller, facing the threat.
            ZDO guard = NearestGuard(t.Id, at, TSConfig.GuardCallRadius.Value);
            if (guard != null)
            {
                // Routed to whichever machine owns the guard's ZDO.
                ZRoutedRpc.instance.InvokeRoutedRPC(guard.GetOwner(), guard.m_uid, TerritoryGuard.GoRpc, target);
                Plugin.Debug($"[guards] '{t.DisplayName}': peer {caller} called; {guard.GetString(TerritoryGuard.NameKey, "a guard")} sent against {target}");
                return "A guard answers your call.";
            }

            Vector3 away = aim - at; away.y = 0f;
            // A threat within 0.1 m horizontally gives no direction, so the guard faces world
            // forward. For a threat 4 m east, away is (1,0,0), the guard is set 3 m east and 0.3 m
            // up, and yaw is 90°.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            // The height follows the caller's y, not the ground.
            var pos = at + away * 3f + Vector3.up * 0.3f;
            float yaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;

            // Looks are picked from the current time in milliseconds.
            GuardMath.LookFor((uint)(now * 1000f), out bool female, out string name);
            ZDO made = Author(CalledPrefab, pos, yaw, persistent: false, z =>
            {
                z.Set(TerritoryGuard.TerritoryKey, t.Id);
                z.Set(TerritoryGuard.PostKey, -1);
                z.Set(TerritoryGuard.NameKey, name);
                z.Set(TerritoryGuard.FemaleKey, female);
                z.Set(TerritoryGuard.TempKey, true);
                z.Set(TerritoryGuard.TargetKey, target);
                // Where she was set down.
                z.Set(ZDOVars.s_spawnPoint, pos);
            });

            // The temporary guard is owned by the caller.
            made.SetOwner(caller);
            Plugin.Debug($"[guards] '{t.DisplayName}': peer {caller} called; no guard within {TSConfig.GuardCallRadius.Value:0} m, " +
                $"{name} came at {pos}");
            return "The guards come.";
        }

        // The named target must be real, near the caller, not a guard, a monster-faction character by its
        // prefab, alert and not tamed.
        private static bool ValidThreat(ZDO tz, Vector3 caller)
        {
            if (tz == null || !tz.IsValid()) return false;
            if (Vector3.Distance(tz.GetPosition(), caller) > ThreatReach) return false;

            // The server judges by the prefab's components and the ZDO's alert and tamed keys, so
            // the threat needs no live instance on the server.
            int p = tz.GetPrefab();
            if (IsGuardPrefab(p)) return false;

            GameObject prefab = ZNetScene.instance.GetPrefab(p);
            Character c = prefab != null ? prefab.GetComponent<Character>() : null;
            BaseAI ai = prefab != null ? prefab.GetComponent<BaseAI>() : null;
            if (c == null || ai == null) return false;
            if (c is Player || !IsMonsterFaction(c.m_faction)) return false;
            return tz.GetBool(ZDOVars.s_alert, false) && !tz.GetBool(ZDOVars.s_tamed, false);
        }

        private static ZDO NearestGuard(int territory, Vector3 at, float radius)
        {
            // The shared list is cleared before and after use, so this method must not run inside
            // itself.
            _near.Clear();
            // One zone per 64 m of radius, from 1 to 7. A 100 m radius searches 2 zones around the
            // caller, and the distance check below trims the result to the true radius.
            int zones = Mathf.Clamp(Mathf.CeilToInt(radius / ZoneSystem.c_ZoneSize), 1, 7);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                                              new SimulationDistance(zones, 0, true), _near, null);
            ZDO best = null;
            float bestD = radius;
            foreach (ZDO z in _near)
            {
                // Posted and temporary guards both count, so an earlier temporary guard of this
                // territory can be sent.
                if (z == null || !IsGuardPrefab(z.GetPrefab())) continue;
                if (z.GetInt(TerritoryGuard.TerritoryKey, 0) != territory) continue;
                float d = Vector3.Distance(z.GetPosition(), at);
                if (d > bestD) continue;
                best = z; bestD = d;
            }
            _near.Clear();
            return best;
        }

        private static readonly System.Collections.Generic.List<ZDO> _near = new System.Collections.Generic.List<ZDO>();

        // Nothing hurts a guard.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class RpcDamagePatch
        {
            /// <summary>
            /// Low priority runs this after prefixes of normal priority. Returning false for a
            /// guard skips the game's damage handling.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(Character __instance) => !TerritoryGuard.IsGuard(__instance);
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        internal static class ApplyDamagePatch
        {
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(Character __instance) => !TerritoryGuard.IsGuard(__instance);
        }

        // A guard's own hover text and name; the prefab names above are never shown.
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        internal static class HoverTextPatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                TerritoryGuard g = TerritoryGuard.Of(__instance);
                // Of gives null for anything that is not a guard, so other hover text passes
                // unchanged.
                if (g != null) __result = g.HoverText();
            }
        }

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        internal static class HoverNamePatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                TerritoryGuard g = TerritoryGuard.Of(__instance);
                if (g != null) __result = g.HoverName();
            }
        }

        // A phrase said in chat is a call. The chat line itself is let through untouched.
        [HarmonyPatch(typeof(Chat), "SendText")]
        internal static class ChatPatch
        {
            private static void Postfix(string text)
            {
                try
                {
                    // Runs after the line is sent. Any error is caught here, so chat itself is
                    // never affected.
                    if (GuardMath.ContainsCall(text, TSConfig.GuardCallWords.Value))
                        Guards.Call();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[guards] reading a chat line for a guard call: " + e.Message);
                }
            }
        }
    }
}
