/*
 * Harmony patches that narrow the game's access checks by territory. Four patches wrap
 * Player.UpdatePlacementGhost, Player.RemovePiece, Player.Repair and Attack.SpawnOnHitTerrain in
 * BuildScope. While one of them runs, the PrivateArea.CheckAccess postfix judges access on the
 * build right rather than the use right. Harvesting is checked separately, before
 * Pickable.Interact runs. Both checks report refusals through Feedback, which holds back a
 * repeated message.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// Marks the calls that are really about building, so that one flag can cover
    /// both the area check and the ward check.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class BuildScopePlacementPatch
    {
        private static void Prefix() { BuildScope.Enter(); }

        /// <summary>
        /// Harmony runs the finalizer whether or not the method threw, so Exit always follows
        /// Enter. Returning the exception passes it on unchanged instead of swallowing it.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            BuildScope.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class BuildScopeRemovePatch
    {
        private static void Prefix() { BuildScope.Enter(); }

        private static Exception Finalizer(Exception __exception)
        {
            BuildScope.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class BuildScopeRepairPatch
    {
        private static void Prefix() { BuildScope.Enter(); }

        private static Exception Finalizer(Exception __exception)
        {
            BuildScope.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
    internal static class BuildScopeTerrainPatch
    {
        private static void Prefix() { BuildScope.Enter(); }

        private static Exception Finalizer(Exception __exception)
        {
            BuildScope.Exit();
            return __exception;
        }
    }

    /// <summary>
    /// A depth counter rather than a flag, so nested bracketed calls keep Active true until the
    /// outermost one exits: Enter, Enter, Exit leaves depth 1.
    /// </summary>
    internal static class BuildScope
    {
        private static int _depth;
        internal static bool Active { get { return _depth > 0; } }
        internal static void Enter() { _depth++; }
        internal static void Exit()
        {
            // Exit stops at zero, so an unmatched Exit cannot push the depth negative and hide the
            // next Enter.
            if (_depth > 0)
            {
                _depth--;
            }
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
    internal static class PrivateAreaCheckAccessPatch
    {
        private static void Postfix(Vector3 point, float radius, bool flash, bool wardCheck, ref bool __result)
        {
            // The postfix can only turn a grant into a refusal. Access the game already refused
            // stays refused, and with no territories there is nothing to check.
            if (!__result || !TerritoryIndex.Any)
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            var protection = TerritoryFlags.AccessProtect;
            // A build call or ward check is judged on build rights. Anything else, such as opening
            // a container, is judged on the doors, chests & stations right.
            if (BuildScope.Active || wardCheck)
            {
                protection = TerritoryFlags.BuildProtect;
            }
            // Denying returns the territory that withholds this right from this player at this
            // point and radius, or null when none does.
            var owner = TerritoryIndex.Denying(point, radius, protection, player.GetPlayerID(), TerritoryClient.Bypass);
            if (owner == null)
            {
                return;
            }
            __result = false;
            // A refusal only shows a message when the game asked for visible feedback.
            if (flash)
            {
                Feedback.Denied(owner, protection);
            }
        }
    }

    // Harvesting is its own right, not a build right. Judged on the node's
    // position, not on the player's own feet.
    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class PickableInteractPatch
    {
        /// <summary>
        /// Returning false skips the game's Interact, and __result false reports that nothing was
        /// picked. Characters other than the local player run the original untouched.
        /// </summary>
        private static bool Prefix(Pickable __instance, Humanoid character, bool repeat, ref bool __result)
        {
            if (!TerritoryIndex.Any || character == null || character != Player.m_localPlayer)
            {
                return true;
            }
            var owner = TerritoryIndex.Denying(__instance.transform.position, 0f,
                TerritoryFlags.HarvestProtect, Player.m_localPlayer.GetPlayerID(), TerritoryClient.Bypass);
            if (owner == null)
            {
                return true;
            }
            // A repeated interaction gets no message; Feedback holds back the rest.
            if (!repeat)
            {
                Feedback.Denied(owner, TerritoryFlags.HarvestProtect);
            }
            __result = false;
            return false;
        }
    }

    internal static class Feedback
    {
        /// <summary>
        /// _lastAt starts at -100 so the first message always shows. At Time.time 0 the gap is 100
        /// s, well over the 2 s window.
        /// </summary>
        private static string _last = "";
        private static float _lastAt = -100f;

        internal static void Denied(Territory t, TerritoryFlags protection)
        {
            string text;
            switch (protection)
            {
                case TerritoryFlags.BuildProtect: text = t.DisplayName + ": only members may build here"; break;
                case TerritoryFlags.HarvestProtect: text = t.DisplayName + ": only members may harvest here"; break;
                default: text = t.DisplayName + ": only members may use this"; break;
            }
            // The check runs every frame you hold the button.
            if (text == _last && Time.time - _lastAt < 2f)
            {
                return;
            }
            // Only identical text is held back. A different refusal shows at once and restarts the
            // 2 s window.
            _last = text;
            _lastAt = Time.time;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            Plugin.Debug(string.Format("refused ({0}) by territory #{1} '{2}'", protection, t.Id, t.DisplayName));
        }
    }
}
