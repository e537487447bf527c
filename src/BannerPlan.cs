using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>What the plan is shown each frame. Time, Frozen and Blocked are the caller's to set.</summary>
    internal struct BannerInput
    {
        public int Governing;
        public bool GoverningAnnounces;
        public bool GoverningOutranks;
        public bool GoverningEnclosesEffective;
        public bool GoverningInsideEffective;
        public float Outside;
        public bool EffectiveAnnounces;
        /// <summary>No crossing is worked out: dead, teleporting, loading.</summary>
        public bool Frozen;
        /// <summary>The player cannot see a banner: a menu or window covers the screen.</summary>
        public bool Blocked;
        public float Time;
    }

    /// <summary>What to show this frame. Entry and Leave are territory ids, 0 for none.</summary>
    internal struct BannerStep
    {
        public bool Changed;
        public int Leave;
        public int Entry;
        /// <summary>True: the welcome is a plain centre line; false: the epic title.</summary>
        public bool EntryLine;
        public bool Stinger;
        public int Effective;
    }

    internal struct BannerSettings
    {
        public bool Enabled;
        public float Cooldown;
        public bool Epic;
        public bool StingerEvery;
        public bool StingerFirst;
    }

    /// <summary>
    /// Decides when the territory banner greets or says farewell.
    /// </summary>
    internal sealed class BannerPlan
    {
        /// <summary>
        /// Hysteresis: the old territory is held until the player is 3 m outside its ground, so
        /// walking along a border does not flicker between banners.
        /// </summary>
        internal const float HoldMetres = 3f;
        /// <summary>
        /// A delayed (epic) welcome that waits longer than 8 s is dropped unshown.
        /// </summary>
        internal const float MaxWait = 8f;

        // 0 is the outside.
        private int _effective;
        /// <summary>
        /// Whether this visit was welcomed. An unwelcomed visit can have its farewell held back by
        /// the cooldown.
        /// </summary>
        private bool _visitAnnounced;
        /// <summary>
        /// Set by PlayerGone. The next crossing says no farewell for wherever the player was
        /// before.
        /// </summary>
        private bool _arriving;

        private int _pending;
        private float _pendingSince;

        /// <summary>
        /// Last welcome and farewell time per territory id, for the cooldown. _seen holds ids
        /// welcomed at least once this session.
        /// </summary>
        private readonly Dictionary<int, float> _entered = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _farewelled = new Dictionary<int, float>();
        private readonly HashSet<int> _seen = new HashSet<int>();

        internal int Effective { get { return _effective; } }
        internal int Pending { get { return _pending; } }

        internal BannerInput Observe(Vector3 position, Territory lastKnown, out Territory governing, out Territory current)
        {
            governing = TerritoryIndex.GoverningAt(position);
            current = null;
            bool governingFirst = false;
            if (_effective != 0)
            {
                var all = TerritoryIndex.All;
                // The loop stops once current is found, so governingFirst is true only when governing
                // comes before current in All. That order is what "outranks" means here.
                for (int i = 0; i < all.Count && current == null; i++)
                {
                    if (all[i] == governing)
                    {
                        governingFirst = true;
                    }
                    if (all[i].Id == _effective)
                    {
                        current = all[i];
                    }
                }
            }

            // If the effective territory is no longer in the index, lastKnown still supplies its
            // Announce flag for the farewell.
            var known = current ?? (lastKnown != null && lastKnown.Id == _effective ? lastKnown : null);
            return new BannerInput
            {
                Governing = governing != null ? governing.Id : 0,
                GoverningAnnounces = governing != null && governing.Has(TerritoryFlags.Announce),
                GoverningOutranks = governing != null && current != null && governing != current
                                    && governingFirst,
                GoverningEnclosesEffective = governing != null && current != null
                                             && governing != current && !governingFirst
                                             && (governing.Ground.Contains(current.Center)
                                                 || TerritoryIndex.IsInside(current.Id, governing.Id)),
                GoverningInsideEffective = governing != null && current != null && governing != current
                                           && governingFirst
                                           && (current.Ground.Contains(governing.Center)
                                               || TerritoryIndex.IsInside(governing.Id, current.Id)),
                Outside = current != null ? current.Ground.DistanceOutside(position) : float.PositiveInfinity,
                EffectiveAnnounces = known != null && known.Has(TerritoryFlags.Announce),
            };
        }

        internal BannerStep Step(in BannerInput look, in BannerSettings settings)
        {
            // While frozen no crossing is worked out, but a pending welcome can still be dropped
            // by Deliver. _arriving survives only frozen steps.
            var step = new BannerStep();
            if (!look.Frozen)
            {
                int next = Next(in look);
                if (next != _effective)
                {
                    Cross(ref step, next, in look, in settings);
                }
                _arriving = false;
            }
            Deliver(ref step, in look, in settings);
            step.Effective = _effective;
            return step;
        }

        /// <summary>The player's gone: nothing is pending and the next sighting is an arrival.</summary>
        internal void PlayerGone()
        {
            _pending = 0;
            _arriving = true;
        }

        internal void ResetSession()
        {
            _effective = 0;
            _visitAnnounced = false;
            _arriving = false;
            _pending = 0;
            _pendingSince = 0f;
            _entered.Clear();
            _farewelled.Clear();
            _seen.Clear();
        }

        private int Next(in BannerInput look)
        {
            int governing = look.Governing;
            // From the outside (0) the move to the governing territory is immediate, with no hold.
            if (governing == _effective || _effective == 0)
            {
                return governing;
            }
            if (governing != 0 && look.GoverningOutranks)
            {
                return governing;
            }
            // Hold the old territory while still near its ground.
            if (!(look.Outside < HoldMetres))
            {
                return governing;
            }
            return _effective;
        }

        private void Cross(ref BannerStep step, int next, in BannerInput look, in BannerSettings settings)
        {
            int old = _effective;
            bool oldAnnounced = _visitAnnounced;
            _effective = next;
            _visitAnnounced = false;
            _pending = 0;
            step.Changed = true;
            if (!settings.Enabled)
            {
                return;
            }
            // Stepping back out of an inner territory into an enclosing one already welcomed is a return.
            bool returned = look.GoverningEnclosesEffective && _seen.Contains(next);
            if (next != 0 && look.GoverningAnnounces && !returned)
            {
                // A cooled-down welcome is skipped silently, and the visit stays unannounced.
                if (Cooling(_entered, next, look.Time, settings.Cooldown))
                {
                    return;
                }
                if (!settings.Epic)
                {
                    Announce(ref step, next, look.Time, in settings, true);
                }
                else
                {
                    // Deliver runs later in this same Step, so unless the player is blocked or
                    // frozen, the epic welcome shows this frame.
                    _pending = next;
                    _pendingSince = look.Time;
                }
                return;
            }
            // No farewell when moving into a territory inside the one being left, or right after
            // PlayerGone.
            if (old != 0 && look.EffectiveAnnounces && !_arriving && !look.GoverningInsideEffective)
            {
                // No farewell for a visit that was never welcomed, while it is cooling down.
                if (!oldAnnounced && Cooling(_farewelled, old, look.Time, settings.Cooldown))
                {
                    return;
                }
                step.Leave = old;
                _farewelled[old] = look.Time;
            }
        }

        private void Deliver(ref BannerStep step, in BannerInput look, in BannerSettings settings)
        {
            if (_pending == 0)
            {
                return;
            }
            // Dropped when the banner is off, no longer epic, or has waited too long;
            // otherwise it is paused while the player cannot see it.
            if (!settings.Enabled || !settings.Epic || look.Time - _pendingSince > MaxWait)
            {
                _pending = 0;
                return;
            }
            if (look.Blocked || look.Frozen)
            {
                return;
            }
            Announce(ref step, _pending, look.Time, in settings, false);
            _pending = 0;
        }

        private void Announce(ref BannerStep step, int id, float time, in BannerSettings settings, bool line)
        {
            bool first = _seen.Add(id);
            step.Entry = id;
            step.EntryLine = line;
            // A stinger plays only with an epic (delayed) welcome, never with the plain line.
            step.Stinger = !line && (settings.StingerEvery || (settings.StingerFirst && first));
            _entered[id] = time;
            _visitAnnounced = true;
        }

        private static bool Cooling(Dictionary<int, float> said, int id, float time, float cooldown)
        {
            float last;
            // A cooldown of zero or less disables it.
            return cooldown > 0f && said.TryGetValue(id, out last) && time - last < cooldown;
        }
    }
}
