using UnityEngine;

namespace TerroritySmellatory
{
    // The weapon a guard fights with: the game's iron atgeir, the same item GuardHalberd hangs in a
    // Meshy body's hand. Arm is called while ZNetScene wakes, when ObjectDB may hold no items yet, and
    // again from Guards.ArmPrefabs once ObjectDB is ready, so it must be safe both times.
    internal static class GuardWeapon
    {
        internal const string ItemName = "AtgeirIron";

        internal static void Arm(Humanoid humanoid)
        {
            if (humanoid == null) return;
            GameObject atgeir = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ItemName) : null;
            // Not there yet: the donor keeps what it carries until the next call.
            if (atgeir == null) return;

            // The guard's only weapon, in place of the donor's own and its random pick, so every
            // guard fights alike. Setting it again on the second call changes nothing.
            humanoid.m_defaultItems = new[] { atgeir };
            humanoid.m_randomWeapon = new GameObject[0];
        }
    }
}
