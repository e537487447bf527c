using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static TerroritySmellatory.Territory;

namespace TerroritySmellatory;

/// <summary>
/// InventoryGui refreshes the PvP radio from the player's PvP flag every time it
/// re-draws the character stats (UpdateCharacterStats). Forcing `isOn` then
/// going non-interactable at that point is enough to hold it - no per-frame watchdog
/// needed. Clearing the flag hands control back to the player.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
internal static class InventoryPvPTogglePatch
{
    /// <summary>
    /// The prefix runs before vanilla redraws the radio. SetIsOnWithoutNotify changes the toggle
    /// without firing its onValueChanged listeners, so forcing it never acts as if the player had
    /// clicked.
    /// </summary>
    private static void Prefix(InventoryGui __instance)
    {
        // Null means no territory is forcing a state. The radio is then left entirely to vanilla
        // and the player.
        if (Presence.ForcedPvP is not { } pvp)
            return;
        if (__instance.m_pvp != null && __instance.m_pvp.isOn != pvp)
            __instance.m_pvp.SetIsOnWithoutNotify(pvp);
    }

    /// <summary>
    /// The postfix runs after vanilla has finished with the radio, so vanilla cannot turn
    /// interactable back on during this redraw.
    /// </summary>
    private static void Postfix(InventoryGui __instance)
    {
        if (Presence.ForcedPvP is { } && __instance.m_pvp != null)
            __instance.m_pvp.interactable = false;
    }
}

/// <summary>
/// The territory card IS the sanctuary's status effect: one icon on the HUD's
/// ordinary effect row, one entry in the character panel. The effect is registered
/// in every ObjectDB, so it resolves by its hash wherever it is applied.
/// </summary>
internal static class Sanctuary
{
    internal const string EffectName = "SE_TerroritySanctuary";

    /// <summary>
    /// Zero marks "not computed yet". If the stable hash were ever 0 it would be recomputed on each
    /// read, giving the same value.
    /// </summary>
    internal static int Hash => _hash != 0 ? _hash : _hash = EffectName.GetStableHashCode();

    internal static SE_Stats Template
    {
        get
        {
            if (_template != null)
                return _template;
            _template = ScriptableObject.CreateInstance<SE_Stats>();
            _template.name = EffectName;
            _template.m_name = "Territory";        // rewritten at apply time anyway
            _template.m_tooltip = "";
            _template.m_ttl = 0f;                  // no timer: shown for exactly as long as you stand there
            // The template is created at runtime and shared by every ObjectDB. HideAndDontSave
            // keeps it out of the hierarchy and out of unused-asset unloading.
            _template.hideFlags = HideFlags.HideAndDontSave;
            return _template;
        }
    }

    private static SE_Stats _template;
    private static int _hash;

    /// <summary>
    /// Register in one ObjectDB. The name check means the effect is added only once,
    /// however often Awake and CopyOtherDB run on the same database.
    /// </summary>
    internal static void RegisterIn(ObjectDB db)
    {
        if (db == null || db.m_StatusEffects == null)
            return;
        if (db.m_StatusEffects.Any(se => se != null && se.name == EffectName))
            return;
        db.m_StatusEffects.Add(Template);
    }

    internal static void Apply(Player player, Territory t)
    {
        SEMan man = player.GetSEMan();
        if (man == null)
            return;
        // Apply runs repeatedly. An existing instance is reused and rewritten in place, so the
        // effect is added only once per player.
        if (man.GetStatusEffect(Hash) is not SE_Stats se)
        {
            se = man.AddStatusEffect(Template) as SE_Stats;
            if (se == null)
                return;
        }
        // Fall back to the ward's icon when the effect has none yet.
        if (se.m_icon == null)
            se.m_icon = Icon();
        // These are written on the player's live instance, not the template. Moving to another
        // territory updates the same card without re-adding it.
        se.m_name = t.DisplayName;
        se.m_healthRegenMultiplier = t.HealthRegen;
        se.m_staminaRegenMultiplier = t.StaminaRegen;
        se.m_eitrRegenMultiplier = t.EitrRegen;
        se.m_addMaxCarryWeight = t.CarryBonus;
        se.m_addArmor       = t.ArmorBonus;
        se.m_tooltip = Tooltip(t);
    }

    internal static void Remove(Player player)
    {
        SEMan man = player.GetSEMan();
        if (man != null && man.HaveStatusEffect(Hash))
            man.RemoveStatusEffect(Hash, true);
    }

    // The tooltip is cached against the territory object and revision it was last built for.
    private static string _tooltip = "";
    private static Territory _tooltipFor;
    private static int _tooltipRevision;

    private static string Tooltip(Territory t)
    {
        // The same Territory object at the same revision reuses its text; a different object or
        // a new revision, whose owner or feature lines may have changed, rebuilds it.
        if (t == _tooltipFor && t.Revision == _tooltipRevision)
            return _tooltip;
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(t.OwnerName))
            sb.Append("Owner: ").Append(t.OwnerName).Append('\n');
        // These are exact, case-sensitive prefix matches, so they must start the same way as the
        // lines FeatureLines returns.
        foreach (string line in t.FeatureLines(TSConfig.AutoCloseDelay.Value))
            if (!line.StartsWith("Health regen") &&
                !line.StartsWith("Stamina regen") &&
                !line.StartsWith("Eitr regen") &&
                !line.StartsWith("Carry weight") &&
                !line.StartsWith("Armor"))
            { // already on the effect as stats
                sb.Append(line).Append('\n');
            }
        _tooltipFor = t;
        _tooltipRevision = t.Revision;
        // This drops the last newline. With no owner and no remaining lines, the tooltip is empty.
        _tooltip = sb.ToString().TrimEnd('\n');
        return _tooltip;
    }

    // The vanilla ward's icon, so the card never shows an empty icon.
    private static Sprite Icon()
    {
        if (ZNetScene.instance == null)
            return null;
        var prefab = ZNetScene.instance.GetPrefab("guard_stone");
        return prefab != null ? prefab.GetComponent<Piece>()?.m_icon : null;
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDBAwakePatch
{
    // Postfix, so the effect is added after vanilla Awake has set the database up. The guards'
    // weapon is an item, so they are armed here too, now that the items are there.
    private static void Postfix(ObjectDB __instance)
    {
        Sanctuary.RegisterIn(__instance);
        Guards.ArmPrefabs();
    }
}

/// <summary>
/// An ObjectDB filled by CopyOtherDB does not run Awake again, so the effect is
/// registered there as well.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class ObjectDBCopyPatch
{
    private static void Postfix(ObjectDB __instance)
    {
        Sanctuary.RegisterIn(__instance);
        Guards.ArmPrefabs();
    }
}
