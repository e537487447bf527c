using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// Where the local player stands, and what that does to them: the entry and exit banners, a
    /// territory's forced PvP, and the sanctuary effect. BannerPlan decides when a banner shows and
    /// BannerNotch what its PvP line says; this only drives them, once a frame.
    /// </summary>
    internal static class Presence
    {
        private static readonly BannerPlan _plan = new BannerPlan();

        /// <summary>The territory in force where the local player stands; null in open country or with no player.</summary>
        internal static Territory Current { get; private set; }

        /// <summary>
        /// The PvP state the current territory forces, or null when it leaves the choice to the
        /// player. The inventory's toggle is held to it meanwhile.
        /// </summary>
        internal static bool? ForcedPvP { get; private set; }

        // The last territory the player was in, so a farewell still has its name and text after the
        // territory itself is deleted.
        private static Territory _lastKnown;
        // The player's own PvP choice from before a territory forced it, given back on leaving.
        private static bool? _ownPvP;
        // The PvP change made by the last crossing, kept for its welcome: BannerPlan may hold an epic
        // welcome back for frames after the crossing that changed it.
        private static bool? _welcomePvP;

        internal static void Tick(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _plan.PlayerGone();
                Current = null;
                ForcedPvP = null;
                _ownPvP = null;
                _welcomePvP = null;
                return;
            }

            BannerInput look = _plan.Observe(player.transform.position, _lastKnown,
                out Territory governing, out Territory current);
            look.Time = Time.time;
            look.Frozen = player.IsDead() || player.IsTeleporting();
            look.Blocked = Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || TerritoryPanel.IsOpen;
            BannerSettings settings = Settings();
            BannerStep step = _plan.Step(in look, in settings);

            Territory now = Live(step.Effective, governing, current);
            Territory left = step.Leave == 0 ? null
                : TerritoryIndex.Find(step.Leave) ?? (_lastKnown != null && _lastKnown.Id == step.Leave ? _lastKnown : null);
            Current = now;
            if (now != null) _lastKnown = now;

            bool? pvpChangedTo = HoldPvP(player, now);
            if (step.Changed) _welcomePvP = pvpChangedTo;

            if (left != null)
            {
                Say(left.FillPlaceholders(string.IsNullOrEmpty(left.LeaveMessage) ? "Leaving {name}" : left.LeaveMessage));
            }
            Territory entered = step.Entry == 0 ? null : Live(step.Entry, governing, current);
            if (entered != null)
            {
                Welcome(entered, step, _welcomePvP);
                _welcomePvP = null;
            }

            if (now != null && now.Has(TerritoryFlags.Sanctuary)) Sanctuary.Apply(player, now);
            else Sanctuary.Remove(player);
        }

        /// <summary>A new world starts with nothing remembered from the last one.</summary>
        internal static void ResetSession()
        {
            _plan.ResetSession();
            Current = null;
            ForcedPvP = null;
            _lastKnown = null;
            _ownPvP = null;
            _welcomePvP = null;
        }

        private static BannerSettings Settings()
        {
            return new BannerSettings
            {
                Enabled = TSConfig.Banners.Value,
                Epic = TSConfig.EntryBanner.Value == BannerStyle.Epic,
                StingerFirst = TSConfig.EntryStinger.Value == StingerMode.FirstEntry,
                StingerEvery = TSConfig.EntryStinger.Value == StingerMode.EveryEntry,
                Cooldown = TSConfig.BannerCooldown.Value
            };
        }

        // The index is rebuilt on every snapshot, so the live object is looked up each time rather
        // than kept.
        private static Territory Live(int id, Territory governing, Territory current)
        {
            if (id == 0) return null;
            if (governing != null && governing.Id == id) return governing;
            if (current != null && current.Id == id) return current;
            return TerritoryIndex.Find(id);
        }

        /// <summary>
        /// Sets the player's PvP to what the territory forces, or back to their own choice once
        /// nothing forces it. Returns the state it was changed to this frame, or null.
        /// </summary>
        private static bool? HoldPvP(Player player, Territory now)
        {
            bool? forced = null;
            if (now != null && now.PvP == PvPRule.ForcedOn) forced = true;
            else if (now != null && now.PvP == PvPRule.ForcedOff) forced = false;
            ForcedPvP = forced;

            bool? want = forced ?? _ownPvP;
            if (forced.HasValue)
            {
                // Only the first forcing territory records the choice; moving between two forcing
                // territories must not take the forced state for the player's own.
                if (!_ownPvP.HasValue) _ownPvP = player.IsPVPEnabled();
            }
            else
            {
                _ownPvP = null;
            }
            if (!want.HasValue || player.IsPVPEnabled() == want.Value) return null;
            player.SetPVP(want.Value);
            return want;
        }

        private static void Welcome(Territory t, BannerStep step, bool? pvpChangedTo)
        {
            string text = t.FillPlaceholders(string.IsNullOrEmpty(t.EnterMessage) ? "Entering {name}" : t.EnterMessage);
            text = BannerNotch.WithPvPLine(text, BannerNotch.EntryLine(t.PvP, pvpChangedTo));
            if (step.EntryLine)
            {
                Say(text);
                return;
            }
            // The epic welcome: the game's biome-discovery title, the territory's name, with the
            // entry text beneath it.
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowBiomeFoundMsg(t.DisplayName + "\n" + text, step.Stinger);
            }
        }

        private static void Say(string text)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
        }
    }
}
