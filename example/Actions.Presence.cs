// The player's PvP and status effects: the inventory's PvP toggle clicked, and what :screen shows of them - the
// PvP state, the toggle while the inventory is open (greyed while a territory forces it), and each effect on
// the player with its numbers (a territory's sanctuary card among them).
using System.Globalization;
using System.Linq;
using UnityEngine.UI;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        [Verb("pvp", ":pvp - clicks the PvP toggle in the open inventory")]
        static void PvP(string[] args)
        {
            Player p = Me();
            if (!InventoryGui.IsVisible()) throw new System.ArgumentException("the inventory is closed (:inventory opens it)");
            bool was = p.IsPVPEnabled();
            InventoryGui.instance.StandInClickPvP();
            Out(p.IsPVPEnabled() != was ? "PvP is " + (p.IsPVPEnabled() ? "on." : "off.") : "The PvP toggle does not move.");
        }

        [ScreenPart]
        static void PlayerStateScreen()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Toggle toggle = InventoryGui.instance != null ? InventoryGui.instance.m_pvp : null;
            Out("  PvP: " + (p.IsPVPEnabled() ? "on" : "off") + (InventoryGui.IsVisible() && toggle != null
                ? "; the inventory's toggle shows " + (toggle.isOn ? "on" : "off") + (toggle.interactable ? "" : ", greyed out") : ""));
            var effects = p.GetSEMan().GetStatusEffects().Where(se => se != null).ToList();
            if (effects.Count == 0) Out("  status effects: none");
            foreach (StatusEffect se in effects)
            {
                string stats = se is SE_Stats s ? string.Format(CultureInfo.InvariantCulture,
                    " (health regen x{0:0.##}, stamina regen x{1:0.##}, eitr regen x{2:0.##}, carry +{3:0}, armour +{4:0})",
                    s.m_healthRegenMultiplier, s.m_staminaRegenMultiplier, s.m_eitrRegenMultiplier, s.m_addMaxCarryWeight, s.m_addArmor) : "";
                Out("  status effect '" + se.m_name + "'" + stats + (string.IsNullOrEmpty(se.m_tooltip) ? "" : ": " + se.m_tooltip.Replace("\n", " / ")));
            }
        }
    }
}
