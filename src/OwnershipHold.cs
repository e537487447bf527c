using System.Collections.Generic;

namespace TerroritySmellatory
{
    /// <summary>
    /// Borrows a ZDO from its owner for a moment and gives it back. Runs on the server only.
    ///
    /// ZDOs are owner-authoritative: a field this server writes into someone else's ZDO is put back
    /// by that owner's next sync. While a claim runs, this server is the owner, so its write is the
    /// one that spreads; when the time is up, ownership returns to the owner it had.
    /// </summary>
    internal static class OwnershipHold
    {
        private struct Hold
        {
            public ZDO Zdo;
            public long Owner;
            public float Until;
        }

        private static readonly Dictionary<ZDOID, Hold> _holds = new Dictionary<ZDOID, Hold>();
        private static readonly List<ZDOID> _due = new List<ZDOID>();

        internal static bool IsHeld(ZDOID id)
        {
            return _holds.ContainsKey(id);
        }

        internal static void Claim(ZDO zdo, float now, float seconds)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }

            // A second claim on a held ZDO only extends it: the owner to hand back to is still the
            // one from before the first claim, not this server.
            if (_holds.TryGetValue(zdo.m_uid, out Hold hold))
            {
                hold.Until = now + seconds;
                _holds[zdo.m_uid] = hold;
                return;
            }

            _holds[zdo.m_uid] = new Hold { Zdo = zdo, Owner = zdo.GetOwner(), Until = now + seconds };
            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        internal static void Update(float now)
        {
            if (_holds.Count == 0)
            {
                return;
            }

            _due.Clear();
            foreach (var kv in _holds)
            {
                if (now >= kv.Value.Until)
                {
                    _due.Add(kv.Key);
                }
            }

            foreach (var id in _due)
            {
                Hold hold = _holds[id];
                _holds.Remove(id);
                // Handed back only while still ours: a ZDO destroyed meanwhile, or taken by another
                // peer, is left as it is.
                if (hold.Zdo.IsValid() && hold.Zdo.IsOwner())
                {
                    hold.Zdo.SetOwner(hold.Owner);
                }
            }
        }

        /// <summary>Forgets every claim; the world they belong to is gone.</summary>
        internal static void Clear()
        {
            _holds.Clear();
            _due.Clear();
        }
    }
}
