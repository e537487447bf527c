using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TerroritySmellatory;

/// <summary>
/// Monsters that the game would spawn inside a territory are suppressed.
///
/// Hooks:
///   - SpawnSystem.IsSpawnPointGood ..... the gate every spawn point passes. Postfix.
///   - CreatureSpawner.Spawn ............ standalone CreatureSpawner components. Prefix
///                                        (a Postfix cannot veto).
///   - SpawnArea.SpawnOne ............... placed creature spawners. Prefix.
/// </summary>
[HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
internal static class SpawnPointPatch
{
    private static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint,
        ref bool __result)
    {
        // Points vanilla already rejected are left alone. The cheap checks run before the
        // territory lookup.
        if (!__result || spawn == null || !TerritoryIndex.Any)
            return;
        if (!Hostility.IsHostile(spawn.m_prefab))
            return;
        // This can only turn an accepted point into a rejected one; it never makes a bad point
        // good.
        if (Hostility.BlockedAt(spawnPoint))
            __result = false;
    }
}

[HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
internal static class CreatureSpawnerPatch
{
    private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
    {
        if (!TerritoryIndex.Any || !Hostility.IsHostile(__instance.m_creaturePrefab))
            return true;
        if (!Hostility.BlockedAt(__instance.transform.position))
            return true;
        // A null result plus returning false skips vanilla Spawn, so callers see that nothing was
        // spawned.
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
internal static class SpawnAreaPatch
{
    // A spawn area is held back only when one of its creatures is hostile.
    private static bool Prefix(SpawnArea __instance, ref bool __result)
    {
        // Position is checked before the prefab scan. An area with no prefabs, or only non-hostile
        // ones, spawns as usual even inside.
        if (!TerritoryIndex.Any || !Hostility.BlockedAt(__instance.transform.position))
            return true;
        bool hostile = false;
        foreach (var spawner in __instance.m_prefabs)
            if (spawner != null && Hostility.IsHostile(spawner.m_prefab))
            {
                hostile = true;
                break;
            }
        if (!hostile)
            return true;
        __result = false;
        return false;
    }
}

/// <summary>Decides what counts as a hostile creature, and caches the answer.</summary>
/// <remarks>
/// A prefab is hostile when it has a MonsterAI, is not a territory guard, and does not
/// fight on the players' side. A MonsterAI prefab without a Character counts as hostile.
/// </remarks>
internal static class Hostility
{
    // prefab instance id -> hostile. Prefab identity never changes within a run.
    private static readonly Dictionary<int, bool> _cache = new();

    internal static bool IsHostile(GameObject prefab)
    {
        if (prefab == null)
            return false;
        int id = prefab.GetInstanceID();
        if (_cache.TryGetValue(id, out bool hostile))
            return hostile;

        hostile = false;
        // The guard name check comes first, so guard prefabs never count as hostile despite their
        // MonsterAI.
        if (!Guards.IsGuardPrefab(prefab.name) && prefab.GetComponent<MonsterAI>() != null)
        {
            Character character = prefab.GetComponent<Character>();
            hostile = character == null ||
                      (character.m_faction != Character.Faction.Players &&
                       character.m_faction != Character.Faction.PlayerSpawned);
        }
        // Both answers are cached, false included. A prefab's components are inspected once per
        // run.
        _cache[id] = hostile;
        return hostile;
    }

    /// <summary>Is 'point' inside a territory that bars monster spawns?</summary>
    internal static bool BlockedAt(Vector3 point)
    {
        Territory t = TerritoryIndex.GoverningAt(point);
        return t != null && t.Has(TerritoryFlags.NoMonsterSpawns);
    }
}
