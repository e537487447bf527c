using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TerroritySmellatory;

/// <summary>
/// Built pieces inside a protecting territory take no damage. The exception is an
/// unowned world piece being mined or chopped by a player who may harvest there.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class StructureDamagePatch
{
    private static bool Prefix(WearNTear __instance, HitData hit)
    {
        // A null hit is left to vanilla.
        if (hit == null || !TerritoryIndex.Any)
            return true;
        Territory t = TerritoryIndex.GoverningAt(__instance.transform.position);
        // Returning false skips vanilla RPC_Damage, so the piece takes no damage at all.
        return t == null || !t.Has(TerritoryFlags.StructureProtect) || IsMining(__instance, hit, t);
    }

    private static bool IsMining(WearNTear piece, HitData hit, Territory t)
    {
        if (!TSConfig.MineWorldPieces.Value)
            return false;
        if (hit.m_damage.m_pickaxe <= 0f && hit.m_damage.m_chop <= 0f)
            return false;
        Piece built = piece.GetComponent<Piece>();
        // A piece with a creator counts as built by a player. Only creator 0, an unowned world
        // piece, may be mined.
        if (built != null && built.GetCreator() != 0L)
            return false;
        if (hit.GetAttacker() is not Player player)
            return false;
        // Without HarvestProtect any player may mine; with it, only members may.
        return !t.Has(TerritoryFlags.HarvestProtect) || t.IsMember(player.GetPlayerID());
    }
}

/// <summary>Raids never pick an event point inside a territory that bars them.</summary>
[HarmonyPatch(typeof(RandEventSystem), "GetValidEventPoints")]
internal static class RaidPointsPatch
{
    private static void Postfix(List<Vector3> __result)
    {
        if (__result == null || __result.Count == 0 || !TerritoryIndex.Any)
            return;
        // This filters vanilla's list in place. If every point falls inside such territories, the
        // result is empty.
        __result.RemoveAll(p =>
        {
            Territory t = TerritoryIndex.GoverningAt(p);
            return t != null && t.Has(TerritoryFlags.NoRaids);
        });
    }
}

/// <summary>The local player keeps his skills when he dies inside a territory that spares them.</summary>
[HarmonyPatch(typeof(Skills), "OnDeath")]
internal static class SkillLossPatch
{
    private static bool Prefix(Skills __instance)
    {
        Player player = __instance.m_player;
        // Only the local player is checked and messaged.
        if (player == null || player != Player.m_localPlayer || !TerritoryIndex.Any)
            return true;
        Territory t = TerritoryIndex.GoverningAt(player.transform.position);
        if (t == null || !t.Has(TerritoryFlags.NoSkillLoss))
            return true;
        player.Message(MessageHud.MessageType.TopLeft, t.DisplayName + " spared your skills");
        // Returning false skips vanilla OnDeath, so no skill is lowered.
        return false;
    }
}
